/*
 * Drives one player's motion-capture setup panel: the user picks a connection mode (USB, WIFI, or
 * FILE when allowed), a channel, gloves and an avatar, then starts a MOXIController and steps it
 * through connect, calibrate, pose capture and disconnect. Init must run before anything else,
 * because it caches the button parents, looks up the controller for the player index, fills the
 * dropdown and wires every listener through InitUIEvent. Button handlers call the controller or
 * MOXIManager and then call ForceRefreshUIStatus, which hands a status number to SetupUIStatus.
 * SetupUIStatus hides the step panels and shows only those that fit that status.
 * RefreshUIStatusByDeviceStatus does the same with the controller's own reported status.
 * _uiMocapStatus and isSetup are shared state that gate which setup widgets and start button are
 * shown.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SYVEVO
{
    public class SYVEVOControllerMenuBehaviour : MonoBehaviour
    {
        /// <summary>
        /// bodyLinked shows the upper and lower body link indicators. calibrationBody shows
        /// per-device calibration state and replaces bodyLinked while calibrating.
        /// </summary>
        [Header("UI")]
        [SerializeField]
        private MOXIUILinkedBody bodyLinked;
        [SerializeField]
        private MOXIUICalBody calibrationBody;

        [SerializeField]
        private TMP_Dropdown connectTypeDropDown;
        /// <summary>
        /// Shown only when WIFI (dropdown index 1) is selected; ShowInputChannel enforces this.
        /// </summary>
        [SerializeField]
        private Transform wifiOptionParent;
        [SerializeField]
        private TMP_InputField channelInputField;
        [SerializeField]
        private TMP_Text bindAvatarNameText;
        [SerializeField]
        private GameObject editAvatarButtonPanel;
        /// <summary>
        /// ShowAvatarButton toggles this button's parent object, not the button itself.
        /// </summary>
        [SerializeField]
        private Button editAvararBtn;
        [SerializeField]
        private GameObject editAvararPanel;
        /// <summary>
        /// Its parent, cached as _startNextParent, is shown by SetSetupButton only before setup and
        /// only while an avatar name is non-empty.
        /// </summary>
        [SerializeField]
        private Button startNextBtn;
        [SerializeField]
        private Button startWarningCancelButton;
        [SerializeField]
        private Button backToMainBtn;
        [SerializeField]
        private Button deviceInfoBtn;
        [SerializeField]
        private Toggle glovesToggle;
        /// <summary>
        /// getInputGlovesPort parses this text as the gloves port. EnableGloves shows its parent
        /// only while gloves are enabled.
        /// </summary>
        [SerializeField]
        private TMP_InputField glovesInputPort;
        [SerializeField]
        private Toggle dynTerrainToggle;
        [SerializeField]
        private Button connectBtn;
        [SerializeField]
        private Button disconnectBtn;
        [SerializeField]
        private Button StartCalibrationBtn;
        [SerializeField]
        private Button StopCalibrationBtn;
        [SerializeField]
        private Button setPoseBtn;
        [SerializeField]
        private Button stopCaptureBtn;
        [SerializeField]
        private Toggle isMoveToggle;
        [SerializeField]
        private TMP_Text playerStateText;
        /// <summary>
        /// Init replaces this value. An empty string means no avatar is bound and keeps the start
        /// button hidden.
        /// </summary>
        private string avatarName = "NULL";

        [SerializeField]
        private Transform calibrationHintImage;
        /// <summary>
        /// Fetched from calibrationHintImage in Init. SetupUIStatus uses it to restart the "Play"
        /// state when calibration begins.
        /// </summary>
        private Animator calibrationHintAnimator;

        private MOXIUIManager _manager = null;
        private MOXIControllerMenuManager _playerMenu = null;
        /// <summary>
        /// These parents are cached in Init from the serialized buttons. The status methods toggle
        /// each whole container rather than the individual buttons, so no method but Init may run
        /// before they are set.
        /// </summary>
        private Transform _startNextParent = null;
        private Transform _connectPanelParent = null;
        private Transform _calibrationOptionParent = null;
        private Transform _stopCalibrationOptionParent = null;
        private Transform _setPoseParent = null;
        private Transform _disconnectPanelParent = null;
        private Transform _stopCaptureParent = null;
        /// <summary>
        /// Index into the manager's controller list; it is also passed to ConnectDevice and
        /// DisconnectDevice.
        /// </summary>
        private int _playerIdx;
        /// <summary>
        /// Last status applied by SetupUIStatus. The value -1 means none, so the first status after
        /// Init or ResetUIToSetup always counts as a change.
        /// </summary>
        private int _uiMocapStatus = -1;
        private MOXIController _mxController = null;
        private Coroutine connectStateCoroutine = null;

        /// <summary>
        /// Called at the end of OnChannelEndEdit with the current controller, whether or not the
        /// typed text parsed.
        /// </summary>
        public delegate void EndEditChannelCallback(MOXIController mxCtrl);
        private EndEditChannelCallback endEditChannelCB = null;

        public delegate void EditCharacterCallback();
        private EditCharacterCallback editCharacterCB = null;

        /// <summary>
        /// Invoked by onClickStartButton only after StartMOXIController reports success.
        /// </summary>
        public delegate void ConfirmSetupCallback(MOXIController mxCtrl);
        public ConfirmSetupCallback confirmSetupCB = null;

        /// <summary>
        /// Set to true after a successful start, which freezes the start button in SetSetupButton.
        /// Init clears it, and so does OnClickBackToMain once StopMocapDevice succeeds.
        /// </summary>
        private bool isSetup = false;
        public MOXIController GetCurrentUsingMxController()
        {
            return this._mxController;
        }
        public void ShowAvatarNamePanel(bool bShow)
        {
            if(this.editAvararPanel == null) { return; }
            this.editAvararPanel.SetActive(bShow);
        }
        public void ShowAvatarButton(bool bShow)
        {
            if (this.editAvararBtn == null) { return; }
            if (this.editAvararBtn.transform.parent == null) { return; }
            this.editAvararBtn.transform.parent.gameObject.SetActive(bShow);
        }
        public void SetEndEditChannelCallback(EndEditChannelCallback func)
        {
            this.endEditChannelCB = func;
        }
        public void SetConfirmSetupCallback(ConfirmSetupCallback func)
        {
            this.confirmSetupCB = func;
        }
        public void SetClickEditCallback(EditCharacterCallback func)
        {
            this.editCharacterCB = func;
        }
        GameObject targetAvatar = null;
        /// <summary>
        /// Binds this panel to player playerNum and resets it. The serialized buttons must be
        /// assigned, because their parents are read here without null checks. bAddFileOption adds
        /// FILE as dropdown index 2.
        /// </summary>
        public void Init(MOXIControllerMenuManager playerMenu, MOXIUIManager manager, int playerNum, bool bAddFileOption)
        {
            isSetup = false;

            _manager = manager;
            _playerMenu = playerMenu;
            _playerIdx = playerNum;
            _startNextParent = startNextBtn.transform.parent;
            _connectPanelParent = connectBtn.transform.parent;
            _calibrationOptionParent = StartCalibrationBtn.transform.parent;
            _stopCalibrationOptionParent = StopCalibrationBtn.transform.parent;
            _setPoseParent = setPoseBtn.transform.parent;
            _disconnectPanelParent = disconnectBtn.transform.parent;
            _stopCaptureParent = stopCaptureBtn.transform.parent;
            EnableDeviceInfoBtn(false);
            EnableBackToMainBtn(false);
            // Runs before _mxController is looked up below. On the first call it only resets the
            // toggle and hides the port field. On a repeated Init it also clears mxBeUseGloves on
            // the controller held from before.
            EnableGloves(false, true);
            EnableDynTerrainControl(false);

            if (calibrationHintImage != null)
            {
                calibrationHintAnimator = calibrationHintImage.GetComponent<Animator>();
            }

            // The lambda captures manager and playerNum, so the edit-avatar button opens character
            // editing for this player.
            SetClickEditCallback(() => { manager.OnEditCharacter(playerNum); });

            Animator animBone = null;
            if (manager)
            {
                // List indexing: a playerNum outside the controller list throws rather than
                // returning null.
                _mxController = _manager.GetMOXIManager().GetMxControllers()[playerNum];
                channelInputField.text = _mxController.GetChannelID().ToString();

                animBone = _mxController.GetTargetAvatar();
            }

            // An empty name here keeps the start button hidden until UpdateAvatarDataState finds
            // an avatar.
            avatarName = animBone != null ? animBone.gameObject.name : "";
            if (bindAvatarNameText)
            {
                bindAvatarNameText.text = this.avatarName;
            }
            if(this._mxController != null)
            {
                if (isMoveToggle)
                {
                    isMoveToggle.isOn = this._mxController.mxBeMove;
                }
            }


            // Listeners are removed first so that assigning value below does not also fire
            // onSelectedConnectionMode through the event. The method is called once, explicitly,
            // further down.
            connectTypeDropDown.onValueChanged.RemoveAllListeners();
            // The options list is edited in place. Clear stops a repeated Init from stacking
            // duplicate entries.
            List<TMP_Dropdown.OptionData> dropList = connectTypeDropDown.options;
            dropList.Clear();
            dropList.Add(new TMP_Dropdown.OptionData("USB"));
            dropList.Add(new TMP_Dropdown.OptionData("WIFI"));
            // The non-short-circuit & evaluates both sides. FILE is added only when bAddFileOption
            // is true and the list is non-null. The order USB=0, WIFI=1, FILE=2 is what every
            // index check in this class relies on.
            if (MOXIManager.Instance().GetMxControllers() != null & bAddFileOption)
                dropList.Add(new TMP_Dropdown.OptionData("FILE"));
            connectTypeDropDown.value = 1; //default is WIFI
            connectTypeDropDown.RefreshShownValue();
            // Applies the default mode directly: it assigns a WIFI channel and sets up the channel
            // field and the gloves toggle.
            onSelectedConnectionMode(connectTypeDropDown.value);
            UpdateStatus("Waiting");
            // Listeners are wired only after the dropdown value is set. The panels then follow the
            // controller's actual device status.
            this.InitUIEvent();
            this.RefreshUIStatusByDeviceStatus();
        }

        /// <summary>
        /// Every listener is cleared before it is added, so calling Init repeatedly does not
        /// register handlers twice. Optional widgets are null-checked; the rest must be assigned.
        /// </summary>
        private void InitUIEvent()
        {
            if (editAvararBtn != null)
            {
                editAvararBtn.onClick.RemoveAllListeners();
            }
            startNextBtn.onClick.RemoveAllListeners();
            if (backToMainBtn != null)
            {
                backToMainBtn.onClick.RemoveAllListeners();
            }
            if (deviceInfoBtn != null)
            {
                deviceInfoBtn.onClick.RemoveAllListeners();
            }
            if (glovesToggle != null)
            {
                glovesToggle.onValueChanged.RemoveAllListeners();
            }
            if (dynTerrainToggle != null)
            {
                dynTerrainToggle.onValueChanged.RemoveAllListeners();
            }
            startWarningCancelButton.onClick.RemoveAllListeners();

            connectBtn.onClick.RemoveAllListeners();
            disconnectBtn.onClick.RemoveAllListeners();
            StartCalibrationBtn.onClick.RemoveAllListeners();
            StopCalibrationBtn.onClick.RemoveAllListeners();
            setPoseBtn.onClick.RemoveAllListeners();
            stopCaptureBtn.onClick.RemoveAllListeners();

            connectTypeDropDown.onValueChanged.RemoveAllListeners();
            isMoveToggle.onValueChanged.RemoveAllListeners();

            if (editAvararBtn != null)
            {
                editAvararBtn.onClick.AddListener(this.onClickBoneBindBtn);
            }
            startNextBtn.onClick.AddListener(this.OnClickStartNext);
            if (backToMainBtn != null)
            {
                backToMainBtn.onClick.AddListener(this.OnClickBackToMain);
            }
            if (deviceInfoBtn != null)
            {
                deviceInfoBtn.onClick.AddListener(this.OnClickDeviceInformation);
            }
            if (glovesToggle != null)
            {
                glovesToggle.onValueChanged.AddListener(this.onGlovesToggleChanged);
            }
            if (dynTerrainToggle != null)
            {
                dynTerrainToggle.onValueChanged.AddListener(this.onDynTerrainToggleChanged);
            }

            connectBtn.onClick.AddListener(this.onClickConnectButton);
            disconnectBtn.onClick.AddListener(this.onClickDisconnectButton);
            StartCalibrationBtn.onClick.AddListener(this.onClickCalibrationButton);
            StopCalibrationBtn.onClick.AddListener(this.onClickStopCalibrationButton);
            setPoseBtn.onClick.AddListener(this.OnClickSetPoseButton);
            stopCaptureBtn.onClick.AddListener(this.OnClickStopCaptureButton);
            connectTypeDropDown.onValueChanged.AddListener(onSelectedConnectionMode);
            isMoveToggle.onValueChanged.AddListener(OnMoveToggle);
            channelInputField.onEndEdit.AddListener(this.OnChannelEndEdit);

        }

        /// <summary>
        /// Applies a dropdown choice. USB pins channel 0 and locks the field. WIFI ensures a
        /// channel of 1 or more that no other controller uses. FILE stores -1 and hides gloves.
        /// Each branch then re-evaluates the start button.
        /// </summary>
        public void onSelectedConnectionMode(int iValue)
        {
            if (iValue == 0)//USB
            {
                channelInputField.text = "0";
                _mxController.SetChannelID(0);
                channelInputField.readOnly = true;
                ShowInputChannel(false);
                EnableGlovesControl(true);
            }
            else if (iValue == 1) //WIFI
            {
                // A free channel is searched for only when the stored channel is below 1, such as
                // 0 left from USB or -1 left from FILE. An existing WIFI channel of 1 or more is
                // kept as is.
                int iChannel = _mxController.GetChannelID();
                if (iChannel < 1)
                {
                    iChannel = 1;
                    List<MOXIController> mxCtrlList = _manager.GetMOXIManager().GetMxControllers();
                    // Linear probe for an unused channel. Example: if others hold 1 and 2, 1
                    // collides and becomes 2, the scan restarts, 2 collides and becomes 3, and the
                    // final pass finds no match, so 3 is used. The scan ends only once the
                    // candidate matches no other controller.
                    for (int i = 0; i < mxCtrlList.Count; i++)
                    {
                        if (mxCtrlList[i] == _mxController)
                        {
                            continue;
                        }
                        if (mxCtrlList[i].GetChannelID() == iChannel)
                        {
                            iChannel = iChannel + 1;
                            if (iChannel > 255)
                            {
                                iChannel = 1;
                            }
                            // Setting i to -1 makes the loop's i++ restart the scan at 0, so every
                            // other controller is rechecked against the new candidate.
                            i = -1;
                        }
                    }
                    _mxController.SetChannelID(iChannel);
                }


                // The field reflects the chosen channel, whether it was kept or newly assigned.
                channelInputField.text = iChannel.ToString();

                channelInputField.readOnly = false;
                ShowInputChannel(true);
                EnableGlovesControl(true);
            }
            else//file
            {
                channelInputField.text = "-1";
                _mxController.SetChannelID(-1);
                channelInputField.readOnly = true;
                ShowInputChannel(false);
                EnableGlovesControl(false);
            }

            SetSetupButton();
        }

        /// <summary>
        /// Validates the typed channel. A parsed value is clamped to 1..255, forced to 0 in USB
        /// mode, then probed upward past channels other controllers hold, wrapping from 255 to 1.
        /// Example: 300 clamps to 255, and if 255 is taken it wraps to 1. Text that fails to parse
        /// changes nothing, and the field is rewritten below.
        /// </summary>
        private void OnChannelEndEdit(string value)
        {
            int iChannel = 1;
            if (int.TryParse(value, out iChannel))
            {
                //check the min value
                if (iChannel < 1)
                {
                    iChannel = 1;
                }
                //check the max value
                if (iChannel > 255)
                {
                    iChannel = 255;
                }

                //usb mode always uses channel 0
                if (connectTypeDropDown && connectTypeDropDown.value == 0)
                {
                    iChannel = 0;
                }

                //check the other channel whether to use the same channel
                List<MOXIController> mxCtrlList = _manager.GetMOXIManager().GetMxControllers();
                // Same restart-on-collision probe as in onSelectedConnectionMode. In USB mode,
                // another controller on 0 pushes this one to 1.
                for (int i = 0; i < mxCtrlList.Count; i++)
                {
                    if (mxCtrlList[i] == _mxController)
                    {
                        continue;
                    }
                    if (mxCtrlList[i].GetChannelID() == iChannel)
                    {
                        iChannel = iChannel + 1;
                        if (iChannel > 255)
                        {
                            iChannel = 1;
                        }
                        i = -1;
                    }
                }


                _mxController.SetChannelID(iChannel);

                SetSetupButton();
            }
            // Reads mxChannel back into the field, which also reverts unparsable input to the
            // stored channel.
            channelInputField.text = _mxController.mxChannel.ToString();

            if(this.endEditChannelCB != null)
            {
                this.endEditChannelCB(_mxController);
            }
        }

        /// <summary>
        /// Stops the coroutine, if one was stored, so it does not outlive the component.
        /// </summary>
        void OnDestroy()
        {
            if (connectStateCoroutine != null)
            {
                StopCoroutine(connectStateCoroutine);
                connectStateCoroutine = null;
            }
        }
        /// <summary>
        /// Starts capture for this controller. OnClickStartNext calls it directly when
        /// isDontAskAgain is set. The guard below lets FILE mode (-1) through. The channel and
        /// gloves port are re-checked here, but the port is stored only by OnClickStartNext.
        /// </summary>
        public void onClickStartButton()
        {
            if (_mxController.GetChannelID() < -1) return;
            MOXIManager mgr = _manager.GetMOXIManager();
            if (mgr.CheckControllerUsingChannel(_mxController))
            {
                Debug.Log("the channel id is be used to connect");
                return;
            }
            if(_mxController.mxBeUseGloves)
            {
                int iGlovesPort = getInputGlovesPort();
                if(!checkGlovesPortNumber(iGlovesPort))
                {
                    Debug.Log("port number is not valid");
                    return;
                }
                
            }
            // iResult is unsigned, so the failure test below is true only for 0. Failure shows the
            // skeleton-mapping warning and leaves the setup state untouched.
            uint iResult = mgr.StartMOXIController(_mxController);

            if (iResult <= 0)
            {
                if (MOXIMessageBoxManager.instanse != null)
                    MOXIMessageBoxManager.instanse.ShowInstantiate(_mxController.mxChannel, "Warning", "Bones", "Please make sure the skeleton mapping is set up correctly", "OK", "");
                Debug.Log("start mocap device failed");
                return;
            }
            else
            {
                Debug.Log("start mocap ok " + iResult);
                if (this.confirmSetupCB != null)
                {
                    this.confirmSetupCB(_mxController);
                }
            }

            // After success, the start button is hidden and isSetup keeps SetSetupButton from
            // showing it again.
            this._startNextParent.gameObject.SetActive(false);
            isSetup = true;

            this.RefreshUIStatusByDeviceStatus();
        }


        /// <summary>
        /// ForceRefreshUIStatus applies the given status number directly.
        /// RefreshUIStatusByDeviceStatus instead reads the controller's reported status.
        /// </summary>
        public void onClickConnectButton()
        {
            _manager.GetMOXIManager().ConnectDevice(_playerIdx);
            this.ForceRefreshUIStatus(3);
        }
        /// <summary>
        /// Disconnect is refused while recording, but only when both the message box manager and
        /// the UI manager instances exist. Otherwise the recording check is skipped.
        /// </summary>
        public void onClickDisconnectButton()
        {
            // Check if recording is in progress
            MOXIMessageBoxManager mxMsgBox = MOXIMessageBoxManager.instanse;
            if (mxMsgBox != null && MOXIUIManager.instance != null)
            {
                MOXIRecordComponent mxRecordComponent = MOXIUIManager.instance.mxRecordComponent;
                if (mxRecordComponent != null && mxRecordComponent.IsRecording())
                {
                    // Show notification that manual disconnect is not allowed during recording
                    mxMsgBox.ShowInstantiate(0, "Information", "Recording",
                        "Manual device disconnection is not allowed during recording.",
                        "OK", "");
                    return;
                }
            }

            _manager.GetMOXIManager().DisconnectDevice(_playerIdx);
            _playerMenu.UpdatePlayerPanelStatus(_mxController);
        }
        public void onClickCalibrationButton()
        {
            // A negative channel (FILE mode) skips calibration. If the start fails, the UI is not
            // refreshed.
            if (_mxController.GetChannelID() < 0 ) return;

            if (!_mxController.StartMagCalibration())
            {
                Debug.Log("calibration start failed");
                return;
            }
            this.ForceRefreshUIStatus(10);
        }
        public void onClickStopCalibrationButton()
        {
            // The UI is refreshed even if stopping calibration fails.
            if (_mxController.GetChannelID() < 0) return;

            if (!_mxController.StopMagCalibration())
            {
                Debug.Log("calibration stop failed");
            }
            this.ForceRefreshUIStatus(2);
        }
        public void OnClickSetPoseButton()
        {
            if (_mxController.GetChannelID() < 0) return;

            // isRecordRawData chooses between raw and processed motion data. The UI is refreshed
            // even if DoCapture fails.
            bool bRecord = _manager.GetMOXIManager().isRecordRawData;
            if (!_mxController.DoCapture(bRecord? eMocapDataType.MOXI_MOCAP_TYPE_RAWMOTION : eMocapDataType.MOXI_MOCAP_TYPE_MOTION))
            {
                Debug.Log("set pose start failed " + _mxController.GetChannelID());
            }
            this.ForceRefreshUIStatus(20);
        }

        public void OnClickStopCaptureButton()
        {
            // The UI is refreshed even if StopCapture fails.
            if (_mxController.GetChannelID() < 0) return;

            if (!_mxController.StopCapture(true))
            {
                Debug.Log("Capture stop failed");
            }
            this.ForceRefreshUIStatus(2);
        }
        /// <summary>
        /// Runs the callback set through SetClickEditCallback. Init sets it to open the manager's
        /// character editor.
        /// </summary>
        private void onClickBoneBindBtn()
        {
            if (this.editCharacterCB != null)
            {
                this.editCharacterCB();
            }
        }


        /// <summary>
        /// Maps the linked type to the two body indicators. FILE lights both, like ALL, and any
        /// unlisted value, NONE included, clears both. The controller is then passed on to the MOTi
        /// and calibration views.
        /// </summary>
        public void UpdateBodyLinked(eBodyLinkedType linkedType)
        {
            if (linkedType == eBodyLinkedType.MOXI_LINKED_ALL)
            {
                bodyLinked.EnableUpperBodyStatus(true);
                bodyLinked.EnableLowerBodyStatus(true);
            }
            else if (linkedType == eBodyLinkedType.MOXI_LINKED_UPPER)
            {
                bodyLinked.EnableUpperBodyStatus(true);
                bodyLinked.EnableLowerBodyStatus(false);
            }
            else if (linkedType == eBodyLinkedType.MOXI_LINKED_LOWER)
            {
                bodyLinked.EnableUpperBodyStatus(false);
                bodyLinked.EnableLowerBodyStatus(true);
            }
            else if (linkedType == eBodyLinkedType.MOXI_LINKED_FILE)
            {
                bodyLinked.EnableUpperBodyStatus(true);
                bodyLinked.EnableLowerBodyStatus(true);
            }
            else
            {
                bodyLinked.EnableUpperBodyStatus(false);
                bodyLinked.EnableLowerBodyStatus(false);
            }

            //update moti status
            bodyLinked.UpdateMOTiBodyStatus(_mxController);
            calibrationBody.UpdateBodyLinkedSensor(linkedType, _mxController);
        }
        /// <summary>
        /// Passes through to calibrationBody. iDevice is not range-checked here.
        /// </summary>
        public void UpdateCalibrationStatus(int iDevice, bool bCalibrated)
        {
            calibrationBody.UpdateCalibrationStatus(iDevice, bCalibrated);
        }
        /// <summary>
        /// Undoes the locking done by SetupUIStatus: setup widgets become interactive again, all
        /// step panels are hidden and the setup widgets are shown. Resetting _uiMocapStatus to -1
        /// makes the next SetupUIStatus call treat any status as a change.
        /// </summary>
        public void ResetUIToSetup()
        {
            //enable the comboBox
            MOXIUIButtonHelper.SetInteractable(connectTypeDropDown, true);
            MOXIUIButtonHelper.SetInteractable(channelInputField, true);
            MOXIUIButtonHelper.SetInteractable(glovesToggle, true);
            MOXIUIButtonHelper.SetInteractable(glovesInputPort, true);
            MOXIUIButtonHelper.SetInteractable(editAvararBtn, true);

            //default for gathering panel;
            bodyLinked.gameObject.SetActive(true);
            _connectPanelParent.gameObject.SetActive(false);
            _calibrationOptionParent.gameObject.SetActive(false);
            _stopCalibrationOptionParent.gameObject.SetActive(false);
            _setPoseParent.gameObject.SetActive(false);
            _stopCaptureParent.gameObject.SetActive(false);
            _disconnectPanelParent.gameObject.SetActive(false);
            calibrationBody.gameObject.SetActive(false);

            this._playerMenu.ShowNextPlayerSettings(false);
            this.EnableBackToMainBtn(false);
            this.EnableDeviceInfoBtn(false);
            this.EnableGlovesControl(true);

            this.ShowAvatarButton(true);
            
            connectTypeDropDown.transform.parent.gameObject.SetActive(true);
            ShowInputChannel(true);
            ShowAvatarNamePanel(true);

            SetSetupButton();
            _uiMocapStatus = -1;
        }

        /// <summary>
        /// The WIFI options appear only when bShow is true and the dropdown is on WIFI (index 1).
        /// In every other case they are hidden.
        /// </summary>
        private void ShowInputChannel(bool bShow)
        {
            if(bShow)
            {
                if(connectTypeDropDown.value == 1)
                    this.wifiOptionParent.gameObject.SetActive(true);
                else
                    wifiOptionParent.gameObject.SetActive(false);
            }
            else wifiOptionParent.gameObject.SetActive(false);

            
        }
        /// <summary>
        /// Locks the setup widgets, hides every step panel, then shows the ones for iStatus. The
        /// avatar, channel and dropdown widgets are hidden while calibrating and shown otherwise,
        /// but toggled only when iStatus differs from _uiMocapStatus, so repeated refreshes with
        /// the same status leave them alone.
        /// </summary>
        private void SetupUIStatus(int iStatus)
        {
            //disable the comboBox
            MOXIUIButtonHelper.SetInteractable(connectTypeDropDown, false);
            MOXIUIButtonHelper.SetInteractable(channelInputField, false);
            MOXIUIButtonHelper.SetInteractable(editAvararBtn, false);
            MOXIUIButtonHelper.SetInteractable(glovesToggle, false);
            MOXIUIButtonHelper.SetInteractable(glovesInputPort, false);
            //default for gathering panel;
            bodyLinked.gameObject.SetActive(true);
            _connectPanelParent.gameObject.SetActive(false);
            _calibrationOptionParent.gameObject.SetActive(false);
            _stopCalibrationOptionParent.gameObject.SetActive(false);
            _setPoseParent.gameObject.SetActive(false);
            _stopCaptureParent.gameObject.SetActive(false);
            _disconnectPanelParent.gameObject.SetActive(false);
            calibrationBody.gameObject.SetActive(false);

            this._playerMenu.ShowNextPlayerSettings(false);
            EnableDeviceInfoBtn(false);
            EnableBackToMainBtn(false);
            EnableDynTerrainControl(false);

            //hide the avatar and channel setting
            if (iStatus != (int)eMocapStatus.MOXI_START_CALIBRATE)
            {
                if (this.calibrationHintImage != null)
                {
                    this.calibrationHintImage.gameObject.SetActive(false);
                }
                if (iStatus != this._uiMocapStatus)
                {
                    ShowAvatarButton(true);
                    ShowInputChannel(true);
                    connectTypeDropDown.transform.parent.gameObject.SetActive(true);
                    ShowAvatarNamePanel(true);
                }
            }
            else
            {
                if (iStatus != this._uiMocapStatus)
                {
                    ShowAvatarButton(false);
                    ShowInputChannel(false);
                    connectTypeDropDown.transform.parent.gameObject.SetActive(false);
                    ShowAvatarNamePanel(false);

                    // The gloves toggle stays hidden after calibration. Only
                    // onSelectedConnectionMode and ResetUIToSetup show it again.
                    EnableGlovesControl(false);
                }
            }
            // Placeholder text that each recognized status overwrites. A status matching no branch
            // below, or a null controller, leaves this error text visible.
            UpdateStatus(string.Format("ERROR iStatus:{0}", iStatus));
            // Without a controller only the generic locked layout applies. The status is still
            // recorded so change detection stays consistent.
            if (_mxController == null)
            {
                this._uiMocapStatus = iStatus;
                return;
            }

            if (iStatus == (int)eMocapStatus.MOXI_NONE)
            {
                EnableBackToMainBtn(true);
                _connectPanelParent.gameObject.SetActive(true);
                calibrationBody.gameObject.SetActive(false);
                bodyLinked.InitBodyStatus();
                UpdateStatus("Waiting");

            }
            else if (iStatus == (int)eMocapStatus.MOXI_CHECKSENSOR || iStatus == (int)eMocapStatus.MOXI_CONNECTING)
            {
                _disconnectPanelParent.gameObject.SetActive(true);
                UpdateStatus("Checking Devices");
            }
            else if (iStatus == (int)eMocapStatus.MOXI_CONNECTED || iStatus == (int)eMocapStatus.MOXI_STOP_CALIBRATE) //ready to start
            {
                eBodyLinkedType linkedType = _mxController.GetCurrentLinkedBody();
                // NONE and FILE link types hide calibration. FILE still allows the next player's
                // settings, while NONE does not.
                if (linkedType == eBodyLinkedType.MOXI_LINKED_NONE || linkedType == eBodyLinkedType.MOXI_LINKED_FILE)
                {
                    _calibrationOptionParent.gameObject.SetActive(false);

                    if (linkedType == eBodyLinkedType.MOXI_LINKED_NONE)
                        this._playerMenu.ShowNextPlayerSettings(false);
                    else
                        this._playerMenu.ShowNextPlayerSettings(true);
                }
                else
                {
                    _calibrationOptionParent.gameObject.SetActive(true);

                    this._playerMenu.ShowNextPlayerSettings(true);
                }
                calibrationBody.gameObject.SetActive(false);
                _disconnectPanelParent.gameObject.SetActive(true);
                EnableDeviceInfoBtn(true);
                EnableDynTerrainControl(true);
                UpdateStatus("");
            }
            else if(iStatus == (int)eMocapStatus.MOXI_START_STOP)
            {
                UpdateStatus("Waiting");
            }

            else if (iStatus == (int)eMocapStatus.MOXI_SENSOR_READY) //Connected
            {
                // Same layout rules as the connected/stop-calibrate branch above, except that
                // calibrationBody is hidden after the disconnect panel is shown.
                eBodyLinkedType linkedType = _mxController.GetCurrentLinkedBody();
                if (linkedType == eBodyLinkedType.MOXI_LINKED_NONE|| linkedType == eBodyLinkedType.MOXI_LINKED_FILE)
                {
                    _calibrationOptionParent.gameObject.SetActive(false);
                    if(linkedType == eBodyLinkedType.MOXI_LINKED_NONE)
                        this._playerMenu.ShowNextPlayerSettings(false);
                    else
                        this._playerMenu.ShowNextPlayerSettings(true);
                }
                else
                {
                    _calibrationOptionParent.gameObject.SetActive(true);

                    this._playerMenu.ShowNextPlayerSettings(true);
                }
                _disconnectPanelParent.gameObject.SetActive(true);
                calibrationBody.gameObject.SetActive(false);

                EnableDeviceInfoBtn(true);
                EnableDynTerrainControl(true);

                UpdateStatus("");
            }
            else if (iStatus == (int)eMocapStatus.MOXI_START_CALIBRATE) //Calibrating
            {
                bodyLinked.gameObject.SetActive(false);
                calibrationBody.gameObject.SetActive(true);
                _stopCalibrationOptionParent.gameObject.SetActive(true);
                // Only on entering calibration: the player panel's calibration marks are cleared
                // and the hint animation restarts immediately. Repeated calls with the same status
                // do not restart it.
                if (this.calibrationHintImage != null && this._uiMocapStatus != iStatus)
                {
                    this._playerMenu.ClearPlayerPanelCalibration(this._mxController);
                    this.calibrationHintImage.gameObject.SetActive(true);
                    this.calibrationHintAnimator.CrossFade("Play", 0f);
                }

                UpdateStatus("Calibrating");
            }
            else if (iStatus == (int)eMocapStatus.MOXI_FINISH_CALIBRATE) //Calibrated
            {
                bodyLinked.gameObject.SetActive(false);
                calibrationBody.gameObject.SetActive(true);

                this._playerMenu.ShowNextPlayerSettings(true);

                UpdateStatus("Finish Calibration");
            }
            else if (iStatus == (int)eMocapStatus.MOXI_IDLE) //status 0 disconnect
            {
                bodyLinked.InitBodyStatus();
                _connectPanelParent.gameObject.SetActive(true);
                EnableBackToMainBtn(true);
                UpdateStatus("Waiting");
            }
            else if (iStatus == (int)eMocapStatus.MOXI_START_CAPTURE)
            {
                _disconnectPanelParent.gameObject.SetActive(true);
                this._stopCaptureParent.gameObject.SetActive(true);
                UpdateStatus("Reset pose");
            }
            else if (iStatus == (int)eMocapStatus.MOXI_CAPTURING)
            {
                _disconnectPanelParent.gameObject.SetActive(true);
                this._stopCaptureParent.gameObject.SetActive(true);
                EnableDeviceInfoBtn(true);
                EnableDynTerrainControl(true);
                UpdateStatus("Capturing");
            }
            // Recorded last, so the comparisons above ran against the previous status.
            this._uiMocapStatus = iStatus;
        }

        //when pressed some of the button, force to refresh the ui status
        private void ForceRefreshUIStatus(int iStatus)
        {
            // Keeps the move toggle in sync with the controller. When there is no controller, or
            // GetMoxiID() is not positive, iStatus is ignored and the code below only hides the
            // action panels and clears the status text.
            if (this._mxController != null)
            {
                if (isMoveToggle)
                {
                    isMoveToggle.isOn = this._mxController.mxBeMove;
                }
            }
            //null or no connect
            if ( this._mxController == null || this._mxController.GetMoxiID() <= 0)
            {
                _connectPanelParent.gameObject.SetActive(false);
                _calibrationOptionParent.gameObject.SetActive(false);
                _setPoseParent.gameObject.SetActive(false);
                if (this.calibrationHintImage != null)
                {
                    this.calibrationHintImage.gameObject.SetActive(false);
                }
                bodyLinked.InitBodyStatus();
                UpdateStatus("");
            }
            else
            {
                this.SetupUIStatus(iStatus);
            }
        }
        // 动态地形
        public void EnableDynTerrainControl(bool bEnable)
        {
            // SetActive is called only when the state actually changes.
            if (dynTerrainToggle == null) return;
            if (dynTerrainToggle.gameObject.activeSelf != bEnable)
            {
                dynTerrainToggle.gameObject.SetActive(bEnable);
            }
        }
        private void onDynTerrainToggleChanged(bool bOn)
        {
            // Forwards the toggle state to the controller's dynamic terrain setting. It is ignored
            // before a controller is bound.
            if (_mxController == null) return;
            _mxController.UseDynamicTerrain(bOn);
        }
        //gloves
        private void onGlovesToggleChanged(bool bOn)
        {
            // Only one controller may use gloves. Turning the toggle on while another controller
            // has gloves shows a warning and silently reverts this toggle. Turning it off always
            // goes through.
            if (_mxController == null) return;
            if (bOn && !checkEnableGlovesValid(_mxController))
            {
                int iCh = _mxController.GetChannelID();
                if (MOXIMessageBoxManager.instanse != null)
                    MOXIMessageBoxManager.instanse.ShowInstantiate(
                        iCh,
                        "Warning",
                        "Gloves",
                        "There is another player already enabled the gloves, currently only support one player to connect with gloves.",
                        "OK",
                        ""
                        );
                // bUpdateToggle is true so the toggle is reset with its listener detached, and
                // this handler is not re-entered.
                this.EnableGloves(false, true);
                return;
            }
            this.EnableGloves(bOn, false);
        }
        /// <summary>
        /// Returns -1 when the field is missing or the text is not an integer.
        /// checkGlovesPortNumber treats any negative value as a format error.
        /// </summary>
        private int getInputGlovesPort()
        {
            if (glovesInputPort == null) return -1;
            string strPort = glovesInputPort.text;
            int iPort = 0;
            if (!int.TryParse(strPort, out iPort))
            {
                return -1;
            }
            return iPort;
        }

        /// <summary>
        /// Shows a warning and returns false for a bad port. Example: "abc" becomes -1 and gets the
        /// integer message; "-5" parses to -5 and gets the same message; "0" or "70000" get the
        /// range message; "8000" passes.
        /// </summary>
        private bool checkGlovesPortNumber(int iNumber)
        {
            int iCh = _mxController.GetChannelID();
            if (iNumber < 0)
            {
                if (MOXIMessageBoxManager.instanse != null)
                    MOXIMessageBoxManager.instanse.ShowInstantiate(
                        iCh,
                        "Warning",
                        "Gloves",
                        "The port number must be a integer number.",
                        "OK",
                        ""
                        );
                return false;
            }
            else if (iNumber < 1 || iNumber > 65535)
            {
                if (MOXIMessageBoxManager.instanse != null)
                    MOXIMessageBoxManager.instanse.ShowInstantiate(
                        iCh,
                        "Warning",
                        "Gloves",
                        "Port number out of the range.",
                        "OK",
                        ""
                        );
                return false;
            }
            return true;
        }

        private bool checkEnableGlovesValid(MOXIController mxCtrl)
        {
            // Reads the moxiControllers field directly. A null list counts as invalid, so gloves
            // are refused.
            List<MOXIController> mxCtrlList = MOXIManager.Instance().moxiControllers;
            if (mxCtrlList == null) return false;
            int iLength = mxCtrlList.Count;
            for (int i = 0; i < iLength; i++)
            {
                MOXIController subCtrl = mxCtrlList[i];
                if (subCtrl == mxCtrl) continue;

                if (subCtrl.mxBeUseGloves)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Acts only when the requested state differs from the current one. In that case FILE mode
        /// (index 2) hides the toggle whatever bEnable says.
        /// </summary>
        public void EnableGlovesControl(bool bEnable)
        {
            if (glovesToggle != null)
            {
                if (glovesToggle.gameObject.activeSelf != bEnable)
                {
                    if (connectTypeDropDown.value == 2)
                        glovesToggle.gameObject.SetActive(false);
                    else
                        glovesToggle.gameObject.SetActive(bEnable);
                }
            }
        }
        /// <summary>
        /// With bUpdateToggle set, the toggle is changed with onGlovesToggleChanged detached, so
        /// setting isOn does not call it back. The controller's gloves flag and the port field's
        /// visibility always follow bEnable.
        /// </summary>
        public void EnableGloves(bool bEnable, bool bUpdateToggle)
        {
            if (bUpdateToggle && glovesToggle != null)
            {
                glovesToggle.onValueChanged.RemoveListener(this.onGlovesToggleChanged);
                glovesToggle.isOn = bEnable;
                glovesToggle.onValueChanged.AddListener(this.onGlovesToggleChanged);
            }
            if (_mxController != null)
            {
                _mxController.mxBeUseGloves = bEnable;
            }
            if (glovesInputPort != null)
            {
                glovesInputPort.transform.parent.gameObject.SetActive(bEnable);
            }
        }

        /// <summary>
        /// Toggles the button's parent container and skips a missing button or parent.
        /// </summary>
        public void EnableDeviceInfoBtn(bool bEnable)
        {
            if (deviceInfoBtn != null)
            {
                Transform deviceInfoBtnParent = deviceInfoBtn.transform.parent;
                if (deviceInfoBtnParent != null)
                {
                    deviceInfoBtnParent.gameObject.SetActive(bEnable);
                }
            }
        }
        /// <summary>
        /// Toggles the parent container. A missing button is skipped, but the parent is assumed to
        /// exist.
        /// </summary>
        public void EnableBackToMainBtn(bool bEnable)
        {
            if (backToMainBtn != null)
            {
                backToMainBtn.transform.parent.gameObject.SetActive(bEnable);
            }
        }
        /// <summary>
        /// Without a device (no controller, or GetMoxiID() not positive), this hides the device
        /// controls, returns the panel to setup mode and re-evaluates the start button. This branch
        /// leaves _uiMocapStatus unchanged. Otherwise the controller's reported status drives
        /// SetupUIStatus.
        /// </summary>
        public void RefreshUIStatusByDeviceStatus()
        {
            if (_mxController == null || _mxController.GetMoxiID() <= 0)
            {
                this.EnableBackToMainBtn(false);
                EnableDeviceInfoBtn(false);

                _connectPanelParent.gameObject.SetActive(false);
                _calibrationOptionParent.gameObject.SetActive(false);
                bodyLinked.InitBodyStatus();
                UpdateStatus("");

                SetSetupButton();
                return;
            }
            int status = _mxController.GetCurrentDeviceStatus();
            SetupUIStatus(status);
        }
        public void UpdateStatus(string status)
        {
            if (playerStateText == null) return;
            playerStateText.text = status;
            // Empty text hides the whole status container, not just the label.
            playerStateText.transform.parent.gameObject.SetActive(status != "");

        }
        /// <summary>
        /// Looks up the controller for _playerIdx again and refreshes the channel text, the avatar
        /// name and its panel, then re-evaluates the start button. An avatar change can therefore
        /// enable starting.
        /// </summary>
        public void UpdateAvatarDataState()
        {
            Animator animBone = null;
            if (_manager)
            {
                _mxController = _manager.GetMOXIManager().GetMxControllers()[_playerIdx];
                channelInputField.text = _mxController.GetChannelID().ToString();

                animBone = _mxController.GetTargetAvatar();
            }
            if (animBone != null)
            {
                avatarName = animBone.gameObject.name;
                ShowAvatarNamePanel(true);
            }
            else
            {
                avatarName = "";
                ShowAvatarNamePanel(false);
            }
            if (bindAvatarNameText)
            {   
                bindAvatarNameText.text = avatarName;
            }
            
            SetSetupButton();
        }
        /// <summary>
        /// Once isSetup is true, the start button is left as it is. Before that it is shown exactly
        /// when avatarName is non-empty, for example hidden for "".
        /// </summary>
        private void SetSetupButton()
        {
            if (isSetup) { return; }
            _startNextParent.gameObject.SetActive(avatarName != "");
        }



        /// <summary>
        /// Validates before starting: the channel must not be in use, and with gloves the port must
        /// be valid, in which case it is stored on the controller. The start then runs directly, or
        /// the warning panel is shown and given this menu.
        /// </summary>
        private void OnClickStartNext()
        {
            if (_mxController == null) return;

            if (_manager.GetMOXIManager().CheckControllerUsingChannel(_mxController))
            {
                Debug.Log("the channel id is be used to connect");
                return;
            }
            if (_mxController.mxBeUseGloves)
            {
                int iGlovesPort = getInputGlovesPort();
                if (!checkGlovesPortNumber(iGlovesPort))
                {
                    Debug.Log("port number is not valid");
                    return;
                }
                _mxController.mxGlovesPort = iGlovesPort;
            }
            if (_playerMenu.isDontAskAgain)
            {
                this.onClickStartButton();
            }
            else
            {
                _playerMenu.ShowStartWarningPanel(this);
            }

        }

        private void OnClickBackToMain()
        {
            if (_mxController == null) return;
            // The UI returns to setup only if StopMocapDevice reports success. On failure the
            // current status layout stays.
            if (_mxController.StopMocapDevice())
            {
                this.isSetup = false;
                ResetUIToSetup();
            }
        }

        private void OnClickDeviceInformation()
        {
            // Shows device details only when both a manager and a controller are present.
            if(_manager == null)
            {
                return;
            }

            if(_mxController == null)
            {
                return;
            }
            
            _manager.ShowDeviceInformation(_mxController, true);
        }

        /// <summary>
        /// Writes the movement flag on the controller. Init and ForceRefreshUIStatus read it back
        /// into the toggle.
        /// </summary>
        public void OnMoveToggle(bool isOn)
        {
            if (_mxController == null)
            {
                return;
            }
            _mxController.mxBeMove = isOn;
        }

    }
}
