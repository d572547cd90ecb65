/*
 * Shows on a body diagram which sensors are present and which are calibrated, with one Image in
 * sensorImages per device and device id N at index N-1. UpdateBodyLinkedSensor shows or hides
 * images based on the linked body type, then on per-device connection queries for the controller's
 * MOXI id. UpdateCalibrationStatus swaps an image's sprite between the calibrated and uncalibrated
 * sprites. One method changes visibility and the other changes the sprite, so they can be called
 * in either order.
 */
using SYVEVO;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MOXIUICalBody : MonoBehaviour
{
    /// <summary>
    /// Indexed by device id minus one. UpdateBodyLinkedSensor writes fixed slots up to index 16, so
    /// the list needs at least 17 entries.
    /// </summary>
    public List<Image> sensorImages = new List<Image>();

    public Sprite enabledSprite;
    public Sprite disabledSprite;

    public void UpdateBodyLinkedSensor(SYVEVO.eBodyLinkedType bodyType, MOXIController controller)
    {
        if(bodyType == eBodyLinkedType.MOXI_LINKED_ALL)
        {
            for (int i = 0; i < sensorImages.Count; i++)
            {
                if (sensorImages[i] == null)
                {
                    continue;
                }

                sensorImages[i].enabled = true;
            }
        }
        else if (bodyType == eBodyLinkedType.MOXI_LINKED_UPPER)
        {
            // CHEST through RIGHT_ARM is treated as one contiguous upper-body id range, and HIP
            // through RIGHT_THIGH as the lower one. These loops index slots directly without
            // skipping empty ones, so every slot in both ranges must be assigned.
            for (int i = (int)eDeviceID.CHEST; i <= (int)eDeviceID.RIGHT_ARM; i++)
            {
                sensorImages[i-1].enabled = true;
            }
            for (int i = (int)eDeviceID.HIP; i <= (int)eDeviceID.RIGHT_THIGH; i++)
            {
                sensorImages[i - 1].enabled = false;
            }
        }
        else if (bodyType == eBodyLinkedType.MOXI_LINKED_LOWER)
        {
            for (int i = (int)eDeviceID.CHEST; i <= (int)eDeviceID.RIGHT_ARM; i++)
            {
                sensorImages[i - 1].enabled = false;
            }
            for (int i = (int)eDeviceID.HIP; i <= (int)eDeviceID.RIGHT_THIGH; i++)
            {
                sensorImages[i - 1].enabled = true;
            }
        }
        else
        {
            for (int i = 0; i < sensorImages.Count; i++)
            {
                if (sensorImages[i] == null)
                {
                    continue;
                }

                sensorImages[i].enabled = false;
            }
        }

        //Camera & Speak
        bool bHasCamera = MOXICFunction.MxCIsDeviceConnected(controller.GetMoxiID(), (int)eMOXIsDevice.DEV_CAMERA);
        bool bHasSound = MOXICFunction.MxCIsDeviceConnected(controller.GetMoxiID(), (int)eMOXIsDevice.DEV_SOUND);
        bool bHasThumb = MOXICFunction.MxCIsDeviceConnected(controller.GetMoxiID(), (int)eMOXIsDevice.DEV_THUMB_IN);
        bool bHasIndex = MOXICFunction.MxCIsDeviceConnected(controller.GetMoxiID(), (int)eMOXIsDevice.DEV_INDEX_IN);
        bool bHasFinger = MOXICFunction.MxCIsDeviceConnected(controller.GetMoxiID(), (int)eMOXIsDevice.DEV_SENS_FINGER);
        
        // These fixed slots are written after the body-type branch, so the connection result
        // replaces whatever the branch set. For example, with MOXI_LINKED_ALL, slot 11 still ends
        // up hidden when no camera is connected.
        sensorImages[11].enabled = bHasCamera;
        sensorImages[12].enabled = bHasSound;
        sensorImages[15].enabled = bHasThumb;
        sensorImages[16].enabled = bHasIndex;
        sensorImages[10].enabled = bHasFinger;

    }

    public void UpdateCalibrationStatus(int iDevice, bool bCalibrated)
    {
        // Device id 1 maps to index 0. Ids outside the list and empty slots are ignored; for
        // example, iDevice 0 gives index -1 and returns at once.
        int index = iDevice - 1;
        if(index < 0 || index >= sensorImages.Count)
        {
            return;
        }

        if(sensorImages[index] == null)
        {
            return;
        }

        if (bCalibrated == true)
        {
            sensorImages[index].sprite = enabledSprite;
        }
        else
        {
            sensorImages[index].sprite = disabledSprite;
        }
    }
}
