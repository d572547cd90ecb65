/*
 * Shows a status panel for one MOXI controller: channel, suit and transponder firmware versions,
 * the newest downloaded versions, battery levels and one row per connected MOTi device. Open takes
 * a controller, clears the fields and fills them by parsing the controller's hub, transponder and
 * MOTi version strings. Update then re-reads the batteries and MOTi rows once a second, and
 * re-parses the hub and transponder strings only while the last parse met an entry with too few
 * fields. The update buttons hand the controller and a product ID to MOXIUIManager's firmware
 * update panel, and Close drops the controller so refreshing stops.
 */
using System.Collections.Generic;
using UnityEngine;

using TMPro;
using UnityEngine.UI;
using SYVEVO;

public class MOXIDeviceInfo : MonoBehaviour
{
    /// <summary>
    /// One MOTi row in the panel, matched to a device through deviceID; uiRoot is shown or hidden
    /// as a whole depending on whether that device reports as connected.
    /// </summary>
    [System.Serializable]
    public class cDeviceInfoUIControl
    {
        public eDeviceID deviceID;
        public GameObject uiRoot;
        public TMP_Text version;
        public Image batteryBar;
        public TMP_Text batteryText;
        public Button updateButton;
    }

    /// <summary>
    /// While true, every update button whose versions get compared is shown whatever those versions
    /// are, since each check is "newer or testing".
    /// </summary>
    public bool bTestingUpdateFW = true;

    public GameObject rootGO;
    public TMP_Text currentChannelText;

    public TMP_Text moxiUpperSuitName;
    public TMP_Text moxiUpperSuitFWVersion;
    public Button moxiUpperSuitUpdateBtn;

    public TMP_Text moxiLowerSuitName;
    public TMP_Text moxiLowerSuitFWVersion;
    public Button moxiLowerSuitUpdateBtn;

    public TMP_Text moxiTransponderFWVersion;
    public Button moxiTransponderFWUpdateBtn;
    public TMP_Text moxiTransponderBTVersion;
    public Button moxiTransponderBTUpdateBtn;

    public TMP_Text downloadedUpperSuitVersion;
    public TMP_Text downloadedLowerSuitVersion;
    public TMP_Text downloadedTransponderVersion;
    public TMP_Text downloadedTransponderBTVersion;

    public Image moxiTransponderBatteryBar;
    public TMP_Text moxiTransponderBatteryText;

    /// <summary>
    /// Rows set up in the inspector; the position of each entry in this list is the index stored in
    /// motiUIIDMap.
    /// </summary>
    public List<cDeviceInfoUIControl> motiInfoUI;
    /// <summary>
    /// Device ID to row index in motiInfoUI, built once in InitializeInfo and read on every MOTi
    /// refresh.
    /// </summary>
    private Dictionary<eDeviceID, int> motiUIIDMap = new Dictionary<eDeviceID, int>();
    /// <summary>
    /// Device ID to firmware version text, rebuilt from the controller's MOTi string on every
    /// refresh that has a non-empty string.
    /// </summary>
    private Dictionary<SYVEVO.eDeviceID, string> motiFirmwareVerMap = new Dictionary<eDeviceID, string>();
    /// <summary>
    /// Null while the panel is closed; Update, the refresh methods and the PID getters all return
    /// early or return empty values when it is null.
    /// </summary>
    private MOXIController currentMOXIController;
    
    /// <summary>
    /// Seconds gathered since the last periodic refresh; fRefreshTime is the interval in seconds.
    /// </summary>
    float fTime = 0;
    float fRefreshTime = 1f;

    /// <summary>
    /// Set when a hub or transponder version entry has fewer than three fields, so Update keeps
    /// re-parsing until the data is complete.
    /// </summary>
    bool bNeedRefreshMOXI = false;
    /// <summary>
    /// Guards InitializeInfo so button listeners are added and the ID map is filled only once,
    /// whichever of Awake or Open runs first.
    /// </summary>
    bool bInitialized = false;

    void Awake()
    {
        InitializeInfo();
    }

    /// <summary>
    /// Wires the four update buttons, hides them, blanks every text and builds motiUIIDMap from the
    /// row list. Open calls it too, because Open can run before Awake when the object has not yet
    /// been activated.
    /// </summary>
    void InitializeInfo()
    {
        if(bInitialized)
        {
            return;
        }
        bInitialized = true;
        moxiUpperSuitUpdateBtn.onClick.AddListener(OnClickUpdateUpperSuitFW);
        moxiLowerSuitUpdateBtn.onClick.AddListener(OnClickUpdateLowerSuitFW);
        moxiTransponderFWUpdateBtn.onClick.AddListener(OnClickUpdateTransponderFW);
        moxiTransponderBTUpdateBtn.onClick.AddListener(OnClickUpdateTransponderBTFW);

        moxiUpperSuitUpdateBtn.gameObject.SetActive(false);
        moxiLowerSuitUpdateBtn.gameObject.SetActive(false);
        moxiTransponderFWUpdateBtn.gameObject.SetActive(false);
        moxiTransponderBTUpdateBtn.gameObject.SetActive(false);

        
        currentChannelText.text = "";

        moxiUpperSuitFWVersion.text = "";
        moxiUpperSuitName.text = "";

        moxiLowerSuitFWVersion.text = "";
        moxiLowerSuitName.text = "";

        moxiTransponderBTVersion.text = "";
        moxiTransponderFWVersion.text = "";

        downloadedUpperSuitVersion.text = "";
        downloadedLowerSuitVersion.text = "";
        downloadedTransponderVersion.text = "";
        downloadedTransponderBTVersion.text = "";

        if (motiInfoUI != null)
        {
            int ii = motiInfoUI.Count;
            for(int i = 0; i < ii; ++i)
            {
                // Dictionary.Add throws on a repeated key, so each deviceID may appear only once
                // in motiInfoUI.
                motiUIIDMap.Add(motiInfoUI[i].deviceID, i);
            }
        }
    }
    /// <summary>
    /// Starts showing a controller: stores it, shows the battery, requests a device check, clears
    /// the previous values and fills the panel once from the current strings.
    /// </summary>
    public void Open(MOXIController mxCtrl)
    {
        if(!bInitialized)
        {
            InitializeInfo();
        }

        // With no root or no controller it returns before storing anything, so
        // currentMOXIController keeps its earlier value.
        if (rootGO == null || mxCtrl == null)
        {
            return;
        }

        int ID = mxCtrl.GetChannelID();
        currentChannelText.text = ID.ToString();
        currentMOXIController = mxCtrl;

        rootGO.SetActive(true);


        byte bat = mxCtrl.GetTransponderBattery();
        // The byte is read as a percentage and clamped for the bar, so 50 fills half and anything
        // above 100 fills it completely.
        float batVal = Mathf.Clamp01(bat / 100f);
        moxiTransponderBatteryBar.fillAmount = batVal;

        // A reading of 101 is shown as charging rather than as a percentage; the bar is full in
        // that case.
        if(bat == 101)
        {
            moxiTransponderBatteryText.text = "charging...";
        }
        else
        {
            moxiTransponderBatteryText.text = bat.ToString() + "%";
        }


        // The device check is sent through MOXICFunction with MOXIManager's callback; the fields
        // below are filled from what the controller holds right now, not from that callback.
        MOXICFunction.MxCCheckDevice(mxCtrl.GetMoxiID(), MOXIManager.checkDeviceCallback);


        // The refresh methods only turn update buttons on, so they are all hidden here first to
        // stop buttons for a previous controller from staying visible.
        moxiUpperSuitUpdateBtn.gameObject.SetActive(false);
        moxiLowerSuitUpdateBtn.gameObject.SetActive(false);
        moxiTransponderFWUpdateBtn.gameObject.SetActive(false);
        moxiTransponderBTUpdateBtn.gameObject.SetActive(false);

        moxiUpperSuitFWVersion.text = "";
        moxiUpperSuitName.text = "";

        moxiLowerSuitFWVersion.text = "";
        moxiLowerSuitName.text = "";

        moxiTransponderBTVersion.text = "";
        moxiTransponderFWVersion.text = "";

        downloadedUpperSuitVersion.text = "";
        downloadedLowerSuitVersion.text = "";
        downloadedTransponderVersion.text = "";
        downloadedTransponderBTVersion.text = "";

        refreshMOXIInfo();
        refreshMOTIInfo();
    }

    /// <summary>
    /// Finds a product ID in the hub version string, whose entries are "suit,PID,version" separated
    /// by ';'. Without lower it returns the PID of the first entry with at least three fields; with
    /// lower it returns the first one whose suit field is not "1". It returns "" with no controller
    /// or no match.
    /// </summary>
    string getHubPID(bool lower = false)
    {
        if (currentMOXIController == null)
        {
            return "";
        }

        int vecLength = 0;
        string[] sSubItemStr = null;
        string[] verStr = currentMOXIController.GetHubVersion().Split(';');
        if (verStr != null)
        {
            vecLength = verStr.Length;
            for (int i = 0; i < vecLength; ++i)
            {
                sSubItemStr = verStr[i].Split(",");
                if (sSubItemStr != null)
                {
                    // For "1,X,B009;2,Y,B010" a call with lower skips the first entry and returns
                    // "Y".
                    if (sSubItemStr.Length > 2 && (!lower || sSubItemStr[0] != "1")) //TEST3,TWH22205,B009; the lower suit is not suit 1
                    {
                        return sSubItemStr[1];
                    }
                }
            }
        }
        return "";
    }

    /// <summary>
    /// Returns a fixed transponder product ID, or "" while no controller is set.
    /// </summary>
    string getTransponderPID()
    {
        if (currentMOXIController == null)
        {
            return "";
        }

        return "IR23072";
    }

    /// <summary>
    /// Reads the number after the first 'B', so "B009" splits into "" and "009" and gives 9. With
    /// no 'B' it returns false and leaves -1.
    /// </summary>
    bool parseFWVer(string strVer, out int intVer)
    {
        string[] verSplit = strVer.Split("B");
        intVer = -1;
        if (verSplit.Length >= 2)
        {
            // If the text after 'B' is not a number, TryParse sets 0 and returns false; the
            // callers ignore the return value, so that version counts as 0.
            return int.TryParse(verSplit[1], out intVer);
        }
        return false;
    }

    /// <summary>
    /// Parses the hub string into the upper and lower suit rows, then the transponder string into
    /// the firmware and BT rows, and shows an update button where the downloaded version is higher.
    /// It only shows buttons and never hides the suit ones, so Open clears them before the first
    /// call.
    /// </summary>
    void refreshMOXIInfo()
    {
        if (currentMOXIController == null)
        {
            return;
        }
        // Cleared up front and set again below when data is incomplete, so Update stops retrying
        // after one full parse. An empty hub string still splits into one empty entry, which sets
        // the flag.
        bNeedRefreshMOXI = false;
        string hubVerStr = currentMOXIController.GetHubVersion();
        string transponderVerStr = currentMOXIController.GetTransponderVersion();

        int vecLength = 0;
        string[] sSubItemStr = null;
        string[] verStr = hubVerStr.Split(';');
        if (verStr != null)
        {
            vecLength = verStr.Length;
            for (int i = 0; i < vecLength; ++i)
            {
                sSubItemStr = verStr[i].Split(",");
                if (sSubItemStr != null)
                {
                    if (sSubItemStr.Length > 2) //TEST3,TWH22205,B009
                    {
                        string modelName = SYVEVOUtil.GetProductName(sSubItemStr[1]);
                        int suitIndex = 1;
                        // An entry whose suit field is not an integer is skipped without setting
                        // the retry flag.
                        if (!int.TryParse(sSubItemStr[0], out suitIndex))
                        {
                            continue;
                        }
                        bool bV100R = false;
                        // The product name is compared ignoring case; for this model the version
                        // is shown but no update button is offered.
                        if (modelName.Equals("MOXI V100-R", System.StringComparison.OrdinalIgnoreCase))
                        {
                            bV100R = true;
                        }

                        string latestVersion = MOXIFWUpdateManager.GetLatestVersion(sSubItemStr[1]);
                        
                        int dlFWVer = -1;
                        int currentFWVerInt = -1;
                        // If no downloaded version parses, dlFWVer stays at -1 and can only beat a
                        // current version that failed to parse at all.
                        parseFWVer(latestVersion, out dlFWVer);
                        // Suit 1 fills the upper row and every other suit number fills the lower
                        // row, so with more than two suits the last one wins the lower row.
                        if (suitIndex == 1)
                        {
                            downloadedUpperSuitVersion.text = latestVersion;
                            moxiUpperSuitFWVersion.text = sSubItemStr[2];
                            moxiUpperSuitName.text = modelName;
                            string currentFWVer = sSubItemStr[2];
                            parseFWVer(currentFWVer, out currentFWVerInt);
                            if (!bV100R) 
                            {
                                // With "B010" downloaded and "B009" installed, 10 > 9 shows the
                                // button; with both at "B009" only bTestingUpdateFW shows it.
                                if (dlFWVer > currentFWVerInt || bTestingUpdateFW)
                                {
                                    moxiUpperSuitUpdateBtn.gameObject.SetActive(true);
                                }
                            }
                            else
                            {
                                Debug.Log("Firmware update for V100-R is not supported yet.");
                            }
                        }
                        else
                        {
                            downloadedLowerSuitVersion.text = latestVersion;
                            moxiLowerSuitFWVersion.text = sSubItemStr[2];
                            moxiLowerSuitName.text = modelName;
                            string currentFWVer = sSubItemStr[2];
                            parseFWVer(currentFWVer, out currentFWVerInt);
                            if (!bV100R)
                            {
                                if (dlFWVer > currentFWVerInt || bTestingUpdateFW)
                                {
                                    moxiLowerSuitUpdateBtn.gameObject.SetActive(true);
                                }
                            }
                            else
                            {
                                Debug.Log("Firmware update for V100-R is not supported yet.");
                            }
                        }
                    }
                    else
                    {
                        // A hub entry with fewer than three fields means the data is not complete
                        // yet, so Update will try again.
                        bNeedRefreshMOXI = true;
                    }
                }
            }
        }

        //TWH22205,0000,1051,0
        sSubItemStr = transponderVerStr.Split(',');
        // The transponder string is "PID,firmware,BT,..." in one comma list; field 1 is compared
        // with the downloaded firmware version and field 2 with the BT version.
        if (sSubItemStr != null)
        {
            if (sSubItemStr.Length > 2)
            {
                moxiTransponderFWVersion.text = sSubItemStr[1];
                moxiTransponderBTVersion.text = sSubItemStr[2];
                // The downloaded transponder entry holds "firmware,BT"; with fewer than two parts
                // the downloaded texts keep their previous values and no button is shown.
                string[] latestTPVersion = MOXIFWUpdateManager.GetLatestVersion("IR23072").Split(",");//2 components
                if (latestTPVersion.Length >= 2)
                {
                    downloadedTransponderVersion.text = latestTPVersion[0];
                    downloadedTransponderBTVersion.text = latestTPVersion[1];

                    int dlFWVer = -1;
                    int currentFWVerInt = -1;
                    parseFWVer(latestTPVersion[0], out dlFWVer);
                    string currentFWVer = sSubItemStr[1];
                    parseFWVer(currentFWVer, out currentFWVerInt);

                    if (dlFWVer > currentFWVerInt || bTestingUpdateFW)
                    {
                        moxiTransponderFWUpdateBtn.gameObject.SetActive(true);
                    }

                    dlFWVer = -1;
                    currentFWVerInt = -1;
                    parseFWVer(latestTPVersion[1], out dlFWVer);
                    currentFWVer = sSubItemStr[2];
                    parseFWVer(currentFWVer, out currentFWVerInt);

                    if (dlFWVer > currentFWVerInt || bTestingUpdateFW)
                    {
                        moxiTransponderBTUpdateBtn.gameObject.SetActive(true);
                    }
                }
            } 
            else
            {
                // An incomplete transponder string blanks its texts, hides both transponder
                // buttons and asks Update for another parse.
                moxiTransponderBTVersion.text = "";
                moxiTransponderFWVersion.text = "";
                downloadedTransponderVersion.text = "";
                downloadedTransponderBTVersion.text = "";
                bNeedRefreshMOXI = true;

                moxiTransponderFWUpdateBtn.gameObject.SetActive(false);
                moxiTransponderBTUpdateBtn.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Shows one row for each mapped MOTi device that reports as connected, with battery and
    /// firmware version; without a controller or with an empty MOTi string it hides every row
    /// instead.
    /// </summary>
    void refreshMOTIInfo()
    {
        int motiUIcount = 0;
        if (motiInfoUI != null)
        {
            motiUIcount = motiInfoUI.Count;
        }

        int i = 0;
        if (currentMOXIController == null)
        {
            for (i = 0; i < motiUIcount; ++i)
            {
                motiInfoUI[i].uiRoot.SetActive(false);
            }
            return;
        }

        uint mxID = currentMOXIController.GetMoxiID();

        if ( motiUIIDMap != null && motiUIIDMap.Count > 0)
        {
            string motiVerSt = currentMOXIController.GetMOTiVersion();
            // The version map is only cleared when there is fresh data; an empty string hides all
            // rows and returns.
            if (motiVerSt.Length > 0)
            {
                motiFirmwareVerMap.Clear();
            }
            else
            {
                for (i = 0; i < motiUIcount; ++i)
                {
                    motiInfoUI[i].uiRoot.SetActive(false);
                }
                return;
            }

            eDeviceID idKey;
            string[] strMotis = motiVerSt.Split(";");
            int deviceIDInt;
            string[] strDetails;

            for (int t = 0; t < strMotis.Length; ++t)
            {
                //69,MT1,B054,TWH22206;70,MT2,B045,TWH22206;71,MT3,B054,TWH22206;72,MT4,B054,TWH22206;73,MT5,B055,TWH22206;74,MT6,B056,TWH22206;75,MT7,B053,TWH22206
                strDetails = strMotis[t].Split(",");
                // Entries need at least an ID, a model name and a version; shorter entries are
                // skipped.
                if (strDetails.Length < 3)
                {
                    //number, model name, version
                    continue;
                }
                deviceIDInt = -1;
                if(int.TryParse(strDetails[0], out deviceIDInt))
                {
                    // Only device IDs from 11 to 17 are kept; any other ID is left out of the
                    // version map.
                    if(deviceIDInt < 11 || deviceIDInt > 17)
                    {
                        continue;
                    }

                    // Add throws if the same device ID appears twice in one MOTi string.
                    motiFirmwareVerMap.Add((eDeviceID)deviceIDInt, strDetails[2]);
                }
            }


            bool bExist = false;
            int iUIIdx = 0;
            int batteryVal = 0;
            string currentFWVer;
            // Connection state and battery are read live through MOXICFunction for each mapped
            // device, not taken from the version string.
            foreach (eDeviceID deviceKey in motiUIIDMap.Keys)
            {
                iUIIdx = motiUIIDMap[deviceKey];
                // A map index outside the row list is skipped, which only happens if motiInfoUI
                // changed after the map was built.
                if(iUIIdx < 0 || iUIIdx >= motiUIcount)
                {
                    continue;
                }

                bExist = MOXICFunction.MxCIsDeviceConnected(mxID, (int)deviceKey);

                motiInfoUI[iUIIdx].uiRoot.SetActive(bExist);
                if (bExist)
                {
                    batteryVal = MOXICFunction.MxCGetMOTiBattery(mxID, (int)deviceKey);

                    if (batteryVal == 101)
                    {
                        motiInfoUI[iUIIdx].batteryText.text = "charging...";
                    }
                    else
                    {
                        motiInfoUI[iUIIdx].batteryText.text = batteryVal.ToString() + "%";
                    }


                    motiInfoUI[iUIIdx].batteryBar.fillAmount = Mathf.Clamp01(batteryVal / 100f);

                    currentFWVer = "";

                    // With no version entry for a connected device, the row keeps whatever version
                    // text it showed before.
                    if(motiFirmwareVerMap.TryGetValue(deviceKey, out currentFWVer))
                    {
                        motiInfoUI[iUIIdx].version.text = currentFWVer;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs the periodic refresh while a controller is open: transponder battery, the MOTi rows,
    /// and the hub and transponder parse only while the retry flag is set.
    /// </summary>
    void Update()
    {
        if(currentMOXIController == null)
        {
            return;
        }

        // Time builds up until it reaches fRefreshTime; the refresh then resets it to 0, dropping
        // any overshoot, so with 0.3 s frames refreshes fall at 1.2 s, 2.4 s and so on.
        if(fTime < fRefreshTime)
        {
            fTime += Time.deltaTime;
            return;
        }
        fTime = 0;

        byte bat = currentMOXIController.GetTransponderBattery();
        float batVal = Mathf.Clamp01(bat / 100f);
        moxiTransponderBatteryBar.fillAmount = batVal;
        if (bat == 101)
        {
            moxiTransponderBatteryText.text = "charging...";
        }
        else
        {
            moxiTransponderBatteryText.text = bat.ToString() + "%";
        }

        refreshMOTIInfo();

        if(bNeedRefreshMOXI)
        {
            refreshMOXIInfo();
        }
    }

    /// <summary>
    /// Clearing the controller first stops Update even when there is no root to hide.
    /// </summary>
    public void Close()
    {
        currentMOXIController = null;
        if (rootGO == null)
        {
            return;
        }

        rootGO.SetActive(false);
    }

    public void OnClickClosePanel()
    {
        Close();
    }

    /// <summary>
    /// Sends the upper suit PID from getHubPID; an empty PID is passed on if the hub string has no
    /// matching entry.
    /// </summary>
    public void OnClickUpdateUpperSuitFW()
    {
        string pID = getHubPID();
        Debug.Log("OnClickUpdateUpperSuitFW " + pID);
        MOXIUIManager.instance.OpenFWUpdatePanel(currentMOXIController, MOXIFWUpdatePanel.eFWUpdateType.MOCAP_SUIT_UPPER,
            pID,
            false);
    }
    /// <summary>
    /// Passing true picks the first hub entry that is not suit 1.
    /// </summary>
    public void OnClickUpdateLowerSuitFW()
    {
        string pID = getHubPID(true);
        Debug.Log("OnClickUpdateLowerSuitFW " + pID);

        MOXIUIManager.instance.OpenFWUpdatePanel(currentMOXIController, MOXIFWUpdatePanel.eFWUpdateType.MOCAP_SUIT_LOWER,
            pID,
            false);

    }
    public void OnClickUpdateTransponderFW()
    {
        string pID = getTransponderPID();
        Debug.Log("OnClickUpdateTransponderFW " + pID);

        MOXIUIManager.instance.OpenFWUpdatePanel(currentMOXIController, MOXIFWUpdatePanel.eFWUpdateType.TRANSPONDER_USB,
            pID,
            false);
    }
    /// <summary>
    /// The BT update receives an empty product ID.
    /// </summary>
    public void OnClickUpdateTransponderBTFW()
    {
        Debug.Log("OnClickUpdateTransponderBTFW");
        MOXIUIManager.instance.OpenFWUpdatePanel(currentMOXIController, MOXIFWUpdatePanel.eFWUpdateType.TRANSPONDER_BT,
            "",
            false);
    }
}
