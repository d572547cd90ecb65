/*
 * Internal list of downloadable sync items, numbered from zero in declaration order, so inserting
 * an entry renumbers every later one.
 */
namespace MoxiEnum
{
    internal enum SyncDownloadItem : int
    {
        MemberInfo,
        KinmasPosition,
        InitialPose,
        MotionInfo,
        RecordFile,
        RecordFileDetail,
        RecordFileShare,
        GroupInfo,
        MyGroup,
        GroupMember,
        AutoScoringParameterSet,
        AutoScoringParameter,
        ComparisonRecords,
        ComparisonTester,
        ComparisonDistance,
        ComparisonRecordsShare,
        DeviceRegistry,
        DeviceVersion
    };
}
