/*
 * Public kinds of data a record file can hold, numbered from zero.
 */
namespace MoxiEnum
{
    public enum RecordFileDataType
    {
        MotionData,
        RawData,
        SensorData,
        Video,
        RawMotionData,
    };
}
