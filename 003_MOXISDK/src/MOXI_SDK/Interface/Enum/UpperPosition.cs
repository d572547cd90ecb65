/*
 * Internal upper-body sensor slots 1–8; slots 1–5 match MoxiPosition, but the shoulders do not.
 */
namespace MoxiEnum
{
    internal enum UpperPosition : int
    {
        Chest = 1, // Center Position
        LeftForearm = 2,
        LeftArm = 3,
        RightForearm = 4,
        RightArm = 5,
        LowerBack = 6, // = Core
        LeftShoulder = 7,
        RightShoulder = 8,
    };
}
