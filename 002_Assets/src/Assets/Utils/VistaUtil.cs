/*
 * Maps product ids to display names and decodes sensor status data into body positions.
 * GetSensorPosition reads a flag byte in which a set bit means the position is present.
 * GetSensorPositionV2 reads an eight-byte record in which a cleared bit adds the position. The
 * same bit patterns mean arm positions for Upper devices and index-finger and wrist positions for
 * Lower devices.
 */
using System.Collections.Generic;

public class MOXIVistaUtil
{
    public const string PID_V100 = "IC-18121";
    public const string PID_S100 = "IR23071";
    public const string PID_TRANSPONDER = "IR23072";
    public const string PN_V100 = "MOXI V100";
    public const string PN_S100 = "MOXI S100";
    public const string PN_TRANSPONDER = "MOXI Transponder";

    public static string GetProductName(string id)
    {
        // Any id other than the three constants, including null, yields "Unknown".
        switch (id)
        {
            case PID_V100:

                return PN_V100;
            case PID_S100:

                return PN_S100;
            case PID_TRANSPONDER:

                return PN_TRANSPONDER;
            default:
                return "Unknown";
        }
    }
    public static MoxiEnum.MoxiPosition[] GetSensorPosition(MoxiEnum.MoxiDeviceType type, byte data)
    {
        var ret = new List<MoxiEnum.MoxiPosition>();

        // Bits 0 to 3 and bit 5 are read. Bit 4 and bits 6 and 7 are ignored.
        var f_r = (data & 1) != 0;
        var f_l = (data & 2) != 0;
        var e_r = (data & 4) != 0;
        var e_l = (data & 8) != 0;

        var c = (data & 32) != 0;

        // Example: data 37 sets bits 0, 2 and 5. For Upper this gives RightForearm, RightArm and
        // Chest; for Lower it gives RightIndexMid, RightIndexTip and RightWrist. Any other type
        // returns an empty array.
        switch (type)
        {
            // S-100
            case MoxiEnum.MoxiDeviceType.Upper: // Arms
                {
                    if (f_r) ret.Add(MoxiEnum.MoxiPosition.RightForearm);
                    if (f_l) ret.Add(MoxiEnum.MoxiPosition.LeftForearm);
                    if (e_r) ret.Add(MoxiEnum.MoxiPosition.RightArm);
                    if (e_l) ret.Add(MoxiEnum.MoxiPosition.LeftArm);
                    if (c) ret.Add(MoxiEnum.MoxiPosition.Chest);
                    break;
                }
            // V-100 
            case MoxiEnum.MoxiDeviceType.Lower: // Hands
                {
                    if (f_r) ret.Add(MoxiEnum.MoxiPosition.RightIndexMid);
                    if (f_l) ret.Add(MoxiEnum.MoxiPosition.LeftIndexMid);
                    if (e_r) ret.Add(MoxiEnum.MoxiPosition.RightIndexTip);
                    if (e_l) ret.Add(MoxiEnum.MoxiPosition.LeftIndexTip);
                    if (c) ret.Add(MoxiEnum.MoxiPosition.RightWrist);
                    break;
                }
        }




        return ret.ToArray();
    }
    public static MoxiEnum.MoxiPosition[] GetSensorPositionV2(int iErrorType, int iErrorDataSize, byte[] errorData)
    {
        var ret = new List<MoxiEnum.MoxiPosition>();

        // Only error type 3 is decoded; any other type returns an empty array.
        if (iErrorType ==3)//S100
        {

            // The length check uses the reported size rather than errorData.Length. Indexes 1 to 3
            // and 5 to 7 are read.
            if (iErrorDataSize < 8)
                return ret.ToArray();


            // Masks select bit 0 (0x0001) or bit 4 (0x0010) of each byte. A zero result means the
            // bit is cleared, and the position is then added.
            int F2_1 = errorData[1] & 0x0001;
            int E2_1 = errorData[1] & 0x0010;

            int F2_2 = errorData[2] & 0x0001;
            int E2_2 = errorData[2] & 0x0010;
            int TORSO_2 = errorData[3] & 0x0010;
            // Example: errorData[2] = 0x10 leaves bit 0 clear and bit 4 set, so RightForearm is
            // added and LeftForearm is not.
            if (F2_2 ==0)
                ret.Add(MoxiEnum.MoxiPosition.RightForearm);
            if (E2_2 == 0)
                ret.Add(MoxiEnum.MoxiPosition.LeftForearm);
            if (F2_1 == 0)
                ret.Add(MoxiEnum.MoxiPosition.RightArm);
            if (E2_1 == 0)
                ret.Add(MoxiEnum.MoxiPosition.LeftArm);
            if (TORSO_2 == 0)
                ret.Add(MoxiEnum.MoxiPosition.Chest);


            // Bytes 5 to 7 use the same bit layout as bytes 1 to 3, but map to index-finger and
            // wrist positions.
            int F3_1 = errorData[5] & 0x0001;
            int E3_1 = errorData[5] & 0x0010;

            int F3_2 = errorData[6] & 0x0001;
            int E3_2 = errorData[6] & 0x0010;
            int TORSO_3 = errorData[7] & 0x0010;
            if (F3_2 == 0)
                ret.Add(MoxiEnum.MoxiPosition.RightIndexMid);
            if (E3_2 == 0)
                ret.Add(MoxiEnum.MoxiPosition.LeftIndexMid);
            if (F3_1 == 0)
                ret.Add(MoxiEnum.MoxiPosition.RightIndexTip);
            if (E3_1 == 0)
                ret.Add(MoxiEnum.MoxiPosition.LeftIndexTip);
            if (TORSO_3 == 0)
                ret.Add(MoxiEnum.MoxiPosition.RightWrist);

            return ret.ToArray();
        }

        return ret.ToArray();
    }
}
