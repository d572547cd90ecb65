/*
 * Which device halves are linked: none, upper, lower or all.
 */
namespace MoxiEnum
{
    public enum DeviceLinkStatus
    {
        NoLink,
        Upper,
        Lower,
        All
    }
}
