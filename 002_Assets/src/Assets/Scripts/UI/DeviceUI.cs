/*
 * Runs a device screen that lists garment, transponder/Bluetooth and MOTi firmware versions and
 * walks the user through a firmware update (DFU) for one chosen target. While the canvas is
 * visible and no update panel is active, Update polls MainController about once a second and
 * redraws every row, offering an update button where the installed version string sorts before the
 * latest known one, or always in a debug build. OnUpdateBodyDeviceClick, which is also reached
 * from the repair event registered in Awake, swaps the info view for an update panel fitted to the
 * target and asks MainController to prepare the DFU. It also clears isDfuFinish, which pauses
 * polling. OnStartUpdateDeviceClick then starts the DFU with OnDfuStatusUpdate as callback, which
 * drives the slider and ends in OnDfuFinish or OnDfuFail, while OnClickCloseButton hides the
 * canvas and sets isDfuFinish again.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// デバイス画面のクラス
/// </summary>
public class DeviceUI : MoxiUI
{
    public GameObject deviceCanvas;     // デバイス更新画面のキャンパス
    public TMP_Text title;              // タイトル
    public GameObject updateBodyContent;// 機器選択画面のオブジェクト
    public GameObject deviceInfo;       // 機器情報のオブジェクト
    public GameObject transponderInfo;  // 送受信機情報のオブジェクト
    public Button closeButton;          // 閉じるボタン
    public GameObject devicePanel;      // デバイスパネル
    public Slider updateSlider;         // 更新進捗のスライダー
    public TMP_Text updateStatusText;   // 更新進捗情報のテキスト

    [Header("Upper Body")]
    public TMP_Text uBDeviceTypeText;       // 上半身機器種別ヘッダのテキスト
    public TMP_Text uBFirmwareVersionText;  // 上半身ファームウェアバージョンヘッダのテキスト
    public TMP_Text uBDeviceType;           // 上半身機器種別テキスト
    public TMP_Text uBFirmwareVersion;      // 上半身ファームウェアバージョンテキスト
    public Button uBButton;                 // 上半身更新ボタン

    [Header("Lower Body")]
    public TMP_Text lBDeviceTypeText;       // 下半身機器ヘッダのテキスト
    public TMP_Text lBFirmwareVersionText;  // 下半身ファームウェアバージョンヘッダのテキスト
    public TMP_Text lBDeviceType;           // 下半身機器種別テキスト
    public TMP_Text lBFirmwareVersion;      // 下半身ファームウェアバージョンテキスト
    public Button lBButton;                 // 下半身更新ボタン

    [Header("Update Info")]
    public TMP_Text updateText;             // 更新画面の文言
    public Image updateImage;               // 更新画面の画像
    public Button updateButton;             // 更新ボタン
    public Button backButton;               // 更新前の画面に戻るボタン

    [Header("Transponder $ Bluetooth")]
    public TMP_Text tVersionText;           // 送受信機バージョンヘッダのテキスト
    public TMP_Text tVersion;               // 送受信機バージョンテキスト
    public TMP_Text tBluetoothVersionText;  // Bluetoothバージョンヘッダのテキスト
    public TMP_Text tBluetoothVersion;      // Bluetoothバージョンテキスト
    public Button tUpdateButton;            // 送受信機更新ボタン
    public Button bUpdateButton;            // Bluetooth更新ボタン

    [Header("MOTi")]
    public MOTiCard[] motiCards; // MOTiカード

    private MainController mainController;// メインコントローラー
    /// <summary>
    /// Starts at 1 so the first visible frame polls at once instead of waiting a second.
    /// </summary>
    private float updateTime = 1;           // 機器情報の更新間隔

    /// <summary>
    /// True while no update panel is in progress; gates polling in Update and decides whether the
    /// start button closes the screen or starts a DFU.
    /// </summary>
    private bool isDfuFinish = true;                 // ファームウェア更新完了？
    /// <summary>
    /// -1 until a target is chosen; its sign later decides whether the back or the close button is
    /// shown.
    /// </summary>
    private int dfuDeviceId = -1;                    // ファームウェア更新対象の機器SLOT
    /// <summary>
    /// Outline and label colours for the update button: green when it can be pressed, gray when it
    /// is disabled.
    /// </summary>
    private Color green = new Color(0.6666667f, 1f, 0f, 1f);
    private Color gray = new Color(0.6f, 0.6f, 0.6f, 1f);

    /// <summary>
    /// 起動時設定
    /// </summary>
    private void Awake()
    {
        // メインコントローラー
        mainController = GetComponent<MainController>();
        // fwR押下時のfw更新のイベントを設定
        mainController.SetDeviceRepairEvent(delegate(int deviceId)
        {
            // キャンパスを表示
            deviceCanvas.SetActive(true);
            // 画面初期化
            InitUI();
            // fwRによる更新
            OnUpdateBodyDeviceClick(deviceId);
        });
    }

    /// <summary>
    /// 更新処理
    /// </summary>
    private void Update()
    {
        // Polls only while the canvas is shown and no update panel is active; in any other state
        // the timer is held at 1 so reopening refreshes on the first frame.
        if (deviceCanvas.activeSelf && isDfuFinish)
        {
            // 1秒ごとに更新
            if (updateTime >= 1)
            {
                // MOXI更新
                UpdateMOXIInfo();
                // 送受信機更新
                UpdateTransponderInfo();
                // MOTi更新
                UpdateMOTiInfo();
                // 更新時間リセット
                updateTime--;
            }
            // Subtracting 1 above instead of zeroing keeps the leftover fraction, e.g. 1.03
            // becomes 0.03 and then grows by deltaTime, so polls stay on a one-second cadence
            // without drifting.
            updateTime += Time.deltaTime;
        }
        else
        {
            updateTime = 1;
        }
    }

    /// <summary>
    /// テキストを再読み込み
    /// </summary>
    public override void ReloadUIText()
    {
        // Re-runs InitUI so every fixed label is read again from R.rstring.
        Debug.Log("ReloadUIText");
        InitUI();
    }

    /// <summary>
    /// UI画面初期化
    /// </summary>
    private void InitUI()
    {
        // テキスト更新
        title.text = R.rstring.device;          // タイトル
        // Headers are always taken from R.rstring at call time, so a reload shows the current
        // strings.
        tVersionText.text = R.rstring.usb_firmware_version;     // 送受信機バージョンヘッダ
        tBluetoothVersionText.text = R.rstring.bluetooth_version;
        // Bluetoothバージョンヘッダ
        uBDeviceTypeText.text = R.rstring.device_type_upper;        // 上半身機器種別ヘッダ
        lBDeviceTypeText.text = R.rstring.device_type_lower;        // 下半身機器種別ヘッダ
        // Chained assignment gives both the upper and lower version headers the same string.
        uBFirmwareVersionText.text = lBFirmwareVersionText.text = R.rstring.firmware_version;
                                                                // ファームウェアバージョンヘッダ
        uBButton.GetComponentInChildren<TMP_Text>().text = lBButton.GetComponentInChildren<TMP_Text>().text = R.rstring.update;
                                                                // 上下半身ボタン
        updateBodyContent.SetActive(false);                     // 更新画面
        // Returns the screen to its info view by hiding the update panel and the back button; the
        // close button is left as it is.
        backButton.gameObject.SetActive(false);                 // 前の画面に戻るボタン

        foreach (MOTiCard card in motiCards)
        {
            // Every MOTi card's update button gets the same label.
            card.updateButton.GetComponentInChildren<TMP_Text>().text = R.rstring.update;
        }
    }

    /// <summary>
    /// MOXI情報更新
    /// </summary>
    public void UpdateMOXIInfo()
    {

        // Both rows are blanked to "-" with hidden buttons first, so a garment that is not linked,
        // a null device list or an unmatched link type leaves its row blank.
        uBDeviceType.text = "-";
        uBFirmwareVersion.text = "-";
        uBButton.gameObject.SetActive(false);

        lBDeviceType.text = "-";
        lBFirmwareVersion.text = "-";
        lBButton.gameObject.SetActive(false);

        if (mainController.IsConnected)
        {

            // 機器情報があるかチェック
            DeviceInfo[] deviceInfoList = mainController.MoxiDeviceInfo;
            if (deviceInfoList == null)
            {
                // 機器情報がない場合
                return;
            }

            // The link type decides how list slots map to rows: a single-garment link puts that
            // garment at index 0, and MOXI_LINKED_ALL puts upper at 0 and lower at 1.
            switch (mainController.moxiHelper.GetCurrentLink())
            {
                case SYVEVO.eBodyLinkedType.MOXI_LINKED_UPPER:
                    // 上半身の場合
                    {
                        DeviceInfo uMoxiInfo = deviceInfoList[0];
                        string latestUBFwVersion = MOXIFWUpdateManager.GetLatestVersion(uMoxiInfo.pid);
                        uBDeviceType.text = MOXIVistaUtil.GetProductName(uMoxiInfo.pid);
                        uBFirmwareVersion.text = uMoxiInfo.version;
                        // && binds tighter than ||, so the button shows when a latest version is
                        // known and the installed one orders before it by string CompareTo (e.g.
                        // "1.2.0" against "1.3.0" gives a negative result), and always in a debug
                        // build.
                        uBButton.gameObject.SetActive(latestUBFwVersion != "" && uMoxiInfo.version.CompareTo(latestUBFwVersion) < 0 || Debug.isDebugBuild);
                        break;
                    }
                case SYVEVO.eBodyLinkedType.MOXI_LINKED_LOWER:
                    // 下半身の場合
                    {
                        DeviceInfo lMoxiInfo = deviceInfoList[0];
                        string latestLBFwVersion = MOXIFWUpdateManager.GetLatestVersion(lMoxiInfo.pid);
                        lBDeviceType.text = MOXIVistaUtil.GetProductName(lMoxiInfo.pid);
                        lBFirmwareVersion.text = lMoxiInfo.version;
                        lBButton.gameObject.SetActive(latestLBFwVersion != "" && lMoxiInfo.version.CompareTo(latestLBFwVersion) < 0 || Debug.isDebugBuild);
                        break;
                    }
                case SYVEVO.eBodyLinkedType.MOXI_LINKED_ALL:
                    // 全身の場合
                    {
                        DeviceInfo uMoxiInfo = deviceInfoList[0];
                        DeviceInfo lMoxiInfo = deviceInfoList[1];
                        string latestUBFwVersion = MOXIFWUpdateManager.GetLatestVersion(uMoxiInfo.pid);
                        uBDeviceType.text = MOXIVistaUtil.GetProductName(uMoxiInfo.pid);
                        uBFirmwareVersion.text = uMoxiInfo.version;
                        uBButton.gameObject.SetActive(latestUBFwVersion != "" && uMoxiInfo.version.CompareTo(latestUBFwVersion) < 0 || Debug.isDebugBuild);

                        string latestLBFwVersion = MOXIFWUpdateManager.GetLatestVersion(lMoxiInfo.pid);
                        lBDeviceType.text = MOXIVistaUtil.GetProductName(lMoxiInfo.pid);
                        lBFirmwareVersion.text = lMoxiInfo.version;
                        lBButton.gameObject.SetActive(latestLBFwVersion != "" && lMoxiInfo.version.CompareTo(latestLBFwVersion) < 0 || Debug.isDebugBuild);
                    }
                    break;
                // Any other link value keeps both rows in their blanked state.
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// 送受信機情報更新
    /// </summary>
    public void UpdateTransponderInfo()
    {
        if (mainController.IsConnected)
        {
            // Only pid "IR23072" shows the transponder panel, with its rows reset to "-" and its
            // buttons hidden before being filled below; other pids hide the panel, but the labels
            // are still written below.
            if (mainController.TransponderDeviceInfo.pid == "IR23072")
            {
                transponderInfo.SetActive(true);
                tVersion.text = "-";
                tBluetoothVersion.text = "-";
                tUpdateButton.gameObject.SetActive(false);
                bUpdateButton.gameObject.SetActive(false);

                // ボタンテキストの更新
                tUpdateButton.GetComponentInChildren<TMP_Text>().text = R.rstring.update;
                bUpdateButton.GetComponentInChildren<TMP_Text>().text = R.rstring.update;
            }
            else
            {
                transponderInfo.SetActive(false);
            }
            // 送受信機情報
            DeviceInfo transponderDeviceInfo = mainController.TransponderDeviceInfo;
            // The version is read as "usb,bluetooth": the first part goes to the USB row and the
            // second to the Bluetooth row, so the string must contain a comma.
            string[] versions = transponderDeviceInfo.version.Split(",");
            tVersion.text = versions[0];
            tBluetoothVersion.text = versions[1];

            // 最新バージョンを取得
            string[] latestVersions = MOXIFWUpdateManager.GetLatestVersion(transponderDeviceInfo.pid).Split(",");
            // The latest version string is split the same way, and the buttons are re-evaluated
            // only when a latest USB part is known; otherwise they keep the state set above.
            if (latestVersions[0] != "")
            {
                // Each button compares its own part, USB against USB and Bluetooth against
                // Bluetooth, with the same ordering and debug override as the garment rows.
                tUpdateButton.gameObject.SetActive(versions[0].CompareTo(latestVersions[0]) < 0 || Debug.isDebugBuild);
                bUpdateButton.gameObject.SetActive(versions[1].CompareTo(latestVersions[1]) < 0 || Debug.isDebugBuild);
            }
        }
        else
        {
            // With no connection the whole transponder section is hidden.
            transponderInfo.SetActive(false);
        }
    }

    /// <summary>
    /// MOTi情報更新
    /// </summary>
    public void UpdateMOTiInfo()
    {
        if (mainController.IsConnected)
        {
            // 機器情報があるかチェック
            DeviceInfo[] motiInfoList = mainController.MotiDeviceInfo;

            // Cards pair with list entries by index, e.g. 5 cards and 3 infos show cards 0 to 2
            // and hide cards 3 and 4; a null list hides every card.
            for (int i = 0; i < motiCards.Length; i++)
            {
                bool isConnectedDevice = motiInfoList != null && i < motiInfoList.Length;
                if (isConnectedDevice)
                {
                    // The position string must parse as an int to index R.rstring.position, and a
                    // null entry there becomes an empty name.
                    DeviceInfo motiInfo = motiInfoList[i];

                    // 最新FWバージョンを取得
                    string latestFwVersion = MOXIFWUpdateManager.GetLatestVersion(motiInfo.pid);
                    // 表示更新
                    motiCards[i].nameText.text = R.rstring.position[int.Parse(motiInfo.position)] ?? "";
                    motiCards[i].versionText.text = motiInfo.version;
                    motiCards[i].updateButton.gameObject.SetActive(latestFwVersion != "" && motiInfo.version.CompareTo(latestFwVersion) < 0 || Debug.isDebugBuild);
                }
                motiCards[i].cardObj.SetActive(isConnectedDevice);
            }
        }
        else
        {
            // Without a connection every MOTi card is hidden.
            for (int i = 0; i < motiCards.Length; i++)
            {
                motiCards[i].cardObj.SetActive(false);
            }
        }
    }

    /// <summary>
    /// 機器を選択した時の処理
    /// </summary>
    /// <param name="device">DFU対象機器</param>
    public void OnUpdateBodyDeviceClick(int device)
    {
        // Stored for OnStartUpdateDeviceClick and for the back/close visibility set after the
        // switch.
        dfuDeviceId = device;
        // 機器情報画面
        deviceInfo.SetActive(false);
        updateImage.gameObject.SetActive(true);
        switch (device)
        {
            // Both transponder targets share one panel; the button stays disabled with the slider
            // shown until PrepareDFU reports success.
            case (int)TargetDeviceType.T1:
            case (int)TargetDeviceType.T2:
                // 送受信機更新画面
                title.text = R.rstring.transponder_update;
                updateText.text = R.rstring.transponder_update_content;
                updateImage.GetComponent<Image>().sprite = Resources.Load<Sprite>("Image/transponder");
                updateButton.transform.GetComponent<Button>().interactable = false;
                updateButton.transform.GetComponentInChildren<TMP_Text>().text = R.rstring.update;
                updateSlider.gameObject.SetActive(true);
                // PrepareDFU returns whether the update can be prepared, using the transponder's
                // pid.
                if (mainController.PrepareDFU(device, mainController.TransponderDeviceInfo.pid))
                {
                    updateButton.transform.GetComponent<Button>().interactable = true;
                    updateButton.transform.GetComponent<Outline>().effectColor = green;
                    updateButton.transform.GetComponentInChildren<TMP_Text>().color = green;
                    updateSlider.gameObject.SetActive(false);
                    backButton.gameObject.SetActive(false);
                    closeButton.gameObject.SetActive(false);
                    // The slider is reset to 0 so a new run starts from an empty bar.
                    updateSlider.value = 0;
                }
                else
                {
                    // エラー
                    new AlertDialog.Builder()
                        .SetTitle(R.rstring.error)
                        .SetMessage(R.rstring.error_device_update_fw_fail)
                        .SetPositiveButton(R.rstring.ok, delegate
                        {
                            // Confirming the error closes the whole device canvas, which also sets
                            // isDfuFinish back to true.
                            OnClickCloseButton();
                        })
                        .Show();
                }
                break;
            // The Bluetooth target shows no image and no slider, enables the button at once and
            // calls PrepareDFU with an empty pid, ignoring its result.
            case (int)TargetDeviceType.BT:
                // 送受信機Bluetooth更新
                title.text = R.rstring.transponder_bluetooth_update;
                updateText.text = R.rstring.transponder_bluetooth_update_content;

                updateSlider.gameObject.SetActive(false);
                updateImage.gameObject.SetActive(false);
                updateButton.transform.GetComponent<Button>().interactable = true;
                updateButton.transform.GetComponentInChildren<TMP_Text>().text = R.rstring.go_update;
                updateButton.transform.GetComponent<Outline>().effectColor = green;
                updateButton.transform.GetComponentInChildren<TMP_Text>().color = green;
                mainController.PrepareDFU(device, "");
                break;
            // MOTi calls no PrepareDFU; its OK button only closes the screen, because
            // OnStartUpdateDeviceClick checks for this target.
            case (int)TargetDeviceType.MOTi:
                // MOTi全機更新
                title.text = R.rstring.moti_update;
                updateText.text = R.rstring.moti_update_content;
                updateSlider.gameObject.SetActive(false);
                updateImage.gameObject.SetActive(false);
                updateButton.transform.GetComponent<Button>().interactable = true;
                updateButton.transform.GetComponentInChildren<TMP_Text>().text = R.rstring.ok;
                updateButton.transform.GetComponent<Outline>().effectColor = green;
                updateButton.transform.GetComponentInChildren<TMP_Text>().color = green;
                break;
            // The four garment targets share the sensor-hub panel.
            case (int)TargetDeviceType.Upper:
            case (int)TargetDeviceType.Left:
            case (int)TargetDeviceType.Right:
            case (int)TargetDeviceType.Lower:
                // モーキャプスーツ更新画面
                title.text = R.rstring.moxi_mocap_Suit_update;
                updateText.text = R.rstring.body_update_content;
                updateImage.GetComponent<Image>().sprite = Resources.Load<Sprite>("Image/sensor-hub");

                // Index example: target Lower with MOXI_LINKED_ALL reads slot 1, while Upper, or
                // Lower with a lower-only link, reads slot 0.
                updateButton.transform.GetComponentInChildren<TMP_Text>().text = R.rstring.update;
                // both garments linked: the lower one stands second
                if (mainController.PrepareDFU(device, mainController.MoxiDeviceInfo[device == (int)TargetDeviceType.Lower && mainController.moxiHelper.GetCurrentLink() == SYVEVO.eBodyLinkedType.MOXI_LINKED_ALL ? 1 : 0].pid))
                {
                    updateButton.transform.GetComponent<Button>().interactable = true;
                    updateButton.transform.GetComponent<Outline>().effectColor = green;
                    updateButton.transform.GetComponentInChildren<TMP_Text>().color = green;
                    updateSlider.gameObject.SetActive(false);
                    backButton.gameObject.SetActive(false);
                    closeButton.gameObject.SetActive(false);
                    updateSlider.value = 0;
                }
                else
                {
                    // エラー
                    new AlertDialog.Builder()
                        .SetTitle(R.rstring.error)
                        .SetMessage(R.rstring.error_device_update_fw_fail)
                        .SetPositiveButton(R.rstring.ok, delegate
                        {
                            OnClickCloseButton();
                        })
                        .Show();
                }
                break;
        }
        // The update panel is shown for every target, even after a failure alert has been raised.
        updateBodyContent.SetActive(true);
        // This overrides the back and close visibility set inside the switch: a positive id shows
        // back, a negative one shows close, and a value of 0 hides both.
        backButton.gameObject.SetActive(dfuDeviceId > 0);
        closeButton.gameObject.SetActive(dfuDeviceId < 0);
        // Clearing the flag pauses polling and makes the next start press begin a DFU instead of
        // closing.
        isDfuFinish = false;
    }

    /// <summary>
    /// 機器が接続されているかどうかのチェック
    /// </summary>
    public void CheckDeviceConnected()
    {
        // With ?. a null connected device yields null, which is not 0, so the result then depends
        // only on IsDfuExecuting; a channel id of 0 or no running DFU enables the button, anything
        // else disables it and turns it gray.
        if (mainController.moxiHelper.GetConntedDevice()?.GetChannelID() == 0 || !mainController.IsDfuExecuting)
        {
            updateButton.transform.GetComponent<Button>().interactable = true;
            updateButton.transform.GetComponent<Outline>().effectColor = green;
            updateButton.transform.GetComponentInChildren<TMP_Text>().color = green;
        }
        else
        {
            updateButton.transform.GetComponent<Button>().interactable = false;
            updateButton.transform.GetComponent<Outline>().effectColor = gray;
            updateButton.transform.GetComponentInChildren<TMP_Text>().color = gray;
        }
    }

    /// <summary>
    /// 更新開始ボタンを押下した時の処理
    /// </summary>
    public void OnStartUpdateDeviceClick()
    {
        // After a finished update, or for the MOTi target, the button acts as close; its label and
        // the back/close buttons are restored so the next opening starts in a clean state.
        if (isDfuFinish || dfuDeviceId == (int)TargetDeviceType.MOTi)
        {
            OnClickCloseButton();
            updateButton.transform.GetComponentInChildren<TMP_Text>().text = R.rstring.update;
            backButton.gameObject.SetActive(true);
            closeButton.gameObject.SetActive(true);
        }
        else
        {
            backButton.gameObject.SetActive(false);
            closeButton.gameObject.SetActive(false);
            // OnDfuStatusUpdate receives the progress reports from here on.
            mainController.StartDFU(OnDfuStatusUpdate);
            // Every target except Bluetooth locks the button gray and shows the slider until the
            // callback reports finish or failure; Bluetooth closes the screen right away.
            if (dfuDeviceId != (int)TargetDeviceType.BT)
            {
                updateButton.transform.GetComponent<Button>().interactable = false;
                updateButton.transform.GetComponent<Outline>().effectColor = gray;
                updateButton.transform.GetComponentInChildren<TMP_Text>().color = gray;
                updateSlider.gameObject.SetActive(true);
            }
            else
            {
                OnClickCloseButton();
            }
        }
    }

    /// <summary>
    /// 戻るボタンを押下した時の処理
    /// </summary>
    public void OnBackClick()
    {
        // Goes back from the update panel to the info view without touching the DFU state.
        title.text = R.rstring.device;
        updateBodyContent.SetActive(false);
        backButton.gameObject.SetActive(false);
        deviceInfo.SetActive(true);
        closeButton.gameObject.SetActive(true);
    }

    /// <summary>
    /// 閉じるボタンを押下した時の処理
    /// </summary>
    public void OnClickCloseButton()
    {
        // Restores the info view before hiding the canvas so the next opening starts there;
        // setting isDfuFinish lets polling run when the canvas is shown again.
        updateBodyContent.SetActive(false);
        backButton.gameObject.SetActive(false);
        deviceCanvas.SetActive(false);
        deviceInfo.SetActive(true);
        title.text = R.rstring.device;
        isDfuFinish = true;
    }

    /// <summary>
    /// DFU処理の状態を更新
    /// </summary>
    /// <param name="status">mstatus</param>
    /// <param name="progress">進捗状況</param>
    void OnDfuStatusUpdate(SYVEVO.eFirmwareUpdateStatus status, float progress)
    {
        switch (status)
        {
            // The three progress stages only change the status text and copy progress straight
            // into the slider value.
            case SYVEVO.eFirmwareUpdateStatus.FIND_DEVICE:
                // ファームウェア更新対象検索中
                updateStatusText.text = R.rstring.update_status_finding_device;
                updateSlider.value = progress;
                break;
            case SYVEVO.eFirmwareUpdateStatus.CHECK_DEVICE:
                // ファームウェア更新対象検出
                updateStatusText.text = R.rstring.update_status_checking_device;
                updateSlider.value = progress;
                break;
            case SYVEVO.eFirmwareUpdateStatus.UPDATE_PACKET:
                // ファームウェア転送中
                updateStatusText.text = R.rstring.update_status_updating;
                updateSlider.value = progress;
                break;
            // On completion the status text is cleared before the finish handling runs.
            case SYVEVO.eFirmwareUpdateStatus.FINISH:
                // ファームウェア更新処理完了
                updateStatusText.text = "";
                OnDfuFinish();
                break;
            default:
                // An unlisted status with a negative value is treated as a failure, while
                // non-negative unlisted statuses are ignored.
                if (status < 0)
                {
                    // ファームウェア更新失敗
                    updateStatusText.text = "";
                    OnDfuFail(status);
                }
                break;
        }
    }

    /// <summary>
    /// DFU完了処理
    /// </summary>
    void OnDfuFinish()
    {
        // 更新ボタン押下可能
        updateButton.transform.GetComponent<Button>().interactable = true;
        // The button is enabled again and labelled button_finish; since isDfuFinish becomes true,
        // the next press closes the screen.
        updateButton.transform.GetComponent<Outline>().effectColor = green;
        updateButton.transform.GetComponentInChildren<TMP_Text>().color = green;
        // ボタンのテキスト
        backButton.gameObject.SetActive(true);
        updateSlider.gameObject.SetActive(false);
        updateButton.transform.GetComponentInChildren<TMP_Text>().text = R.rstring.button_finish;
        isDfuFinish = true;
    }

    /// <summary>
    /// DFU失敗処理
    /// </summary>
    void OnDfuFail(SYVEVO.eFirmwareUpdateStatus error)
    {
        // 更新ボタン押下・停止可能
        updateButton.transform.GetComponent<Button>().interactable = true;
        // isDfuFinish stays false, so pressing the button again starts a new DFU; close is shown
        // and back is hidden.
        updateButton.transform.GetComponent<Outline>().effectColor = green;
        updateButton.transform.GetComponentInChildren<TMP_Text>().color = green;
        // ボタンのテキスト
        backButton.gameObject.SetActive(false);
        closeButton.gameObject.SetActive(true);
        updateSlider.gameObject.SetActive(false);
        // アラート
        string errorMessage = error switch
        {
            SYVEVO.eFirmwareUpdateStatus.ERROR_FIRMWARE => R.rstring.error_device_update_fw_fail,
            SYVEVO.eFirmwareUpdateStatus.ERROR_DEVICE_NOT_FOUND => R.rstring.error_dfu_device_not_found,
            SYVEVO.eFirmwareUpdateStatus.ERROR_DEVICE_NOT_MATCH => R.rstring.error_dfu_device_not_match,
            _ => R.rstring.error_dfu_fail,
        };

        // Three specific error codes get their own message and every other failure gets the
        // generic one; the OK button is given no action.
        new AlertDialog.Builder()
            .SetTitle(R.rstring.device_update_fail)
            .SetMessage(errorMessage)
            .SetPositiveButton(R.rstring.ok, null)
            .Show();
    }
}
