/*
 * Loads key=value settings from files under Unity's streaming assets folder into static fields.
 * Setup fills the global values: a player count, a TCP port and four on/off flags. SetupPlayers
 * then reads one file per player slot, up to the count Setup left, into a list of channel numbers
 * and device pairs. SetupPlayersDisableBones applies that list to a controller by clearing the
 * update flag on the avatar bones that link each pair. The calls depend on that order, and a
 * missing file leaves defaults or an empty list in place.
 */
using SYVEVO;
using System;
using System.Collections.Generic;
using UnityEngine;

public class SYVEVOConfig
{
    public const string CFG_MAX_PLAYERS="maxPlayers";
    public const string CFG_T2P_TCPPORT = "Transponder-Player-TCP-PORT";
    public const string CFG_SHOW_FPS = "showFPS";
    public const string CFG_SHOW_FOOT_CONSTRAINT = "showFootConstraint";
    public const string CFG_FOOT_CONSTRAINT = "enableFootConstraint";
    public const string CFG_FULL_RAWDATA = "enableFullRawData";

    //Player
    public const string CGG_PLAYER_CHANNEL_ID = "channelID";
    public const string CFG_PLAYER_DISABLE_PARTS = "diableUpdateParts";

    /// <summary>
    /// Defaults are kept when the file cannot be read, a key is absent or an integer does not
    /// parse; maximumPlayer also sets how many player files SetupPlayers tries.
    /// </summary>
    static public int maximumPlayer=4;
    static public int t2p_tcpPort =6000;
    static public bool bShowFPS = false;
    static public bool bShowFootConstraint = false;
    static public bool bEnableFootConstraint = false;
    static public bool bEnableFullRawData = false;

    /// <summary>
    /// Null until SetupPlayers runs; after that it holds one entry for each player file that was
    /// read and had at least one line, in slot order.
    /// </summary>
    static public List<SYVEVOPlayerControlConfig> playersControlConfig = null;

    /// <summary>
    /// Which device is start and which is end does not matter, since SetupPlayersDisableBones tests
    /// ancestry in both directions.
    /// </summary>
    public class SYVEVODevicePair {
        public eDeviceID startID;
        public eDeviceID endID;
    };
    public class SYVEVOPlayerControlConfig
    {
        public int iChannel;
        public List<SYVEVODevicePair> controlDevices;
    };

    static public void Setup()
    {

        //load config from initfile;
        string cfgFile = Application.streamingAssetsPath + "/SYVEVOConfig.ini";


        string[] lines;
        try
        {
            lines = System.IO.File.ReadAllLines(cfgFile);
        }
        catch (Exception e)
        {
            // A missing or unreadable file is only logged, and every field keeps its current
            // value.
            Debug.LogWarning("read config file failed: " + e.Message);
            return;
        }
            if (lines == null || lines.Length <= 0) return;


        String currentLine= "";
        String currentName="";
        String currentValue = "";
        int iLines = lines.Length;
        for(int i = 0; i< iLines; ++i)
        {
            currentLine = lines[i];

            if (currentLine == null || currentLine == "" || currentLine.Length <= 0) continue;
            //trim
            currentLine =currentLine.Trim();
            // Comment lines and section headers are skipped but sections are not tracked, so a key
            // counts the same under any header.
            if (!(currentLine.Length > 0 && 
                !(currentLine[0]=='#' || currentLine[0]==';' || currentLine[0]=='[')))
                continue;
            
            // A line needs exactly one '=', so a value that itself contains '=' is ignored.
            string[] splits = currentLine.Split('=');
            if (splits.Length != 2) continue;
            
            //CFG_MAX_PLAYERS
            currentName = splits[0].Trim();
            currentValue = splits[1].Trim();
                    // Names match ignoring case, and a key repeated later in the file overwrites
                    // its earlier value.
                    if (currentName.Equals(CFG_MAX_PLAYERS, StringComparison.OrdinalIgnoreCase))
            {
                int val;
                if (int.TryParse(currentValue, out val))
                    maximumPlayer = val;
            }
            else if (currentName.Equals(CFG_T2P_TCPPORT, StringComparison.OrdinalIgnoreCase))
            {
                int val;
                if (int.TryParse(currentValue, out val))
                    t2p_tcpPort = val;
            }
            else if (currentName.Equals(CFG_SHOW_FPS, StringComparison.OrdinalIgnoreCase))
            {
                // Here and for the three flags below, only 'On' or 'True', in any case, turn the
                // flag on; any other value, such as '1' or 'yes', turns it off rather than keeping
                // the default.
                if (currentValue.Equals("On",StringComparison.OrdinalIgnoreCase)|| currentValue.Equals("True", StringComparison.OrdinalIgnoreCase)){
                    bShowFPS = true;
                }else
                    bShowFPS = false;
            }
            else if (currentName.Equals(CFG_SHOW_FOOT_CONSTRAINT, StringComparison.OrdinalIgnoreCase))
            {
                if (currentValue.Equals("On", StringComparison.OrdinalIgnoreCase) || currentValue.Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    bShowFootConstraint = true;
                }
                else
                    bShowFootConstraint = false;
            }
            else if (currentName.Equals(CFG_FOOT_CONSTRAINT, StringComparison.OrdinalIgnoreCase))
            {
                if (currentValue.Equals("On", StringComparison.OrdinalIgnoreCase) || currentValue.Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    bEnableFootConstraint = true;
                }
                else
                    bEnableFootConstraint = false;
            }
            else if (currentName.Equals(CFG_FULL_RAWDATA, StringComparison.OrdinalIgnoreCase))
            {
                if (currentValue.Equals("On", StringComparison.OrdinalIgnoreCase) || currentValue.Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    bEnableFullRawData = true;
                }
                else
                    bEnableFullRawData = false;
            }

        }


    }

    /// <summary>
    /// Keeps only bracketed groups that split on commas into exactly two parts, trimmed. Example:
    /// '(A, B) (C,D,E) (F, G' yields (A,B) then (F,G): the middle group has three parts and is
    /// dropped, and the unclosed last group runs to the end of the string. Text outside brackets is
    /// ignored, and input with no left bracket gives an empty list.
    /// </summary>
    static private List<(string, string)> ParseTuples(string s, char leftBracket='(', char rightBracket=')') {
        var pairs = new List<(string, string)>();

        int idx = 0;
        while (idx < s.Length)
        {
            int open = s.IndexOf(leftBracket, idx);
            if (open == -1) break;

            // The closing bracket is searched from the opening one, so a nested left bracket stays
            // inside the group's text instead of starting a new group.
            int close = s.IndexOf(rightBracket, open);
            string inside;
            if (close == -1) {
                inside = s.Substring(open + 1);
                idx = s.Length;
            } else {
                inside = s.Substring(open + 1, close - open - 1);
                idx = close + 1;
            }

            var parts = inside.Split(',');
            if (parts.Length == 2){
                pairs.Add((parts[0].Trim(), parts[1].Trim()));
            }
        }

        return pairs;
    }
    /// <summary>
    /// For each pair configured for this controller's channel, both devices are resolved to bone
    /// transforms and then to the avatar bones holding those same transforms. A pair counts only if
    /// one transform is an ancestor of the other below mxAvatarBase, and then the chain from the
    /// lower bone up to the upper one, both ends included, has bUpdate cleared.
    /// </summary>
    static public void SetupPlayersDisableBones( MOXIController ctrl)
    {
        // SetupPlayers must run first; while the list is null nothing changes.
        if (playersControlConfig == null || ctrl == null) return;
        List<cAvatarBone> listBones = ctrl.GetAvatarBones();

        if (listBones == null) return;

        Transform mxAvatarBase = ctrl.mxAvatarBase;

        for (int i = 0; i < playersControlConfig.Count; ++i)
        {
            if (playersControlConfig[i].controlDevices == null)
                continue;

            if (playersControlConfig[i].iChannel != ctrl.GetChannelID())
                continue;

                for (int j = 0; j < playersControlConfig[i].controlDevices.Count; ++j)
            {
                SYVEVODevicePair d = playersControlConfig[i].controlDevices[j];
                cDeviceBone dBone1 = ctrl.FindDeviceBone(d.startID);
                if (dBone1 == null) continue;   //wrong device name
                cDeviceBone dBone2 = ctrl.FindDeviceBone(d.endID);
                if (dBone2 == null) continue;

                //find the corresponding avatar bone
                cAvatarBone aBone1 = listBones.Find(item => item.trBone == dBone1.bone);
                if (aBone1 == null) continue;
                cAvatarBone aBone2 = listBones.Find(item => item.trBone == dBone2.bone);
                if (aBone2 == null) continue;

                //Go through the hierarchy to find the bone link
                Transform t2 = aBone2.trBone;
                Transform t1 = aBone1.trBone;
                Transform tp = null;
                bool bParented = false;
                // The first pass checks whether t1 is an ancestor of t2, and the second swaps them
                // and checks the other way; after a successful pass t1 is the ancestor and t2 the
                // descendant.
                for (int n = 0; n < 2;++n)
                {
                    tp = t2;
                    // The climb stops at mxAvatarBase, so an ancestor reached only at or above
                    // that base never counts as linked.
                    while (tp != null && tp!= mxAvatarBase)
                    {                       
                        if (tp == t1)
                        {
                            bParented = true;
                            break;
                        }
                        tp = tp.parent;
                    }
                    if (bParented)
                        break;
                    else
                    {
                        var t = t2;
                        t2 = t1;
                        t1 = t;
                    }
                }

                // Pairs where neither bone is an ancestor of the other are left untouched.
                if (!bParented)
                    continue;

                cAvatarBone matchedBone = null;

                // Example: for the pair (LEFT_FOREARM, LEFT_ARM), where the arm transform is the
                // forearm's grandparent, t2 is the forearm and t1 the arm. The walk clears bUpdate
                // on the forearm, on the bone between them if it is in the list, and last on the
                // arm, then stops.
                tp = t2;
                while (tp != null && tp != mxAvatarBase)
                {
                    matchedBone = listBones.Find(item => item.trBone == tp);
                    if (matchedBone != null)
                        matchedBone.bUpdate = false;    // disable this bone, so derive class maybe should update info from the child bone
                    tp = tp.parent;
                    if (tp == t1)
                    {
                        matchedBone = listBones.Find(item => item.trBone == tp);
                        if (matchedBone == null)
                            break;
                        matchedBone.bUpdate = false;    // disable this bone, so derive class maybe should update info from the child bone
                        break;
                    }
                }
            }
        }

    }

    /// <summary>
    /// Each player file can set a channel number and a list of device pairs, and its lines follow
    /// the same comment, '=' and case rules as the global file.
    /// </summary>
    static public void SetupPlayers()
    {
        Debug.Log("SetupPlayers");
        //load config from initfile;
        string cfgFile = "";

        // read settings of each channel
        int iMaximum = maximumPlayer; // maximumPlayer should be initializy earlier in Setup()
        string[] lines = null;
        String currentLine,currentName, currentValue;
        currentLine = ""; currentName = ""; currentValue = "";

        if (playersControlConfig == null)
            playersControlConfig = new List<SYVEVOPlayerControlConfig>();
        else
            playersControlConfig.Clear();

        // Slot i reads a file whose name ends in P followed by i, for i from 0 to maximumPlayer -
        // 1. A missing slot is skipped silently, so list positions stop matching slot numbers once
        // there is a gap.
        for (int i = 0; i < iMaximum; ++i)
        {
            // open init files
            cfgFile = Application.streamingAssetsPath + "/SYVEVO_P"+i.ToString() + ".ini";
            lines = null;
            try
            {
                lines = System.IO.File.ReadAllLines(cfgFile);
            }
            catch (Exception)
            {
                    continue;
            }

            if (lines == null || lines.Length <= 0) continue;
            
            //start 1st player setting
            currentLine = ""; currentName = ""; currentValue = "";

            int iLines = lines.Length;
            SYVEVOPlayerControlConfig pControlConfig = new SYVEVOPlayerControlConfig();
            pControlConfig.controlDevices = null;// handle NULL later in deal

            // The entry is added before its lines are parsed, so a file with no valid channel line
            // still yields an entry with channel 0.
            playersControlConfig.Add(pControlConfig);
            for (int j = 0; j < iLines; ++j)
            {
                currentLine = lines[j];



                Debug.Log("sLine  "+ currentLine);

                if (currentLine == null || currentLine == "" || currentLine.Length <= 0) continue;
                //trim
                currentLine = currentLine.Trim();
                if (!(currentLine.Length > 0 &&
                    !(currentLine[0] == '#' || currentLine[0] == ';' || currentLine[0] == '[')))
                    continue; // comment

                string[] splits = currentLine.Split('=');
                if (splits.Length != 2) continue;

                //CGG_PLAYER_CHANNEL_ID
                currentName = splits[0].Trim();
                currentValue = splits[1].Trim();

                Debug.Log("sValue  " + currentValue);
                
                if (currentName.Equals(CGG_PLAYER_CHANNEL_ID, StringComparison.OrdinalIgnoreCase))
                {

                    Debug.Log("sValueAAA  " + currentValue);
                    int val;
                    if (int.TryParse(currentValue, out val))
                    {
                        pControlConfig.iChannel = val;
                    }
                }
                else if (currentName.Equals(CFG_PLAYER_DISABLE_PARTS, StringComparison.OrdinalIgnoreCase))
                {
                    var pairs = ParseTuples(currentValue);

                    Debug.Log("sValue  " + currentValue);

                    Debug.Log("pDisables  " + pairs.Count);

                    if (pairs != null && pairs.Count > 0)
                    {
                        for (int iP = 0; iP < pairs.Count; ++iP)
                        {
                            string sDStart, sDEnd;
                            eDeviceID iStartID, iEndID;

                            sDStart = pairs[iP].Item1;

                            Debug.Log("pDisablesItem1  " + sDStart);

                            //  replace ' ' with '_'
                            if (Enum.TryParse(sDStart.Replace(' ','_'), out eDeviceID iS))
                            {
                                iStartID = iS;

                                sDEnd = pairs[iP].Item2;

                                if (Enum.TryParse(sDEnd.Replace(' ', '_'), out eDeviceID iE))
                                {
                                    iEndID = iE;
                                    if (iStartID != SYVEVO.eDeviceID.NONE && iEndID != SYVEVO.eDeviceID.NONE)                                    
                                    {
                                        if (pControlConfig.controlDevices == null)
                                            pControlConfig.controlDevices = new List<SYVEVODevicePair>();
                                        SYVEVODevicePair d = new SYVEVODevicePair() { startID = iStartID, endID = iEndID };
                                        pControlConfig.controlDevices.Add(d);
                                        Debug.Log("Add device pair " + iStartID.ToString() + ":" + iEndID.ToString());
                                    }
                                }
                            }
                        }
                                    
                    }
                }
            }
        }
    }


}
