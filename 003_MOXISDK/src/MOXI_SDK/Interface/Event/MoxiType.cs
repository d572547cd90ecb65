/*
 * Internal device kind codes: clothes 0, pants 1, wearable 2.
 */
namespace MoxiSdkW
{
    internal enum MoxiType : int
    {
        Clothes = 0,
        Pants = 1,
        Wearable = 2
    }
}
