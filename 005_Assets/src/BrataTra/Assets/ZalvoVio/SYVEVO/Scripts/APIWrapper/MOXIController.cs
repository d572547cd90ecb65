using UnityEngine;

namespace SYVEVO
{
    [System.Serializable]
    public struct sIMUStatus
    {
        public int id;
        public uint bCalibrated;
    }
}
