/*
 * Public sensor and bone position ids, used as bone ids and dictionary keys throughout the avatar
 * code.
 */
namespace MoxiEnum
{
    /// <summary>
    /// Moxi 센서 위치
    /// </summary>
    public enum MoxiPosition
    {
        None = 0,
        Chest = 1,
        LeftForearm = 2,
        LeftArm = 3,
        RightForearm = 4,
        RightArm = 5,
        Hip = 6,
        LeftCalf = 7,
        LeftThigh = 8,
        RightCalf = 9,
        RightThigh = 10,
        Head = 11,
        LeftWrist = 12,
        RightWrist = 13,
        LeftShoulder = 14,
        RightShoulder = 15,
        LeftFoot = 16,
        RightFoot = 17,
        LeftToe = 18,
        RightToe = 19,

        /// <summary>
        /// Equals the 20 slots DetectContact allocates, so the finger ids declared after it fall
        /// outside those arrays.
        /// </summary>
        PositionNumber = 20,

        LeftIndexMid = 21,
        RightIndexMid = 22,
        LeftIndexTip = 23,
        RightIndexTip = 24,
    };
}
