namespace MoxiEnum
{
    /// <summary>
    /// Moxi 연결 상태
    /// </summary>
    public enum MoxiConnectionCode
    {
        /// <summary>
        /// Success is 0, and the errors follow implicitly from 1 up to Error_DeviceCrash at 9.
        /// </summary>
        Success,
        /// <summary>
        /// 모션캡처 장치 연결 실패
        /// </summary>
        Error_NoDevice,
        Error_DeviceSensorCheckFail,
        /// <summary>
        /// 모션캡처 장치 펌웨어 버전 낮은 상태
        /// </summary>
        Error_DeviceVersionIsOld,
        /// <summary>
        /// API 버전 지원하지 않음
        /// </summary>
        Error_DeviceVersionNotSupport,
        Error_DeviceBroken,
        Error_UserCancel,
        Error_DeviceError,
        Error_DeviceUnregistered,
        Error_DeviceCrash
    }
}
