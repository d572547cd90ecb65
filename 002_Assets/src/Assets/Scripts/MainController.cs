/*
 * Hosts the app's main Unity behaviour, which links the avatar, the MOXI helper, the setup
 * controller, the VMC and VRC senders and the stretch-sense gloves. SetAvatar binds a model to all
 * of these and then applies saved settings through InitSetting. Update keeps a half-second FPS
 * figure and shows a progress dialog while the helper is waiting. Device version strings are
 * parsed into DeviceInfo arrays that are cached in fields and reused between reads. Firmware
 * updates run as PrepareDFU, then StartDFU, then a coroutine that polls status once a second until
 * it finishes or fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AnotherFileBrowser.Windows;
using SYVEVO;
using Ookii.Dialogs;
using UnityEngine;
using UnityEngine.Events;

public class MainController : MonoBehaviour
{
    public VmcSender vmc;
    public VrcSender vrc;
    public GameObject currentAvatar;
    /// <summary>
    /// Set to true by Disconnect when the user asks to disconnect.
    /// </summary>
    public bool disconnectByUesr = false;

    /// <summary>
    /// Filled in by SetAvatar from the stretch-sense bone check on the new avatar.
    /// </summary>
    public bool hasHandBone = false;

    public StretchSenseController stretchSenseController;
    public MoxiEnum.InitializationResult initializationResult;

    public MOXIHelper moxiHelper;
    public MOXI2SetupController setupController;

    /// <summary>
    /// These four flags only pass through the MOXI helper's own state.
    /// </summary>
    public bool IsConnected => moxiHelper.IsConnected;
    public bool IsCalibrating => moxiHelper.IsCalibrating;
    public bool IsMotionCapture => moxiHelper.IsMotionCapture;
    public bool IsWaitting => moxiHelper.IsWaiting;

    /// <summary>
    /// Each read queries the device again and rewrites the cached diMoxi array, so repeated reads
    /// return the same array instance.
    /// </summary>
    public DeviceInfo[] MoxiDeviceInfo
    {
        get
        {
            string info = moxiHelper.GetMOXIVersion();

            Debug.Log("=====GetMOXIVersion======" + info);

            if (string.IsNullOrEmpty(info))
            {
                // An empty or null version string gives null, not an empty array.
                return null;
            }

            if (info.Contains("BL_"))
            {
                // A bootloader reply yields one entry: the part after the first underscore picks
                // the pid, so "BL_B02" gives "IC-18121" and anything else gives "IR23071", with
                // version fixed to "B0".
                info = info.Split("_")[1];

                string pid;
                if (info == "B02")
                {
                    pid = "IC-18121";
                }
                else
                {
                    pid = "IR23071";
                }

                diMoxi = new DeviceInfo[1];
                diMoxi[0] = new DeviceInfo()
                {
                    position = "1",
                    pid = pid,
                    version = "B0",
                };
            }
            else
            {
                // The normal reply is ";"-separated entries of "position,pid,version", so
                // "a,b,c;d,e,f" gives two entries, and empty entries from a trailing ";" are
                // dropped.
                var aryDeviceVer = info.Split(";", StringSplitOptions.RemoveEmptyEntries);

                // The array is reallocated only when the entry count changes; because DeviceInfo
                // is a struct, the loop below writes the elements in place.
                if (diMoxi == null || diMoxi.Length != aryDeviceVer.Length)
                {
                    diMoxi = new DeviceInfo[aryDeviceVer.Length];
                }

                for (int i = 0; i < diMoxi.Length; i++)
                {
                    // Each entry needs at least three comma-separated parts, or indexing
                    // deviceInfo[2] throws.
                    var deviceInfo = aryDeviceVer[i].Split(",");
                    diMoxi[i].position = deviceInfo[0];
                    diMoxi[i].pid = deviceInfo[1];
                    diMoxi[i].version = deviceInfo[2];
                }
            }


            return diMoxi;
        }
    }


    /// <summary>
    /// Returns a struct copy of diTransponder, with position always "0".
    /// </summary>
    public DeviceInfo TransponderDeviceInfo
    {
        get
        {
            string info = moxiHelper.GetTransponderVersion();

            Debug.Log("=====GetTransponderVersion======" + info);

            if (string.IsNullOrEmpty(info))
            {
                // An empty reply gives DeviceInfo.Default, whose three strings are all null.
                return DeviceInfo.Default;
            }

            //Bootloader 模组查訊
            if (info.Contains("BL_"))
            {
                // A bootloader reply is replaced by a fixed pid with "B0" versions, so the split
                // below always finds three parts.
                info = "IR23072,B0,B0";
            }

            var infos = info.Split(",");

            diTransponder.position = "0";
            diTransponder.pid = infos[0];
            // Version joins the second and third parts, so "P,V1,V2" gives "V1,V2" and a two-part
            // "P,V1" gives "V1," with a trailing comma.
            diTransponder.version = $"{infos[1]},{(infos.Length > 2 ? infos[2] : "")}";   // a model with no Bluetooth part

            return diTransponder;
        }
    }

    /// <summary>
    /// Parses like the normal branch of MoxiDeviceInfo into the cached diMoti array, returning null
    /// for an empty reply.
    /// </summary>
    public DeviceInfo[] MotiDeviceInfo
    {
        get
        {


            var info = moxiHelper.GetMOTiVersion();

            Debug.Log("=====GetMOTiVersion======" + info);

            if (string.IsNullOrEmpty(info))
            {
                return null;
            }

            var aryDeviceVer = info.Split(";", StringSplitOptions.RemoveEmptyEntries);

            if (diMoti == null || diMoti.Length != aryDeviceVer.Length)
            {
                diMoti = new DeviceInfo[aryDeviceVer.Length];
            }

            for (int i = 0; i < diMoti.Length; i++)
            {
                var deviceInfo = aryDeviceVer[i].Split(",");
                diMoti[i].position = deviceInfo[0];
                diMoti[i].pid = deviceInfo[1];
                diMoti[i].version = deviceInfo[2];
            }

            return diMoti;
        }
    }

    private void Awake()
    {
        // An avatar assigned in the Inspector is bound at start-up the same way as one loaded
        // later.
        if (currentAvatar != null)
        {
            SetAvatar(currentAvatar);
            Debug.Log(currentAvatar);
        }
    }

    /// <summary>
    /// Runs once per frame to update the FPS counter and the wait dialog.
    /// </summary>
    void Update()
    {
        UpdateFps();
        RefreshWaitingDialog();
    }

    void OnDestroy()
    {
    }

    #region
    /// <summary>
    /// Binds a new avatar to every subsystem and then reapplies settings; the animator must be
    /// humanoid, because upper-arm bones and the first MOXI controller are read without null
    /// checks.
    /// </summary>
    public void SetAvatar(GameObject avatar)
    {
        // The old avatar is destroyed only when a different object is passed, so binding the same
        // avatar again keeps it.
        if (currentAvatar != null && currentAvatar != avatar)
        {
            Destroy(currentAvatar);
        }

        currentAvatar = avatar;
        currentAvatar.transform.parent = null;
        currentAvatar.transform.position = Vector3.zero;
        currentAvatar.transform.localEulerAngles = Vector3.zero;
        // Upper arms are set to ±90° about Z before the helper is initialised with the animator.
        avatar.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.LeftUpperArm).localEulerAngles = new Vector3(0, 0, 90);
        avatar.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.RightUpperArm).localEulerAngles = new Vector3(0, 0, -90);

        moxiHelper.Init(avatar.GetComponent<Animator>());

        // After Init, the first controller in the helper's list drives both network senders.
        var controller = moxiHelper.moxiManager.GetMxControllers()[0];
        vmc.SetAvatar(controller);
        vrc.SetAvatar(controller);

        //set stretch sense
        stretchSenseController.SetTargetAvatar(currentAvatar.GetComponent<Animator>());
        hasHandBone = stretchSenseController.CheckAvatarBone();

        // Runs last, so settings are applied to the newly bound controller and gloves.
        InitSetting();
    }

    public void SetDeviceRepairEvent(UnityAction<int> repairEvent)
    {
        setupController.SetRepairEvent(repairEvent);
    }


    private float deltaTime;
    private int frameCount;
    public int fps;
    /// <summary>
    /// Averages over windows of at least half a second: 30 frames over 0.5 s gives fps = 60, then
    /// both counters reset.
    /// </summary>
    void UpdateFps()
    {
        deltaTime += Time.deltaTime;
        frameCount++;
        if (deltaTime >= 0.5f)
        {
            fps = (int)(frameCount / deltaTime);
            deltaTime = 0f;
            frameCount = 0;
        }
    }

    private DeviceInfo[] diMoxi;
    private DeviceInfo diTransponder;
    private DeviceInfo[] diMoti;
    private ProgressDialog pdWait;
    /// <summary>
    /// A dialog is built only while pdWait is null and the helper is waiting; when waiting ends,
    /// the current dialog is dismissed.
    /// </summary>
    void RefreshWaitingDialog()
    {
        if (moxiHelper.IsWaiting)
        {
            if (pdWait == null)
            {

                pdWait = new ProgressDialog.Builder()
                  .SetTimeout(2)
                  .EnableAutoClose()
                  .SetOnClickCancelListener(() =>
                  {
                      // Cancel asks the connected device, if there is one, to finish its waiting
                      // stop.
                      moxiHelper.GetConntedDevice()?.FinishWaitingStop();
                  })
                  .Show();
            }
        }
        else
        {
            pdWait?.Dismiss();
        }
    }

    #region Action
    public void Connect(MoxiConnectionMode mode)
    {
        setupController.StartDeviceConnection(mode);
    }

    /// <summary>
    /// Does nothing unless a device is connected.
    /// </summary>
    public void Disconnect()
    {
        if (IsConnected)
        {
            disconnectByUesr = true;
            setupController.Disconnect();
        }
    }

    /// <summary>
    /// Ignored while calibrating; otherwise the avatar is moved back to the origin before capture
    /// starts.
    /// </summary>
    public void StartMocap()
    {
        if (IsCalibrating)
        {
            return;
        }
        if (currentAvatar != null)
        {
            currentAvatar.transform.position = Vector3.zero;
        }
        setupController.StartMocap();
    }

    public void StopMocap()
    {
        setupController.StopMocap();
    }

    /// <summary>
    /// Ignored while motion capture is running, the mirror of the check in StartMocap.
    /// </summary>
    public void StartCalibration()
    {
        if (IsMotionCapture)
        {
            return;
        }
        setupController.StartCalibration();
    }

    public void StopCalibration()
    {
        setupController.StopCalibration();
    }

    public void Reposition()
    {
        moxiHelper.GetConntedDevice()?.ResetAvatarPosition();
    }

    public eBodyLinkedType GetLinkedStatus() => moxiHelper.GetCurrentLink();
    #endregion


    /// <summary>
    /// Opens a file picker limited to .vrm files and reports the chosen path, or "" when the dialog
    /// returns an empty path.
    /// </summary>
    public void AddCharater(Action<string> onLoadFinish)
    {
        var properties = new BrowserProperties();
        properties.filter = "VRM (*.vrm)|*.vrm";
        properties.filterIndex = 0;

        new FileBrowser().OpenFileBrowser(properties, path =>
        {

            if (path == "")
            {
                onLoadFinish.Invoke("");
                return;
            }

            var pos = Vector3.zero;
            if (currentAvatar != null)
            {
                pos = currentAvatar.transform.position;
            }

            onLoadFinish.Invoke(path);

        });
    }

    /// <summary>
    /// Maps a sensor position to its localized label; any position not listed returns "".
    /// </summary>
    public string GetMoxiPositionName(MoxiEnum.MoxiPosition position)
    {
        switch (position)
        {
            case MoxiEnum.MoxiPosition.Chest:
                return R.rstring.position_chest;
            case MoxiEnum.MoxiPosition.LeftArm:
                return R.rstring.position_left_arm;
            case MoxiEnum.MoxiPosition.LeftForearm:
                return R.rstring.position_left_forearm;
            case MoxiEnum.MoxiPosition.RightArm:
                return R.rstring.position_right_arm;
            case MoxiEnum.MoxiPosition.RightForearm:
                return R.rstring.position_right_forearm;
            case MoxiEnum.MoxiPosition.Hip:
                return R.rstring.position_hip;
            case MoxiEnum.MoxiPosition.LeftThigh:
                return R.rstring.position_left_thigh;
            case MoxiEnum.MoxiPosition.LeftCalf:
                return R.rstring.position_left_calf;
            case MoxiEnum.MoxiPosition.RightThigh:
                return R.rstring.position_right_thigh;
            case MoxiEnum.MoxiPosition.RightCalf:
                return R.rstring.position_right_calf;
        }

        return "";
    }

    private void OnCommandSuccess()
    {
        Debug.Log("OnCommandSuccess");
    }

    private void OnMoxiError(MoxiEnum.MoxiErrorCode errorCode, MoxiEnum.MoxiPosition[] failPosition)
    {
        Debug.Log($"OnMoxiError, Error Code : {errorCode}, Fail Position : {failPosition}");
    }

    public string[] LoadDefaultCharaterFile()
    {
        // Lists .vrm files in the "MOXI Model" folder under StreamingAssets; Directory.GetFiles
        // throws if that folder is missing.
        var path = Path.Combine(Application.streamingAssetsPath + "/MOXI Model");
        string[] fileNames = Directory.GetFiles(path, "*.vrm");

        return fileNames;
    }

    /// <summary>
    /// Reads the saved character list, one entry per line, first creating an empty file so a fresh
    /// install returns an empty array.
    /// </summary>
    public string[] LoadCharaterFile()
    {
        string path = Application.persistentDataPath;
        string name = "CharaterList.ini";
        var fullPath = Path.Combine(path, name);

        if (!File.Exists(fullPath))
        {
            File.Create(fullPath).Dispose();
        }

        var lines = File.ReadAllLines(fullPath);

        return lines;
    }

    public void WriteCharaterFile(string line)
    {
        string path = Application.persistentDataPath;
        string name = "CharaterList.ini";

        // Appends without checking for duplicates, so the same path can be listed more than once.
        File.AppendAllLines(Path.Combine(path, name), new string[] { line });
    }

    /// <summary>
    /// List.Remove drops only the first matching line; File.ReadAllLines throws if the list file
    /// has never been created.
    /// </summary>
    public void DeleteCharaterFile(string line)
    {
        string path = Application.persistentDataPath;
        string name = "CharaterList.ini";
        var fullPath = Path.Combine(path, name);

        var lines = File.ReadAllLines(fullPath).ToList();
        lines.Remove(line);

        File.WriteAllLines(fullPath, lines);
    }

    #region Setting
    //Setting
    public SettingData LoadSettingData()
    {
        var data = MoxiVPrefs.GetSettingData();
        return data;
    }

    public void SaveSettingData(SettingData data)
    {
        MoxiVPrefs.SetSettingData(data);
    }

    /// <summary>
    /// Applies saved settings in a fixed order: moving mode, VMC, VRC, stretch sense, lighting,
    /// then terrain. Each Init method reloads the settings itself, so it can also be called alone
    /// after a single setting changes.
    /// </summary>
    public void InitSetting()
    {
        var data = LoadSettingData();
        SetMovingMode(data.movingMode);

        InitVmc();
        InitVrc();
        InitStretchSense();

        SetEnvironmentLighting(data.ambientIntensity);
        UseDynamicTerrain(data.useDynamicTerrain);
    }

    /// <summary>
    /// The avatar is repositioned before the moving mode changes.
    /// </summary>
    public void SetMovingMode(bool enable)
    {
        Reposition();
        moxiHelper.SetMove(enable);
    }

    public void InitVmc()
    {
        var data = LoadSettingData();
        // The enable flag is always written, but the address is set only when sending is on, so a
        // disabled sender keeps its old address.
        vmc.enableSendVMC = data.vmcSender;
        if (data.vmcSender)
        {
            vmc.SetIp(data.vmcIp, data.vmcPort);
        }
    }

    public void InitVrc()
    {
        var data = LoadSettingData();
        vrc.enableSend = data.vrcSender;
        if (data.vrcSender)
        {
            // When enabled, the VRC address and user height are set and the avatar is
            // repositioned.
            vrc.SetIp(data.vrcIp, data.vrcPort);
            vrc.userHeight = data.vrcHeight;

            Reposition();
        }
    }

    public void InitStretchSense()
    {
        var data = LoadSettingData();
        stretchSenseController.Init(data);
    }

    public void SetEnvironmentLighting(float lighting)
    {
        //setup ambient 

        RenderSettings.ambientIntensity = lighting;
    }

    public void SetSmooth(float smooth)
    {
        moxiHelper.SetSmooth(smooth);
    }

    public void UseDynamicTerrain(bool bUse)
    {
        moxiHelper.UseDynamicTerrain(bUse);
    }

    #endregion


    #endregion

    #region Firmware Update

    /// <summary>
    /// Holds the TargetDeviceType value chosen in PrepareDFU; -1 means none.
    /// </summary>
    private int deviceType = -1;


    /// <summary>
    /// Keeps the QueryDFUStatus coroutine looping; it is cleared on FINISH or on a negative status.
    /// </summary>
    public bool IsDfuExecuting;

    public Dictionary<MoxiEnum.MoxiPosition, bool> calibrationStatus = new Dictionary<MoxiEnum.MoxiPosition, bool>();


    /// <summary>
    /// Must succeed before StartDFU, which dereferences dfuFile; returns false when no firmware
    /// file is found for the model.
    /// </summary>
    public bool PrepareDFU(int deviceType, string deviceModelInfo)
    {
        this.deviceType = deviceType;
        this.deviceModelInfo = deviceModelInfo;
        dfuFile = MOXIFWUpdateManager.GetDfuFilePath(deviceModelInfo);

        return dfuFile != null;
    }

    private FileInfo dfuFile;
    private UnityAction<eFirmwareUpdateStatus, float> onDfuProgressUpdate;
    private string deviceModelInfo;

    public void StartDFU(UnityAction<eFirmwareUpdateStatus, float> onDfuProgressUpdate)
    {
        Debug.Log($"StartDFU , DeviceType : {deviceType} , PID : {deviceModelInfo}");

        this.onDfuProgressUpdate = onDfuProgressUpdate;

        eFirmwareType firmwareType = eFirmwareType.MOXI_S100;

        // The pid picks the firmware family, and an unknown pid stays on MOXI_S100.
        switch (deviceModelInfo)
        {
            case "IR23071":
            case "IR23072":
                firmwareType = eFirmwareType.MOXI_S100;
                break;
            case "IC-18121":
                firmwareType = eFirmwareType.MOXI_V100;
                break;
        }


        // Every target except BT disconnects first; the BT case only switches the transponder into
        // setting mode and starts no polling.
        if (deviceType != (int)TargetDeviceType.BT)
        {
            Disconnect();
        }

        switch (deviceType)
        {

            // T1, T2 and Right update the transponder part, Upper and Left update both upper and
            // lower parts, and Lower updates only the lower part; any other value starts nothing.
            case (int)TargetDeviceType.T1:
                IsDfuExecuting = true;
                moxiHelper.BeginUpdateMOXI(dfuFile.FullName, dfuFile.Name, eFirmwareUpdatePart.PART_TRANSPONDER, firmwareType);
                StartCoroutine(QueryDFUStatus());
                break;
            case (int)TargetDeviceType.T2:
            case (int)TargetDeviceType.Right:
                IsDfuExecuting = true;
                moxiHelper.BeginUpdateMOXI(dfuFile.FullName, dfuFile.Name, eFirmwareUpdatePart.PART_TRANSPONDER, firmwareType);
                StartCoroutine(QueryDFUStatus());
                break;
            case (int)TargetDeviceType.Upper:
            case (int)TargetDeviceType.Left:
                IsDfuExecuting = true;
                moxiHelper.BeginUpdateMOXI(dfuFile.FullName, dfuFile.Name, eFirmwareUpdatePart.PART_BOTH_UPPER_LOWER, firmwareType);
                StartCoroutine(QueryDFUStatus());
                break;
            case (int)TargetDeviceType.BT:
                //setting mode
                moxiHelper.SwitchTransponderSettingMode(1);
                break;

            case (int)TargetDeviceType.Lower:
                IsDfuExecuting = true;
                moxiHelper.BeginUpdateMOXI(dfuFile.FullName, dfuFile.Name, eFirmwareUpdatePart.PART_LOWER, firmwareType);
                StartCoroutine(QueryDFUStatus());


                break;
        }
    }

    /// <summary>
    /// Waits a second before each query, so the first status arrives about one second after the
    /// update starts.
    /// </summary>
    private IEnumerator QueryDFUStatus()
    {
        while (IsDfuExecuting)
        {
            yield return new WaitForSeconds(1);
            QueryFirmwareUpdateStatus();
        }
    }

    /// <summary>
    /// Lower reads slot 1 of the helper's status arrays and the other update targets read slot 0;
    /// any other device type returns -2 without calling the callback or clearing IsDfuExecuting.
    /// </summary>
    private int QueryFirmwareUpdateStatus()
    {
        moxiHelper.QueryUpdateStatus();

        int status = -1;
        float progress = -1;

        switch (deviceType)
        {
            case (int)TargetDeviceType.Left:
            case (int)TargetDeviceType.Right:
            case (int)TargetDeviceType.T1:
            case (int)TargetDeviceType.T2:
            case (int)TargetDeviceType.Upper:
                status = moxiHelper._FWUUpdatingStatus[0];
                progress = moxiHelper._FWUUpdatingProgress[0];
                break;

            case (int)TargetDeviceType.Lower:
                status = moxiHelper._FWUUpdatingStatus[1];
                progress = moxiHelper._FWUUpdatingProgress[1];
                break;
            default:
                return -2;
        }

        // The callback runs on every poll with the raw status cast to the enum, including the
        // final one.
        onDfuProgressUpdate.Invoke((eFirmwareUpdateStatus)status, progress);


        if (status == (int)eFirmwareUpdateStatus.FINISH)
        {
            IsDfuExecuting = false;
        }
        else if (status < 0)
        {
            IsDfuExecuting = false;
        }

        return status;
    }

    /// <summary>
    /// A two-byte payload is read as the older format, with byte 0 as the device type and byte 1 as
    /// sensor data; any other size goes to the V2 decoder.
    /// </summary>
    public void onMoxiErrorResponse(MOXIController ctrl, int iErrorType, int iErrorDataSize, byte[] errorData)
    {
        Debug.Log($"onMoxiErrorResponse {iErrorType} {iErrorDataSize} {errorData.Length}");

        if (iErrorDataSize == 2)
        {
            //old api, keep support
            OnMoxiError((MoxiEnum.MoxiErrorCode)iErrorType, MOXIVistaUtil.GetSensorPosition((MoxiEnum.MoxiDeviceType)errorData[0], errorData[1]));
        }
        else
        {
            OnMoxiError((MoxiEnum.MoxiErrorCode)iErrorType, MOXIVistaUtil.GetSensorPositionV2(iErrorType, iErrorDataSize, errorData));
        }
    }

    /// <summary>
    /// Decodes failed sensors from the first byte only: bits 0x01, 0x02, 0x04, 0x08 and 0x20 map to
    /// limb or torso positions by body half, so 0x21 on Upper gives LeftArm and Chest. Bit 0x10 is
    /// not checked, and other device types return an empty array.
    /// </summary>
    MoxiEnum.MoxiPosition[] GetSensorPosition(MoxiEnum.MoxiDeviceType type, byte[] dataAry)
    {
        List<MoxiEnum.MoxiPosition> retPosition = new List<MoxiEnum.MoxiPosition>();
        var arySensor = dataAry[0];
        bool isSensor1Fail = (arySensor & 0x01) != 0;//Bot 00000001, Bot mask 
        bool isSensor2Fail = (arySensor & 0x02) != 0;//Bot 00000010, Bot mask 
        bool isSensor3Fail = (arySensor & 0x04) != 0;//Bot 00000100, Bot mask 
        bool isSensor4Fail = (arySensor & 0x08) != 0;//Bot 00001000, Bot mask 
        bool isSensor5Fail = (arySensor & 0x20) != 0;//Bot 00100000, Bot mask 

        switch (type)
        {
            case MoxiEnum.MoxiDeviceType.Upper:
                if (isSensor1Fail)
                    retPosition.Add(MoxiEnum.MoxiPosition.LeftArm);
                if (isSensor2Fail)
                    retPosition.Add(MoxiEnum.MoxiPosition.LeftForearm);
                if (isSensor3Fail)
                    retPosition.Add(MoxiEnum.MoxiPosition.RightArm);
                if (isSensor4Fail)
                    retPosition.Add(MoxiEnum.MoxiPosition.RightForearm);
                if (isSensor5Fail)
                    retPosition.Add(MoxiEnum.MoxiPosition.Chest);
                break;
            case MoxiEnum.MoxiDeviceType.Lower:
                if (isSensor1Fail)
                    retPosition.Add(MoxiEnum.MoxiPosition.LeftThigh);
                if (isSensor2Fail)
                    retPosition.Add(MoxiEnum.MoxiPosition.LeftCalf);
                if (isSensor3Fail)
                    retPosition.Add(MoxiEnum.MoxiPosition.RightThigh);
                if (isSensor4Fail)
                    retPosition.Add(MoxiEnum.MoxiPosition.RightCalf);
                if (isSensor5Fail)
                    retPosition.Add(MoxiEnum.MoxiPosition.Hip);
                break;
            default:
                break;
        }
        return retPosition.ToArray();
    }

    #endregion
}

/// <summary>
/// Holds the three strings parsed from a device version reply; position is "0" for the transponder.
/// </summary>
public struct DeviceInfo
{
    public string position;
    public string pid;
    public string version;

    /// <summary>
    /// The default struct, whose fields are all null, returned when the transponder gives no
    /// version.
    /// </summary>
    public static readonly DeviceInfo Default;
}
