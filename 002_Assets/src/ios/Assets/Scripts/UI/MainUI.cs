/*
 * Drives the main screen: each frame, Update polls the MainController on the same GameObject and
 * sets the connection text, the link icons and the status of each control button from it. Click
 * handlers pass actions to MainController or show and hide sub-canvases. ReloadUIText refills
 * every label from R.rstring. Calibration and initialization each use a panel with three views
 * (explanation, in progress, finished), switched by a coroutine that waits one second before
 * calling MainController. Awake must run before Update, because every per-frame read goes through
 * the cached mainController.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class MainUI : MoxiUI {
    [Header("ConnectionPanel")]
    //タイトルテキスト
    public TMP_Text wifiConnectionText;

    //バッテリー残量表示
    public AvatarStatusImage avatarStatusImage;

    [Header("ControlPanel")]
    public MoxiButton connectionButton;
    public MoxiButton mocapButton;
    public MoxiButton calibrationButton;
    public MoxiButton repositionButton;
    public MoxiButton charactersButton;
    public MoxiButton settingButton;
    public MoxiButton deviceButton;

    [Header("VersionPanel")]
    //バージョン表示
    public TMP_Text versionText;

    [Header("Canvas")]
    public GameObject charatersCanvas;
    public GameObject settingCanvas;
    public GameObject deviceCanvas;

    [Header("ConnectUI")]
    public GameObject connectPanel;
    public TMP_Text connectTitle;
    public Button usbButton;
    public Button wifiButton;

    //FPS表示
    public TMP_Text fpsText;

    //MainControllerへの参照
    MainController mainController;

    [Header("Calibration UI")]
    //キャリブレーションのPanel
    public GameObject calibrationPanel;

    //説明画面
    public GameObject calibration;
    public TMP_Text calibrationMesage;

    //キャリブレーション中
    public GameObject calibrating;
    public TMP_Text calibratingTitle;
    public TMP_Text sensorStatusTitle;

    //完了画面
    public GameObject calibrationFinish;
    public TMP_Text calibrationFinishMesage;

    //上半身のUI
    public GameObject upperPosition;

    //下半身のUI
    public GameObject lowerPosition;

    //キャリブレーション対象
    public List<Toggle> positions;

    [Header("Initialization UI")]
    //初期化用のPanel
    public GameObject initializationPanel;

    //説明画面
    public GameObject initialization;
    public TMP_Text initializationMessage;

    //初期化中
    public GameObject initializating;
    public TMP_Text initializatingMessage;

    //完了画面
    public GameObject initializationFinish;
    public TMP_Text initializationFinishTitle;
    public TMP_Text initializationResultText;

    /// <summary>
    /// MainController must sit on the same GameObject; Update uses the cached reference every frame
    /// without a null check.
    /// </summary>
    void Awake() {
        mainController = GetComponent<MainController>();
    }

    void Update() {
        // The format "{0,3}" right-aligns the value in three characters, so 60 shows as "FPS  60"
        // and 120 as "FPS 120".
        fpsText.text = string.Format("FPS {0,3}", mainController.fps);

        // Reposition has status 1 only while an avatar is loaded, and 0 otherwise.
        if (mainController.currentAvatar != null) {
            repositionButton.Status = 1;
        } else {
            repositionButton.Status = 0;
        }

        // The progress dialog opened by the USB and Wi-Fi buttons is closed here on the first
        // frame MainController is no longer waiting.
        if (!mainController.IsWaitting) {
            CloseProgressDialog();
        }

        if (mainController.IsConnected) {
            MoxiEnum.DeviceLinkStatus status = (MoxiEnum.DeviceLinkStatus)mainController.GetLinkedStatus();
            avatarStatusImage.ChangeStatus(status);
            avatarStatusImage.ChangeMotiLinkStatus(mainController.moxiHelper.GetCurrentMOTiLink());

            connectionButton.Status = 2;
            if (status != MoxiEnum.DeviceLinkStatus.NoLink) {
                // An open panel counts as in progress, so the button already shows its stop state
                // during the one-second explanation view, before MainController.StartCalibration
                // runs. Example: calibrationPanel open and IsMotionCapture false gives
                // calibrationButton 2 and mocapButton 0.
                var isCalibrating = mainController.IsCalibrating || calibrationPanel.activeSelf;
                var isMocap = mainController.IsMotionCapture || initializationPanel.activeSelf;

                if (isCalibrating || isMocap) {
                    calibrationButton.Status = isCalibrating ? 2 : 0;
                    mocapButton.Status = isMocap ? 2 : 0;
                } else {
                    calibrationButton.Status = 1;
                    mocapButton.Status = 1;
                }
            } else {
                // With DeviceLinkStatus.NoLink, neither mocap nor calibration can be started.
                mocapButton.Status = 0;
                calibrationButton.Status = 0;
            }

            wifiConnectionText.text = R.rstring.connected;
        } else {
            //0と2はMoxiButtonでインタラクション不可
            connectionButton.Status = 1;
            mocapButton.Status = 0;
            calibrationButton.Status = 0;

            wifiConnectionText.text = R.rstring.disconnected;
            avatarStatusImage.ChangeStatus(MoxiEnum.DeviceLinkStatus.NoLink);
            avatarStatusImage.ChangeMotiLinkStatus(new byte[5]);

            // While disconnected, both panels are closed every frame, cutting short any finish or
            // result view that is showing.
            CloseCalibrationPanel();
            CloseInitializationPanel();
        }
    }

    /// <summary>
    /// Rebuilds every label from R.rstring. InitUI also resets the button statuses, but Update
    /// recomputes them on the next frame.
    /// </summary>
    public override void ReloadUIText() {
        InitUI();
        InitConnectUI();
        InitCalibrationUI();
        InitInitialUI();
    }

    //初期化
    void InitUI() {
        wifiConnectionText.text = R.rstring.disconnected;
        versionText.text = R.rstring.version + " " + Application.version;

        // Labels are set per status value: 1 gets the start or connect text and 2 the stop or
        // disconnect text. The connection, setting and device buttons get no label for status 0
        // here.
        connectionButton.SetStatusText(R.rstring.connect, 1);
        connectionButton.SetStatusText(R.rstring.disconnect, 2);

        mocapButton.SetStatusText(R.rstring.start_mocap, 0);
        mocapButton.SetStatusText(R.rstring.start_mocap, 1);
        mocapButton.SetStatusText(R.rstring.stop_mocap, 2);

        calibrationButton.SetStatusText(R.rstring.start_calibration, 0);
        calibrationButton.SetStatusText(R.rstring.start_calibration, 1);
        calibrationButton.SetStatusText(R.rstring.stop_calibration, 2);

        repositionButton.SetStatusText(R.rstring.reposition, 0);
        repositionButton.SetStatusText(R.rstring.reposition, 1);

        charactersButton.SetStatusText(R.rstring.characters, 0);
        charactersButton.SetStatusText(R.rstring.characters, 1);

        settingButton.SetStatusText(R.rstring.setting, 1);
        deviceButton.SetStatusText(R.rstring.device, 1);

        //ボタンの初期化
        connectionButton.Status = 1;
        mocapButton.Status = 0;
        calibrationButton.Status = 0;
        repositionButton.Status = 1;
        charactersButton.Status = 1;
        settingButton.Status = 1;
        deviceButton.Status = 1;
    }

    // MARK: - Events
    //接続ボタン
    public void OnClickConnectionButton() {
        // Each toggle handler reads MainController state at click time: it stops the action if it
        // is running and starts it otherwise.
        if (mainController.IsConnected) {
            mainController.Disconnect();
        } else {
            // Connect is always called with MoxiConnectionMode.AUTO. The USB and Wi-Fi buttons
            // below do not call it.
            mainController.Connect(MoxiConnectionMode.AUTO);
        }
    }

    //モーションキャプチャ開始ボタン
    public void OnClickMocapButton() {
        if (mainController.IsMotionCapture) {
            mainController.StopMocap();
        } else {
            mainController.StartMocap();
        }
    }

    //キャリブレーション開始ボタン
    public void OnClickCalibrationButton() {
        if (mainController.IsCalibrating) {
            mainController.StopCalibration();
        } else {
            mainController.StartCalibration();
        }
    }

    //再配置開始ボタン
    public void OnClickRepositionButton() {
        mainController.Reposition();
    }

    //キャラクター画面を開閉する
    public void OnClickCharatersButton() {
        // Each canvas button flips the canvas's own active state, so a second click hides it
        // again.
        charatersCanvas.SetActive(!charatersCanvas.activeSelf);
    }

    //設定画面を開閉する
    public void OnClickSettingButton() {
        settingCanvas.SetActive(!settingCanvas.activeSelf);
    }

    //デバイス情報画面を開閉する
    public void OnClickDeviceButton() {
        deviceCanvas.SetActive(!deviceCanvas.activeSelf);
        // These lines only log the versions to the console; nothing is written into deviceCanvas
        // here.
        Debug.Log("MOXI : " + mainController.moxiHelper.GetMOXIVersion());
        Debug.Log("Transpnder : " + mainController.moxiHelper.GetTransponderVersion());
        Debug.Log("MOTi : " + mainController.moxiHelper.GetMOTiVersion());
    }

    // MARK: - Connect
    //接続選択画面の初期化
    void InitConnectUI() {
        connectTitle.text = R.rstring.connect;
        usbButton.GetComponentInChildren<TMP_Text>().text = R.rstring.usb_connection;
        wifiButton.GetComponentInChildren<TMP_Text>().text = R.rstring.wifi_connection;
    }

    public void OnClickUsbButton() {
        // Shows a progress dialog and hides the chooser, with no connection call of its own.
        // Update closes the dialog once MainController.IsWaitting is false.
        ShowProgressDialog(R.rstring.connecting, 5, null);
        connectPanel.SetActive(false);
    }

    public void OnClickWifiButton() {
        ShowProgressDialog(R.rstring.connecting, 5, null);
        connectPanel.SetActive(false);
    }

    /// <summary>
    /// 接続選択画面を閉じるボタン
    /// </summary>
    public void OnClickCloseButtonConnect() {
        connectPanel.SetActive(false);
    }

    // MARK: - Calibration
    /// <summary>
    /// キャリブレーション画面の初期化
    /// </summary>
    void InitCalibrationUI() {
        calibrationMesage.text = R.rstring.calibration;
        calibratingTitle.text = R.rstring.calibrating;
        sensorStatusTitle.text = R.rstring.sensor_status;
        calibrationFinishMesage.text = R.rstring.calibration_finish;

        // Toggle GameObject names must equal MoxiPosition member names, because Enum.Parse throws
        // on any other name. Passing false skips inactive toggles, so a half that is hidden at
        // reload time keeps its old labels.
        foreach (var position in upperPosition.GetComponentsInChildren<Toggle>(false)) {
            position.GetComponentInChildren<Text>().text = mainController.GetMoxiPositionName((MoxiEnum.MoxiPosition)System.Enum.Parse(typeof(MoxiEnum.MoxiPosition), position.name));
        }

        foreach (var position in lowerPosition.GetComponentsInChildren<Toggle>(false)) {
            position.GetComponentInChildren<Text>().text = mainController.GetMoxiPositionName((MoxiEnum.MoxiPosition)System.Enum.Parse(typeof(MoxiEnum.MoxiPosition), position.name));
        }
    }

    /// <summary>
    /// キャリブレーションの準備
    /// </summary>
    void PrepareCalibration() {
        calibrationPanel.SetActive(true);

        // The list is rebuilt on every run, so UpdateCalibrationStatus checks only the halves that
        // are linked. Example: status Upper collects the upper toggles only.
        positions = new List<Toggle>();
        var status = MoxiManager.Instance.DeviceLinkStatus;

        if (status == MoxiEnum.DeviceLinkStatus.All || status == MoxiEnum.DeviceLinkStatus.Upper) {
            // The group is activated before GetComponentsInChildren(false), because that call
            // skips inactive objects and would otherwise return nothing.
            upperPosition.SetActive(true);
            positions.AddRange(upperPosition.GetComponentsInChildren<Toggle>(false));
        } else {
            //上半身のMOTiが未接続の場合
            upperPosition.SetActive(false);
        }

        if (status == MoxiEnum.DeviceLinkStatus.All || status == MoxiEnum.DeviceLinkStatus.Lower) {
            lowerPosition.SetActive(true);
            positions.AddRange(lowerPosition.GetComponentsInChildren<Toggle>(false));
        } else {
            //下半身のMOTiが未接続の場合
            lowerPosition.SetActive(false);
        }

        // The panel and the toggle list are set up before the coroutine starts, so Update sees the
        // open panel right away.
        StartCoroutine(StartCalibration());
    }

    /// <summary>
    /// キャリブレーション処理
    /// </summary>
    /// <returns></returns>
    IEnumerator StartCalibration() {
        ShowCalibrationView(calibration);

        // WaitForSeconds runs on scaled time, so the pause grows if Time.timeScale is lowered.
        yield return new WaitForSeconds(1.0f);

        ShowCalibrationView(calibrating);

        mainController.StartCalibration();
    }

    /// <summary>
    /// 表示の切り替え
    /// </summary>
    /// <param name="current"></param>
    void ShowCalibrationView(GameObject current) {
        // All three views are hidden before one is shown, so exactly one is visible as long as
        // current is one of these three.
        calibration.SetActive(false);
        calibrating.SetActive(false);
        calibrationFinish.SetActive(false);

        current.SetActive(true);
    }

    /// <summary>
    /// 完了画面
    /// </summary>
    /// <returns></returns>
    IEnumerator ShowCalibrationFinish() {
        ShowCalibrationView(calibrationFinish);

        yield return new WaitForSeconds(1.0f);

        CloseCalibrationPanel();
    }

    /// <summary>
    /// 画面を閉じる
    /// </summary>
    void CloseCalibrationPanel() {
        calibrationPanel.SetActive(false);
    }

    /// <summary>
    /// 状態を更新
    /// </summary>
    void UpdateCalibrationStatus() {
        // Starting from Count > 0 means an empty list never counts as complete. Example: three
        // toggles with statuses true, true, false give areAllOn false, and the panel stays open.
        var areAllOn = positions.Count > 0;

        foreach (var position in positions) {
            // Each toggle mirrors MainController.calibrationStatus for the position its GameObject
            // name parses to.
            var isOn = mainController.calibrationStatus[(MoxiEnum.MoxiPosition)System.Enum.Parse(typeof(MoxiEnum.MoxiPosition), position.name)];
            position.isOn = isOn;
            areAllOn = areAllOn && isOn;
        }

        if (areAllOn) {
            //全部接続されていたら完了画面を表示してパネルを閉じる
            areAllOn = false;

            // The finish view shows for one second, then the panel closes.
            StartCoroutine(ShowCalibrationFinish());
        }
    }

    //中断ボタン
    public void OnClickCloseButtonCablibration() {
        // While calibrating, this goes through the stop path and does not close the panel here;
        // otherwise it closes the panel directly.
        if (mainController.IsCalibrating) {
            OnClickCalibrationButton();
        } else {
            CloseCalibrationPanel();
        }
    }

    // MARK: - Initialization
    /// <summary>
    /// 初期化画面の初期化
    /// </summary>
    void InitInitialUI() {
        initializationMessage.text = R.rstring.initial_message;
        initializatingMessage.text = R.rstring.initializing;
        initializationFinishTitle.text = R.rstring.initial_finish;
    }

    /// <summary>
    /// 初期化の準備
    /// </summary>
    void PrepareInitialization() {
        // The panel is activated first, so Update treats mocap as in progress during the
        // explanation view.
        initializationPanel.SetActive(true);
        StartCoroutine(StartInitialization());
    }

    /// <summary>
    /// 初期化処理
    /// </summary>
    /// <returns></returns>
    IEnumerator StartInitialization() {
        ShowInitializationView(initialization);

        yield return new WaitForSeconds(1.0f);

        ShowInitializationView(initializating);

        // The flow ends by starting motion capture, so from then on the mocap button follows
        // IsMotionCapture.
        mainController.StartMocap();
    }

    /// <summary>
    /// 表示の切り替え
    /// </summary>
    /// <param name="current"></param>
    void ShowInitializationView(GameObject current) {
        initialization.SetActive(false);
        initializating.SetActive(false);
        initializationFinish.SetActive(false);

        current.SetActive(true);
    }

    /// <summary>
    /// 初期化結果
    /// </summary>
    /// <returns></returns>
    IEnumerator ShowInitializationResult(MoxiEnum.InitializationResult result) {
        ShowInitializationView(initializationFinish);

        // Any value other than Good, Poor or Bad keeps the previous text and color, yet the finish
        // view still shows.
        switch (result) {
            case MoxiEnum.InitializationResult.Good:
            initializationResultText.text = R.rstring.result_good;
            // Color takes floats from 0 to 1, so each hex byte is divided by 255; for example 0x81
            // / 255 ≈ 0.506.
            initializationResultText.color = new Color(0x81 / 255.0f, 0xc3 / 255.0f, 0x1f / 255.0f);  // #81c31f
                break;
            case MoxiEnum.InitializationResult.Poor:
            initializationResultText.text = R.rstring.result_poor;
            initializationResultText.color = new Color(0xff / 255.0f, 0xb8 / 255.0f, 0x00 / 255.0f);  // #ffb800
                break;
            case MoxiEnum.InitializationResult.Bad:
            initializationResultText.text = R.rstring.result_bad;
            initializationResultText.color = new Color(0xff / 255.0f, 0x40 / 255.0f, 0x00 / 255.0f);  // #ff4000
                break;
        }

        yield return new WaitForSeconds(1.0f);

        // The result stays visible for one second before the panel closes.
        CloseInitializationPanel();
    }

    /// <summary>
    /// 画面を閉じる
    /// </summary>
    void CloseInitializationPanel() {
        initializationPanel.SetActive(false);
    }

}
