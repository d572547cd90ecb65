/*
 * Drives a three-stage device setup UI: connecting the device, calibrating it, and initializing
 * motion capture. Each stage has a parent panel with sub-panels, and the Show and Close methods
 * turn these on and off so at most one sub-panel of a stage is visible. Callers move the UI
 * between views and feed it link and sensor status, and they wire the shared close, back and next
 * buttons through the SetOnClick methods. Localized text comes from the ResourceString given to
 * SetResourceString, which must be set before any method that reads rstring. The mocap view
 * renders a far-off clone of an avatar through a dedicated camera into a render texture.
 */
using System.Collections.Generic;
using SYVEVO;
using UnityEngine;
using UnityEngine.UI;

public class MOXI2SetupUI : MonoBehaviour
{
    [Header("Device Conneciton")]
    public GameObject deviceConnectionPanel;

    [Header("Connection Selector")]
    public GameObject connectionSelectorPanel;
    public GameObject usbConnectionView;
    public GameObject wifiConnectionView;

    [Header("Connecting")] 
    public GameObject connectingPanel;
    public Image progressImg;
    
    [Header("Connected")]
    public GameObject connectedPanel;
    public AvatarStatusImage avatarStatusImage;
    public Sprite usbIcon;
    public Sprite wifiIcon;

    public Button closeButton;
    public Button backButton;
    public Button nextButton;
    public Image deviceIcon;

    private Text _backButtonLabel;
    private Text _nextButtonLabel;

    /// <summary>
    /// Chooses which connection views ShowConnectionSelectorView enables; stays at the enum's
    /// default until SetConnectionMode is called.
    /// </summary>
    private MoxiConnectionMode connectionMode;

    /// <summary>
    /// Stored by SetOnClickRepairButtonEvent and invoked only when the user confirms the repair
    /// dialog; it may stay null, and then confirming does nothing.
    /// </summary>
    private UnityEngine.Events.UnityAction<int> repairEvent;

    [Header("Calibration")]
    public GameObject calibrationPanel;
    
    [Header("Calibration Start")]
    public GameObject calibrationStartPanel;

    [Header("Calibrating")]
    public GameObject calibratingPanel;
    public AvatarStatusImage calibrationAvatarImage;    

    [Header("Calibration Finish")]
    public GameObject calibrationFinishPanel;

    [Header("Calibration Animate")]
    public Camera calibrationCamera;
    public RenderTexture calibrationRenderTexture;

    [Header("Mocap")]
    public GameObject mocapPanel;

    [Header("Mocap Initialization Start")]
    public GameObject mocapInitializationStartPanel;

    [Header("Mocap Initializing")]
    public GameObject mocapInitializingPanel;

    [Header("Mocap Initialization Finish")]
    public GameObject mocapInitializationFinishPanel;
    public Image resultIcon;
    public Text resultText;

    [Header("Mocap Setup Avatar Image")]
    public Camera avatarCamera;
    public LayerMask avatarLayer;
    public RenderTexture avatarRT;
    public RawImage avatarRawImage;
    public GameObject avatarObjectSource;
    /// <summary>
    /// Holds the clone made by ShowMocapAvatarView, not the source prefab; each new show destroys
    /// the previous clone first, so only one exists at a time.
    /// </summary>
    public GameObject _avatarObject;

    [Header("ErrorMessage")]
    public GameObject errorPanel;
    public Text errorText;

    /// <summary>
    /// Set only through SetResourceString; UpdateMOXIStatus, ShowMocapInitializationFinishView and
    /// RefreshText all dereference it.
    /// </summary>
    private ResourceString rstring;

    [Header("Text")]    
    public Text connectionSelectorTitleText;
    public Text connectionUsbModeText;
    public Text connectionWifiModeText;
    public Text connectionWifiModeS100Text;
    public Text connectingTitleText;
    public Text connectingText;
    public Text connectedTitleText;
    public Text connectedText;
    public Text repairText;
    public Text calibrationTitleText;
    public Text calibrationText;
    public Text calibratingTitleText;
    public Text calibratingText;
    public Text calibrationFinishTitleText;
    public Text calibrationFinishText;
    public Text mocapTitleText;
    public Text mocapStep1Text;
    public Text mocapStep2Text;
    public Text mocapStep3Text;
    public Text initializingTitleText;
    public Text initializingText;
    public Text mocapFinishTitleText;
    public Text accuracyTitleText;
    public Text errorTitleText;

    private enum DeviceType
    {
        Null,
        USB,
        Wifi
    }

    /// <summary>
    /// Write-only property: assigning it updates the device icon. Null hides the icon and clears
    /// its sprite, while USB and Wifi show it with the matching sprite.
    /// </summary>
    private DeviceType _nowDeviceType
    {
        set
        {
            switch (value)
            {
                case DeviceType.Null:
                    deviceIcon.sprite = null;
                    deviceIcon.gameObject.SetActive(false);
                    break;
                case DeviceType.USB:
                    deviceIcon.gameObject.SetActive(true);
                    deviceIcon.sprite = usbIcon;
                    break;
                case DeviceType.Wifi:
                    deviceIcon.gameObject.SetActive(true);
                    deviceIcon.sprite = wifiIcon;
                    break;
            }
        }
    }

    private void Awake()
    {
        // The labels are the first Text found under each button; the SetBack/NextButtonText
        // methods skip silently if none was found.
        _backButtonLabel = backButton?.GetComponentInChildren<Text>();
        _nextButtonLabel = nextButton?.GetComponentInChildren<Text>();
    }

    public void SetBackButtonText(string text)
    {
        if(!_backButtonLabel)
            return;
        
        _backButtonLabel.text = text;
    }

    public void SetNextButtonText(string text)
    {
        if(!_nextButtonLabel)
            return;
        
        _nextButtonLabel.text = text;
    }

    public void SetBackButtonActive(bool enable)
    {
        backButton.gameObject.SetActive(enable);
    }

    public void SetNextButtonEnable(bool enable)
    {
        nextButton.interactable = enable;
    }
    
    /// <summary>
    /// Assigns a fresh event object instead of calling AddListener on the existing one, so any
    /// earlier listener, including ones set in the Inspector, is dropped and only onClick remains.
    /// </summary>
    public void SetOnClickCloseButtonEvent(UnityEngine.Events.UnityAction onClick)
    {
        Button.ButtonClickedEvent clickEvent = new Button.ButtonClickedEvent();
        clickEvent.AddListener(onClick);
        closeButton.onClick = clickEvent;
    }

    public void SetOnClickBackButtonEvent(UnityEngine.Events.UnityAction onClick)
    {
        Button.ButtonClickedEvent clickEvent = new Button.ButtonClickedEvent();
        clickEvent.AddListener(onClick);
        backButton.onClick = clickEvent;
    }

    public void SetOnClickNextButtonEvent(UnityEngine.Events.UnityAction onClick)
    {
        Button.ButtonClickedEvent clickEvent = new Button.ButtonClickedEvent();
        clickEvent.AddListener(onClick);
        nextButton.onClick = clickEvent;
    }

    public void SetConnectionMode(MoxiConnectionMode connectionMode)
    {
        this.connectionMode = connectionMode;
    }

    public void SetOnClickRepairButtonEvent(UnityEngine.Events.UnityAction<int> onClick)
    {
        repairEvent = onClick;
    }

    /// <summary>
    /// Hides the connection stage and every one of its sub-panels; ShowErrorMessage relies on this
    /// to clear the stage.
    /// </summary>
    public void CloseDeviceConnectionPanel()
    {
        deviceConnectionPanel.SetActive(false);
        connectionSelectorPanel.SetActive(false);
        connectingPanel.SetActive(false);
        connectedPanel.SetActive(false);
    }

    public void ShowConnectionSelectorView()
    {
        // Hides the device icon, because no connection type has been picked yet on this view.
        _nowDeviceType = DeviceType.Null;

        deviceConnectionPanel.SetActive(true);
        connectionSelectorPanel.SetActive(true);
        connectingPanel.SetActive(false);
        connectedPanel.SetActive(false);

        // USB shows only the USB view, WIFI only the Wi-Fi view, and AUTO shows both; any other
        // mode leaves both views as they were.
        switch (connectionMode)
        {
            case MoxiConnectionMode.USB:
                usbConnectionView.SetActive(true);
                wifiConnectionView.SetActive(false);
                break;
            case MoxiConnectionMode.WIFI:
                usbConnectionView.SetActive(false);
                wifiConnectionView.SetActive(true);
                break;
            case MoxiConnectionMode.AUTO:
                usbConnectionView.SetActive(true);
                wifiConnectionView.SetActive(true);
                break;
        }
    }

    public void ShowConnectingView(bool isUSB = true)
    {
        deviceConnectionPanel.SetActive(true);
        connectingPanel.SetActive(true);
        connectionSelectorPanel.SetActive(false);
        connectedPanel.SetActive(false);
        _nowDeviceType = isUSB ? DeviceType.USB : DeviceType.Wifi;
    }

    /// <summary>
    /// Rotates the spinner by -60 degrees per second of frame time, so calling it once per frame
    /// turns it clockwise at 60°/s. At 30 fps each call turns it by -2 degrees.
    /// </summary>
    public void ProgressAnim()
    {
        progressImg.rectTransform.Rotate(0, 0, -60 * Time.deltaTime);
    }

    public void ShowRepairDialog(int deviceId)
    {
        // The lambda reads repairEvent when OK is clicked, not when the dialog is built, so a
        // handler set in between is the one that runs.
        new AlertDialog.Builder()
            .SetTitle(R.rstring.warnning)
            .SetMessage(R.rstring.error_repair_device)
            .SetPositiveButton(R.rstring.ok,()=>
            {
                repairEvent?.Invoke(deviceId);
            })
            .Show();        
    }

    public void ShowConnectedView()
    {
        deviceConnectionPanel.SetActive(true);
        connectedPanel.SetActive(true);
        connectionSelectorPanel.SetActive(false);
        connectingPanel.SetActive(false);
    }

    public void UpdateMOXIStatus(MoxiEnum.DeviceLinkStatus status)
    {
        avatarStatusImage.ChangeStatus(status);
        // Any status other than NoLink counts as connected for the text shown here.
        connectedText.text = status == MoxiEnum.DeviceLinkStatus.NoLink ? rstring.connection_wait_device : rstring.connection_successful;
    }

    public void UpdateMotiStatus(byte[] status)
    {
        avatarStatusImage.ChangeMotiLinkStatus(status);
    }

    public void CloseCalibrationPanel()
    {
        calibrationPanel.SetActive(false);
        calibrationStartPanel.SetActive(false);
        calibratingPanel.SetActive(false);
        calibrationFinishPanel.SetActive(false);
    }

    /// <summary>
    /// Shows the avatar's link position and the per-sensor positions from the given status arrays
    /// before calibration begins.
    /// </summary>
    public void InitCalibrationStatus(MoxiEnum.DeviceLinkStatus status, byte[] motiStatus)
    {
        calibrationAvatarImage.ShowPositionByLink(status);
        calibrationAvatarImage.ShowPositionMoti(motiStatus);
    }

    public void ShowCalibrationStartView()
    {
        calibrationPanel.SetActive(true);
        calibrationStartPanel.SetActive(true);
        calibratingPanel.SetActive(false);
        calibrationFinishPanel.SetActive(false);
    }

    public void ShowCalibratingView()
    {
        calibrationPanel.SetActive(true);
        calibratingPanel.SetActive(true);
        calibrationStartPanel.SetActive(false);
        calibrationFinishPanel.SetActive(false);
    }

    /// <summary>
    /// Marks each position in the map Active when its value is true and Disable when false;
    /// positions missing from the map keep their current state.
    /// </summary>
    public void UpdateSensorStatus(Dictionary<MoxiEnum.MoxiPosition, bool> status)
    {
        // Loops over a copy so that the loop does not enumerate the caller's dictionary directly.
        var cloneStatus = new Dictionary<MoxiEnum.MoxiPosition, bool>(status);
        foreach (var kv in cloneStatus)
        {
            if (kv.Value)
            {
                calibrationAvatarImage.ChangeStatus(kv.Key, AvatarStatusImage.AvatarStatus.Active);
            }
            else
            {
                calibrationAvatarImage.ChangeStatus(kv.Key, AvatarStatusImage.AvatarStatus.Disable);
            }
        }
        cloneStatus.Clear();
        cloneStatus = null;
    }

    public void ShowCalibratedView()
    {
        calibrationPanel.SetActive(true);
        calibrationFinishPanel.SetActive(true);
        calibrationStartPanel.SetActive(false);
        calibratingPanel.SetActive(false);
    }

    /// <summary>
    /// Only stores the source and turns the preview camera off; the clone is built later by
    /// ShowMocapAvatarView, which ShowMocapInitializingView calls.
    /// </summary>
    public void InitMocapAvatar(GameObject avatarObject)
    {
        avatarObjectSource = avatarObject;
        if (avatarCamera != null)
        {
            avatarCamera.enabled = false;
        }
    }

    public void ShowMocapAvatarView()
    {
        // Removes any clone left from an earlier call so repeated calls don't stack avatars.
        if (_avatarObject != null)
        {
            Destroy(_avatarObject);
            _avatarObject = null;
        }
        
        if (avatarObjectSource == null)
        {
            return;
        }

        // Places the clone far from the scene origin, and the camera renders only the avatar
        // layer.
        var pos = new Vector3(1000, 1000, 1000);
        _avatarObject = Instantiate(avatarObjectSource);
        _avatarObject.transform.position = pos;
        _avatarObject.transform.forward = Vector3.forward;
        // Turns the layer mask into a layer index with a base-2 log. A mask of 256, with only bit
        // 8 set, gives layer 8.
        int layer = (int) Mathf.Log(avatarLayer.value, 2);
        var rendererList = _avatarObject.GetComponentsInChildren<Renderer>();
        foreach (var r in rendererList)
        {
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.gameObject.layer = layer;
        }

        // DestroyImmediate removes the component right away, rather than at the end of the frame
        // as Destroy would.
        DestroyImmediate(_avatarObject.GetComponent<MoxiVRAvatarController>());

        avatarRawImage.texture = avatarRT;
        avatarCamera.enabled = true;
        avatarCamera.targetTexture = avatarRT;
        avatarCamera.cullingMask = avatarLayer;
        avatarCamera.transform.forward = -Vector3.forward;
        // The clone faces +Z, and the camera sits 1.4 units in front of it and 1.2 units up,
        // looking back along -Z, so it frames the avatar from the front.
        avatarCamera.transform.position = _avatarObject.transform.position + (Vector3.forward * 1.4f) + (Vector3.up * 1.2f);
        avatarRawImage.gameObject.SetActive(true);
    }

    public void CloseMocapAvatarView()
    {
        Destroy(_avatarObject);
        _avatarObject = null;
        if (avatarCamera != null)
        {
            avatarCamera.enabled = false;
        }

        if (avatarRawImage != null)
        {
            avatarRawImage.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Also tears down the avatar clone and camera through CloseMocapAvatarView, so closing the
    /// panel leaves no preview rendering.
    /// </summary>
    public void CloseMocapPanel()
    {
        mocapPanel.SetActive(false);
        mocapInitializationStartPanel.SetActive(false);
        mocapInitializingPanel.SetActive(false);
        mocapInitializationFinishPanel.SetActive(false);
        CloseMocapAvatarView();
    }

    public void ShowMocapInitializationStartView()
    {
        mocapPanel.SetActive(true);
        mocapInitializingPanel.SetActive(false);
        mocapInitializationFinishPanel.SetActive(false);
        mocapInitializationStartPanel.SetActive(true);
    }

    public void ShowMocapInitializingView()
    {
        Debug.Log("ShowMocapInitializingView");
        mocapPanel.SetActive(true);
        mocapInitializationStartPanel.SetActive(false);
        mocapInitializationFinishPanel.SetActive(false);
        mocapInitializingPanel.SetActive(true);
        // Builds the avatar preview whenever the initializing view appears; the clone lasts until
        // CloseMocapAvatarView or the next call.
        ShowMocapAvatarView();
    }

    public void ShowMocapInitializationFinishView(MoxiEnum.InitializationResult result)
    {
        mocapPanel.SetActive(true);
        mocapInitializationStartPanel.SetActive(false);
        mocapInitializingPanel.SetActive(false);
        mocapInitializationFinishPanel.SetActive(true);

        // Each result loads its icon from a Resources path and sets a text color and string. Good
        // uses RGB (0, 1, 39/255 ≈ 0.153). Any other result leaves the previous icon and text in
        // place.
        switch (result)
        {
            case MoxiEnum.InitializationResult.Good:
                resultIcon.sprite = Resources.Load<Sprite>("Image/initial_good");
                resultText.color = new Color(0f, 1f, 39f / 255f);
                resultText.text = rstring.good;
                break;
            case MoxiEnum.InitializationResult.Poor:
                resultIcon.sprite = Resources.Load<Sprite>("Image/initial_poor");
                resultText.color = new Color(1f, 0.8f, 0f);
                resultText.text = rstring.poor;
                break;
            case MoxiEnum.InitializationResult.Bad:
                resultIcon.sprite = Resources.Load<Sprite>("Image/initial_bad");
                resultText.color = new Color(0.8f, 82f / 255f, 82f / 255f);
                resultText.text = rstring.bad;
                break;
        }
    }

    /// <summary>
    /// Closes all three stages before showing the error, so the error panel is the only setup view
    /// left; the error panel itself stays open until CloseErrorMessage.
    /// </summary>
    public void ShowErrorMessage(string errorMsg)
    {
        CloseDeviceConnectionPanel();
        CloseCalibrationPanel();
        CloseMocapPanel();
        errorPanel.SetActive(true);
        errorText.text = errorMsg;
        _nowDeviceType = DeviceType.Null;
        Debug.Log("ShowErrorMessage " + errorMsg);
    }

    public void CloseErrorMessage()
    {
        errorPanel.SetActive(false);
    }

    public void SetResourceString(ResourceString resourceString)
    {
        this.rstring = resourceString;
        RefreshText();
    }

    /// <summary>
    /// Only the static labels are set here. connectedText changes later in UpdateMOXIStatus, and
    /// the result text changes in ShowMocapInitializationFinishView.
    /// </summary>
    private void RefreshText()
    {
        connectionSelectorTitleText.text = rstring.title_device_connection;
        connectionUsbModeText.text = rstring.connection_usb_mode;
        connectionWifiModeText.text = rstring.connection_wifi_mode;
        connectionWifiModeS100Text.text = rstring.connection_wifi_mode_s100;
        connectingTitleText.text = rstring.title_device_connection;
        connectingText.text = rstring.connecting;
        connectedTitleText.text = rstring.title_device_connection;
        repairText.text = rstring.repair;
        calibrationTitleText.text = rstring.title_calibration;
        calibrationText.text = rstring.calibration_start;
        calibratingTitleText.text = rstring.title_calibration;
        calibratingText.text = rstring.calibrating;
        calibrationFinishTitleText.text = rstring.title_calibration;
        calibrationFinishText.text = rstring.calibration_finish;
        mocapTitleText.text = rstring.title_motion_capture;
        mocapStep1Text.text = rstring.motion_capture_des_1;
        mocapStep2Text.text = rstring.motion_capture_des_2;
        mocapStep3Text.text = rstring.motion_capture_des_3;
        initializingTitleText.text = rstring.title_motion_capture;
        initializingText.text = rstring.initializing;
        mocapFinishTitleText.text = rstring.title_motion_capture;
        accuracyTitleText.text = rstring.accuracy;
        _backButtonLabel.text = rstring.button_back;
        errorTitleText.text = rstring.error;
    }
}
