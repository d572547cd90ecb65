/*
 * Runs a staged setup flow for motion sensors: connect the device, calibrate, then start motion
 * capture. Each stage has steps 1 to 3 (prepare, start, finished view), and step 4 leaves the
 * stage. The public Start methods set the stage and step, build a fresh UI instance and call
 * Setup. Setup picks the per-frame update delegate and runs that stage's step handler. Next and
 * Back buttons change SetupStep and rerun Setup. Device callbacks update shared flags
 * (isConnecting, isCalibrating, status, result, isError), advance steps or raise errors, and queue
 * UI work through MainThreadHandler.
 */
using SYVEVO;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Controller of Setup process.
/// Setup Stages
/// Connection -> Calibration -> Mocap
/// </summary>
public class MOXI2SetupController : MonoBehaviour
{
    /// <summary>
    /// Type of SetupStage
    /// MocapTest does NOT exist.
    /// If you only check motion data, it is considered as MotionCapture stage.
    /// </summary>
    public enum SetupStageType
    {
        /// <summary>
        /// Order matters: SetupStage++ and SetupStage-- move between stages by arithmetic, so
        /// adding or reordering members changes navigation.
        /// </summary>
        Null,
        ConnectDevice,
        Calibration,
        MotionCapture,
        /// <summary>
        /// Setup on Finish clears stageUpdate and calls FinishSetup, so per-frame work stops.
        /// </summary>
        Finish,
    }
    public delegate void SetupFinishedDelegate();
    public delegate void InitUICallback(GameObject uiObject);
    public delegate void CloseUICallback(GameObject uiObject);
    /// <summary>
    /// Per-frame handler that Setup assigns for the current stage and Update invokes.
    /// </summary>
    delegate void SetupUpdateDelegate();
    #region vars
    /// <summary>
    /// Prefabs Root object on the scene.
    /// </summary>
    public GameObject SetupUIPrefab;
    /// <summary>
    /// SetupUI Controller
    /// </summary>
    MOXI2SetupUI ui;
    /// <summary>
    /// Position & Rotation of SetupUI on the scene.
    /// </summary>
    public Transform uiAnchor;
    /// <summary>
    /// Target Avatar of mocap on the scene.
    /// </summary>
    public GameObject targetAvatar;
    /// <summary>
    /// If true, when go to next setup stage, calibration setup stage will skip.
    /// </summary>

    public bool bSkipCalibration;
    /// <summary> 
    /// For External Use
    /// </summary>
    [HideInInspector]
    public bool isFinishSetup;
    /// <summary>
    /// All Setup Stages are over.
    /// </summary>
    SetupFinishedDelegate finishDelegate;
    /// <summary>
    /// Callback when Setup Preifab is instatiate.
    /// </summary>
    InitUICallback initUICB;
    /// <summary>
    /// Callback when Setup Preifab is destoried.
    /// </summary>
    CloseUICallback closeUICB;
    public MOXIHelper moxiHelper;
    /// <summary>
    /// Null before the first Setup and after Finish; set only in Setup.
    /// </summary>
    SetupUpdateDelegate stageUpdate;
    /// <summary>
    /// Maps sensor position to its calibrated flag. onMoxiCalibrationResponse fills it,
    /// CalibrationStart clears it and CalibrationUpdate reads it to decide when calibration is
    /// complete.
    /// </summary>
    Dictionary<MoxiEnum.MoxiPosition, bool> status = new Dictionary<MoxiEnum.MoxiPosition, bool>();
    /// <summary>
    /// True only when started through StartSetup. In that case NextStage chains through the stages;
    /// otherwise it jumps straight to Finish after the single stage.
    /// </summary>
    bool isSetupMode;
    /// <summary>
    /// Disconnect sets this and ConnectionStart clears it. OnDeviceDisconnected reports an error
    /// only while it is false, so deliberate disconnects stay silent.
    /// </summary>
    bool userDisconnect;
    /// <summary>
    /// Set by the AUTO mode. When the result is Error_NoDevice, OnDeviceConnected falls back to one
    /// Wi-Fi attempt and then clears this flag.
    /// </summary>
    bool _isDeviceAuto;
    /// <summary>
    /// Receives the device id from the repair button after the UI has been closed.
    /// </summary>
    UnityEngine.Events.UnityAction<int> repairEvent;
    /// <summary>
    /// Connection mode in Setup Setup.
    /// </summary>
    MoxiConnectionMode connectionMode = MoxiConnectionMode.USB;
    /// <summary>
    /// Status of connection between mobile device and moxi sensor
    /// </summary>
    [HideInInspector]
    public bool isConnecting;
    /// <summary>
    /// Status of calibration
    /// </summary>
    [HideInInspector]
    public bool isCalibrating;
    /// <summary>
    /// enableUpper, enableLower and enableWearable choose which sensor groups CalibrationUpdate
    /// requires. InitCalibrationUI sets them when calibration starts.
    /// </summary>
    bool enableUpper;
    bool enableLower;
    bool enableWearable;
    /// <summary>
    /// Status of mocap module
    /// </summary>
    [HideInInspector]
    public bool isMocap;
    /// <summary>
    /// Status of initializetion
    /// </summary>
    [HideInInspector]
    public bool isInitializing;
    /// <summary>
    /// Mode to get pure Data from Moxi.
    /// </summary>
    [HideInInspector]
    public bool enableMxRawData;
    /// <summary>
    /// Set by OnInitializationFinish. MocapInitializationFinish shows the finish view only when it
    /// has a value.
    /// </summary>
    MoxiEnum.InitializationResult? result;
    /// <summary>
    /// Setup Error Status
    /// </summary>
    bool isError;

    /// Setup Delegate on Setup Start by setup controller.
    public void SetupDelegateFunction(SetupFinishedDelegate func, InitUICallback initFunc, CloseUICallback closeFunc)
    {
        // InitUI calls initUICB and CloseUI calls closeUICB, so set these before any Start method
        // to receive the callbacks for that UI instance.
        finishDelegate = func;
        initUICB = initFunc;
        closeUICB = closeFunc;
    }
    /// <summary>
    /// For External use
    /// </summary>
    /// <returns></returns>
    public bool IsFinishSetup() { return isFinishSetup; }
    /// <summary>
    /// Current setup stage
    /// </summary>
    public SetupStageType SetupStage { get; private set; }
    /// <summary>
    /// Current setup step
    /// </summary>
    public int SetupStep { get; private set; }
    /// <summary>
    /// is setup running
    /// </summary>
    public bool IsRunning
    {
        get
        {
            // Depends only on whether a UI instance exists; CloseUI sets ui to null, which makes
            // this false.
            return ui != null;
        }
    }

    private void Update()
    {
        // Runs the current stage's update each frame. The null-conditional covers the time before
        // the first Setup and after Finish.
        stageUpdate?.Invoke();
    }
    private void OnDestroy()
    {
        // moxiHelper is used here without a check, so it must be assigned on the component.
        moxiHelper.Release();
    }
    #endregion
    #region public function
    /// <summary>
    /// Start Setup
    /// </summary>
    public void StartSetup(MoxiConnectionMode connectionMode)
    {
        // The order matters: InitUI must create ui before Setup, because the step handlers call
        // into it. isSetupMode set to true makes NextStage chain through all stages.
        this.connectionMode = connectionMode;
        isError = false;
        isSetupMode = true;
        isFinishSetup = false;
        InitUI();
        SetupStage = SetupStageType.ConnectDevice;
        SetupStep = 1;
        Setup();
    }
    /// <summary>
    /// Start Device Connect
    /// </summary>
    public void StartDeviceConnection(MoxiConnectionMode connectionMode)
    {
        this.connectionMode = connectionMode;
        isError = false;
        // With isSetupMode false, reaching step 4 of the connection stage sends NextStage straight
        // to Finish.
        isSetupMode = false;
        InitUI();
        SetupStage = SetupStageType.ConnectDevice;
        SetupStep = 1;
        Setup();
    }
    /// <summary>
    /// Start Calibration
    /// </summary>
    public void StartCalibration()
    {
        isError = false;
        isSetupMode = false;
        InitUI();
        SetupStage = SetupStageType.Calibration;
        SetupStep = 1;
        Setup();
    }
    /// <summary>
    /// Start Mocap
    /// </summary>
    public void StartMocap()
    {
        isError = false;
        isSetupMode = false;
        // StartMocap and StartRawMotion differ only in this flag; StopMocap resets it to false.
        enableMxRawData = false;
        InitUI();
        SetupStage = SetupStageType.MotionCapture;
        SetupStep = 1;
        Setup();
    }
    /// <summary>
    /// Start Raw Motion
    /// </summary>
    public void StartRawMotion()
    {
        isError = false;
        isSetupMode = false;
        enableMxRawData = true;
        InitUI();
        SetupStage = SetupStageType.MotionCapture;
        SetupStep = 1;
        Setup();
    }
    private void Setup()
    {
        // The stageUpdate delegate is assigned before the step handler runs. A handler that calls
        // NextStep or NextStage re-enters Setup and may replace it.
        switch (SetupStage)
        {
            case SetupStageType.ConnectDevice:
                stageUpdate = DeviceConnectUpdate;
                DeviceConnectionStage();
                break;
            case SetupStageType.Calibration:
                stageUpdate = CalibrationUpdate;
                CalibrationStage();
                break;
            case SetupStageType.MotionCapture:
                stageUpdate = MocapUpdate;
                MocapStage();
                break;
            case SetupStageType.Finish:
                stageUpdate = null;
                FinishSetup();
                break;
            default:
                break;
        }
    }
    /// <summary>
    /// BackStep calls this after decrementing SetupStep. Step 0 means leave the stage for the
    /// previous stage's finished view (step 3). Any other landing step cancels that stage's running
    /// operation and restarts it at step 1. Example: Back at Calibration step 1 gives step 0, which
    /// becomes ConnectDevice step 3 with no disconnect. Back at Calibration step 2 stops
    /// calibration and returns to step 1.
    /// </summary>
    private void SetupBack()
    {
        ui.CloseDeviceConnectionPanel();
        ui.CloseCalibrationPanel();
        ui.CloseMocapPanel();
        if (SetupStep == 0)
        {
            SetupStage--;
            SetupStep = 3;
        }
        switch (SetupStage)
        {
            case SetupStageType.ConnectDevice:
                if (SetupStep != 3)
                {
                    Disconnect();
                    SetupStep = 1;
                }
                break;
            case SetupStageType.Calibration:
                // Backing out of MotionCapture step 1 with calibration skipped would land on
                // Calibration step 3. Instead the stage drops to ConnectDevice and recurses with
                // step 3, so BackStep's Setup shows the connected view.
                if (bSkipCalibration && SetupStep == 3)
                {
                    SetupStage--;
                    SetupBack();
                    return;
                }
                else
                {
                    if (SetupStep != 3)
                    {
                        StopCalibration();
                        SetupStep = 1;
                    }
                }
                break;
            case SetupStageType.MotionCapture:
                if (SetupStep != 3)
                {
                    StopMocap();
                    SetupStep = 1;
                }
                break;
            default:
                break;
        }
    }
    private void DeviceConnectionStage()
    {
        switch (SetupStep)
        {
            case 1:
                ConnectionPrepare();
                break;
            case 2:
                ConnectionStart();
                break;
            case 3:
                ConnectionFinish();
                break;
            case 4:
                // Step 4 checks for a live link before leaving the stage. With NoLink the step
                // stays at 4 and an error is shown.
                if ((MoxiEnum.DeviceLinkStatus)moxiHelper.GetCurrentLink() == MoxiEnum.DeviceLinkStatus.NoLink)
                {
                    ShowErrorMessage(R.rstring.error_no_device);
                }
                else
                {
                    ui.CloseDeviceConnectionPanel();
                    // NextStage resets SetupStep to 1 and calls Setup for the new stage.
                    NextStage();
                }
                break;
            default:
                break;
        }
    }
    private void CalibrationStage()
    {
        switch (SetupStep)
        {
            case 1:
                CalibrationPrepare();
                break;
            case 2:
                CalibrationStart();
                break;
            case 3:
                CalibrationFinish();
                break;
            case 4:
                ui.CloseCalibrationPanel();
                NextStage();
                break;
            default:
                break;
        }
    }
    private void MocapStage()
    {
        switch (SetupStep)
        {
            case 1:
                MocapInitializationPrepare();
                break;
            case 2:
                MocapInitializationStart();
                break;
            case 3:
                MocapInitializationFinish();
                break;
            case 4:
                ui.CloseMocapPanel();
                NextStage();
                break;
            default:
                break;
        }
    }
    private void FinishSetup()
    {
        // CloseUI runs first, so closeUICB fires before finishDelegate and IsRunning is already
        // false when the delegate is called.
        CloseUI();
        isFinishSetup = true;
        if (finishDelegate != null)
        {
            finishDelegate();
        }
    }

    /// <summary>
    /// Any existing panel is destroyed first, so Start methods and ShowErrorMessage replace the
    /// panel rather than stack them. The prefab must carry MOXI2SetupUI. initUICB runs after
    /// positioning and avatar setup, before the buttons are wired.
    /// </summary>
    private void InitUI()
    {
        CloseUI();
        ui = GameObject.Instantiate(SetupUIPrefab).GetComponent<MOXI2SetupUI>();
        ui.SetResourceString(R.rstring);
        if (uiAnchor != null)
        {
            ui.transform.position = uiAnchor.transform.position;
            ui.transform.rotation = uiAnchor.transform.rotation;
        }

        ui.InitMocapAvatar(targetAvatar);
        if (initUICB != null)
        {
            initUICB(ui.gameObject);
        }

        InitControlUI();
    }
    private void InitControlUI()
    {
        // Close stops any running device operation, then the panel is destroyed. stageUpdate stays
        // set, but each update method returns early while ui is null.
        ui.SetOnClickCloseButtonEvent(() =>
         {
             Close();
             CloseUI();
         });
        ui.SetOnClickBackButtonEvent(() =>
        {
            BackStep();
        });
        ui.SetOnClickNextButtonEvent(() =>
        {
            // While isError is set, the Next button acts as Retry and goes through ErrorRetry
            // instead of advancing.
            if (isError)
            {
                ErrorRetry();
                isError = false;
                ui.CloseErrorMessage();
            }
            else
            {
                NextStep();
            }
        });
        ui.SetOnClickRepairButtonEvent((deviceId) =>
        {
            // The panel is removed before the repair handler runs, so the handler starts from a
            // state with no UI.
            CloseUI();
            repairEvent?.Invoke(deviceId);
        });
    }
    private void CloseUI()
    {
        if (ui != null)
        {
            if (closeUICB != null)
            {
                closeUICB(ui.gameObject);
            }
            Destroy(ui.gameObject);
        }
        ui = null;
    }
    public void SetRepairEvent(UnityEngine.Events.UnityAction<int> action)
    {
        repairEvent = action;
    }
    /// <summary>
    /// Uses the state flags to decide which operations to stop, then clears every flag, including
    /// isError, whatever was running. The UI is left alone; callers pair this with CloseUI.
    /// </summary>
    public void Close()
    {
        if (isConnecting)
        {
            Disconnect();
        }
        if (isCalibrating)
        {
            StopCalibration();
        }
        if (isInitializing || isMocap)
        {
            StopMocap();
        }
        isConnecting = false;
        isCalibrating = false;
        isInitializing = false;
        isMocap = false;
        isError = false;
    }
    /// <summary>
    /// In the error state, Back ends the whole flow. Otherwise it decrements the step, lets
    /// SetupBack cancel work and adjust the stage and step, then reruns Setup.
    /// </summary>
    public void BackStep()
    {
        if (isError)
        {
            Close();
            CloseUI();
        }
        else
        {
            SetupStep--;
            SetupBack();
            Setup();
        }
    }
    public void NextStep()
    {
        SetupStep++;
        Setup();
    }
    /// <summary>
    /// Keeps SetupStep unchanged. Example with bSkipCalibration: MotionCapture goes to Calibration
    /// and then to ConnectDevice.
    /// </summary>
    public void BackStage()
    {
        SetupStage--;
        if (bSkipCalibration && SetupStage == SetupStageType.Calibration)
        {
            SetupStage--;
        }
        Setup();
    }
    public void NextStage()
    {
        // Example with bSkipCalibration in setup mode: ConnectDevice goes to Calibration, then
        // skips on to MotionCapture. After MotionCapture, ++ reaches Finish.
        if (isSetupMode)
        {
            SetupStage++;
            if (bSkipCalibration && SetupStage == SetupStageType.Calibration)
            {
                SetupStage++;
            }
        }
        else
        {
            SetupStage = SetupStageType.Finish;
        }
        SetupStep = 1;
        Setup();
    }
    /// <summary>
    /// Ends the current flow: operations stop and the panel is destroyed. Nothing restarts here, so
    /// a Start method must be called again.
    /// </summary>
    public void ErrorRetry()
    {
        Close();
        CloseUI();

    }


    #endregion

    #region 1.Connect Device
    /// <summary>
    /// Step 1 of the connection stage: shows the mode selector preset to the chosen mode.
    /// </summary>
    public void ConnectionPrepare()
    {
        ui.SetConnectionMode(connectionMode);
        ui.ShowConnectionSelectorView();
    }
    public void ConnectionStart()
    {
        // Clearing userDisconnect means a later drop is reported. isConnecting keeps Next disabled
        // in DeviceConnectUpdate until a callback clears it.
        userDisconnect = false;
        isConnecting = true;
        switch (connectionMode)
        {
            case MoxiConnectionMode.USB:
                StartConnectDeviceUsb();
                break;
            case MoxiConnectionMode.WIFI:
                StartConnectDeviceWifi();
                break;
            case MoxiConnectionMode.AUTO:
                StartConnectDeviceAuto();
                break;
            default:
                break;
        }
    }
    public void ConnectionFinish()
    {
        ui.ShowConnectedView();
    }

    private void StartConnectDeviceUsb()
    {
        try
        {
            // If Connect throws, the failure goes through OnDeviceConnected as Error_NoDevice.
            // _isDeviceAuto is false for USB, so this shows the generic connect-failure message
            // from the default case.
            moxiHelper.Connect();
            ui.ShowConnectingView(true);
        }
        catch (Exception)
        {
            Debug.LogError("USB Mode Only Support on Windows");
            OnDeviceConnected(MoxiEnum.MoxiConnectionCode.Error_NoDevice, null);
        }
    }

    private void StartConnectDeviceWifi()
    {
        try
        {
            moxiHelper.Connect();
            ui.ShowConnectingView(false);
        }
        catch (Exception)
        {
            // The failure is shown directly here. isConnecting stays true, but isError alone
            // enables the Retry button.
            ShowErrorMessage(R.rstring.error_connect_wifi_fail);
        }
    }

    private void StartConnectDeviceAuto()
    {
        // Set before Connect so that a NoDevice result triggers the Wi-Fi fallback in
        // OnDeviceConnected.
        _isDeviceAuto = true;
        moxiHelper.Connect();
        ui.ShowConnectingView(false);
    }

    public void Disconnect()
    {
        Debug.Log("==Disconnect==");
        // Marking the disconnect as user-initiated stops OnDeviceDisconnected from showing an
        // error. ui?. is needed because Close can run after the panel is gone.
        userDisconnect = true;
        isConnecting = false;
        ui?.CloseDeviceConnectionPanel();
        try
        {
            // Exceptions are swallowed, so cancelling while a connect is still in progress does
            // not break Back or Close.
            moxiHelper.Disconnect();
        }
        catch
        {
            // work like connect process is not finish
        }

    }
    /// <summary>
    /// May run on a device callback thread. isConnecting is cleared at once, and everything that
    /// touches the UI is queued through MainThreadHandler.
    /// </summary>
    private void OnDeviceConnected(MoxiEnum.MoxiConnectionCode code, MoxiEnum.MoxiPosition[] positions)
    {
        Debug.Log($"OnDeviceConnected {code}");
        isConnecting = false;
        MainThreadHandler.AddRunOnUiAction(() =>
        {
            string message = "";
            if (_isDeviceAuto)
            {
                // AUTO fallback: keep Next disabled, queue one Wi-Fi attempt and return without
                // showing an error. _isDeviceAuto is cleared, so a second NoDevice is reported
                // normally.
                if (code == MoxiEnum.MoxiConnectionCode.Error_NoDevice)
                {
                    isConnecting = true;   // until Wi-Fi answers
                    MainThreadHandler.AddRunOnUiAction(() =>
                    {
                        StartConnectDeviceWifi();
                    });
                    _isDeviceAuto = false;
                    return;
                }
            }
            _isDeviceAuto = false;
            switch (code)
            {
                case MoxiEnum.MoxiConnectionCode.Success:
                    // Success moves step 2 to step 3, the connected view.
                    NextStep();
                    break;
                case MoxiEnum.MoxiConnectionCode.Error_DeviceSensorCheckFail:
                    string timeoutPosition = "";
                    if (positions != null)
                    {
                        foreach (var p in positions)
                        {
                            // Each position's int value indexes R.rstring.position; names are
                            // joined with trailing spaces.
                            timeoutPosition += (R.rstring.position[(int)p] + " ");
                        }
                    }
                    message = string.Format(R.rstring.error_connect_fail_code_2, (int)code, timeoutPosition);
                    break;
                case MoxiEnum.MoxiConnectionCode.Error_DeviceCrash:
                    string liveModeErrorPosition = "";
                    if (positions != null)
                    {
                        foreach (var p in positions)
                        {
                            liveModeErrorPosition += (R.rstring.position[(int)p] + " ");
                        }
                    }
                    message = string.Format(R.rstring.error_connect_fail_code_2, (int)code, liveModeErrorPosition);
                    break;
                default:
                    message = string.Format(R.rstring.error_connect_fail, (int)code);
                    break;
            }
            if (message != "")
            {
                ShowErrorMessage(message);
            }
            _isDeviceAuto = false;

        });
    }

    private void OnDeviceDisconnected()
    {
        // Only reports drops the user did not request through Disconnect.
        if (userDisconnect == false)
        {
            ShowErrorMessage(R.rstring.error_device_disconnect);
        }
    }

    private void DeviceConnectUpdate()
    {
        if (ui == null)
        {
            return;
        }
        // Next is clickable when no connect is pending, or as Retry while in error.
        ui.SetNextButtonEnable((isConnecting == false || isError) ? true : false);

        // The condition simplifies to: hide Back on step 1 or while in error, in either mode.
        ui.SetBackButtonActive((SetupStep == 1 && isSetupMode == true) ||
             (isSetupMode == false && SetupStep == 1) || isError ? false : true);
        if (isSetupMode)
        {
            ui.SetNextButtonText(R.rstring.button_next);
        }
        else
        {
            if (SetupStep == 3)
            {
                // Outside setup mode, step 3 becomes the final step: Next reads Finish and is
                // enabled only while a link exists, or for Retry.
                ui.SetNextButtonEnable((MoxiEnum.DeviceLinkStatus)moxiHelper.GetCurrentLink() != MoxiEnum.DeviceLinkStatus.NoLink || isError);
                ui.SetNextButtonText(R.rstring.button_finish);
            }
            else
            {
                ui.SetNextButtonText(R.rstring.button_next);
            }
        }
        if (isError)
        {
            ui.SetNextButtonText(R.rstring.button_retry);
        }

        // Step 2 animates progress. Step 3 refreshes the link and MOTi status each frame while
        // connected.
        switch (SetupStep)
        {
            case 2:
                ui.ProgressAnim();
                break;
            case 3:
                if (moxiHelper.IsConnected)
                {
                    ui.UpdateMOXIStatus((MoxiEnum.DeviceLinkStatus)moxiHelper.GetCurrentLink());
                    ui.UpdateMotiStatus(moxiHelper.GetCurrentMOTiLink());
                }
                break;
        }

    }
    #endregion
    #region 2.Calibration

    public void CalibrationPrepare()
    {
        ui.ShowCalibrationStartView();
    }
    public void StopCalibration()
    {
        // The flag is cleared before the device call so that Close and SetupBack don't stop
        // calibration twice.
        isCalibrating = false;

        moxiHelper.StopCalibration();
    }
    /// <summary>
    /// Reads the current link to decide which groups must calibrate; All enables both upper and
    /// lower. Example: link Upper with MOTi bytes {0,5} gives upper true, lower false and wearable
    /// true, because one byte is non-zero.
    /// </summary>
    private void InitCalibrationUI()
    {
        var curPart = (MoxiEnum.DeviceLinkStatus)moxiHelper.GetCurrentLink();
        enableUpper = (curPart == MoxiEnum.DeviceLinkStatus.All || curPart == MoxiEnum.DeviceLinkStatus.Upper);
        enableLower = (curPart == MoxiEnum.DeviceLinkStatus.All || curPart == MoxiEnum.DeviceLinkStatus.Lower);
        enableWearable = moxiHelper.GetCurrentMOTiLink().Count((byte b) => b != 0) > 0;
        ui.InitCalibrationStatus(curPart, moxiHelper.GetCurrentMOTiLink());
    }
    private void CalibrationStart()
    {
        // The status map is cleared before StartCalibration, so results from a previous run cannot
        // complete this one at once.
        isCalibrating = true;
        InitCalibrationUI();
        status.Clear();
        ui.ShowCalibratingView();
        moxiHelper.StartCalibration();
    }
    private void CalibrationFinish()
    {
        ui.ShowCalibratedView();
    }

    private void OnCalibrationStatusChange(Dictionary<MoxiEnum.MoxiPosition, bool> status)
    {
        // Replaces the map reference, unlike onMoxiCalibrationResponse, which writes into the
        // current map.
        this.status = status;
    }
    private void CalibrationUpdate()
    {
        if (ui == null)
        {
            return;
        }
        // Next stays disabled while calibrating; CalibrationUpdate re-enables it by clearing
        // isCalibrating when everything reports done.
        ui.SetNextButtonEnable((isCalibrating == false || isError) ? true : false);


        // Back shows in setup mode or after step 1, and hides while in error.
        ui.SetBackButtonActive((isSetupMode == true || SetupStep != 1) && isError == false ? true : false);
        if (isSetupMode)
        {
            ui.SetNextButtonText(R.rstring.button_next);
        }
        else
        {
            if (SetupStep == 3)
            {
                ui.SetNextButtonText(R.rstring.button_finish);
            }
            else
            {
                ui.SetNextButtonText(R.rstring.button_next);
            }
        }
        if (isError)
        {
            ui.SetNextButtonText(R.rstring.button_retry);
        }


        // Polled only at step 2. Every required position must be present and true; a missing key
        // fails the check and breaks out of that group's loop. Example: all positions from Chest
        // to RightArm are true, but Hip is absent with lower enabled, so allStatus stays false.
        if (SetupStep == 2 && status != null && ui != null)
        {
            ui.UpdateSensorStatus(status);
            bool allStatus = true;
            if (enableUpper)
            {
                // Relies on the upper-body positions being contiguous enum values from Chest to
                // RightArm; the same holds for Hip to RightThigh below.
                for (int i = (int)MoxiEnum.MoxiPosition.Chest; i <= (int)MoxiEnum.MoxiPosition.RightArm; i++)
                {
                    if (status.ContainsKey((MoxiEnum.MoxiPosition)i))
                    {
                        allStatus &= status[(MoxiEnum.MoxiPosition)i];
                    }
                    else
                    {
                        allStatus = false;
                        break;
                    }
                }
            }
            if (enableLower)
            {
                for (int i = (int)MoxiEnum.MoxiPosition.Hip; i <= (int)MoxiEnum.MoxiPosition.RightThigh; i++)
                {
                    if (status.ContainsKey((MoxiEnum.MoxiPosition)i))
                    {
                        allStatus &= status[(MoxiEnum.MoxiPosition)i];
                    }
                    else
                    {
                        allStatus = false;
                        break;
                    }
                }
            }
            if (enableWearable)
            {
                // Each non-zero MOTi link byte is used directly as a MoxiPosition to check; zero
                // entries are skipped.
                for (int i = 0; i < moxiHelper.GetCurrentMOTiLink().Length; i++)
                {
                    var pos = moxiHelper.GetCurrentMOTiLink()[i];
                    if (pos != 0)
                    {
                        if (status.ContainsKey((MoxiEnum.MoxiPosition)pos))
                        {
                            allStatus &= status[(MoxiEnum.MoxiPosition)pos];
                        }
                        else
                        {
                            allStatus = false;
                            break;
                        }
                    }
                }
            }

            if (allStatus && isCalibrating == true)
            {
                // isCalibrating is cleared before NextStep, so completion fires once; step 3 shows
                // the calibrated view.
                isCalibrating = false;
                NextStep();
            }
        }
    }


    #endregion
    #region 3. Motion Capture
    public void MocapInitializationPrepare()
    {
        ui.ShowMocapInitializationStartView();
    }
    public void StopMocap()
    {
        // Clears both flags, so MocapUpdate re-enables Next, and the raw-data mode returns to off.
        isInitializing = false;
        isMocap = false;
        moxiHelper.StopMocap();
        enableMxRawData = false;
    }
    private void MocapInitializationStart()
    {

        // isInitializing keeps Next disabled until onMoxiStartMocapDataResponse reaches
        // OnInitializationFinish.
        isInitializing = true;
        ui.ShowMocapInitializingView();
        moxiHelper.StartMocap();
    }
    private void MocapInitializationFinish()
    {
        if (result != null)
        {
            // This is reached through NextStep from a device callback, so the view update is
            // queued for the UI thread.
            MainThreadHandler.AddRunOnUiAction(() => { ui.ShowMocapInitializationFinishView((MoxiEnum.InitializationResult)result); });
        }
    }

    /// <summary>
    /// Marks mocap as running, stores the result for step 3, and advances from step 2 to step 3.
    /// </summary>
    private void OnInitializationFinish(MoxiEnum.InitializationResult result)
    {
        isInitializing = false;
        isMocap = true;
        this.result = result;
        NextStep();
    }
    private void MocapUpdate()
    {
        if (ui == null)
        {
            return;
        }
        // Same enable rule as the other stages: blocked while initialising unless the button is
        // acting as Retry.
        ui.SetNextButtonEnable((isInitializing == false || isError) ? true : false);

        // Back is hidden at step 1 outside setup mode and hidden while in error.
        if (isSetupMode == true || SetupStep != 1)
        {
            ui.SetBackButtonActive(isError ? false : true);
        }
        else
        {
            ui.SetBackButtonActive(false);
        }


        if (isSetupMode)
        {
            if (SetupStep == 3)
            {
                ui.SetNextButtonText(R.rstring.button_finish);
            }
            else
            {
                ui.SetNextButtonText(R.rstring.button_next);
            }
        }
        else
        {

            if (SetupStep == 3)
            {

                ui.SetNextButtonText(R.rstring.button_finish);
            }
            else
            {
                ui.SetNextButtonText(R.rstring.button_next);

            }
        }
        if (isError)
        {
            ui.SetNextButtonText(R.rstring.button_retry);
        }
    }
    #endregion

    #region Connect Error
    /// <summary>
    /// Error Display Function
    /// This can be used in calibration too.
    /// </summary>
    /// <param name="errorMessage"></param>
    public void ShowErrorMessage(string errorMessage)
    {
        // isError is set at once, so the mocap start response is ignored and the update methods
        // show Retry. Only the UI work is queued.
        isError = true;

        MainThreadHandler.AddRunOnUiAction(()=>
        {
            // Rebuilding the panel discards the current step's view and rewires the buttons, so
            // Next then runs ErrorRetry.
            InitUI();
            ui.SetNextButtonText(R.rstring.button_retry);
            ui.SetNextButtonEnable(isError);
            ui.ShowErrorMessage(errorMessage);
        });
        
    }

    private void OnMoxiError(MoxiEnum.MoxiErrorCode code, MoxiEnum.MoxiPosition[] errorPos)
    {

        switch (code)
        {
            // These two codes are ignored and raise no error panel.
            case MoxiEnum.MoxiErrorCode.ERROR_PALAYING_RECORD:
            case MoxiEnum.MoxiErrorCode.ERROR_UDP_DONT_RECEIVE:
                {
                    break;
                }
            default:
                {
                    string strMessage;
                    if (errorPos != null && errorPos.Length > 0)
                    {
                        string strPos = "";
                        foreach (MoxiEnum.MoxiPosition pos in errorPos)
                            strPos += R.rstring.position[(int)pos] + ",";
                        // Removes the trailing comma. Example: two positions give "A,B," and
                        // become "A,B".
                        strPos = strPos.Substring(0, strPos.Length - 1);
                        strMessage = string.Format(R.rstring.error_msg_1, (int)code, strPos);
                    }
                    else
                    {
                        strMessage = string.Format(R.rstring.error_msg_2, (int)code);
                    }
                    ShowErrorMessage(strMessage);

                }
                break;
        }

    }

    #endregion

    #region MOXI API EventHandling
    public void onMoxiConnectionResponse(MOXIController ctrl, eConnectionCode connectionCode)
    {
        Debug.Log(string.Format("Channel : {0} ,onMoxiConnectionResponse {1}", ctrl.GetChannelID(), connectionCode));
        // BL_MODE and TRANSPONDER_BL_MODE open the repair dialog for Left and Right respectively,
        // instead of counting as connection results.
        if (connectionCode == eConnectionCode.BL_MODE)
        {
            ui.ShowRepairDialog((int)TargetDeviceType.Left);
        }
        else if (connectionCode == eConnectionCode.TRANSPONDER_BL_MODE)
        {
            ui.ShowRepairDialog((int)TargetDeviceType.Right);
        }
        else
        {
            if (connectionCode == eConnectionCode.DISCONNECTED)
            {
                // A drop is reported only on a non-zero channel and when no connect is pending;
                // OnDeviceDisconnected also skips user disconnects.
                if (ctrl.GetChannelID() != 0 && isConnecting == false)
                {
                    OnDeviceDisconnected();
                }
            }
            else if (connectionCode == eConnectionCode.CONNECTED)
            {
                // Cleared here as well as in OnDeviceConnected, so the Next button unlocks even
                // before the queued UI action runs.
                isConnecting = false;
                OnDeviceConnected(MoxiEnum.MoxiConnectionCode.Success, null);
            }
        }
    }

    public void onCheckDeviceResponse(MOXIController ctrl, byte linkStatus)
    {
        eBodyLinkedType link = (eBodyLinkedType)linkStatus;
        Debug.Log(string.Format("onCheckDeviceResponse {0}", link));
        // Stores the reported body link on the controller.
        ctrl.SetCurrentLinkedBody(link);
    }

    public void onMoxiCalibrationResponse(MOXIController ctrl, byte linkStatus, int nIMU, bool isOK)
    {
        // Refreshes positions 1 through 17 from ctrl.IsDeviceCalibration into the shared status
        // map that CalibrationUpdate checks each frame.
        for (int i = 1; i <= 17; ++i)
        {
            status[(MoxiEnum.MoxiPosition)i] = ctrl.IsDeviceCalibration(i);
        }
    }

    public void onMoxiStartMocapDataResponse(MOXIController ctrl, bool isDeviceOK, int result)
    {
        // Once an error is shown, a late start response does not advance the steps behind the
        // error panel.
        if (!isError)
        {
            OnInitializationFinish((MoxiEnum.InitializationResult)result);
        }
    }

    public void onMoxiErrorResponse(MOXIController ctrl, int iErrorType, int iErrorDataSize, byte[] errorData)
    {
        Debug.Log(string.Format("onMoxiErrorResponse {0} {1} {2}", iErrorType, iErrorDataSize, errorData.Length));
        // A two-byte payload is decoded as device type plus index. Any other size goes to the V2
        // position decoder together with the error type.
        if (iErrorDataSize == 2)
        {
            OnMoxiError((MoxiEnum.MoxiErrorCode)iErrorType, MOXIVistaUtil.GetSensorPosition((MoxiEnum.MoxiDeviceType)errorData[0], errorData[1]));
        }
        else
        {
            OnMoxiError((MoxiEnum.MoxiErrorCode)iErrorType, MOXIVistaUtil.GetSensorPositionV2(iErrorType, iErrorDataSize, errorData));
        }
    }
    #endregion
}
