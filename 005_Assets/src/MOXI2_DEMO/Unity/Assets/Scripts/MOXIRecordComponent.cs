/*
 * Drives the recording panel: the user picks a frame rate, a channel or ALL, and an export file
 * type and name, then starts and stops recording on MOXI controllers. Awake wires the dropdown and
 * name listeners, creates a MOXI folder under persistentDataPath, and fills the file-type and
 * frame-rate options. A start records either the one controller named by selectChannelID or, for
 * -10, every controller that is capturing or playing a file. Each controller that starts is added
 * to allRecordingControllers, and IsRecording and the button state depend on that list being
 * non-empty. DoStopRecord is a coroutine that finishes each recording one frame at a time behind
 * the message-box waiting indicator, then clears the list and restores the buttons.
 */
using SYVEVO;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


public partial class MOXIRecordComponent : MonoBehaviour
{
    static MOXIRecordComponent _instance;

    public string defaultExportName = "MOXIAnimation";

    /// <summary>
    /// The file-type dropdown is filled from these values in declaration order, so a dropdown index
    /// equals the enum value and is cast straight back in StartRecordAll, OnClickStartRecord and
    /// OnExportPathUpdate.
    /// </summary>
    enum FileType
    {
        FBX,
        BVH,
        MXS,
    }    
    /// <summary>
    /// Holds -2 until a channel option is applied. -10 means ALL, other negative values select a
    /// file-playback controller, and non-negative values select a device channel. A channel option
    /// that is not a number yields -1.
    /// </summary>
    private int selectChannelID = -2;

    [Header("Button")]  
    public Button recordBtn;
    public Button stopRecordBtn;
    public Button settingBtn;
    public Image settingBtnImage;

    [Header("Setting UI")]
    public GameObject settingPanel;

    public TMP_Dropdown frameRateDropdown; 
    public TMP_Dropdown channelDropdown;
    public InputField exportNameInput;
    public TMP_Dropdown exportFileTypeDropdown;
    public InputField exportPathString;


    /// <summary>
    /// Controllers whose StartRecord succeeded in the current session. It is cleared at each start
    /// and after a stop, and its count drives IsRecording and UpdateUIState.
    /// </summary>
    List<MOXIController> allRecordingControllers;
    /// <summary>
    /// Keeps DoStopRecord from running twice at once; every exit path of that coroutine resets it.
    /// </summary>
    bool bStoppingRecord = false;

    /// <summary>
    /// The name without folder or extension that is handed to StartRecord. OnExportPathUpdate sets
    /// it together with exportFilePath, and each start path calls that method just before
    /// StartRecord.
    /// </summary>
    private string exportFileName;    
    private static FileInfo exportDirectory;
    private FileInfo exportFilePath;

    private bool isInitialize = false;

    SYVEVO.eMocapFPSType frameRateType;

    /// <summary>
    /// When set, an MXS selection is recorded with file code 3 instead of 0.
    /// </summary>
    bool bRecordNetworkMXS = false;
    public void EnableRecordNetworkMXS(bool bEnable)
    {
        bRecordNetworkMXS = bEnable;
    }
    public bool IsRecordNetworkMXS()
    {
        return bRecordNetworkMXS;
    }

    public bool IsRecording()
    {
        if (allRecordingControllers == null || allRecordingControllers.Count < 1)
        {
            return false;
        }
        return true;
    }

    public bool IsStopping()
    {
        return bStoppingRecord;
    }

    void Awake()
    {
        _instance = this;
        allRecordingControllers = new List<MOXIController>();

        stopRecordBtn.gameObject.SetActive(false);
        settingPanel.SetActive(false);

        frameRateDropdown.onValueChanged.AddListener(OnFrameRateValueChange);
        channelDropdown.onValueChanged.AddListener(OnChannelValueChange); 
        exportNameInput.onValueChanged.AddListener(OnExportPathUpdate);
        // If this changes the text, the listener runs OnExportPathUpdate right away, before
        // exportDirectory is assigned below. That method creates the folder itself while the
        // static field is still null.
        exportNameInput.text = defaultExportName;
        exportFileTypeDropdown.onValueChanged.AddListener(OnChangeFileType);

        // The trailing slash is required because OnExportPathUpdate appends the file name directly
        // to FullName.
        exportDirectory = new FileInfo(Application.persistentDataPath + "/MOXI/");
        if (!Directory.Exists(exportDirectory.FullName))
        {
            Directory.CreateDirectory(exportDirectory.FullName);
        }

        // When MOXIManager.Instance() is still null here, the first frame-rate option is selected,
        // and frameRateType changes only if that selection fires the change listener.
        SetupFileType();
        SetupFrameRateOption();

        isInitialize = true;
    }

    void SetupFileType()
    {
        FileType[] types = (FileType[])System.Enum.GetValues(typeof(FileType));
        List<TMP_Dropdown.OptionData> fileTypeOption = new List<TMP_Dropdown.OptionData>();
        for (int i = 0; i < types.Length; ++i)
        {
            TMP_Dropdown.OptionData data = new TMP_Dropdown.OptionData();
            // The option text is the lower-case enum name, the same text OnExportPathUpdate uses
            // as the file extension.
            data.text = types[i].ToString().ToLower();
            fileTypeOption.Add(data);
        }

        exportFileTypeDropdown.ClearOptions();
        exportFileTypeDropdown.AddOptions(fileTypeOption);
    }

    #region Interactive 

    public void OnClickRecord()
    {
        // Activating the GameObject runs Awake first if it has not run yet, so the listeners and
        // options exist before recording starts.
        if (isInitialize == false)
        {
            this.gameObject.SetActive(true);
        }        

        OnClickStartRecord();
    }
    public void OnClickSetting()
    {
        if (isInitialize == false)
        {
            this.gameObject.SetActive(true);
        }        

        OnOpenSetting();
        // Recomputes the path on every open, because files written since the last edit can change
        // the numeric suffix.
        OnExportPathUpdate(exportNameInput.text);
    }

    private void StartRecordAll()
    {
        MOXIManager manager = MOXIManager.Instance();
        if (manager == null)
        {
            return;
        }

        int fileType = 0;

        FileType type = (FileType)exportFileTypeDropdown.value;
        // Recording all channels refuses MXS and tells the user through a message box when the
        // manager exists. Nothing is started in that case.
        if (type == FileType.MXS)
        {
            if (MOXIMessageBoxManager.instanse != null)
            {
                MOXIMessageBoxManager.instanse.ShowInstantiate(0, "Tip"
                                                                , "Export"
                                                                , "Exporting all character data in MXS file format is not supported."
                                                                , "OK"
                                                                , ""
                                                                , null);
            }
            return;
        }
        if (type == FileType.BVH)
        {
            fileType = 1;
        }
        if (type == FileType.FBX)
        {
            fileType = 2;
        }

        if (fileType == 0)
        {
            if (bRecordNetworkMXS == true)
            {
                fileType = 3;
            }
        }

        List<MOXIController> controllers = manager.GetMxControllers();

        // The frame-rate change and every StartRecord call happen while the manager's thread lock
        // is held, so no other code holding that lock can run in the middle of the batch.
        lock (MOXIManager.GetLockThreadObject())
        {
            int mocapFPS = (int)MOXIUtilities.GetMocapFPS(frameRateType);
            manager.ChangeAcquringSPF(frameRateType, false);
            for (int i = 0; i < controllers.Count; ++i)
            {
                MOXIController controller = controllers[i];
                if (controller == null)
                {
                    continue;
                }
                if (controller.mxTargetAvatar == null)
                {
                    continue;
                }

                int id = controller.GetChannelID();
                // Non-negative ids are live devices and must be capturing; negative ids are file
                // playback and must be playing. Controllers that fail the check are skipped
                // without a message.
                if (id > -1) //mocap device
                {
                    if (controller.GetCurrentDeviceStatus() != (int)SYVEVO.eMocapStatus.MOXI_CAPTURING)
                    {
                        continue;
                    }
                }
                else //is file mocap 
                {
                    if (!controller.MFC_IsPlaying())
                    {
                        continue;
                    }
                }

                // Each controller gets its own suffix: for example, the name Take with channel 3
                // becomes Take_CH3, and file playback becomes Take_F. OnExportPathUpdate then adds
                // _1, _2 and so on if that file already exists.
                string sName = "_F";
                if (id > -1)
                {
                    sName = "_CH" + id.ToString();
                }

                OnExportPathUpdate(exportNameInput.text + sName);
                bool bSuccess = controller.StartRecord(exportFileName, fileType, mocapFPS, false);
                Debug.Log("export : " + exportFileName + "  " + bSuccess);
                if (bSuccess == true)
                {
                    allRecordingControllers.Add(controller);
                }
            }
            if (allRecordingControllers.Count == 0)   // none started: nothing records
            {
                // Pairs with the ChangeAcquringSPF call above when no controller started, and
                // leaves the buttons unchanged.
                manager.ResetAcquringSPF(false);
                return;
            }
        }

        UpdateUIState();
        if (MOXIUIManager.instance != null)
        {
            MOXIUIManager.instance.EnableRecordingTime(true, true);
        }
    }

    private void OnClickStartRecord()
    {
        if (MOXIManager.Instance() == null)
        {
            return;
        }

        // The list is created in Awake, so null here means Awake has not run.
        if (allRecordingControllers == null)
        {
            return;
        }
        else
        {
            MOXIManager manager = MOXIManager.Instance();
            // A start begins a fresh session, so earlier entries cannot be finished again by the
            // next DoStopRecord.
            allRecordingControllers.Clear();
            bStoppingRecord = false;

            //All channel to record
            if (selectChannelID == -10)
            {
                StartRecordAll();
                return;
            }

            //single channel to record
            MOXIController controller = manager.GetMOXIController(selectChannelID);
            if (controller == null)
            {
                return;
            }
            if (controller.mxTargetAvatar == null)
            {
                return;
            }
            if (selectChannelID < 0)//file mocap
            {
                if (!controller.MFC_IsPlaying())
                {
                    return;
                }
            }
            else //mocap device
            {
                if (controller.GetCurrentDeviceStatus() != (int)SYVEVO.eMocapStatus.MOXI_CAPTURING)
                {
                    return;
                }
            }

            // Refreshes exportFileName for the current name and type, so a name already used by an
            // earlier recording gets a new suffix.
            OnExportPathUpdate(exportNameInput.text);

            // Maps the dropdown index to StartRecord's file code: MXS is 0, BVH is 1 and FBX is 2,
            // and MXS becomes 3 when network MXS recording is enabled.
            int fileType = 0;
            int iFileType = exportFileTypeDropdown.value;
            if (iFileType == (int)FileType.MXS)
            {
                fileType = 0;
            }

            if (iFileType == (int)FileType.BVH)
            {
                fileType = 1;
            }

            if (iFileType == (int)FileType.FBX)
            {
                fileType = 2;
            }

            if (fileType == 0)
            {
                if (bRecordNetworkMXS == true)
                {
                    fileType = 3;
                }
            }

            int mocapFPS = (int)MOXIUtilities.GetMocapFPS(frameRateType);
            manager.ChangeAcquringSPF(frameRateType, true);
            bool bSuccess = controller.StartRecord(exportFileName, fileType, mocapFPS, true);
            if (bSuccess == false)
            {
                // On failure, the frame-rate change is reverted and the list and UI stay as they
                // were.
                manager.ResetAcquringSPF();
                return;
            }

            allRecordingControllers.Add(controller);

            UpdateUIState();
            if (MOXIUIManager.instance != null)
            {
                MOXIUIManager.instance.EnableRecordingTime(true, true);
            }
        }
    }
    public IEnumerator DoStopRecord()
    {
        // A second call while a stop is running returns at once. Every later exit path clears the
        // flag again.
        if(bStoppingRecord == true)
        {
            yield break;
        }
        bStoppingRecord = true;

        MOXIManager manager = MOXIManager.Instance();

        if (manager == null)
        {
            bStoppingRecord = false;
            yield break;
        }

        if (allRecordingControllers == null)
        {
            bStoppingRecord = false;
            yield break;
        }
        else if (allRecordingControllers.Count == 0)
        {
            bStoppingRecord = false;
            yield break;
        }
        else
        {
            // the acquiring thread's lock is taken for each step, never across frames
            {
                if (MOXIMessageBoxManager.instanse != null)
                {
                    MOXIMessageBoxManager.instanse.ShowWaitingIndicator();
                    MOXIMessageBoxManager.instanse.mxFinishWaitingManually = true;
                }

                // Yields for a tenth of a second so the indicator can be drawn before exporting
                // begins.
                yield return new WaitForSeconds(0.1f);

                lock (MOXIManager.GetLockThreadObject()) manager.SetExporting(true);

                // Finishes one controller per frame, each under its own short lock.
                // allRecordingControllers must not change while this loop is suspended, because
                // enumerating a modified List throws.
                foreach (MOXIController mc in allRecordingControllers)
                {
                    lock (MOXIManager.GetLockThreadObject()) mc.FinishRecord(false);
                    yield return 0;
                }

                lock (MOXIManager.GetLockThreadObject()) manager.SetExporting(false);
                manager.ResetAcquringSPF(true);

                if (MOXIMessageBoxManager.instanse != null)
                {
                    // Forcing resets the whole waiting count, which also cancels any other pending
                    // waits. The indicator hides on the message manager's next Update.
                    MOXIMessageBoxManager.instanse.FinishWaitingIndicator(true);
                    MOXIMessageBoxManager.instanse.mxFinishWaitingManually = false;
                }
            }

            allRecordingControllers.Clear();
            UpdateUIState();
            if (MOXIUIManager.instance != null)
            {
                MOXIUIManager.instance.EnableRecordingTime(false, true);
            }
            bStoppingRecord = false;
        }
    }

    /// <summary>
    /// Hands stopping to MOXIUIManager and does nothing when that instance is missing.
    /// </summary>
    public void OnClickStopRecord()
    {
        if (MOXIUIManager.instance != null)
        {
            MOXIUIManager.instance.DoStopRecord();
        }
        return;
    }


    private void OnOpenSetting()
    {
        // Toggles the panel and flips the arrow image vertically while the panel is open. The
        // channel list is rebuilt on every toggle so newly added controllers appear.
        settingPanel.SetActive(!settingPanel.activeSelf);
        if (settingBtnImage)
        {
            if (settingPanel.activeSelf)
            {
                settingBtnImage.rectTransform.localScale = new Vector3(1, -1, 1);
            }
            else
            {
                settingBtnImage.rectTransform.localScale = new Vector3(1, 1, 1);
            }
        }

        OnUpdateChannelDropdownItems();
    }

    #endregion


    #region --Setting UI--

    private void OnChannelValueChange(int index)
    {
        if (channelDropdown == null)
        {
            return;
        }

        int iCount = channelDropdown.options.Count;
        if (index >= iCount)
        {
            return;
        }

        // The exact match works because the only non-numeric option that
        // OnUpdateChannelDropdownItems creates is "ALL". Any other text that does not parse falls
        // through to -1.
        if (channelDropdown.options[index].text.Equals("ALL"))
        {
            selectChannelID = -10;
            return;
        }

        string sVal = channelDropdown.options[index].text;
        int iVal = -1;
        if (int.TryParse(sVal, out iVal))
        {
            selectChannelID = iVal;
        }
        else
        {
            selectChannelID = -1;
        }
    }

    private void OnExportPathUpdate(string targetText)
    {
        // An empty name is replaced by defaultExportName. Setting the field re-enters this method
        // through its listener, which computes the same path once more.
        if (targetText == "")
        {
            exportNameInput.text = defaultExportName;
            targetText = exportNameInput.text;
        }        

        FileType type = (FileType)exportFileTypeDropdown.value;

        if (exportDirectory == null)
        {
            exportDirectory = new FileInfo(Application.persistentDataPath + "/MOXI/");
            if (!Directory.Exists(exportDirectory.FullName))
            {
                Directory.CreateDirectory(exportDirectory.FullName);
            }
        }

        // The path is folder + name + "." + lower-case type. If that file exists, _1, _2 and so on
        // are tried until one is free; for example, an existing MOXIAnimation.fbx gives the
        // exportFileName MOXIAnimation_1.
        exportFilePath = new FileInfo(exportDirectory.FullName + targetText + "." + type.ToString().ToLower());
        exportFileName = targetText;
        int tryNum = 1;
        while (File.Exists(exportFilePath.FullName))
        {
            exportFilePath = new FileInfo(exportDirectory.FullName + targetText + "_" + tryNum.ToString() + "." + type.ToString().ToLower());
            exportFileName = targetText + "_" + tryNum.ToString();
            tryNum++;
        }

        if (exportPathString)
        {
            exportPathString.text = exportFilePath.FullName;
        }
    }

    private void OnChangeFileType(int idx)
    {
        OnExportPathUpdate(exportNameInput.text);
    }
    #endregion



    #region --Export Animation Process UI--   

    private void UpdateUIState()
    {
        // While recording, only the stop button is shown and settings are greyed out. In both
        // cases the settings panel is closed and its arrow reset.
        if (allRecordingControllers != null && allRecordingControllers.Count > 0)
        {
            recordBtn.gameObject.SetActive(false);
            stopRecordBtn.gameObject.SetActive(true);

            MOXIUIButtonHelper.SetInteractable(settingBtn, false);
        }
        else
        {
            recordBtn.gameObject.SetActive(true);
            stopRecordBtn.gameObject.SetActive(false);

            MOXIUIButtonHelper.SetInteractable(settingBtn, true);
        }

        if (settingBtnImage)
        {
            settingBtnImage.rectTransform.localScale = new Vector3(1, 1, 1);
        }

        settingPanel.SetActive(false);
    }

    private void OnUpdateChannelDropdownItems()
    {
        MOXIManager manager = MOXIManager.Instance();
        if (manager == null)
        {
            return;
        }

        int i;
        int iCurrentMainID = -2;
        // Remembers the current selection before rebuilding: ALL becomes -10, otherwise the
        // channel number is parsed from the option text, which this method always creates as a
        // number.
        if (channelDropdown.options.Count > 0)
        {
            if (!channelDropdown.options[channelDropdown.value].text.Equals("All", System.StringComparison.OrdinalIgnoreCase))
            {
                iCurrentMainID = int.Parse(channelDropdown.options[channelDropdown.value].text);
            }
            else
            {
                iCurrentMainID = -10;
            }
        }

        List<MOXIController> controllers = MOXIManager.Instance().GetMxControllers();

        // The HashSet keeps each channel id once, and the ids are then sorted ascending; for
        // example, controller ids 2, -1, 2 give the options -1 and 2.
        HashSet<int> channels = new HashSet<int>();
        foreach (MOXIController controller in controllers)
        {
            channels.Add(controller.GetChannelID());
        }

        List<int> channelsList = channels.ToList<int>();
        channelsList.Sort();

        int iResetSelectOption = 0;
        List<TMP_Dropdown.OptionData> optionMenu = new List<TMP_Dropdown.OptionData>();
        TMP_Dropdown.OptionData data = null;
        for (i = 0; i < channelsList.Count; ++i)
        {
            data = new TMP_Dropdown.OptionData();
            data.text = channelsList[i].ToString();
            optionMenu.Add(data);
            if (iCurrentMainID == channelsList[i])
            {
                iResetSelectOption = i;
            }
        }
        channelDropdown.ClearOptions();
        // ALL is appended last, and only when there are two or more channels, which is why a
        // previous ALL selection maps to the last index below.
        if (channelsList.Count > 1)
        {
            data = new TMP_Dropdown.OptionData();
            data.text = "ALL";
            optionMenu.Add(data);
        }
        channelDropdown.AddOptions(optionMenu);

        if (iCurrentMainID == -10)
        {
            iResetSelectOption = optionMenu.Count - 1;
        }
        // If the previously selected channel is gone, the first option is selected.
        // selectChannelID is then set below from whatever option is now selected.
        channelDropdown.value = iResetSelectOption;

        if (channelDropdown.options.Count > 0)
        {
            if (channelDropdown.options[channelDropdown.value].text.Equals("All", System.StringComparison.OrdinalIgnoreCase))
            {
                selectChannelID = -10;
            }
            else
            {
                selectChannelID = int.Parse(channelDropdown.options[channelDropdown.value].text);
            }
        }
    }
    private void SetupFrameRateOption()
    {
        MOXIManager manager = MOXIManager.Instance();

        int iCurrentFPSIdx = 0;
        List<TMP_Dropdown.OptionData> optionMenu = new List<TMP_Dropdown.OptionData>();

        // Options are the enum names in declaration order, and OnFrameRateValueChange casts the
        // index straight back, which matches only while the enum values run 0, 1, 2 and so on in
        // that order.
        var Names = System.Enum.GetNames(typeof(SYVEVO.eMocapFPSType));
        for (int i = 0; i < Names.Length; ++i)
        {
            TMP_Dropdown.OptionData data = new TMP_Dropdown.OptionData();
            data.text = Names[i];
            optionMenu.Add(data);

            if (manager != null)
            {
                if (manager.frameRateType.ToString() == Names[i])
                {
                    frameRateType = manager.frameRateType;
                    iCurrentFPSIdx = i;
                }
            }
        }

        frameRateDropdown.ClearOptions();
        frameRateDropdown.AddOptions(optionMenu);
        frameRateDropdown.value = iCurrentFPSIdx;
    }
    private void OnFrameRateValueChange(int target)
    {
        frameRateType = (SYVEVO.eMocapFPSType)target;
    }

    public SYVEVO.eMocapFPSType GetCurrentFPSType()
    {
        return frameRateType;
    }
    #endregion

}
