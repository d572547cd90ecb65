using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
#if UNITY_EDITOR
using UnityEditor;
#endif
using UnityEngine.UI;
using System;
using System.Runtime.InteropServices;
using static MOXIUIButtonHelper;
using SYVEVO;

/// <summary>
/// MOXI UI Manager
/// </summary>
public class MOXIUIManager : MonoBehaviour
{
    public static MOXIUIManager instance = null;

    public MOXIManager mxManager = null;
    public MOXIControllerMenuManager playerMenuCtrl = null;
    public GameObject mxPlayerNumberUIRoot = null;
    public TMP_Dropdown mxPlayerNumberSelector = null;
    public Button mxStartPlayerNumberBtn = null;
    public GameObject mxPlayersUIRoot = null;
    public Button avatarButton = null;
    public GameObject mxBottomUIRoot = null;
    public Button mxAvatarDBBtn = null;
    public Button mxEditBtn = null;
    public Button mxRecordBtn = null;
    public MOXIRecordComponent mxRecordComponent = null;
    public Button mxCloseBtn = null;
    public Button mxSetupPoseBtn = null;
    public Button mxRecenterBtn = null;
    public TMP_Text mxBottomStatus = null;
    public Button mxHomeBtn = null;
    public TMP_Text mxRecordingTimeText = null;

    [Header("VMC")]
    public Button mxVMCButton = null;
    public GameObject mxVMCSettingRoot = null;

    [Header("Device Information")]
    public MOXIDeviceInfo mxDeviceInfo = null;
    public MOXIErrorInfo mxErrorInfo = null;

    [Header("Firmware")]
    public MOXIFWUpdatePanel mxFirmwarePanel = null;
    public GameObject mxFWUpdateButton = null;
    public GameObject mxFWWarningPanel = null;
    public GameObject mxFUpdatePanel = null;
    public GameObject mxFWUpdateTipRoot = null;
    public GameObject mxFWCloseButtonRoot = null;
    public GameObject mxFWTopCloseButtonRoot = null;
    public TMP_Text mxFWUpdateStateText = null;

    public bool initialOnAwake = false;

    public TMP_Dropdown mxFWSelectUpdateType = null;

    [Header("MXS")]
    public MOXIUIMXSPlayback mxsPlaybackCtrl = null;

    bool _isWaitingProcess = false;
    bool _isEditing = false;

    bool _isFWUUpdating = false;
    int[] _FWUUpdatingStatus = new int[2];
    float[] _FWUUpdatingProgress = new float[2];
    float _fFWUQueryTime = 0.0f;

    Selectable[] storeSelectables;
    List<bool> storeInteractableState = new List<bool>();
    List<MOXIMessageBox> waitingMessageBoxes = new List<MOXIMessageBox>();

    public delegate void CharacterRefreshFunction();

    public delegate void EditCharacterCallback(int idx);
    EditCharacterCallback editCharacterCB = null;

    CharacterRefreshFunction characterRefreshCB = null;

    public bool isEditing { get { return _isEditing; } }

    private eFirmwareUpdatePart fwUpdateType;


    void Awake()
    {
        instance = this;
    }
    void Start()
    {
        InitPlayerNumBtns();
        ShowHomeBtn(false);

        EnableRecordingTime(false, true);

        playerMenuCtrl.Init(this);
        
        if (initialOnAwake)
        {
            EnableEditingUI(true, false);
        }
    }

    public void EnableEditingBtn(bool bEnable)
    {
        mxEditBtn.transform.parent.gameObject.SetActive(bEnable);
    }

    public void RefreshCaptureUIStatus()
    {
        if (playerMenuCtrl == null)
        {
            return;
        }
        playerMenuCtrl.ShowNextPlayerSettings(true);
    }

    public IEnumerator ResetToHomeMenu()
    {
        if (_isWaitingProcess)
        {
            yield break;
        }

        _isWaitingProcess = true;
                
        MOXIManager mxm = MOXIManager.Instance();
        if (mxm == null)
        {
            _isWaitingProcess = false;
            yield break;
        }

        List<MOXIController> mxCtrls = mxm.GetMxControllers();
        if (mxCtrls == null || mxCtrls.Count == 0)
        {
            _isWaitingProcess = false;
            yield break;
        }

        lock (MOXIManager.GetLockThreadObject())
        {
            MOXIMessageBoxManager.instanse.mxFinishWaitingManually = true;
        }
        MOXIMessageBoxManager.instanse.ShowWaitingIndicator(-1f);
        yield return null;

        int i, count;
        lock (MOXIManager.GetLockThreadObject())
        {
            count = mxCtrls.Count;
            for (i = 0; i < count; ++i)
            {
                mxCtrls[i].Disconnect();
            }
        }

        yield return new WaitForSeconds(1);

        bool bAnyAlive = true;
        int iTryCount = 0, iTriMax = 200;
        while (bAnyAlive)
        {
            if (iTryCount > iTriMax)
            {
                Debug.LogWarning("not waiting all disconnected : waiting tool long");
                break;
            }
            
            bAnyAlive = false;
            count = mxCtrls.Count;
            for (i = 0; i < count; i++)
            {
                if (mxCtrls[i].GetCurrentDeviceStatus() > 0)
                {
                    bAnyAlive = true;
                    break;
                }
            }

            iTryCount++;
            yield return null;
        }

        //all devices are disconnected
        yield return null;

        Debug.Log("All controller disconnected");
        
        lock (MOXIManager.GetLockThreadObject())
        {
            mxm.ReleaseAllControllers();
            MOXIMessageBoxManager.instanse.mxFinishWaitingManually = false;
        }
        yield return null;

        playerMenuCtrl.ClearPlayerUI();

        mxPlayerNumberUIRoot.SetActive(true);
        mxPlayersUIRoot.SetActive(false);

        ShowHomeBtn(false);

        MOXIMessageBoxManager.instanse.FinishWaitingIndicator(true);

        _isWaitingProcess = false;
    }

    public void EnableEditingUI(bool bEnable, bool forceRun = false)
    {
        if (!(forceRun) && _isEditing == bEnable) { return; }
        _isEditing = bEnable;

        if (bEnable)  // Editing Mode
        {
            mxRecordBtn.transform.parent.gameObject.SetActive(false);
            mxRecenterBtn.transform.parent.gameObject.SetActive(false);
            mxPlayersUIRoot.transform.parent.gameObject.SetActive(true);

            int count = mxManager.GetMxControllers().Count;
            if (count > 0)
            {
                bool isAddNew = (count > 1) ? false : true;
                ShowHomeBtn(true);
                mxPlayerNumberUIRoot.SetActive(false);
                mxPlayersUIRoot.SetActive(true);

                int num = playerMenuCtrl.GetPlayersUINumber();
                SYVEVOControllerMenuBehaviour menuBehaviour = null;
                for (int i = num; i < count; i++)
                {
                    menuBehaviour = playerMenuCtrl.AddPlayerUI(isAddNew);
                    if (menuBehaviour != null)
                    {
                        menuBehaviour.SetEndEditChannelCallback(UpdatePlayerInfo);
                        menuBehaviour.SetConfirmSetupCallback(UpdatePlayerInfo);
                    }
                }
            }
            else if (count == 0)
            {
                ShowHomeBtn(false);
                mxPlayerNumberUIRoot.SetActive(true);
                mxPlayersUIRoot.SetActive(false);
            }

            UpdateAllPlayerPanels();
            EnableMXSPlayCtrl(false);
        }
        else // Viewing Mode
        {
            MOXIManager mgr = mxManager;
            if (mgr != null && mgr.GetMxControllers().Count > 0)
            {
                if (mgr.IsAllControllerCapturing())
                {
                    mxRecordBtn.transform.parent.gameObject.SetActive(true);
                    mxRecenterBtn.transform.parent.gameObject.SetActive(true);
                }
            }

            mxPlayersUIRoot.transform.parent.gameObject.SetActive(false);
            mxPlayerNumberUIRoot.SetActive(false);

            ShowHomeBtn(false);
        }

        mxBottomUIRoot.SetActive(false);
    }

    public MOXIManager GetMOXIManager()
    {
        return mxManager;
    }

    public void RefreshBottomStatus()
    {
        if (mxManager.IsAllControllerCapturing())
        {
            EnableEditingUI(false, true);
        }
    }

    public void UpdatePlayerPanelStatus(MOXIController mxCtrl)
    {
        if (_isFWUUpdating)
        {
            return;
        }

        if (playerMenuCtrl != null)
        {
            playerMenuCtrl.UpdatePlayerPanelStatus(mxCtrl);
        }
    }

    public int GetCurrentPlayerNumber()
    {
        return mxManager.GetMxControllers().Count;
    }

    /// <summary>
    /// Update the channel and avatar information on the controller panel.
    /// </summary>
    /// <param name="mxCtrl"></param>
    public void UpdatePlayerInfo(MOXIController mxCtrl)
    {
        if (mxCtrl == null || mxCtrl.mxTargetAvatar == null) { return; }
        MOXIUIPlayerTitle title = mxCtrl.GetComponent<MOXIUIPlayerTitle>();
        if (title == null) { return; }

        title.UpdateInfo(mxCtrl.mxTargetAvatar.name, mxCtrl.mxChannel);
    }

    public void onSetupPoseClick()
    {
        mxBottomStatus.text = "Processing...";

        mxSetupPoseBtn.transform.parent.gameObject.SetActive(false);

        mxManager.OnStartMocap();
    }

    public void EnableMXSPlayCtrl(bool bEnable)
    {
        if (mxsPlaybackCtrl != null)
        {
            mxsPlaybackCtrl.gameObject.SetActive(bEnable);
        }
    }

    public void EnableBottomPanel(bool bEnable)
    {
        mxBottomUIRoot.SetActive(bEnable);

        if (bEnable)
        {
            mxBottomStatus.text = "Do the same pose.";
            mxSetupPoseBtn.transform.parent.gameObject.SetActive(true);
        }
    }

    public void EnableMainPanel(bool bEnable)
    {
        mxPlayersUIRoot.transform.parent.gameObject.SetActive(bEnable);

        if (bEnable)
        {
            UpdateAllPlayerPanels();
        }
    }

    public void UpdateAllPlayerPanels()
    {
        List<MOXIController> mxCtrls = mxManager.GetMxControllers();
        int i, count = mxCtrls.Count;
        for (i = 0; i < count; i++)
        {
            UpdatePlayerPanelStatus(mxCtrls[i]);
        }
    }

    void OnDetectCB(int bUpperConnected, IntPtr upperInfo, int bLowerConnected, IntPtr lowerInfo)
    {
        Debug.Log(string.Format("OnDetectCB: upper: {0}, lower: {1}", bUpperConnected, bLowerConnected));

        string sInfo = Marshal.PtrToStringAnsi(upperInfo);
        string sInfo1 = Marshal.PtrToStringAnsi(lowerInfo);

        Debug.Log(string.Format("lowerInfo: {0}, lowerInfo: {1}", sInfo, sInfo1));
    }

    void Update()
    {
        if (_isFWUUpdating) //query firmware updating status every seconds
        {
            if (_fFWUQueryTime > 1.0f)
            {
                bool bFinished = false;

                MOXICFunction.MxCQueryFirmwareUpdateStatus(_FWUUpdatingStatus, _FWUUpdatingProgress);
                if (fwUpdateType == eFirmwareUpdatePart.PART_TRANSPONDER)
                {
                    string sTransponder = "Transponder Device: ";
                    sTransponder += MOXIUtilities.ParseFirmwareUpdateStatusToString(_FWUUpdatingStatus[0], _FWUUpdatingProgress[0]);

                    if (mxFWUpdateStateText != null) { mxFWUpdateStateText.text = string.Format("{0}", sTransponder); }
                } else
                {
                    string sUpper = "Upper Body Device: ";
                    string sLower = "Lower Body Device: ";

                    if(fwUpdateType != eFirmwareUpdatePart.PART_LOWER)
                        sUpper += MOXIUtilities.ParseFirmwareUpdateStatusToString(_FWUUpdatingStatus[0], _FWUUpdatingProgress[0]);
                    if(fwUpdateType != eFirmwareUpdatePart.PART_UPPER)
                        sLower += MOXIUtilities.ParseFirmwareUpdateStatusToString(_FWUUpdatingStatus[1], _FWUUpdatingProgress[1]);

                    if (mxFWUpdateStateText != null)
                    {
                        if(fwUpdateType == eFirmwareUpdatePart.PART_BOTH_UPPER_LOWER)
                            mxFWUpdateStateText.text = string.Format("{0}\n{1}", sUpper, sLower);
                        else
                            mxFWUpdateStateText.text = string.Format("{0}{1}", sUpper, sLower);
                    }
                }

                if (fwUpdateType == eFirmwareUpdatePart.PART_BOTH_UPPER_LOWER)
                {
                    if ((_FWUUpdatingStatus[0] == (int)eFirmwareUpdateStatus.FINISH || _FWUUpdatingStatus[1] == (int)eFirmwareUpdateStatus.FINISH) && (_FWUUpdatingProgress[0] >= 1 && _FWUUpdatingProgress[1] >= 1))
                    {
                        bFinished = true;
                    } else if (_FWUUpdatingStatus[0] < 0 && _FWUUpdatingStatus[1] < 0) { bFinished = true; }
                }
                else if (fwUpdateType == eFirmwareUpdatePart.PART_UPPER || fwUpdateType == eFirmwareUpdatePart.PART_TRANSPONDER)
                {
                    if (_FWUUpdatingStatus[0] == (int)eFirmwareUpdateStatus.FINISH && _FWUUpdatingProgress[0] >= 1) { bFinished = true; }
                    else if (_FWUUpdatingStatus[0] < 0) { bFinished = true; }
                } else if (fwUpdateType == eFirmwareUpdatePart.PART_LOWER)
                {
                    if (_FWUUpdatingStatus[1] == (int)eFirmwareUpdateStatus.FINISH && _FWUUpdatingProgress[1] >= 1) { bFinished = true; }
                    else if (_FWUUpdatingStatus[1] < 0) { bFinished = true; }
                }

                if (bFinished)
                {
                    _isFWUUpdating = false;

                    if(mxFWCloseButtonRoot != null)
                        mxFWCloseButtonRoot.SetActive(true);
                    if (mxFWTopCloseButtonRoot != null)
                        mxFWTopCloseButtonRoot.SetActive(true);
                }

                _fFWUQueryTime -= 1.0f;
            }

            _fFWUQueryTime += Time.deltaTime;
        }

        if (mxRecordingTimeText != null && mxRecordComponent != null && mxRecordComponent.IsRecording() && !mxRecordComponent.IsStopping())
        {
            float fms = MOXIUtilities.GetMocapFPS(mxRecordComponent.GetCurrentFPSType());
            uint iFPS = (uint)Mathf.RoundToInt(fms);
            uint iFrame = mxManager.GetCurrentRecordedFrame();

            //limit to 36000 => 20 minutes @ 30FPS
            if (iFrame > 36000)
            {
                iFrame = 36000;

                //show msg
                if(MOXIMessageBoxManager.instanse != null)
                {
                    MOXIMessageBoxManager.instanse.ShowInstantiate(0, "Information", "StopRecord", "The maximum limit of 36,000 frames has been reached. Recording will stop automatically.", "OK", "", null);
                }

                //stop record
                DoStopRecord();
            }

            uint ifps = (iFrame % iFPS);
            uint isec = (iFrame / iFPS);
            uint imin = isec / 60;
            isec = isec % 60;

            mxRecordingTimeText.text = string.Format("{0:D2}:{1:D2}:{2:D2}", imin, isec, ifps);
        }
    }

    public void OnFWUpdateBtnClick() {}
    
    // Show/Hide for Device Information
    public void ShowDeviceInformation(MOXIController mxCtrl, bool bShow)
    {
        if (mxDeviceInfo == null) { return; }
        if (bShow)
        {
            if (mxVMCSettingRoot != null && mxVMCSettingRoot.gameObject.activeSelf)
            {
                mxVMCSettingRoot.gameObject.SetActive(false);
            }

            mxDeviceInfo.Open(mxCtrl);
        }
        else
        {
            mxDeviceInfo.Close();
        }
    }

    // Open/Close for Firmware Update
    public void OpenFWUpdatePanel(MOXIController mxCtrl, MOXIFWUpdatePanel.eFWUpdateType eType, string pID, bool bUnknowPart = false)
    {
        if (mxVMCSettingRoot != null && mxVMCSettingRoot.gameObject.activeSelf)
        {
            mxVMCSettingRoot.gameObject.SetActive(false);
        }

        if (!mxPlayersUIRoot.transform.parent.gameObject.activeInHierarchy) { return; }

        if (mxFirmwarePanel != null)
        {
            mxFirmwarePanel.Open(mxCtrl, eType, pID, null, onFWUpdatePanelClose, bUnknowPart);
        }
    }

    // For FW Button
    public void OnFWOpenBtnClick()
    {
        if (mxVMCSettingRoot != null && mxVMCSettingRoot.gameObject.activeSelf)
        {
            mxVMCSettingRoot.gameObject.SetActive(false);
        }

        if (!mxPlayersUIRoot.transform.parent.gameObject.activeInHierarchy) { return; }

        if (mxFirmwarePanel != null)
        {
            mxFirmwarePanel.Open(null, onFWUpdatePanelClose);
        }
    }

    // For close firmware update panel
    public void onFWUpdatePanelClose(bool bProceed, bool bUpdateOK)
    {
        Debug.Log("onFWUpdatePanelClose - " + bProceed + ":" + bUpdateOK);
    }

    public void OnFWCloseBtnClick()
    {
        _isFWUUpdating = false;

        SetButtonInteractable(true);

        mxFWUpdateTipRoot.SetActive(false);
        UpdateAllPlayerPanels();
    }

    public void EnableFirmwareButton(bool enabled)
    {
        mxFWUpdateButton.transform.parent.gameObject.SetActive(enabled);
    }

    public void EnableAvatarDBButton(bool enabled)
    {
        mxAvatarDBBtn.transform.parent.gameObject.SetActive(enabled);
    }

    public void EnableVMCButton(bool enabled)
    {
        if(mxVMCButton != null)
            mxVMCButton.transform.parent.gameObject.SetActive(enabled);
    }

    public void onEditBtnClick()
    {
        if (mxVMCSettingRoot != null && mxVMCSettingRoot.gameObject.activeSelf)
        {
            mxVMCSettingRoot.gameObject.SetActive(false);
        }

        EnableEditingUI(!_isEditing, false);
    }

    public void onCloseBtnClick()
    {
        EnableEditingUI(false, false);
    }

    public void onRecenterClick()
    {
        var mxCtrls = mxManager.GetMxControllers();
        for (int i = 0; i < mxCtrls.Count; ++i)
        {
            if (mxCtrls[i] == null)
                return;

            mxCtrls[i].ResetAvatarPosition();
        }
    }

    void InitPlayerNumBtns()
    {
        if (mxPlayerNumberSelector == null)
            return;
        
        List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData>();

        int maxNum = MOXIManager.Instance().GetMaxPlayerNumber();
        for (int i = 1; i <= maxNum; ++i)
        {
            TMP_Dropdown.OptionData data = new TMP_Dropdown.OptionData();
            data.text = i.ToString();
            options.Add(data);
        }

        mxPlayerNumberSelector.options = options;
        mxPlayerNumberSelector.value = 0;
        mxPlayerNumberSelector.RefreshShownValue();

        mxStartPlayerNumberBtn.onClick.AddListener(() =>
        {
            int num = mxPlayerNumberSelector.value + 1;
            Debug.Log("Start Player Number: " + num);
            OnClickPlayerNum(num);
        });
    }

    void OnClickPlayerNum(int count)
    {
        mxManager.moxiControllers.Clear();
        for (int i = 0; i < count; i++)
        {
            GameObject controller = (GameObject)Instantiate(mxManager.moxiControllerSource, mxManager.transform);
            controller.name = string.Format("controller{0}", i);
            controller.SetActive(true);

            MOXIController mxCtrl = controller.GetComponent<MOXIController>();
            mxManager.moxiControllers.Add(mxCtrl);
            mxCtrl.SetChannelID(i+1);
            mxCtrl.mxStartStopCB = onStartStopFunction;
        }

        EnableEditingUI(false, false);
        EnableEditingUI(true, false);
    }

    public void onStartStopFunction(int iChannel)
    {
        MOXIMessageBoxManager.instanse.ShowWaitingIndicator(2.0f);
    }

    void onFinishStopFunction(string sTag)
    {
        int iChannel = 0;
        if (!int.TryParse(sTag, out iChannel))
        {
            return;
        }

        mxManager.GetMOXIController(iChannel).FinishWaitingStop();
        RefreshCaptureUIStatus();
    }

    public void onMoxiConnectionResponse(MOXIController ctrl, eConnectionCode isConnected)
    {
        if (MOXIMessageBoxManager.instanse != null && !MOXIMessageBoxManager.instanse.mxFinishWaitingManually)
        {
            MOXIMessageBoxManager.instanse.FinishWaitingIndicator(false);
        }

        if (!this.gameObject.activeInHierarchy) { return; }

        int iChannel = ctrl.GetChannelID();
        if (iChannel < 0)	//MXS?
        {
            if (isConnected == eConnectionCode.CONNECTED)
            {
                if (mxsPlaybackCtrl != null)
                {
                    mxsPlaybackCtrl.SetupMXSController(ctrl);
                }
            }
            else
            {
                EnableMXSPlayCtrl(false);
            }
        }
        else if (isConnected == eConnectionCode.DISCONNECTED_INTERNAL)
        {
            if (MOXIMessageBoxManager.instanse != null)
            {
                MOXIMessageBoxManager.instanse.ShowInstantiate(iChannel, "Device information", "Disconnect", string.Format("The channel {0} player is disconnected.", iChannel), "OK", "", null);
            }
        }

        EnableEditingUI(true, false);
        UpdatePlayerPanelStatus(ctrl);
    }

    public void onCheckDeviceResponse(MOXIController ctrl, byte linkStatus)
    {
        if (ctrl != null)
        {
            ctrl.SetCurrentLinkedBody((eBodyLinkedType)linkStatus);
        }

        if (!this.gameObject.activeInHierarchy) { return; }

        UpdatePlayerPanelStatus(ctrl);
    }

    public void onMoxiCalibrationResponse(MOXIController ctrl, byte linkStatus, int nIMU, Boolean isOK)
    {
        if (!this.gameObject.activeInHierarchy) { return; }

        UpdatePlayerPanelStatus(ctrl);
    }

    public void onMoxiStartMocapDataResponse(MOXIController ctrl, bool isDeviceOK, int result)
    {
        if (!this.gameObject.activeInHierarchy) { return; }

        UpdatePlayerPanelStatus(ctrl);

        RefreshBottomStatus();
    }

    public void onMoxiStopResponse(MOXIController ctrl, int iCmdType, bool bOK)
    {
        UpdatePlayerPanelStatus(ctrl);

        RefreshCaptureUIStatus();
    }

    // for MOXI Recover
    public void onMoxiRecoverResponse(MOXIController ctrl, bool bOK, int iErrorDataSize, byte[] errorData)
    {
        UnityEngine.Debug.Log("onMoxiRecoverResponse " + bOK);

        MOXIMessageBoxManager.instanse.FinishWaitingIndicator(false);

        if (!bOK)
        {
            string str = SYVEVOUtil.GetErrorString(3, iErrorDataSize, errorData) + "\nTry to recover the device or disconnect it?";

            MOXIMessageBoxManager.instanse.ShowInstantiate(ctrl.GetChannelID(), "Error", "E3_Recover", str, "Recover", "Disconnect", OnMessageBoxBtnClick);
        }
    }

    // for MOXI Error
    public void onMoxiErrorResponse(MOXIController ctrl, int iErrorType, int iErrorDataSize, byte[] errorData)
    {
        UnityEngine.Debug.Log("onMoxiErrorResponse " + iErrorType + ":" + this.gameObject.activeInHierarchy);

        if (!this.gameObject.activeInHierarchy) { return; }

        if (iErrorType == 3)
        {
            string str = SYVEVOUtil.GetErrorString(iErrorType, iErrorDataSize, errorData);
            int iChannel = ctrl.GetChannelID();

            if (iErrorDataSize == 2)
            {
                str += "\n\nPlease disconnect the device then check the sensors before reconnecting.";
                MOXIMessageBoxManager.instanse.ShowInstantiate(iChannel, "Error", "E3_0", str, "Disconnect", "", OnMessageBoxBtnClick);
            }
            else
            {
                str += "\n\nPlease disconnect the device then check the sensors before reconnecting.";
                MOXIMessageBoxManager.instanse.ShowInstantiate(iChannel, "Error", "E3_1", str, "Disconnect", "", OnMessageBoxBtnClick);
            }
        }
        else if (iErrorType == 6)
        {
            string str = SYVEVOUtil.GetErrorString(iErrorType, iErrorDataSize, errorData);
            
            int iChannel = -1;
            if (ctrl != null) {
                ctrl.StopCapture(false);
                iChannel = ctrl.GetChannelID();
            }

            MOXIMessageBoxManager.instanse.ShowInstantiate(iChannel, "Error", "E6", str, "OK", "", OnMessageBoxBtnClick);
            EnableEditingUI(true, false);
        }

        UpdatePlayerPanelStatus(ctrl);
    }

    public void SetEditCharacterCB(EditCharacterCallback editCB)
    {
        editCharacterCB = editCB;
    }

    public void OnEditCharacter(int idx)
    {
        if (editCharacterCB != null)
        {
            editCharacterCB(idx);
        }
    }

    public void SetRefreshCharacterCallback(CharacterRefreshFunction func)
    {
        characterRefreshCB = func;
    }

    public void OnRefreshCharacter()
    {
        if (characterRefreshCB != null)
        {
            characterRefreshCB();
        }
    }

    public IEnumerator OnMessageBoxBtnClick(int iValue, int chID, string sTag)
    {
        if (sTag.Equals("Home", StringComparison.OrdinalIgnoreCase))
        {
            if (iValue == 0)	//Home button with OK
            {
                StartCoroutine(ResetToHomeMenu());
            }

            yield break;
        }

        string[] args = sTag.Split('_');
        if (args == null)
        {
            yield break;
        }
        
        if (args.Length > 1)
        {
            MOXIController ctrl = MOXIManager.Instance().GetMOXIController(chID);
            if (ctrl == null)
            {
                yield break;
            }

            if (args[0].Equals("E3"))
            {
                if (args[1].Equals("Recover") && iValue == 0)   // the recover box's Recover button
                {
                    MOXIMessageBoxManager.instanse.ShowWaitingIndicator();   // until the recover answer
                    MOXICFunction.MxCRecoverDevice(ctrl.GetMoxiID(), MOXIManager.recoverDeviceCallback);
                }
                else if(args[1].Equals("1"))
                {
                    MOXIMessageBoxManager.instanse.ShowWaitingIndicator(2.0f);

                    yield return null;

                    ctrl.EnableWaiting(true);
                    ctrl.Disconnect();

                    EnableEditingUI(true, false);

                    UpdatePlayerPanelStatus(ctrl);
                }
                else
                {
                    MOXIMessageBoxManager.instanse.ShowWaitingIndicator(2.0f);

                    yield return null;

                    ctrl.EnableWaiting(true);
                    ctrl.Disconnect();

                    EnableEditingUI(true, false);

                    UpdatePlayerPanelStatus(ctrl);
                }
            }
        }
    }

    protected void SetButtonInteractable(bool value)
    {
        if (!value)     //disable
        {
            storeInteractableState.Clear();
            storeInteractableState.Add(mxPlayersUIRoot.transform.gameObject.activeSelf);
            mxPlayersUIRoot.transform.gameObject.SetActive(false);
            storeSelectables = FindObjectsOfType<Selectable>();
        }
        else
        {
            mxPlayersUIRoot.transform.gameObject.SetActive(storeInteractableState[0]);
        }

        for (int i = 0; i < storeSelectables.Length; i++)
        {
            Selectable selectable = storeSelectables[i];

            if (!value)     //disable
            {
                storeInteractableState.Add(selectable.interactable);
                SetInteractable(selectable, false);
            }
            else
            {
                SetInteractable(selectable, storeInteractableState[i + 1]);
            }
        }
    }

    public void ShowHomeBtn(bool bShow)
    {
        if (mxHomeBtn == null) { return; }

        Transform tParent = mxHomeBtn.transform.parent;
        if (tParent.gameObject.activeSelf == bShow) { return; }

        tParent.gameObject.SetActive(bShow);
    }

    public void onHomeButtonClick()
    {
        var mxmsg = MOXIMessageBoxManager.instanse;
        if (mxmsg != null)
        {
            if(mxRecordComponent != null && mxRecordComponent.IsRecording()) 
            {
                mxmsg.ShowInstantiate(0, "Tip", "Home", "Cannot return to the home menu while recording.", "OK", "", null);
                return;
            }

            mxmsg.ShowInstantiate(0, "Confirmation", "Home", "All characters will be removed from the scene. Do you want to continue?", "Yes", "No", OnMessageBoxBtnClick);
        }
    }

    public void DoStopRecord()
    {
        StartCoroutine(mxRecordComponent.DoStopRecord());
    }

    public void EnableRecordingTime(bool bEnable, bool bReset)
    {
        if (mxRecordingTimeText == null) { return; }

        mxRecordingTimeText.gameObject.SetActive(bEnable);

        if (bReset)
        {
            mxRecordingTimeText.text = "00:00:00";
        }
    }
}
