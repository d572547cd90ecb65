/*
 * Internal device-setting codes from 0x00 to 0x07, with None at zero and the angle-mode settings
 * at one and two.
 */
namespace MoxiEnum
{
    internal enum DeviceSettingCommand : int
    {
        None = 0x00,
        AngleRotationAngle = 0x01,
        AngleAngleGravity = 0x02,
        CalibrationSensorStatusCheck = 0x03, // calibration
        CalibrationOnlyInitialPose = 0x04, // initial calibration
        SelectInitialPose = 0x05,
        SelectSensorDisable = 0x06,
        ReverseFlag = 0x07,
    };
}
