/*
 * Converts between product ID strings and display names, pulls a product field out of a hub info
 * string, and builds text that lists body parts whose sensors are disconnected. GetErrorPartString
 * queries the native layer about each device of a controller live, while GetErrorString decodes
 * the byte payload of an error report. Both produce bracketed part names, each followed by a
 * space, in a fixed order: left arm, left forearm, right arm, right forearm, chest, then the
 * lower-body equivalents.
 */
using SYVEVO;
using UnityEngine;

public class SYVEVOUtil 
{

   public  const string PID_V100 = "IC-18121";
   public  const string PID_S100 = "IR23071";
   public  const string PID_V100R = "1812102";
   public const string PID_TRANSPONDER = "IR23072";

 public   const string PN_V100 = "SYVEVO V100";
 public   const string PN_S100 = "SYVEVO S100";
 public   const string PN_V100_R = "SYVEVO V100-R";
 public   const string PN_TRANSPONDER = "SYVEVO Transponder";

/// <summary>
/// Unrecognised IDs, null included, give 'Unknown'. GetProductID below is the inverse mapping and
/// also returns 'Unknown' for unrecognised names, so the two round-trip only for the four listed
/// pairs.
/// </summary>
public  static  string GetProductName(string id)
    {
        switch (id)
        {
            case PID_V100:
                return PN_V100;
            case PID_S100:
                return PN_S100;
            case PID_V100R:
                return PN_V100_R;
            case PID_TRANSPONDER:
                return PN_TRANSPONDER;
            default:
                return "Unknown";
        }
    }
    public static string GetProductID(string name)
    {
        switch (name)
        {
            case PN_V100:
                return PID_V100;
            case PN_S100:
                return PID_S100;
            case PN_V100_R:
                return PID_V100R;
            case PN_TRANSPONDER:
                return PID_TRANSPONDER;
            default:
                return "Unknown";
        }
    }

    /// <summary>
    /// The string is split on ';' into sectors and each sector on ','; the first sector with more
    /// than two fields returns its second field whole. Example: 'a,b,c;d,e,f;' gives 'b', and the
    /// empty sector after the last ';' is skipped. Null or empty input, or no sector with three
    /// fields, gives an empty string.
    /// </summary>
    public static string HubVersionToProductID(string sHubInfo)
    {//{"1,IR23071-20230623-0215,1,,unknown;2,IR23071-20230623-0215,0,,unknown;3,IR23071-20230623-0215,0,,unknown;4,IR23071-20230623-0215,0,,unknown;"}

        string sHubVersion = sHubInfo;

        if (sHubVersion == null || sHubVersion.Length == 0) return "";
        int iCount = 0;
        string[] words =null;
        string[] sectors = sHubVersion.Split(";");
        if (sectors != null)
        {
            iCount = sectors.Length;
            for (int i = 0; i < iCount; ++i)
            {
                words = sectors[i].Split(",");
                if(words!=null && words.Length > 2)
                {
                    return words[1];
                }
            }            
        }
        return "";
    }

    /// <summary>
    /// Lists each part whose device is not reported connected for the controller's ID, checking
    /// only the parts of the currently linked body: five upper, five lower or all ten. Any other
    /// linked type, or a null controller, returns an empty string.
    /// </summary>
    public static string GetErrorPartString( MOXIController ctrl)
    {
        string errorPart = "";
        if (ctrl==null)
        {
            return errorPart;
        }
        eBodyLinkedType bodyType = ctrl.GetCurrentLinkedBody(); // all do not need to check LWB
        uint deviceID = ctrl.GetMoxiID();
        if (bodyType == eBodyLinkedType.MOXI_LINKED_UPPER)
        {
            if (!MOXICFunction.MxCIsDeviceConnected(deviceID, (int)eDeviceID.LEFT_ARM))
                errorPart += "[Left Arm] ";
            if (!MOXICFunction.MxCIsDeviceConnected(deviceID, (int)eDeviceID.LEFT_FOREARM))
                errorPart += "[Left Forearm] ";

            if (!MOXICFunction.MxCIsDeviceConnected(deviceID, (int)eDeviceID.RIGHT_ARM))
                errorPart += "[Right Arm] ";
            if (!MOXICFunction.MxCIsDeviceConnected(deviceID, (int)eDeviceID.RIGHT_FOREARM))
                errorPart += "[Right Forearm] ";

            if (!MOXICFunction.MxCIsDeviceConnected(deviceID, (int)eDeviceID.CHEST))
                errorPart += "[Chest] ";
        }
        else if (bodyType == eBodyLinkedType.MOXI_LINKED_LOWER)
        {
            if (!MOXICFunction.MxCIsDeviceConnected(deviceID, (int)eDeviceID.LEFT_THIGH))
                errorPart += "[Left Thigh] ";
            if (!MOXICFunction.MxCIsDeviceConnected(deviceID, (int)eDeviceID.LEFT_CALF))
                errorPart += "[Left Calf] ";

            if (!MOXICFunction.MxCIsDeviceConnected(deviceID, (int)eDeviceID.RIGHT_THIGH))
                errorPart += "[Right Thigh] ";
            if (!MOXICFunction.MxCIsDeviceConnected(deviceID, (int)eDeviceID.RIGHT_CALF))
                errorPart += "[Right Calf] ";

            if (!MOXICFunction.MxCIsDeviceConnected(deviceID, (int)eDeviceID.HIP))
                errorPart += "[Hip] ";
        }
        else if (bodyType == eBodyLinkedType.MOXI_LINKED_ALL)
        {
            if (!MOXICFunction.MxCIsDeviceConnected(deviceID, (int)eDeviceID.LEFT_ARM))
                errorPart += "[Left Arm] ";
            if (!MOXICFunction.MxCIsDeviceConnected(deviceID, (int)eDeviceID.LEFT_FOREARM))
                errorPart += "[Left Forearm] ";

            if (!MOXICFunction.MxCIsDeviceConnected(deviceID, (int)eDeviceID.RIGHT_ARM))
                errorPart += "[Right Arm] ";
            if (!MOXICFunction.MxCIsDeviceConnected(deviceID, (int)eDeviceID.RIGHT_FOREARM))
                errorPart += "[Right Forearm] ";

            if (!MOXICFunction.MxCIsDeviceConnected(deviceID, (int)eDeviceID.CHEST))
                errorPart += "[Chest] ";


            if (!MOXICFunction.MxCIsDeviceConnected(deviceID, (int)eDeviceID.LEFT_THIGH))
                errorPart += "[Left Thigh] ";
            if (!MOXICFunction.MxCIsDeviceConnected(deviceID, (int)eDeviceID.LEFT_CALF))
                errorPart += "[Left Calf] ";

            if (!MOXICFunction.MxCIsDeviceConnected(deviceID, (int)eDeviceID.RIGHT_THIGH))
                errorPart += "[Right Thigh] ";
            if (!MOXICFunction.MxCIsDeviceConnected(deviceID, (int)eDeviceID.RIGHT_CALF))
                errorPart += "[Right Calf] ";

            if (!MOXICFunction.MxCIsDeviceConnected(deviceID, (int)eDeviceID.HIP))
                errorPart += "[Hip] ";
        }
        else
        {
            return errorPart;
        }
        return errorPart;
    }

    /// <summary>
    /// Type 3 decodes a disconnect payload, type 6 returns a setup pose message, and every other
    /// type gives 'unknown'. Only iErrorDataSize is checked, so errorData must hold at least that
    /// many bytes.
    /// </summary>
    public static string GetErrorString( int iErrorType, int iErrorDataSize, byte[] errorData)
    {


        if (iErrorType == 3)
        {
            string errorPart = "";

            int bltIssue = 0;
            int larmIssue = 0;
            int lforearmIssue = 0;
            int rarmIssue = 0;
            int rforearmIssue = 0;

            // In the two-byte form, byte 0 picks the names (0 for upper body, anything else for
            // lower body) and a set bit in byte 1 marks a problem. Example: {0, 0x05} sets bits
            // 0x01 and 0x04 and yields '[Left Arm] [Right Arm] ', while {1, 0x05} yields '[Left
            // Thigh] [Right Thigh] '.
            if (iErrorDataSize == 2)
            {
                
                byte muscletype = errorData[0];

                byte mote_issue_def = errorData[1];
                bltIssue = mote_issue_def & 0x20;

                larmIssue = mote_issue_def & 0x01;
                lforearmIssue = mote_issue_def & 0x02;
                rarmIssue = mote_issue_def & 0x04;
                rforearmIssue = mote_issue_def & 0x08;
                if (larmIssue != 0)
                {
                    if (muscletype == 0) { errorPart += "[Left Arm] "; }
                    else { errorPart += "[Left Thigh] "; }
                }
                if (lforearmIssue != 0)
                {
                    if (muscletype == 0) { errorPart += "[Left Forearm] "; }
                    else { errorPart += "[Left Calf] "; }
                }
                if (rarmIssue != 0)
                {
                    if (muscletype == 0) { errorPart += "[Right Arm] "; }
                    else { errorPart += "[Right Thigh] "; }
                }
                if (rforearmIssue != 0)
                {
                    if (muscletype == 0) { errorPart += "[Right Forearm] "; }
                    else { errorPart += "[Right Calf] "; }
                }
                if (bltIssue != 0)
                {
                    if (muscletype == 0) { errorPart += "[Chest] "; }
                    else { errorPart += "[Hip] "; }
                }
                return "Motion capture failed : sensors disconnect\n" + errorPart;
            }
            else if (iErrorDataSize < 8)
            {
                return "unknown";
            }
            // In the long form a cleared bit marks a problem, the opposite of the two-byte form.
            // Bytes 1 to 3 cover the upper body and bytes 5 to 7 the lower body, and bytes 0 and 4
            // are not read. Example: 0x11 in bytes 1, 2, 5 and 6 with 0x10 in bytes 3 and 7 lists
            // no part, and clearing 0x10 in byte 2 adds '[Left Forearm] '.
            larmIssue = (errorData[2] & 0x01);
            lforearmIssue = (errorData[2] & 0x10);
            rarmIssue = (errorData[1] & 0x01);
            rforearmIssue = (errorData[1] & 0x10);
            bltIssue = (errorData[3] & 0x10);
            if (larmIssue == 0)
            {
                errorPart += "[Left Arm] ";
            }
            if (lforearmIssue == 0)
            {
                errorPart += "[Left Forearm] ";
            }
            if (rarmIssue == 0)
            {
                errorPart += "[Right Arm] ";
            }
            if (rforearmIssue == 0)
            {
                errorPart += "[Right Forearm] ";
            }
            if (bltIssue == 0)
            {
                errorPart += "[Chest] ";
            }

            // The same bit layout applies four bytes later with lower-body names: byte 6 for the
            // left thigh and calf, byte 5 for the right ones, and byte 7 for the hip.
            larmIssue = (errorData[6] & 0x01);
            lforearmIssue = (errorData[6] & 0x10);
            rarmIssue = (errorData[5] & 0x01);
            rforearmIssue = (errorData[5] & 0x10);
            bltIssue = (errorData[7] & 0x10);
            if (larmIssue == 0)
            {
                errorPart += "[Left Thigh] ";
            }
            if (lforearmIssue == 0)
            {
                errorPart += "[Left Calf] ";
            }
            if (rarmIssue == 0)
            {
                errorPart += "[Right Thigh] ";
            }
            if (rforearmIssue == 0)
            {
                errorPart += "[Right Calf] ";
            }
            if (bltIssue == 0)
            {
                errorPart += "[Hip] ";
            }
           
            return "Motion capture failed : sensors disconnect\n" + errorPart;
        }
        if (iErrorType == 6)
        {

            return "setup pose failed :  Pleaes check the sensors\n";
        }
        


        return "unknown";
    }
}
