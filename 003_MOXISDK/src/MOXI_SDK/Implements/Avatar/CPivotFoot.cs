namespace MoxiSdk.Avatar
{
    /// <summary>
    /// A bone that may carry the body's weight, and how likely it does
    /// </summary>
    public class CPivotFoot
    {
        public MoxiEnum.MoxiPosition posId;
        public float prob;
    }
}
