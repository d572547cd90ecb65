namespace MoxiEnum
{
    /// <summary>
    /// MOXI 타입
    /// </summary>
    public enum MoxiDeviceType
    {
        /// <summary>
        /// 상의
        /// </summary>
        Upper,
        /// <summary>
        /// 하의
        /// </summary>
        Lower,
        /// <summary>
        /// Outdoor 웨어러블
        /// </summary>
        Wearable,

        /// <summary>
        /// The values are implicit: Upper is 0, which is the default, and None is 3.
        /// </summary>
        None
    }
}
