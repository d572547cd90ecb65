/*
 * Colours and shows or hides one UI Image per body position to reflect device state.
 * ShowPositionByLink and ChangeStatus(DeviceLinkStatus) work on two five-image groups, upper body
 * and lower body. ShowPositionMoti and ChangeMotiLinkStatus take byte arrays of position codes and
 * handle the head, hands and feet. All colour changes go through ChangeStatus(position, status),
 * and every lookup goes through GetPositionImage. That lookup returns null for positions that have
 * no Image field.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class AvatarStatusImage : MonoBehaviour
{

    /// <summary>
    /// ChangeStatus turns these values into colours: Disable is white, and Active and Connected
    /// each have a fixed RGB colour.
    /// </summary>
    public enum AvatarStatus
    {
        Disable,
        Active,
        Connected,
    }


    public Image chest;
    public Image leftArm;
    public Image leftForearm;
    public Image rightArm;
    public Image rightForearm;
    public Image hip;
    public Image leftThigh;
    public Image leftCalf;
    public Image rightThigh;
    public Image rightCalf;
    public Image head;
    public Image leftHand;
    public Image leftFoot;
    public Image rightHand;
    public Image rightFoot;


    /// <summary>
    /// Only visibility changes here, not colour. Head, hands and feet stay as they are, and a link
    /// status with no case leaves everything unchanged.
    /// </summary>
    public void ShowPositionByLink(MoxiEnum.DeviceLinkStatus linkStatus)
    {
        switch (linkStatus)
        {
            case MoxiEnum.DeviceLinkStatus.Upper:
                chest.enabled = true;
                leftArm.enabled = true;
                leftForearm.enabled = true;
                rightArm.enabled = true;
                rightForearm.enabled = true;
                hip.enabled = false;
                leftThigh.enabled = false;
                leftCalf.enabled = false;
                rightThigh.enabled = false;
                rightCalf.enabled = false;
                break;
            case MoxiEnum.DeviceLinkStatus.Lower:
                chest.enabled = false;
                leftArm.enabled = false;
                leftForearm.enabled = false;
                rightArm.enabled = false;
                rightForearm.enabled = false;
                hip.enabled = true;
                leftThigh.enabled = true;
                leftCalf.enabled = true;
                rightThigh.enabled = true;
                rightCalf.enabled = true;
                break;
            case MoxiEnum.DeviceLinkStatus.All:
                chest.enabled = true;
                leftArm.enabled = true;
                leftForearm.enabled = true;
                rightArm.enabled = true;
                rightForearm.enabled = true;
                hip.enabled = true;
                leftThigh.enabled = true;
                leftCalf.enabled = true;
                rightThigh.enabled = true;
                rightCalf.enabled = true;
                break;
        }
    }

    /// <summary>
    /// Each nonzero byte is cast to a position. It must map to one of the five head, hand or foot
    /// images, or another mapped image, because the lookup result is dereferenced without a null
    /// check.
    /// </summary>
    public void ShowPositionMoti(byte[] status)
    {
        // Hiding all five first means that, after the loop, only the positions listed in the array
        // are visible.
        head.enabled = false;
        leftHand.enabled = false;
        rightHand.enabled = false;
        leftFoot.enabled = false;
        rightFoot.enabled = false;
        for (int i = 0; i < status.Length; i++)
        {
            // Zero bytes are skipped, so a zero entry leaves its slot hidden.
            if (status[i] != 0)
            {
                MoxiEnum.MoxiPosition pos = (MoxiEnum.MoxiPosition)status[i];
                GetPositionImage(pos).enabled = true;
                ChangeStatus(pos, AvatarStatus.Disable);
            }
        }
    }


    /// <summary>
    /// Walks every enum value. Values without an Image, such as shoulders and toes, are skipped by
    /// ChangeStatus's null check.
    /// </summary>
    public void SetDefault()
    {
        foreach (MoxiEnum.MoxiPosition pos in Enum.GetValues(typeof(MoxiEnum.MoxiPosition)))
        {
            ChangeStatus(pos, AvatarStatus.Disable);
        }
    }

    /// <summary>
    /// Same flow as ShowPositionMoti, except each listed position is coloured Connected instead of
    /// white.
    /// </summary>
    public void ChangeMotiLinkStatus(byte[] link)
    {
        head.enabled = false;
        leftHand.enabled = false;
        rightHand.enabled = false;
        leftFoot.enabled = false;
        rightFoot.enabled = false;
        for (int i = 0; i < link.Length; i++)
        {
            if (link[i] != 0)
            {
                MoxiEnum.MoxiPosition pos = (MoxiEnum.MoxiPosition)link[i];
                GetPositionImage(pos).enabled = true;
                ChangeStatus(pos, AvatarStatus.Connected);
            }
        }
    }



    public void ChangeStatus(MoxiEnum.DeviceLinkStatus linkStatus)
    {
        // The reset comes first so that any group outside the new link status goes back to white.
        // For example, moving from All to Upper whitens the lower-body images.
        SetDefault();
        switch (linkStatus)
        {
            case MoxiEnum.DeviceLinkStatus.Upper:
                ChangeUpperStatus(AvatarStatus.Connected);
                break;
            case MoxiEnum.DeviceLinkStatus.Lower:
                ChangeLowerStatus(AvatarStatus.Connected);
                break;
            case MoxiEnum.DeviceLinkStatus.All:
                ChangeUpperStatus(AvatarStatus.Connected);
                ChangeLowerStatus(AvatarStatus.Connected);
                break;
        }
    }

    public void ChangeUpperStatus(AvatarStatus status)
    {
        ChangeStatus(MoxiEnum.MoxiPosition.LeftArm, status);
        ChangeStatus(MoxiEnum.MoxiPosition.RightArm, status);
        ChangeStatus(MoxiEnum.MoxiPosition.LeftForearm, status);
        ChangeStatus(MoxiEnum.MoxiPosition.RightForearm, status);
        ChangeStatus(MoxiEnum.MoxiPosition.Chest, status);
    }
    public void ChangeLowerStatus(AvatarStatus status)
    {
        ChangeStatus(MoxiEnum.MoxiPosition.LeftThigh, status);
        ChangeStatus(MoxiEnum.MoxiPosition.RightThigh, status);
        ChangeStatus(MoxiEnum.MoxiPosition.LeftCalf, status);
        ChangeStatus(MoxiEnum.MoxiPosition.RightCalf, status);
        ChangeStatus(MoxiEnum.MoxiPosition.Hip, status);
    }

    /// <summary>
    /// Positions without an Image return early, so any enum value can be passed safely.
    /// </summary>
    public void ChangeStatus(MoxiEnum.MoxiPosition position, AvatarStatus status)
    {
        Image image = GetPositionImage(position);
        if (image == null)
            return;

        switch (status)
        {
            case AvatarStatus.Disable:
                image.color = Color.white;
                break;
            case AvatarStatus.Active:
                // 8-bit RGB components are scaled to Unity's 0–1 colour range, for example 244/255
                // ≈ 0.957.
                image.color = new Color(2f / 255f, 244f / 255f, 40f / 255f);
                break;
            case AvatarStatus.Connected:
                image.color = new Color(21f / 255f, 146f / 255f, 153f / 255f);
                break;
        }
    }


    /// <summary>
    /// Any position without a case, including shoulders, toes and None, leaves the result null.
    /// </summary>
    private Image GetPositionImage(MoxiEnum.MoxiPosition position)
    {
        Image image = null;
        switch (position)
        {
            case MoxiEnum.MoxiPosition.Chest:
                image = chest;
                break;
            case MoxiEnum.MoxiPosition.LeftArm:
                image = leftArm;
                break;
            case MoxiEnum.MoxiPosition.LeftForearm:
                image = leftForearm;
                break;
            case MoxiEnum.MoxiPosition.RightArm:
                image = rightArm;
                break;
            case MoxiEnum.MoxiPosition.RightForearm:
                image = rightForearm;
                break;
            case MoxiEnum.MoxiPosition.Hip:
                image = hip;
                break;
            case MoxiEnum.MoxiPosition.LeftThigh:
                image = leftThigh;
                break;
            case MoxiEnum.MoxiPosition.LeftCalf:
                image = leftCalf;
                break;
            case MoxiEnum.MoxiPosition.RightThigh:
                image = rightThigh;
                break;
            case MoxiEnum.MoxiPosition.RightCalf:
                image = rightCalf;
                break;
            case MoxiEnum.MoxiPosition.Head:
                image = head;
                break;
            case MoxiEnum.MoxiPosition.LeftWrist:
                image = leftHand;
                break;
            case MoxiEnum.MoxiPosition.RightWrist:
                image = rightHand;
                break;
            case MoxiEnum.MoxiPosition.LeftFoot:
                image = leftFoot;
                break;
            case MoxiEnum.MoxiPosition.RightFoot:
                image = rightFoot;
                break;
        }
        return image;
    }
}
