namespace MoxiEnum
{
    /// <summary>
    /// MOXI 연결 상태
    /// </summary>
    public enum DeviceStatus
    {
        /// <summary>
        /// Connected is 0, so a default-initialised DeviceStatus reads as Connected.
        /// </summary>
        Connected,
        Connecting,
        Broken,
        Updating,
        Closed,
    }
}
