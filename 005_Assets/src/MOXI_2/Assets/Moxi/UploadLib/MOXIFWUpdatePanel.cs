/*
 * Runs a firmware-update dialog for motion capture suit parts and a transponder. One of the two
 * Open overloads stores the callbacks, product ID and update type, and OpenInitialize then shows
 * the matching picture, instruction text and dropdowns. Pressing Update looks up a firmware file
 * for currentPID, asks MOXICFunction to start updating the chosen target, and sets bUpdating.
 * While that flag is set, Update walks a small state machine each frame: DISCONNECTING lasts until
 * the controller reports a disconnect, then IDLE resolves the file, then UPDATE; on every polled
 * frame it reads MxCQueryFirmwareUpdateStatus into two shared buffers to drive the progress bar
 * and text. FinishProgress or ResetStatus ends a run, and Close reports bProceed and bUpdateOK to
 * the caller.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SYVEVO;
using System.IO;

public class MOXIFWUpdatePanel : MonoBehaviour
{
    // ---- UI component define
    public GameObject root;
    public Button closeBtn;
    public Button updateBtn;
    public Button okBtn;
    public TMP_Text updateMessageText;

    public Image sensorImage;
    public Image transponderImage;

    public TMP_Text updateProgressText;
    public GameObject updateProgressPanel;
    public Image updateProgressBar;

    // ---- dropdown option -----------
    public TMP_Dropdown updateDropdownType;
    public TMP_Dropdown updateDropdownProduct;

    /// <summary>
    /// Phases that Update steps through while bUpdating is set. NONE makes Update return before any
    /// status query, and UPDATE has no branch of its own, so it only polls.
    /// </summary>
    public enum eFWUpdateMOXIStatus
    {
        NONE = -1,
        DISCONNECTING,
        IDLE,
        UPDATE
    }

    /// <summary>
    /// The values 0 to 4 are cast straight to and from updateDropdownType indices, so the
    /// dropdown's option order must match this order. TYPE_NUM is the count used as the upper bound
    /// in onDropdownTypeChanged.
    /// </summary>
    public enum eFWUpdateType
    {
        NONE = -1,
        MOCAP_SUIT_UPPER = 0,
        MOCAP_SUIT_LOWER,
        MOCAP_SUIT_UPPER_LOWER,
        TRANSPONDER_USB,
        TRANSPONDER_BT,
        TYPE_NUM
    }

    /// <summary>
    /// The integer passed to MxCUpdateDeviceFirmware to pick the hardware to update. Its order
    /// differs from eFWUpdateType, so the switch in onClickUpdate maps one to the other explicitly.
    /// </summary>
    public enum eFWUpdateTarget
    {
        FW_NONE = -1,
        FW_UPPER_LOWER = 0,
        FW_UPPER,
        FW_LOWER,
        FW_TRANSPONDER
    };

    /// <summary>
    /// Codes read from iaUpdateStatus. Update treats any negative value as a failed run and shows
    /// fractional progress only for FW_UPDATE. FW_FIND_DEVICE and FW_CHECK_DEVICE leave the bar as
    /// it was.
    /// </summary>
    public enum eFWUpdateStatus
    {
        FWU_ERROR_NOT_MATCHED = -9,
        FWU_ERROR_CLOSE_PACKET = -8,
        FWU_ERROR_CHECKING_EOT = -7,
        FWU_ERROR_UPDATE_PACKET = -6,
        FWU_ERROR_INITIAL_PACKET = -5,
        FWU_ERROR_CHECKING_CAN = -4,
        FWU_ERROR_CHECKING_C = -3,
        FWU_ERROR_NOT_FOUND = -2,       // file  or moxi suit not found
        FWU_ERROR_OPENFILE = -1,        // file open error
        FW_FIND_DEVICE = 0,
        FW_CHECK_DEVICE = 1,
        FW_UPDATE = 2,
        FW_FINISH = 3
    };

    public delegate void startUpdateDeleage(MOXIController mxCtrl, bool bDisconnect);
    private startUpdateDeleage startUpdateCB;

    /// <summary>
    /// Close passes bProceed as bRun (whether Update was pressed since the last Open) and bUpdateOK
    /// as bOK (whether the last run finished successfully).
    /// </summary>
    public delegate void closePanelDelegate(bool bRun, bool bOK);
    private closePanelDelegate closePanelCB;


    private eFWUpdateType currentUpdateType =  eFWUpdateType.NONE;
    private eFWUpdateMOXIStatus currentUpdateMOXIStatus = eFWUpdateMOXIStatus.NONE;
    private MOXIController  currentMXCtrl = null;
    /// <summary>
    /// Used as the key for MOXIFWUpdateManager.GetDfuFilePath. It is also compared against fixed
    /// IDs to choose defaults and the firmware device type.
    /// </summary>
    private string currentPID = "";   // format: IR23071
    /// <summary>
    /// Set whenever the type or product changes. Update's IDLE step re-resolves the firmware file
    /// only while this is true, then clears it.
    /// </summary>
    private bool bProductIDDirty = false;

    /// <summary>
    /// Gates all per-frame polling in Update. It is set at the end of onClickUpdate and cleared by
    /// FinishProgress and ResetStatus.
    /// </summary>
    private bool bUpdating = false;
    /// <summary>
    /// Records that an update was actually started since the last Open. It is reported to the close
    /// callback.
    /// </summary>
    private bool bProceed = false;
    private bool bUpdateOK = false;

    /// <summary>
    /// The query buffers have four slots, but Update reads only index 0 (upper part, or the single
    /// target) and index 1 (lower part).
    /// </summary>
    private int updateStatusBufferSize = 4;
    private int[] iaUpdateStatus;
    private float[] faUpdateProgress;

    private string fwFilePath = "";
    private string fwFileName = "";
    /// <summary>
    /// True for the three suit types. When a controller is attached, it makes onClickUpdate
    /// disconnect that controller and start in DISCONNECTING instead of IDLE.
    /// </summary>
    private bool needCheckDisconnect = false;
    private string updateMessage = "";

    /// <summary>
    /// Animation state for UpdateMessageDot: the dot count cycles through 0 to 3, and the timer
    /// counts down in seconds.
    /// </summary>
    private int numStringDot = 0;
    private float updateStringDotTimer = 0.5f;
    private bool fwUpdateBlock = false;

    // ---- unity ----
    private void Awake()
    {
        // Listeners are added once for the component's lifetime. The dropdown listeners, by
        // contrast, are re-added on every open.
        updateBtn.onClick.AddListener(onClickUpdate);
        closeBtn.onClick.AddListener(onClickClose);
        okBtn.onClick.AddListener(onClickOK);

        // ---- buffer ----
        iaUpdateStatus = new int[updateStatusBufferSize];
        faUpdateProgress = new float[updateStatusBufferSize]; 
    }

    /// <summary>
    /// Selects the product option whose text equals sProduct, ignoring case. For example, "abc"
    /// matches an option "ABC" at index 2 and sets the value to 2. If there is no match, the
    /// selection is unchanged. A null option or null text ends the search early, so options after
    /// it are never checked.
    /// </summary>
    private void SetDropdownProductValue(string sProduct)
    {
        // ---- select product by case insensitive -----
        int iFind = -1;
        var list = updateDropdownProduct.options;
        TMP_Dropdown.OptionData data = null;
        for (int i = 0, iMax = list.Count; i < iMax; i++)
        {
            data = list[i];
            if (data == null || data.text == null)
                return;

            if (data.text.Equals(sProduct, System.StringComparison.OrdinalIgnoreCase))
            {
                iFind = i;
                break;
            }
        }

        if (iFind > -1)
        {
            updateDropdownProduct.value = iFind;
        }
    }

    /// <summary>
    /// Shared setup for both Open overloads. For the suit types, the product name derived from pID
    /// preselects the product dropdown. Any type outside the five handled ones returns at the else
    /// branch before root is activated, so the panel stays hidden even though the callbacks and PID
    /// have already been stored.
    /// </summary>
    private void OpenInitialize(bool canEdit, eFWUpdateType fwType
        , string pID
        , startUpdateDeleage startCB, closePanelDelegate cpCB, bool bUnknowPart)
    {
        string productName = SYVEVOUtil.GetProductName(pID);

        currentUpdateType = fwType;
        currentPID = pID;
        // Forces Update's IDLE step to look up the firmware file again for the new PID.
        bProductIDDirty = true;


        startUpdateCB = startCB;
        closePanelCB = cpCB;
        updateMessage = "";

        numStringDot = 0;
        needCheckDisconnect = false;

        updateBtn.interactable = true;
        updateBtn.gameObject.SetActive(true);
        okBtn.gameObject.SetActive(false);
        // ---- hide all picture

        sensorImage.gameObject.SetActive(false);
        transponderImage.gameObject.SetActive(false);

        updateDropdownProduct.gameObject.SetActive(false);

        // ---- show picture and message of according to the update type
        
        if (fwType == eFWUpdateType.MOCAP_SUIT_UPPER)
        {
            sensorImage.gameObject.SetActive(true);
            needCheckDisconnect = true;
            updateProgressPanel.SetActive(true);
            updateDropdownProduct.gameObject.SetActive(true);

            SetDropdownProductValue( productName );
            updateMessage = "Please connect the upper part of the motion capture suit via a USB connection. After connecting the suit to the PC, click the Update button.";
        }
        else if (fwType == eFWUpdateType.MOCAP_SUIT_LOWER)
        {
            needCheckDisconnect = true;
            sensorImage.gameObject.SetActive(true);
            updateProgressPanel.SetActive(true);
            updateDropdownProduct.gameObject.SetActive(true);

            SetDropdownProductValue(productName);
            updateMessage = "Please connect the lower part of the motion capture suit via a USB connection. After connecting the suit to the PC, click the Update button.";
        }
        else if (fwType == eFWUpdateType.MOCAP_SUIT_UPPER_LOWER)
        {
            needCheckDisconnect = true;
            sensorImage.gameObject.SetActive(true);
            updateProgressPanel.SetActive(true);
            updateDropdownProduct.gameObject.SetActive(true);

            SetDropdownProductValue(productName);
            updateMessage = "Please connect both the upper and lower parts of the motion capture suit via USB connections. After connecting the suit to the PC, click the Update button.";
        }
        else if (fwType == eFWUpdateType.TRANSPONDER_USB)
        {                  
            transponderImage.gameObject.SetActive(true);
            updateProgressPanel.SetActive(true);
            updateMessage = "Please connect the transponder device via a USB connection. After connecting the device to the PC, click the Update button.";
        }
        else if (fwType == eFWUpdateType.TRANSPONDER_BT)
        {
            //  by BLE
            updateProgressPanel.SetActive(false);
            updateMessage = "Please click the \"Update\" button below and Transponder will enter the update status.\n";
        }
        else
        {
            return;
        }

        // An unknown part replaces the per-type instruction text and hides the type dropdown, so
        // only the given type can be updated.
        if (bUnknowPart)
        {
            updateMessage = "Please click the \"Update\" button to refresh firmware.\n";

            // ---- does not allow user to change update type -----
            updateDropdownType.gameObject.SetActive(false);

        }
        else
        {
            // ---- allow user to change update type -----
            updateDropdownType.gameObject.SetActive(true);
        }

        
        

        root.SetActive(true);
        closeBtn.gameObject.SetActive(true);

        updateMessageText.text = updateMessage;

        updateProgressBar.fillAmount = 0f;
        updateProgressText.text = "";

        // ---- set dropdown -----
        int iDropValue = (int)fwType;
        updateDropdownType.value = iDropValue;
        // Listeners are added on every open. onClickClose removes both dropdown listeners, while
        // onClickOK removes only the type listener.
        updateDropdownType.onValueChanged.AddListener(onDropdownTypeChanged);

        // canEdit is true only from the parameterless Open, so panels opened for a specific
        // controller have locked dropdowns.
        updateDropdownType.interactable = canEdit;

        // ---- finish setup -----
        updateDropdownProduct.onValueChanged.AddListener(onDropdownProductChanged);

        updateDropdownProduct.interactable = canEdit;
    }


    /// <summary>
    /// Opens the panel with no controller, so onClickUpdate skips the disconnect phase and starts
    /// polling in IDLE. It chooses defaults from the previous type. For example, if the previous
    /// type was TRANSPONDER_BT with an empty PID, the panel opens as MOCAP_SUIT_UPPER_LOWER with
    /// "IR23071". TRANSPONDER_USB always uses "IR23072", and the other suit types keep currentPID.
    /// </summary>
    public void Open(startUpdateDeleage startCB, closePanelDelegate cpCB)
    {
        bUpdating = false;
        bProceed = false;
        currentUpdateMOXIStatus = eFWUpdateMOXIStatus.NONE;

        currentMXCtrl = null;

        // ---- Get current productid by dropdown select;
        string productId = currentPID;

        // ---- In this route, user can select all type.

        if (currentUpdateType == eFWUpdateType.NONE || currentUpdateType == eFWUpdateType.TRANSPONDER_BT)   // Bluetooth needs a player's device
        {
            // ---- if state is none, default set update type.
            if (productId == "" || productId.Equals("IR23072"))
            {
                productId = "IR23071";
            }

            // ---- default type is suit both part last one.
            currentUpdateType = eFWUpdateType.MOCAP_SUIT_UPPER_LOWER;

        }else if (currentUpdateType == eFWUpdateType.TRANSPONDER_USB)
        {
            // ---- if current type is transponder.
            productId = "IR23072";

        }
        
        // OpenInitialize writes the adjusted productId back into currentPID.
        OpenInitialize(true, currentUpdateType, productId, startCB, cpCB, false);

        

    }

    /// <summary>
    /// Opens the panel for a known controller and fixed type, with the dropdowns locked. NONE
    /// returns after resetting the run flags, without showing the panel.
    /// </summary>
    public void Open(MOXIController mxCtrl, eFWUpdateType fwType, string pID
        , startUpdateDeleage startCB, closePanelDelegate cpCB
        , bool bUnknowPart)
    {
        bUpdating = false;
        bProceed = false;
        currentUpdateMOXIStatus = eFWUpdateMOXIStatus.NONE;

        currentMXCtrl = mxCtrl;

        if (fwType == eFWUpdateType.NONE)
        {
            return;
        }
        
        OpenInitialize(false, fwType, pID, startCB, cpCB, bUnknowPart);

    }

    // ---- callback from close btn, if not do update , or close by self----
    public void Close()
    {
        // The caller is told the outcome before root is hidden.
        if (closePanelCB != null)
        {
            closePanelCB(bProceed, bUpdateOK);
        }
        root.SetActive(false);
    }

    // ---- update btn -----
    public void onClickUpdate()
    {
        // The Bluetooth path does not use the file lookup or the polling. It switches the
        // transponder's mode, replaces Update with OK and closes the device info panel. bUpdating
        // stays false, so Update only animates the setup text.
        if (currentUpdateType == eFWUpdateType.TRANSPONDER_BT)
        {
            //  --- switch transponder, do firmware update by TransEZ APP ------
            MOXICFunction.MxCSwitchTransponderSettingMode(currentMXCtrl.GetMoxiID());

            updateMessageText.text = "Next, please open the TransEZ APP and perform Bluetooth firmware update through the APP.";
            updateBtn.gameObject.SetActive(false);
            okBtn.gameObject.SetActive(true);

            MOXIUIManager.instance.mxDeviceInfo.Close();

            return;
        }else if(currentMXCtrl != null && needCheckDisconnect)
        {
            currentMXCtrl.Disconnect();
            currentUpdateMOXIStatus = eFWUpdateMOXIStatus.DISCONNECTING;
        }
        else
        {
            currentUpdateMOXIStatus = eFWUpdateMOXIStatus.IDLE;
        }

        // ---- check file archive is exist -----
        FileInfo dfuFile = MOXIFWUpdateManager.GetDfuFilePath(currentPID);
        if (dfuFile == null)
        {
            ResetStatus("pID : " + currentPID + " - not found file");
            return;
        }

        string sDfuFilePath = dfuFile.FullName;

        if (!File.Exists(sDfuFilePath))
        {
            ResetStatus("file : " + sDfuFilePath + " - not exists");
            return;
        }

        // ---- Perform file index
        string path = sDfuFilePath;
        string name = dfuFile.Name;

        



        // An empty path or name returns without a message. The status field was already set, but
        // bUpdating is still false, so Update ignores it.
        if (path.Length == 0 || name.Length == 0)
        {

            return;
        }

        // ---- perform upload actions ----
        bool diagMode = false;

        // MOXI_S100 is the default device type. Only the PID "IC-18121" selects MOXI_V100.
        SYVEVO.eFirmwareType deviceType = SYVEVO.eFirmwareType.MOXI_S100;

        if (currentPID == "IC-18121")
        {
            deviceType = SYVEVO.eFirmwareType.MOXI_V100;
        }
        // Any attached controller is disconnected before the native call, including for the USB
        // transponder, where needCheckDisconnect is false.
        if (currentMXCtrl != null)
        {
            currentMXCtrl.Disconnect();
        }

        // Maps the panel type to the native target. TRANSPONDER_BT never reaches this point, and
        // NONE makes no call.
        switch (currentUpdateType)
        {
            case eFWUpdateType.MOCAP_SUIT_LOWER: MOXICFunction.MxCUpdateDeviceFirmware(path, name, diagMode, (int)eFWUpdateTarget.FW_LOWER, (int)deviceType); break;
            case eFWUpdateType.MOCAP_SUIT_UPPER: MOXICFunction.MxCUpdateDeviceFirmware(path, name, diagMode, (int)eFWUpdateTarget.FW_UPPER, (int)deviceType); break;
            case eFWUpdateType.MOCAP_SUIT_UPPER_LOWER: MOXICFunction.MxCUpdateDeviceFirmware(path, name, diagMode, (int)eFWUpdateTarget.FW_UPPER_LOWER, (int)deviceType);  break;
            case eFWUpdateType.TRANSPONDER_USB: MOXICFunction.MxCUpdateDeviceFirmware(path, name, diagMode, (int)eFWUpdateTarget.FW_TRANSPONDER, (int )deviceType); break;
        }
        MOXIUIManager.instance.mxDeviceInfo.Close();

        // ---- set start update timer -----
        numStringDot = 0;

        updateProgressBar.fillAmount = 0f;
        updateProgressText.text = "Starting";

        // Starts per-frame polling. Hiding Close prevents closing mid-run until
        // FinishProgress(false) or ResetStatus shows it again.
        bUpdating = true;
        bProceed = true;
        updateBtn.interactable = false;
        closeBtn.gameObject.SetActive(false);
    }

    // ---- close btn ------
    public void onClickClose()
    {
        // Removes the listeners OpenInitialize added, so the next open does not stack duplicate
        // handlers.
        updateDropdownType.onValueChanged.RemoveAllListeners();
        updateDropdownProduct.onValueChanged.RemoveAllListeners();

        Close();
    }

    // ---- ok btn ------
    public void onClickOK()
    {
        updateDropdownType.onValueChanged.RemoveAllListeners();

        Close();
    }

    // ---- set product id value by dropdown data -------
    private void UpdateProductIDByOptions()
    {
        if (updateDropdownProduct == null)
            return;

        int index = updateDropdownProduct.value;
        if (index < 0)
        {
            Debug.LogWarning("updateDropdownProduct index error");
            return;
        }

        TMP_Dropdown.OptionData data = updateDropdownProduct.options[index];
        if (data != null)
        {
            currentPID =  SYVEVOUtil.GetProductID(data.text);
        }
        else
        {
            Debug.LogWarning("updateDropdownProduct data error");
        }
    }

    /// <summary>
    /// The value argument is only range-checked; the PID is read from the dropdown's current
    /// selection. Marking the PID dirty makes Update's IDLE step resolve the new product's firmware
    /// file.
    /// </summary>
    public void onDropdownProductChanged(int value)
    {
        // ---- only route for mocap suit both upper and lower model change ----
        if (updateDropdownProduct == null
            || updateDropdownProduct.options == null)
        {
            return;
        }

        if (value < 0 || value >= updateDropdownProduct.options.Count)
        {
            return;
        }

        UpdateProductIDByOptions();
        bProductIDDirty = true;
  

    }

    /// <summary>
    /// Applies a type chosen in the dropdown. Values outside 0 to TYPE_NUM-1 are ignored. The suit
    /// types take the PID from the product dropdown, USB transponder fixes it to "IR23072", and
    /// Bluetooth clears it and swaps Update for OK, because that update is started from another
    /// panel.
    /// </summary>
    public void onDropdownTypeChanged(int value)
    {
        int iMax = (int)MOXIFWUpdatePanel.eFWUpdateType.TYPE_NUM;
        if (value < 0 || value >= iMax)
        {
            return;
        }

        // ---- hide all picture

        sensorImage.gameObject.SetActive(false);
        transponderImage.gameObject.SetActive(false);
        okBtn.gameObject.SetActive(false);
        updateBtn.gameObject.SetActive(true);

        // Valid values map one-to-one onto the five handled types, because the enum and the
        // dropdown share indices.
        eFWUpdateType iType = (eFWUpdateType)value;

        // ---- show picture and message of according to the update type

        if (iType == eFWUpdateType.MOCAP_SUIT_UPPER )
        {
            needCheckDisconnect = true;
            updateProgressPanel.SetActive(true);
            updateDropdownProduct.gameObject.SetActive(true);

            sensorImage.gameObject.SetActive(true);
            updateMessage = "Please connect the upper part of the motion capture suit via a USB connection. After connecting the suit to the PC, click the Update button.";

            UpdateProductIDByOptions();
        }
        else if (iType == eFWUpdateType.MOCAP_SUIT_LOWER)
        {
            // allow to use current product id to update


            needCheckDisconnect = true;
            updateProgressPanel.SetActive(true);
            updateDropdownProduct.gameObject.SetActive(true);

            sensorImage.gameObject.SetActive(true);
            updateMessage = "Please connect the lower part of the motion capture suit via a USB connection. After connecting the suit to the PC, click the Update button.";

            UpdateProductIDByOptions();
        }
        else if (iType == eFWUpdateType.MOCAP_SUIT_UPPER_LOWER)
        {
            
            needCheckDisconnect = true;
            updateProgressPanel.SetActive(true);
            updateDropdownProduct.gameObject.SetActive(true);

            sensorImage.gameObject.SetActive(true);
            updateMessage = "Please connect both the upper and lower parts of the motion capture suit via USB connections. After connecting the suit to the PC, click the Update button.";

            UpdateProductIDByOptions();
        }
        else if (iType == eFWUpdateType.TRANSPONDER_USB)
        {
            updateProgressPanel.SetActive(true);
            updateDropdownProduct.gameObject.SetActive(false);

            currentPID = "IR23072";

            transponderImage.gameObject.SetActive(true);
            updateMessage = "Please connect the transponder device via a USB connection. After connecting the device to the PC, click the Update button.";
        }
        else if (iType == eFWUpdateType.TRANSPONDER_BT)
        {
            //  by BLE
            updateProgressPanel.SetActive(false);
            updateDropdownProduct.gameObject.SetActive(false);

            currentPID = "";


            updateMessage = "Access this function via the Device Information Panel.";
            okBtn.gameObject.SetActive(true);
            updateBtn.gameObject.SetActive(false);
        }
        else
        {
            return;
        }

        // currentUpdateType changes only after a handled branch has configured the UI.
        currentUpdateType = iType;

        // ---- set initial value ----
        updateProgressText.text = "";
        updateMessageText.text = updateMessage;
        updateProgressBar.fillAmount = 0f;

        // ---- set dirty ------
        bProductIDDirty = true;
        

    }

    /// <summary>
    /// On success, Update is replaced by OK to end the dialog. On failure, Update is re-enabled and
    /// Close is shown again, so the user can retry or leave.
    /// </summary>
    private void FinishProgress(bool bOK)
    {
        bUpdating = false;
        bUpdateOK = bOK;

        if (bUpdateOK)
        {
            updateBtn.gameObject.SetActive(false);
            okBtn.gameObject.SetActive(true);
        }
        else
        {
            updateBtn.interactable = true;
            closeBtn.gameObject.SetActive(true);
        }
    }

    private string errorString(int iErrorCode)
    {
        string returnString = "";
        if (iErrorCode == (int)eFWUpdateStatus.FWU_ERROR_CHECKING_C)
        {
            returnString = "???...";
        }
        else if (iErrorCode == (int)eFWUpdateStatus.FWU_ERROR_CHECKING_CAN)
        {
            returnString = "???...";
        }
        else if (iErrorCode == (int)eFWUpdateStatus.FWU_ERROR_CHECKING_EOT)
        {
            returnString = "???...";
        }
        else if (iErrorCode == (int)eFWUpdateStatus.FWU_ERROR_INITIAL_PACKET)
        {
            returnString = "initialize packet error...";
        }
        else if (iErrorCode == (int)eFWUpdateStatus.FWU_ERROR_UPDATE_PACKET)
        {
            returnString = "update packet error...";
        }
        else if (iErrorCode == (int)eFWUpdateStatus.FWU_ERROR_CLOSE_PACKET)
        {
            returnString = "close packet error...";
        }
        else if (iErrorCode == (int)eFWUpdateStatus.FWU_ERROR_OPENFILE)
        {
            returnString = "open file error...";
        }
        else if (iErrorCode == (int)eFWUpdateStatus.FWU_ERROR_NOT_FOUND)
        {
            returnString = "device not found...";
        }
        else
            returnString = "unknown error " + iErrorCode.ToString();

        return returnString;
    }


    // ---- dot string -----
    private string UpdateMessageDot(string sIn)
    {
        string sOut = sIn;

        if (updateStringDotTimer < 0f)
        {
            numStringDot++;
            if (numStringDot > 3)
            {
                numStringDot = 0;
            }
            updateStringDotTimer = 0.5f;
        }
        else
        {
            updateStringDotTimer -= Time.deltaTime;
        }

        for (int i = 0; i < numStringDot; i++)
        {
            sOut += ".";
        }

        return sOut;
    }

    /// <summary>
    /// Stops polling, returns the state to NONE and shows msg in the progress text. For NONE or
    /// Bluetooth types there is nothing to retry, so OK replaces Update.
    /// </summary>
    private void ResetStatus(string msg)
    {
        bUpdating = false;

        currentUpdateMOXIStatus = eFWUpdateMOXIStatus.NONE;

        updateProgressBar.fillAmount = 0f;
        updateProgressText.text = msg;
        closeBtn.gameObject.SetActive(true);

        if (currentUpdateType == eFWUpdateType.NONE)
        {
            okBtn.gameObject.SetActive(true);
            updateBtn.gameObject.SetActive(false);
        }else if(currentUpdateType == eFWUpdateType.TRANSPONDER_BT)
        {
            okBtn.gameObject.SetActive(true);
            updateBtn.gameObject.SetActive(false);
        }
        else
        {
            okBtn.gameObject.SetActive(false);
            updateBtn.gameObject.SetActive(true);
        }
        
    }

    /// <summary>
    /// Runs each frame. While bUpdating is set and the state is not NONE, it advances the state and
    /// then falls through to the status query, so the query also runs in the DISCONNECTING and IDLE
    /// frames.
    /// </summary>
    private void Update()
    {
        // ---- default case: perform update by dropdown of update type

        if (bUpdating)   
        {
            if (currentUpdateMOXIStatus == eFWUpdateMOXIStatus.NONE)
            {
                return;
            }
            else if (currentUpdateMOXIStatus == eFWUpdateMOXIStatus.DISCONNECTING)
            {

                // The controller status is polled every frame. This branch does not return, so the
                // firmware status query below still runs while waiting.
                if (currentMXCtrl != null)
                {
                    updateProgressBar.fillAmount = 0f;
                    updateProgressText.text = UpdateMessageDot("Disconnect");
                               
                    // ---- until current device disconnected -----
                    int iCurrentStatus = currentMXCtrl.GetCurrentDeviceStatus();
                    if (iCurrentStatus == (int)MOXIController.eDEVICE_STATUS.DISCONNECT
                        || iCurrentStatus == (int)MOXIController.eDEVICE_STATUS.TERMINATE)
                    {
                        currentUpdateMOXIStatus = eFWUpdateMOXIStatus.IDLE;
                    }
                }
                else
                {
                    // Without a controller, this state returns every frame and never reaches IDLE.
                    Debug.Log(" eFWUpdateMOXIStatus.DISCONNECTING ?????");
                    return;
                }


            }
            else if (currentUpdateMOXIStatus == eFWUpdateMOXIStatus.IDLE)
            {

                // ---- only more check in this route

                // ---- obtain file path name by dropdown select -----

                if (currentUpdateType != eFWUpdateType.TRANSPONDER_USB && currentUpdateType != eFWUpdateType.MOCAP_SUIT_UPPER && currentUpdateType != eFWUpdateType.MOCAP_SUIT_LOWER && currentUpdateType != eFWUpdateType.MOCAP_SUIT_UPPER_LOWER)
                {
                    return;
                }

                // The file is resolved again only when the PID changed. A failure calls
                // ResetStatus, which clears bUpdating and ends polling.
                if (bProductIDDirty)
                {
                    // ---- only update value for dirty.

                    // ---- check file archive is exist -----
                    FileInfo dfuFile = MOXIFWUpdateManager.GetDfuFilePath(currentPID);
                    if (dfuFile == null)
                    {
                        ResetStatus("pID : " + currentPID + " - not found file");
                        return;
                    }

                    string sDfuFilePath = dfuFile.FullName;

                    if (!File.Exists(sDfuFilePath))
                    {
                        ResetStatus("file : " + sDfuFilePath + " - not exists");
                        return;
                    }

                    // ---- Perform file index
                    fwFilePath = dfuFile.FullName;
                    fwFileName = dfuFile.Name;

                    bProductIDDirty = false;



                }
                Debug.Log("start to update :" + fwFilePath + " --- " + fwFileName);
                // ---- post updated file archive to next status ------
                currentUpdateMOXIStatus = eFWUpdateMOXIStatus.UPDATE;
                updateProgressBar.fillAmount = 0f;
                updateProgressText.text = UpdateMessageDot("starting");

            }

            // Fills iaUpdateStatus and faUpdateProgress in place for all targets at once.
            MOXICFunction.MxCQueryFirmwareUpdateStatus(iaUpdateStatus, faUpdateProgress);
            if (currentUpdateType == eFWUpdateType.MOCAP_SUIT_UPPER
                || currentUpdateType == eFWUpdateType.MOCAP_SUIT_LOWER
                || currentUpdateType == eFWUpdateType.TRANSPONDER_USB)
            {
                      int iStatus = iaUpdateStatus[0];
                      float fProgress = faUpdateProgress[0];

                    // Single-part updates read slot 0, except the lower suit part, which reports
                    // in slot 1.
                    if (currentUpdateType == eFWUpdateType.MOCAP_SUIT_LOWER)
                    {
                        iStatus = iaUpdateStatus[1];
                        fProgress = faUpdateProgress[1];
                    }

                    string iStatusString = MOXIUtilities.FWUStatusCodeToString(iStatus);

                    updateProgressText.text = iStatusString;


                    // FW_FINISH fills the bar and succeeds, FW_UPDATE shows the reported fraction,
                    // and any negative code fails.
                    if (iStatus == (int)eFWUpdateStatus.FW_FINISH)
                    {
                        updateProgressBar.fillAmount = 1f;
                        FinishProgress(true);
                    }
                    else if (iStatus == (int)eFWUpdateStatus.FW_UPDATE)
                    {
                        updateProgressBar.fillAmount = fProgress;
                    }
                    else if (iStatus < 0)
                    {
                        updateProgressBar.fillAmount = 0f;
                        FinishProgress(false);
                    }
                
            }
            else if (currentUpdateType == eFWUpdateType.MOCAP_SUIT_UPPER_LOWER)
            {
                int iStatusUpper = iaUpdateStatus[0];
                int iStatusBody = iaUpdateStatus[1];

                float fUpperProgress = faUpdateProgress[0];
                float fBodyProgress = faUpdateProgress[1];
                // The combined bar is the mean of both halves. For example, upper 1.0 and lower
                // 0.4 gives 0.7.
                float fProgress = (fUpperProgress + fBodyProgress) * 0.5f;

                string iStatusUpperString = MOXIUtilities.FWUStatusCodeToString(iStatusUpper);
                string iStatusBodyString = MOXIUtilities.FWUStatusCodeToString(iStatusBody);

                int iFinishValue = (int)eFWUpdateStatus.FW_FINISH;



                updateProgressText.text = iStatusUpperString + " upper body.   " + iStatusBodyString + " lower body.";

                // Success needs both halves finished. An error in either half fails the whole run,
                // even if the other half is still updating.
                if (iStatusUpper == iFinishValue && iStatusBody == iFinishValue)
                {
                    updateProgressBar.fillAmount = 1f;
                    FinishProgress(true);
                }
                else if ( iStatusUpper < 0 || iStatusBody < 0)
                {
                    updateProgressBar.fillAmount = 0f;
                    FinishProgress(false);
                }
                else if (iStatusUpper == (int)eFWUpdateStatus.FW_UPDATE 
                    || iStatusBody == (int)eFWUpdateStatus.FW_UPDATE)   // one half may finish first
                {
                    updateProgressBar.fillAmount = fProgress;
                }
            }


        }
        else
        {
            // When not updating, only the Bluetooth type has a live display: the dot animation on
            // its setup text.
            if (currentUpdateType == eFWUpdateType.TRANSPONDER_BT)
            {
                //  by BLE
                updateProgressText.text = UpdateMessageDot("setup transponder to setting mode");
            }
        }
    }
}
