using UnityEngine;
using SYVEVO;

public class SYVEVOTestMute : MonoBehaviour
{

    public static SYVEVOTestMute instance;
    Quaternion qInitInv;
    float[] mxTempRotationBuffer;
    // Start is called before the first frame update
    void Start()
    {

        instance = this;
        qInitInv = Quaternion.Inverse(transform.rotation);
        mxTempRotationBuffer = new float[4];
    }

    /// <summary>
    /// Null before Start; after it, the same array on every call, rewritten in place each Update
    /// with the rotation since Start.
    /// </summary>
    public float[] GetDeltaQ()
    {
        return mxTempRotationBuffer;
    }
    // Update is called once per frame
    void Update()
    {
        MOXIUtilities.UnityRotationToMOXI(transform.rotation * qInitInv, mxTempRotationBuffer);

    }
}
