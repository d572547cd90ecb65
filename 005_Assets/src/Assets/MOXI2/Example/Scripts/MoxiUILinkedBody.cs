/*
 * Shows which parts of a MOXI device are connected by switching UI body images on and off. The
 * upper and lower images are set directly by the caller. The five module images (head, hands,
 * feet) are cleared and then rebuilt from per-module connection queries for one controller's ID.
 */
using SYVEVO;
using UnityEngine;
using UnityEngine.UI;

public class MOXIUILinkedBody : MonoBehaviour
{
    public Image upperBody;
    public Image lowerBody;
    public Image headBody;
    public Image lHandBody;
    public Image rHandBody;
    public Image lFootBody;
    public Image rFootBody;
    public void InitBodyStatus()
    {
        // upperBody and lowerBody have no null check here or in their setters, so both must be
        // assigned before these methods run.
        upperBody.enabled = false;
        lowerBody.enabled = false;

        if (headBody)
            headBody.enabled = false;
        if (lHandBody)
            lHandBody.enabled = false;
        if (rHandBody)
            rHandBody.enabled = false;
        if (lFootBody)
            lFootBody.enabled = false;
        if (rFootBody)
            rFootBody.enabled = false;
    }

    public void EnableUpperBodyStatus(bool bEnable)
    {
        upperBody.enabled = bEnable;
    }
    public void EnableLowerBodyStatus(bool bEnable)
    {
        lowerBody.enabled = bEnable;
    }



    // MOTI 모듈 단위 디바이스 연결 표시.
    public void UpdateMOTiBodyStatus(MOXIController mctrl)
    {
        // Clearing first ensures that a module which has disconnected since the last call goes
        // dark, since the code below only ever turns images on.
        if (headBody)
            headBody.enabled = false;
        if (lHandBody)
            lHandBody.enabled = false;
        if (rHandBody)
            rHandBody.enabled = false;
        if (lFootBody)
            lFootBody.enabled = false;
        if (rFootBody)
            rFootBody.enabled = false;

        // With no controller, all five module images stay hidden.
        if (mctrl == null)
            return;

        bool bEnableHM = MOXICFunction.MxCIsDeviceConnected(mctrl.GetMoxiID(), EBodyModulePosition.HEAD);
        bool bEnableLH = MOXICFunction.MxCIsDeviceConnected(mctrl.GetMoxiID(), EBodyModulePosition.LEFTHAND);
        bool bEnableRH = MOXICFunction.MxCIsDeviceConnected(mctrl.GetMoxiID(), EBodyModulePosition.RIGHTHAND);
        bool bEnableLF = MOXICFunction.MxCIsDeviceConnected(mctrl.GetMoxiID(), EBodyModulePosition.LEFTFOOT);
        bool bEnableRF = MOXICFunction.MxCIsDeviceConnected(mctrl.GetMoxiID(), EBodyModulePosition.RIGHTFOOT);

        // An image is shown only when it is assigned and its module reports connected, so optional
        // slots left unassigned are skipped quietly.
        if (headBody && bEnableHM)
            headBody.enabled = true;
        if (lHandBody && bEnableLH)
            lHandBody.enabled = true;
        if (rHandBody && bEnableRH)
            rHandBody.enabled = true;
        if (lFootBody && bEnableLF)
            lFootBody.enabled = true;
        if (rFootBody && bEnableRF)
            rFootBody.enabled = true;
    }
}
