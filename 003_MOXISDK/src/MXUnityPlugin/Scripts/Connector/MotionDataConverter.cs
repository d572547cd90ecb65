/*
 * Converts motion samples by passing w, the negated y, z and the negated x to SetData or the
 * constructor, in that argument order.
 */
using System.Collections.Generic;
using System.Linq;
using MoxiEnum;
using MoxiSdk.Model;

class MotionDataConverter
{
    public static MxMotionData MappingToUnity(MxMotionData value)
    {
        // This overload changes the given object in place and returns that same instance.
        value.SetData(value.w,-value.y, value.z, -value.x);
        return value;
    }

    public static Dictionary<MoxiPosition, MxMotionData> MappingToUnity(Dictionary<MoxiPosition, MxMotionData> motionData)
    {
        Dictionary<MoxiPosition, MxMotionData> unityMotionData = new Dictionary<MoxiPosition, MxMotionData>();

        MoxiPosition[] positions = motionData.Keys.ToArray();
        for (int i = 0; i < motionData.Count; i++)
        {
            MxMotionData data = motionData[positions[i]];
            // This overload builds new samples in a new dictionary and leaves the input untouched.
            unityMotionData[positions[i]] = new MxMotionData(data.w, -data.y, data.z, -data.x);
        }
        return unityMotionData;
    }
}
