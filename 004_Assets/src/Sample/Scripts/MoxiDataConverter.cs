/*
 * Static helpers that copy MOXI SDK vector and quaternion components field by field into Unity
 * types, keeping x, y, z, w order.
 */
using UnityEngine;
using SYVEVO;


namespace SYVEVO
{
    public class MoxiDataConverter : MonoBehaviour
    {
        public static Quaternion ConvertMxMotionDataToQuaternion(MoxiSdk.Model.MxMotionData motionData)
        {
            return new Quaternion(motionData.x, motionData.y, motionData.z, motionData.w);
        }

        public static Vector3 ConvertMoxiDataToVector(MoxiSdk.Model.MxVector3 v)
        {
            return new Vector3(v.x, v.y, v.z);
        }
    }
}
