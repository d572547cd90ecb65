namespace MoxiEnum
{
    /// <summary>
    /// None is -1, outside the 0x00 to 0x11 range the other codes use. Every code is set
    /// explicitly.
    /// </summary>
    internal enum DataType : int
    {
        MotionData = 0x00,
        RawData = 0x01,
        MotionDataJMEX = 0x02,  // JMEX -- May not use
        RawDataJMEX = 0x03,  // JMEX -- May not use
        MotionDataAngle = 0x04,
        SensorCalibration = 0x05,
        SensorInfo = 0x06,
        RegistrationCode = 0x07,
        EngineerData = 0x08,
        DeviceSetting = 0x09,   // command reponse
        CheckSensor = 0x0A, // command reponse
        DeviceInformation = 0x0B,
        UpdateDevice = 0x0C,
        Startup = 0x0D,
        DeviceErrorMessage = 0x0E,
        Reinitialize = 0x0F,    // command reponse
        CalibrationRawData = 0x10,
        RawMotion = 0x11,
        None = -1,
    }
}
