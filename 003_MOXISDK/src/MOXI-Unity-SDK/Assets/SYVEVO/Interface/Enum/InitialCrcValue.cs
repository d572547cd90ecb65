namespace Mitalia
{
    /// <summary>
    /// CRC 초기치
    /// </summary>
    enum InitialCrcValue : int
    {
        /// <summary>
        /// 0
        /// </summary>
        Zeros = 0x0000,
        /// <summary>
        /// 0xFFFF
        /// </summary>
		NonZero1 = 0xFFFF,
        /// <summary>
        /// 0x1d0f
        /// </summary>
		NonZero2 = 0x1d0f
    };
}
