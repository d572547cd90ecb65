/*
 * Wraps the MOXIManager's controllers behind one facade. Most commands fan out to every controller
 * in turn. Status queries read only the first controller reporting a connection. The connection
 * callback keeps channels 0 and 1 mutually exclusive by disconnecting the other one when either
 * connects. Init must bind an avatar before capture. Version and sensor queries go through the
 * connected controller or the native MOXICFunction calls.
 */
using System;
using System.Collections.Generic;
using SYVEVO;
using UnityEngine;
using static SYVEVO.MOXIUtilities;

public class MOXIHelper : MonoBehaviour
{
    public MOXIManager moxiManager;
    /// <summary>
    /// Set only by Connect and otherwise only logged in the connection callback.
    /// </summary>
    private bool isAutoConnecting = false;

    private eDeviceID[] MOTiDeviceId = { eDeviceID.LEFT_ARM , eDeviceID.LEFT_WRIST, eDeviceID.RIGHT_ARM, eDeviceID.RIGHT_WRIST , eDeviceID.CHEST};
    /// <summary>
    /// Status properties are false when no controller is connected, because the null-conditional
    /// comparisons and the ?? fall through.
    /// </summary>
    public bool IsConnected => GetConntedDevice() != null;
    public bool IsCalibrating => GetConntedDevice()?.GetCurrentDeviceStatus() == (int)eMocapStatus.MOXI_START_CALIBRATE;
    public bool IsMotionCapture => GetConntedDevice()?.GetCurrentDeviceStatus() == (int)eMocapStatus.MOXI_CAPTURING;
    public bool IsWaiting => GetConntedDevice()?.IsWaitingStopCommand() ?? false;
    /// <summary>
    /// Returns the first connected controller in the manager's order, or null when none is
    /// connected.
    /// </summary>
    public MOXIController GetConntedDevice()
    {
        foreach (var ctrl in moxiManager.GetMxControllers())
        {
            if (ctrl.IsConnected())
                return ctrl;
        }
        return null;
    }

    public eBodyLinkedType GetCurrentLink() {

        if (GetConntedDevice() != null)
        {
            return GetConntedDevice().GetCurrentLinkedBody();
        }
        return eBodyLinkedType.MOXI_LINKED_NONE;
    }

    /// <summary>
    /// Asks the native layer, for each id in MOTiDeviceId, whether that sensor is attached to the
    /// connected device. Connected ids come back as bytes in array order.
    /// </summary>
    public byte[] GetCurrentMOTiLink() {
        List<byte> list = new List<byte>();
        foreach (var id in MOTiDeviceId)
        {
            if (MOXICFunction.MxCIsDeviceConnected(GetConntedDevice().GetMoxiID(), (int)id))
                list.Add((byte)id);
        }

        return list.ToArray();
    }
    public void  Init(Animator avatar)
    {
        // A controller with no avatar gets the full setup chain, ending in StartMocapDevice. One
        // that already has an avatar is only retargeted, and that happens under the manager's lock
        // object so it is serialized with other code locking on it.
        foreach (var ctrl in moxiManager.GetMxControllers())
        {
            if (ctrl.mxTargetAvatar == null)
            {
                ctrl.mxTargetAvatar = avatar;
                ctrl.transform.position = new Vector3(0, 0, 0);
                ctrl.InitializeDeviceBones();
                ctrl.AutoMappingAvatar();
                ctrl.ClearMxBones();
                ctrl.BuildMxBoneList();
                ctrl.StartMocapDevice();
            }
            else {
                lock (MOXIManager.GetLockThreadObject())
                {
                    ctrl.ResetTargetAvatar(avatar);
                }
            }
        }
    }

    public void Release() {
        Debug.Log("===========Release=============");
        foreach (var ctrl in moxiManager.GetMxControllers())
        {
            ctrl.StopMocapDevice();
        }
    }
    public void Connect()
    {
        isAutoConnecting = true;
        foreach (var ctrl in moxiManager.GetMxControllers())
        {
            ctrl.Connect();
        }
    }

    public void Disconnect()
    {
        
        foreach (var ctrl in moxiManager.GetMxControllers())
        {
            ctrl.Disconnect();
        }
    }

    public void StartMocap()
    {
        foreach (var ctrl in moxiManager.GetMxControllers())
        {
            // Channel 0 captures MOXI_MOCAP_TYPE_MOTION data and every other channel captures
            // MOXI_MOCAP_TYPE_RAWMOTION.
            if (ctrl.GetChannelID()==0)
                ctrl.DoCapture(eMocapDataType.MOXI_MOCAP_TYPE_MOTION);
            else
                ctrl.DoCapture(eMocapDataType.MOXI_MOCAP_TYPE_RAWMOTION);
        }
    }

    public void StopMocap()
    {
        foreach (var ctrl in moxiManager.GetMxControllers())
        {
            ctrl.StopCapture(false);
            ctrl.ResetAvatarPose();
        }
    }

    public void StartCalibration()
    {
        foreach (var ctrl in moxiManager.GetMxControllers())
        {
            ctrl.StartMagCalibration();
        }
    }

    public void StopCalibration()
    {
        foreach (var ctrl in moxiManager.GetMxControllers())
        {
            ctrl.StopMagCalibration();
        }
    }

    public void SetMove(bool enable)
    {
        foreach (var ctrl in moxiManager.GetMxControllers())
        {
            ctrl.mxBeMove = enable;
        }
    }
    public void SetSmooth(float smooth)
    {
    }

    public void UseDynamicTerrain(bool bUse)
    {
        foreach (var ctrl in moxiManager.GetMxControllers())
        {
            ctrl.UseDynamicTerrain(bUse);
        }
    }
    public string GetMOXIVersion()
    {
        string ret = "";
        foreach (var ctrl in moxiManager.GetMxControllers())
        {
            // Each matching controller overwrites ret, so the last match in the manager's order
            // wins. The result is an empty string when none matches.
            if (ctrl.IsConnected()|| ctrl.GetChannelID()== 0)
            {
                ret = ctrl.GetHubVersion();
                // An empty hub version starts a native device check whose result arrives through
                // checkDeviceCallback, so a later call may return a value.
                if (string.IsNullOrEmpty(ret))
                    MOXICFunction.MxCCheckDevice(ctrl.GetMoxiID(), MOXIManager.checkDeviceCallback);
            }
        }
        return ret;
    }
    public string GetTransponderVersion()
    {
        string ret = "";
        foreach (var ctrl in moxiManager.GetMxControllers())
        {
            if (ctrl.IsConnected() || ctrl.GetChannelID() == 0)
                ret = ctrl.GetTransponderVersion();
        }
        return ret;
    }

    public string GetMOTiVersion()
    {
        string ret = "";
        foreach (var ctrl in moxiManager.GetMxControllers())
        {
            if (ctrl.IsConnected())
            {
                ret = ctrl.GetMOTiVersion();

            }
               
        }
        return ret;
    }

    public void CheckSensor() { 
        foreach (var ctrl in moxiManager.GetMxControllers())
        {
            if (ctrl.IsConnected())
                MOXICFunction.MxCRecoverDevice(ctrl.GetMoxiID(), MOXIManager.recoverDeviceCallback);
        }
    }

    public void onMoxiConnectionResponse(MOXIController ctrl, eConnectionCode connectionCode) {
        Debug.Log(string.Format("onMoxiConnectionResponse {0} {1} {2}", ctrl.mxChannel, connectionCode, isAutoConnecting));
        // When one channel connects, the other of channels 0 and 1 is disconnected. For example, a
        // connect on channel 1 disconnects controller 0.
        if (connectionCode == eConnectionCode.CONNECTED)
        {
            if (ctrl.GetChannelID() == 0)
                moxiManager.GetMOXIController(1).Disconnect();
            else
                moxiManager.GetMOXIController(0).Disconnect();
        }

    }

    public void SwitchTransponderSettingMode(int channel=1) {
        MOXICFunction.MxCSwitchTransponderSettingMode(moxiManager.GetMOXIController(channel).GetMoxiID());

    }

    public void onRecoverResponse(MOXIController ctrl, bool isOK, int dataSize, byte[] data)
    {
        // Data is logged as space-separated hex bytes.
        Debug.Log(string.Format("onRecoverResponse {0} {1} {2} \n{3}", ctrl.mxChannel, isOK, dataSize, BitConverter.ToString(data).Replace("-", " ")));
    }

    public void BeginUpdateMOXI(string path ,string name, eFirmwareUpdatePart part, eFirmwareType eFirmwareType) {
        Debug.Log(string.Format("BeginUpdateMOXI {0} {1} {2} {3} {4}", part, path, name, eFirmwareType, part));
        MOXICFunction.MxCUpdateDeviceFirmware(path, name, false, (int)part, (int)eFirmwareType);

    }

    public int[] _FWUUpdatingStatus = new int[2];
    public float[] _FWUUpdatingProgress = new float[2];
    /// <summary>
    /// The native call fills both two-slot arrays. Slot 0 is logged as U and slot 1 as L, each
    /// turned into text with its progress.
    /// </summary>
    public void QueryUpdateStatus() {
        MOXICFunction.MxCQueryFirmwareUpdateStatus(_FWUUpdatingStatus, _FWUUpdatingProgress);
        string u = "";
        string l = "";
        u = ParseFirmwareUpdateStatusToString(_FWUUpdatingStatus[0], _FWUUpdatingProgress[0]);
        l = ParseFirmwareUpdateStatusToString(_FWUUpdatingStatus[1], _FWUUpdatingProgress[1]);

        Debug.Log("QueryUpdateStatus U : " + u + " , L : " + l);
    }
}
