namespace MoxiEnum
{
    /// <summary>
    /// Moxi 에러 코드
    /// </summary>
    public enum MoxiErrorCode
    {
        /// <summary>
        /// 에러 없음(명령 완료)
        /// </summary>
        NoErrorAndCommandCompleted,
        /// <summary>
        /// 명령 실패
        /// </summary>
        CommandFail,
        /// <summary>
        /// I2C 에러
        /// </summary>
        I2CError,
        /// <summary>
        /// 센서 연결끊김
        /// </summary>
        SensorDisconnect,
        /// <summary>
        /// Flash Write Fail,
        /// </summary>
        FlashWriteFail,
        /// <summary>
        /// 허브에 센서 default 값이 없음.
        /// </summary>
        HubNoDefaultCalibrationValue,
        /// <summary>
        /// 녹화 파일 재생 중
        /// </summary>
        ERROR_PALAYING_RECORD = 7,
        /// <summary>
        /// UDP 데이터 수신 없음
        /// </summary>
        ERROR_UDP_DONT_RECEIVE = 8
    };
}
