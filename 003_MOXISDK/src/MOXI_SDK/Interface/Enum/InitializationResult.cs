namespace MoxiEnum
{
    /// <summary>
    /// MOXI 초기화 결과
    /// </summary>
    public enum InitializationResult
    {
        /// <summary>
        /// Good is 0, the default. Inserting a member shifts the later values.
        /// </summary>
        Good,
        Poor,
        Bad
    };
}
