/*
 * Runs a staged device wizard over a UI instantiated from a prefab: connect a MOXI device,
 * calibrate its sensors, then start motion capture or raw motion, all through
 * MoxiManager.Instance. SetupStage and SetupStep hold the position; Setup dispatches to the
 * stage's step action and installs that stage's per-frame update delegate, which Update calls to
 * refresh button state and watch progress. UI buttons call NextStep, BackStep and Close, while
 * MoxiManager events, subscribed for the component's lifetime, advance steps or raise errors. In
 * setup mode NextStage chains the stages; otherwise one stage runs and then Finish. Any error
 * turns Next into Retry, which disconnects and restarts at connection step 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using UnityEngine;
using UnityEngine.Serialization;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

/// <summary>
/// Each stage uses steps 1 to 4: prepare view, start the operation, show its result, then close the
/// panel and move on.
/// </summary>
public class MoxiSetupController : MonoBehaviour
{
    /// <summary>
    /// Must carry a MOXI2SetupUI component; InitUI instantiates a fresh copy on every Start call.
    /// </summary>
    public GameObject SetupUIPrefab;
    /// <summary>
    /// Live UI instance, or null when no wizard is open; IsRunning and every stage update method
    /// test it.
    /// </summary>
    private MOXI2SetupUI ui;

    public Transform uiAnchor;

    public GameObject targetAvatar;
    /// <summary>
    /// When set, NextStage, BackStage and SetupBack step over the Calibration stage in both
    /// directions.
    /// </summary>
    public bool bSkipCalibration;
    
    /// <summary>
    /// Set only by FinishSetup and cleared only by StartSetup, so the other Start methods leave an
    /// earlier true value in place.
    /// </summary>
    [HideInInspector]
    public bool isFinishSetup;
    /// <summary>
    /// Read through MoxiLanguageController on each access, so the current language's strings are
    /// used.
    /// </summary>
    private ResourceString rstring
    {
        get { return MoxiLanguageController.Rstring; }
    }


    /// <summary>
    /// Set through SetupDelegateFunction; each is null-checked before it is called.
    /// </summary>
    private SetupFinishedDelegate finishDelegate;
    private InitUICallback initUICB;
    private CloseUICallback closeUICB;
    
    /// <summary>
    /// Call before a Start method, otherwise InitUI runs without the init callback for that UI
    /// instance.
    /// </summary>
    public void SetupDelegateFunction(SetupFinishedDelegate func, InitUICallback initFunc, CloseUICallback closeFunc)
    {
        finishDelegate = func;
        initUICB = initFunc;
        closeUICB = closeFunc;
    }

    public bool IsFinishSetup()
    {
        return isFinishSetup;
    }

    /// <summary>
    /// Stage moves use ++ and --, so they depend on the enum's numeric order.
    /// </summary>
    public SetupStageType SetupStage { get; private set; }
    private SetupUpdateDelegate stageUpdate; // Variable for Delegate Function
    /// <summary>
    /// Reaches 0 only briefly inside BackStep, where SetupBack reads it as "go to the previous
    /// stage".
    /// </summary>
    public int SetupStep { get; private set; }

    /// <summary>
    /// True only after StartSetup; decides whether NextStage chains to the next stage or jumps
    /// straight to Finish.
    /// </summary>
    private bool isSetupMode = false;
    /// <summary>
    /// Lets OnDeviceDisconnected tell a disconnect this class requested from one the device
    /// reported on its own.
    /// </summary>
    private bool userDisconnect;

    /// <summary>
    /// True while AUTO mode is trying USB, so a later Error_NoDevice report falls back to Wi-Fi
    /// instead of showing an error.
    /// </summary>
    private bool _isDeviceAuto;
    private MoxiConnectionMode connectionMode;
    [HideInInspector]
    public bool isConnecting;
    [HideInInspector]
    public bool isCalibrating;

    /// <summary>
    /// These three are filled by InitCalibrationUI and pick the sensor groups CalibrationUpdate
    /// waits for.
    /// </summary>
    private bool enableUpper;
    private bool enableLower;
    private bool enableWearable;

    /// <summary>
    /// Last per-position calibration flags pushed by MoxiManager; it is not cleared between runs.
    /// </summary>
    private Dictionary<MoxiEnum.MoxiPosition, bool> status;

    [HideInInspector]
    public bool isMocap;
    [HideInInspector]
    public bool isInitializing;    
    [HideInInspector]
    public bool enableMxRawData = false;

    /// <summary>
    /// Null until OnInitializationFinish stores a result; MocapInitializationFinish shows nothing
    /// while it is null.
    /// </summary>
    private MoxiEnum.InitializationResult?  result;

    public bool IsRunning => ui != null;

    /// <summary>
    /// Subscribing here and unsubscribing in OnDestroy limits device events to the component's
    /// lifetime.
    /// </summary>
    private void Awake()
    {
        InitCallback();
    }

    private void OnDestroy()
    {
        ClearCallback();
    }

    /// <summary>
    /// Null after Finish, so the per-frame stage logic stops.
    /// </summary>
    private void Update()
    {
        stageUpdate?.Invoke();
    }

    /// <summary>
    /// Set by ShowErrorMessage; while true, Next acts as Retry and Back is hidden.
    /// </summary>
    private bool isError = false;
    private void InitCallback()
    {
        MoxiManager.Instance.onConnected += OnDeviceConnected;
        MoxiManager.Instance.onDisconnected += OnDeviceDisconnected;
        MoxiManager.Instance.onCalibrationStatusChange += OnCalibrationStatusChange;
        MoxiManager.Instance.onInitializationFinish += OnInitializationFinish;
        MoxiManager.Instance.onMoxiError += OnMoxiError;
    }

    private void ClearCallback()
    {
        MoxiManager.Instance.onConnected -= OnDeviceConnected;
        MoxiManager.Instance.onDisconnected -= OnDeviceDisconnected;
        MoxiManager.Instance.onCalibrationStatusChange -= OnCalibrationStatusChange;
        MoxiManager.Instance.onInitializationFinish -= OnInitializationFinish;
        MoxiManager.Instance.onMoxiError -= OnMoxiError;
    }

    /// <summary>
    /// Full wizard from connection step 1; InitUI first replaces any UI left open.
    /// </summary>
    public void StartSetup(MoxiConnectionMode connectionMode)
    {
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
    /// Same entry as StartSetup but with setup mode off, so after connection step 4 the wizard goes
    /// to Finish.
    /// </summary>
    public void StartDeviceConnection(MoxiConnectionMode connectionMode)
    {
        this.connectionMode = connectionMode;
        isError = false;
        isSetupMode = false;
        InitUI();
        SetupStage = SetupStageType.ConnectDevice;
        SetupStep = 1;
        Setup();
    }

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
    /// StartMocap and StartRawMotion differ only in enableMxRawData, which decides the MoxiManager
    /// calls at start and stop.
    /// </summary>
    public void StartMocap()
    {
        isError = false;
        isSetupMode = false;
        enableMxRawData = false;
        InitUI();
        SetupStage = SetupStageType.MotionCapture;
        SetupStep = 1;
        Setup();
    }
    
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

    /// <summary>
    /// Installs the update delegate before running the step action, so the next frame's Update
    /// matches the new stage. The Null stage matches no case and does nothing.
    /// </summary>
    private void Setup()
    {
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
        }
        
    }

    /// <summary>
    /// Runs after BackStep has decremented the step. Step 0 means Back was pressed on step 1, so
    /// the previous stage's result view at step 3 is shown again without redoing it. Any other step
    /// stops the stage's running operation and returns to step 1. Example: Calibration step 1, Back
    /// gives step 0, then ConnectDevice step 3, and Setup shows ConnectionFinish.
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
                // Arriving from MotionCapture with calibration skipped: move back one more stage
                // and recurse. The step stays 3, so the recursion leaves it alone and
                // ConnectDevice step 3 is shown.
                if (bSkipCalibration && SetupStep == 3)
                {
                    SetupStage--;
                    SetupBack();
                    break;
                }
                if (SetupStep != 3)
                {
                    StopCalibration();
                    SetupStep = 1;
                }
                break;
            case SetupStageType.MotionCapture:

                if (SetupStep != 3)
                {
                    StopMocap();
                    SetupStep = 1;
                }
                break;
        }
    }

    #region Stage Flow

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
            // Stays on step 4 with an error if no link remains, so Next becomes Retry instead of
            // advancing.
            case 4:
                if (MoxiManager.Instance.DeviceLinkStatus == MoxiEnum.DeviceLinkStatus.NoLink)
                {
                    ShowErrorMessage(rstring.error_no_device);
                    return;
                }
                ui.CloseDeviceConnectionPanel();
                NextStage();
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
        }
        
    }

    /// <summary>
    /// Destroys the UI before raising the flag and the finish delegate, so the callback sees
    /// IsRunning false.
    /// </summary>
    private void FinishSetup()
    {
        CloseUI();
        isFinishSetup = true;
        if (finishDelegate != null)
        {
            finishDelegate();
        }
    }

    /// <summary>
    /// CloseUI first fires closeUICB for any previous instance. The new UI is placed at the anchor
    /// and handed to initUICB before its buttons are wired.
    /// </summary>
    private void InitUI()
    {
        CloseUI();
        ui = Object.Instantiate(SetupUIPrefab).GetComponent<MOXI2SetupUI>();
        ui.SetResourceString(rstring);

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
        // Close stops whatever is running; after CloseUI, the still-installed update delegate
        // returns early because ui is null.
        ui.SetOnClickCloseButtonEvent(() =>
        {
            Close();
            CloseUI();
        });
        ui.SetOnClickBackButtonEvent(BackStep);
        // In error state, ErrorRetry restarts from connection step 1 and then clears the flag and
        // the message.
        ui.SetOnClickNextButtonEvent(() =>
        {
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
    }

    /// <summary>
    /// With no UI open it only resets ui to null.
    /// </summary>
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

    /// <summary>
    /// Stops each operation its flag marks as active, then clears all flags, the error included.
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
    /// The decrement must come before SetupBack, which reads step 0 as a stage boundary.
    /// </summary>
    public void BackStep()
    {
        SetupStep--;
        SetupBack();
        Setup();
    }

    public void NextStep()
    {
        SetupStep++;
        Setup();
    }

    public void BackStage()
    {
        SetupStage--;
        if (bSkipCalibration && SetupStage == SetupStageType.Calibration)
        {
            SetupStage--;
        }
        Setup();
    }

    /// <summary>
    /// Example in setup mode with calibration skipped: ConnectDevice becomes Calibration, then
    /// MotionCapture. Outside setup mode any stage goes straight to Finish.
    /// </summary>
    public void NextStage()
    {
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
    /// Stops the current stage's operation, then disconnects and restarts at connection step 1 with
    /// the stored connectionMode. A run begun with StartCalibration that hits an error therefore
    /// resumes at device connection.
    /// </summary>
    public void ErrorRetry()
    {
        switch (SetupStage)
        {
            case SetupStageType.Calibration:
                StopCalibration();
                break;
            case SetupStageType.MotionCapture:
                StopMocap();
                break;
        }
        Disconnect();
        SetupStage = SetupStageType.ConnectDevice;
        SetupStep = 1;
        Setup();
    }

    #endregion

    #region  Device Connection

    public void ConnectionPrepare()
    {
        ui.SetConnectionMode(connectionMode);
        ui.ShowConnectionSelectorView();
    }

    /// <summary>
    /// Clearing userDisconnect lets unexpected drops be reported; isConnecting keeps Next disabled
    /// until OnDeviceConnected.
    /// </summary>
    public void ConnectionStart()
    {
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
        }
    }

    public void ConnectionFinish()
    {
        ui.ShowConnectedView();
    }

    /// <summary>
    /// A thrown exception is treated as "no device". _isDeviceAuto is false here, so
    /// OnDeviceConnected shows the generic connection error.
    /// </summary>
    private void StartConnectDeviceUsb()
    {
        try
        {
            MoxiManager.Instance.ConnectUsbDevice();
            ui.ShowConnectingView(true);
        }
        catch (Exception e)
        {
            Debug.LogError("USB Mode Only Support on Windows");
            OnDeviceConnected(MoxiEnum.MoxiConnectionCode.Error_NoDevice, null);
        }
    }

    private void StartConnectDeviceWifi()
    {
        try
        {
            MoxiManager.Instance.ConnectWifiDevice();
            ui.ShowConnectingView(false);
        }
        catch (Exception e)
        {
            ShowErrorMessage(rstring.error_connect_wifi_fail);
        }
    }

    /// <summary>
    /// If the USB call throws, Wi-Fi is tried at once. If it starts, _isDeviceAuto stays set so a
    /// later Error_NoDevice report triggers Wi-Fi instead.
    /// </summary>
    private void StartConnectDeviceAuto()
    {
        try
        {
            MoxiManager.Instance.ConnectUsbDevice();
            _isDeviceAuto = true;
            ui.ShowConnectingView(true);
        }
        catch
        {
            StartConnectDeviceWifi();
        }
    }

    /// <summary>
    /// userDisconnect is set before the call so the resulting disconnect event shows no error;
    /// exceptions from MoxiManager are ignored.
    /// </summary>
    private void Disconnect()
    {
        userDisconnect = true;
        isConnecting = false;
        ui.CloseDeviceConnectionPanel();
        try
        {
            MoxiManager.Instance.Disconnect();
        }
        catch
        {
        }
    }


    /// <summary>
    /// isConnecting is cleared at once, but the rest is queued through MainThreadHandler because it
    /// touches the UI. On Success, NextStep moves from step 2 to the connected view at step 3.
    /// </summary>
    private void OnDeviceConnected(MoxiEnum.MoxiConnectionCode code, MoxiEnum.MoxiPosition[] positions)
    {
        Debug.Log("OnDeviceConnected " + code);
        isConnecting = false;
        MainThreadHandler.AddRunOnUiAction(() =>
        {
            string errorMessage = "";

            if (_isDeviceAuto && code == MoxiEnum.MoxiConnectionCode.Error_NoDevice)
            {
                // Set again because it was just cleared above; it keeps Next disabled while Wi-Fi
                // is tried in a separate queued action.
                isConnecting = true;   // until Wi-Fi answers
                MainThreadHandler.AddRunOnUiAction(StartConnectDeviceWifi);
                _isDeviceAuto = false;
                return;
            }

            _isDeviceAuto = false;
            switch (code)
            {
                case MoxiEnum.MoxiConnectionCode.Success:
                    NextStep();
                    break;
                case MoxiEnum.MoxiConnectionCode.Error_DeviceSensorCheckFail:
                    // Each position value indexes rstring.position; for example two positions give
                    // "nameA nameB " with a trailing space.
                    string timeoutPosition = "";
                    if (positions != null)
                    {
                        foreach (var position in positions)
                        {
                            timeoutPosition += rstring.position[(int)position] + " ";
                        }
                    }

                    errorMessage = string.Format(rstring.error_connect_fail_code_2, (int)code, timeoutPosition);
                    break;
                case MoxiEnum.MoxiConnectionCode.Error_DeviceCrash:
                    string liveModeErrorPosition = "";
                    if (positions != null)
                    {
                        foreach (var position in positions)
                        {
                            liveModeErrorPosition += rstring.position[(int)position] + " ";
                        }
                    }

                    errorMessage = string.Format(rstring.error_connect_fail_code_2, (int)code, liveModeErrorPosition);
                    break;
                default:
                    errorMessage = string.Format(rstring.error_connect_fail, (int)code);
                    break;
            }

            // An empty message means Success, which already advanced, so no error is shown.
            if (errorMessage != "")
            {
                ShowErrorMessage(errorMessage);
            }

            _isDeviceAuto = false;
        });
    }

    private void OnDeviceDisconnected()
    {
        if (!userDisconnect)
        {
            ShowErrorMessage(rstring.disconnect);
        }
    }

    /// <summary>
    /// Next is disabled while connecting unless an error is up, since Retry must stay clickable.
    /// </summary>
    private void DeviceConnectUpdate()
    {
        if (ui == null)
        {
            return;
        }

        ui.SetNextButtonEnable(!isConnecting || isError);
        // In both modes this reduces to SetupStep != 1 with no error showing.
        ui.SetBackButtonActive((SetupStep != 1 || !isSetupMode) && (isSetupMode || SetupStep != 1) && !isError);

        if (isSetupMode)
        {
            ui.SetNextButtonText(rstring.button_next);
        }
        else
        {
            if (SetupStep == 3)
            {
                // Outside setup mode, step 3 ends the wizard, so Finish is enabled only while some
                // link is present.
                ui.SetNextButtonEnable(MoxiManager.Instance.DeviceLinkStatus != MoxiEnum.DeviceLinkStatus.NoLink);
                ui.SetNextButtonText(rstring.button_finish);
            }
            else
            {
                ui.SetNextButtonText(rstring.button_next);
            }
        }

        if (isError)
        {
            ui.SetNextButtonText(rstring.button_retry);
        }

        switch (SetupStep)
        {
            case 2:
                ui.ProgressAnim();
                break;

            // Refreshes the link displays every frame while the connected view is shown.
            case 3:
                if (MoxiManager.Instance.IsDeviceConnected)
                {
                    ui.UpdateMOXIStatus(MoxiManager.Instance.DeviceLinkStatus);
                    ui.UpdateMotiStatus(MoxiManager.Instance.MotiLink);
                }

                break;
        }
    }

    #endregion

    #region  Calibration

    public void CalibrationPrepare()
    {
        InitCalibrationUI();
        ui.ShowCalibrationStartView();
    }

    public void StopCalibration()
    {
        isCalibrating = false;
        MoxiManager.Instance.StopCalibration();
    }

    /// <summary>
    /// Link status All enables both body groups; wearables count as present if any MotiLink entry
    /// is nonzero.
    /// </summary>
    private void InitCalibrationUI()
    {
        enableUpper = MoxiManager.Instance.DeviceLinkStatus == MoxiEnum.DeviceLinkStatus.All ||
                      MoxiManager.Instance.DeviceLinkStatus == MoxiEnum.DeviceLinkStatus.Upper;
        enableLower = MoxiManager.Instance.DeviceLinkStatus == MoxiEnum.DeviceLinkStatus.All ||
                      MoxiManager.Instance.DeviceLinkStatus == MoxiEnum.DeviceLinkStatus.Lower;
        enableWearable = MoxiManager.Instance.MotiLink.Count(b => b != 0) > 0;
        ui.InitCalibrationStatus(MoxiManager.Instance.DeviceLinkStatus, MoxiManager.Instance.MotiLink);
    }

    /// <summary>
    /// isCalibrating is set before the start call so CalibrationUpdate can advance once every
    /// required sensor reports done.
    /// </summary>
    private void CalibrationStart()
    {
        isCalibrating = true;
        ui.ShowCalibratingView();
        MoxiManager.Instance.StartCalibration();
    }

    private void CalibrationFinish()
    {
        ui.ShowCalibratedView();
        StopCalibration();
    }

    /// <summary>
    /// Replaces the stored reference; CalibrationUpdate reads it on the next frame.
    /// </summary>
    private void OnCalibrationStatusChange(Dictionary<MoxiEnum.MoxiPosition, bool> status)
    {
        this.status = status;
    }


    private void CalibrationUpdate()
    {
        if (ui == null)
        {
            return;
        }

        ui.SetNextButtonEnable(!isCalibrating || isError);
        ui.SetBackButtonActive((isSetupMode || SetupStep != 1) && !isError);

        if (isSetupMode)
        {
            ui.SetNextButtonText(rstring.button_next);
        }
        else
        {
            if (SetupStep == 3)
            {
                ui.SetNextButtonText(rstring.button_finish);
            }
            else
            {
                ui.SetNextButtonText(rstring.button_next);
            }
        }

        if (isError)
        {
            ui.SetNextButtonText(rstring.button_retry);
        }


        if (SetupStep == 2)
        {
            if (status != null)
            {
                if (ui != null)
                    ui.UpdateSensorStatus(status);
                // ANDs the flags of every required position: Chest through RightArm and Hip
                // through RightThigh by enum order, plus each nonzero MotiLink value read as a
                // position. Each of these must be a key in status.
                bool isAllCalibrated = true;
                if (enableUpper)
                {
                    for (int i = (int)MoxiEnum.MoxiPosition.Chest; i <= (int)MoxiEnum.MoxiPosition.RightArm; i++)
                    {
                        isAllCalibrated &= status[(MoxiEnum.MoxiPosition) i];
                    }
                }

                if (enableLower)
                {
                    for (int i = (int)MoxiEnum.MoxiPosition.Hip; i <= (int)MoxiEnum.MoxiPosition.RightThigh; i++)
                    {
                        isAllCalibrated &= status[(MoxiEnum.MoxiPosition) i];
                    }
                }

                if (enableWearable)
                {
                    for (int i = 0; i < MoxiManager.Instance.MotiLink.Length; i++)
                    {
                        var link = MoxiManager.Instance.MotiLink[i];
                        if (link == 0)
                        {
                            continue;
                        }
                        isAllCalibrated &= status[(MoxiEnum.MoxiPosition)link];
                    }
                }

                // isCalibrating is cleared first so this fires once; NextStep then runs
                // CalibrationFinish at step 3.
                if (isAllCalibrated && isCalibrating)
                {
                    isCalibrating = false;
                    NextStep();
                }
            }
        }
    }

    #endregion

    #region Mocap

    public void MocapInitializationPrepare()
    {
        ui.ShowMocapInitializationStartView();
    }

    /// <summary>
    /// Stops whichever mode enableMxRawData names, then resets it to motion capture; StartRawMotion
    /// sets it again when needed.
    /// </summary>
    public void StopMocap()
    {
        isInitializing = false;
        isMocap = false;
        if (enableMxRawData)
        {
            MoxiManager.Instance.StopRawMotion();
        }
        else
        {
            MoxiManager.Instance.StopMotionCapture();
        }
        enableMxRawData = false;
    }

    /// <summary>
    /// isInitializing keeps Next disabled until OnInitializationFinish.
    /// </summary>
    private void MocapInitializationStart()
    {
        isInitializing = true;
        ui.ShowMocapInitializingView();
        if (enableMxRawData)
        {
            MoxiManager.Instance.StartRawMotion();
        }
        else
        {
            MoxiManager.Instance.StartMotionCapture();
        }
    }

    private void MocapInitializationFinish()
    {
        if (result != null)
        {
            // The result view is queued to the main thread; the cast is valid because result was
            // checked above.
            MainThreadHandler.AddRunOnUiAction(() => { ui.ShowMocapInitializationFinishView((MoxiEnum.InitializationResult)result); });
        }
    }

    /// <summary>
    /// Moves from step 2 to 3, where MocapInitializationFinish shows the stored result.
    /// </summary>
    private void OnInitializationFinish(MoxiEnum.InitializationResult result)
    {
        isInitializing = false;
        isMocap = true;
        this.result = result;
        NextStep();
    }

    /// <summary>
    /// Both branches set the same text: Finish at step 3, Next otherwise.
    /// </summary>
    private void MocapUpdate()
    {
        if (ui == null)
        {
            return;
        }

        ui.SetNextButtonEnable(!isInitializing || isError);
        ui.SetBackButtonActive((isSetupMode || SetupStep != 1) && !isError);

        if (isSetupMode)
        {
            if (SetupStep == 3)
            {
                ui.SetNextButtonText(rstring.button_finish);
            }
            else
            {
                ui.SetNextButtonText(rstring.button_next);
            }
        }
        else
        {
            if (SetupStep == 3)
            {
                ui.SetNextButtonText(rstring.button_finish);
            }
            else
            {
                ui.SetNextButtonText(rstring.button_next);
            }
        }

        if (isError)
        {
            ui.SetNextButtonText(rstring.button_retry);
        }
    }

    #endregion

    #region  Error

    /// <summary>
    /// The flag is set immediately, but the message is shown later on the main thread, and only if
    /// the UI still exists then.
    /// </summary>
    public void ShowErrorMessage(string errorMessage)
    {
        isError = true;
        MainThreadHandler.AddRunOnUiAction(() => 
        {
            if (ui != null)
            {
                ui.ShowErrorMessage(errorMessage);
            }
        });
    }

    /// <summary>
    /// Positions are joined with commas and the last comma is cut off by Substring; for example
    /// "a,b," becomes "a,b". Without positions a message showing only the code is used.
    /// </summary>
    private void OnMoxiError(MoxiEnum.MoxiDeviceType type, MoxiEnum.MoxiErrorCode code, MoxiEnum.MoxiPosition[] errorPos)
    {
        string errorMessage;
        if (errorPos != null)
        {
            string errorPosStr = "";
            foreach (var position in errorPos)
            {
                errorPosStr += rstring.position[(int) position] + ",";
            }

            errorMessage = string.Format(rstring.error_msg_1, (int)code, errorPosStr.Substring(0, errorPosStr.Length - 1));
        }
        else
        {
            errorMessage = string.Format(rstring.error_msg_2, (int)code);
        }
        ShowErrorMessage(errorMessage);
    }
    
    #endregion

    // Type Define

    public delegate void CloseUICallback(GameObject uiObject);
    /// <summary>
    /// Receives the new UI object after it is positioned and before its buttons are wired.
    /// </summary>
    public delegate void InitUICallback(GameObject uiObject);
    public delegate void SetupFinishedDelegate();
    private delegate void SetupUpdateDelegate();

    /// <summary>
    /// The order matters for stage ++ and --. Stepping back past ConnectDevice reaches Null, which
    /// Setup ignores.
    /// </summary>
    public enum SetupStageType
    {
        Null = 0,
        ConnectDevice = 1,
        Calibration = 2,
        MotionCapture = 3,
        Finish = 4
    }
}
