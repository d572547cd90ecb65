/*
 * Internal lower-body sensor slots, with Hip as 1 and the legs as 2–5.
 */
namespace MoxiEnum
{
    internal enum LowerPosition : int
    {
        LeftCalf = 2,
        LeftThigh = 3,
        RightCalf = 4,
        RightThigh = 5,
        Hip = 1
    }
}
