/*
 * Public device running modes, with None as zero.
 */
namespace MoxiEnum
{
    public enum DeviceRunningStatus
    {
        None,
        Motion,
        Raw,
        Sensor,
        RawMotion,
        Calibration,
        Engineer
    }
}
