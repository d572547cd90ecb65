/*
 * Internal event signature for calibration status updates, taking a sender and event arguments.
 */
namespace MoxiSdkW
{
    internal delegate void CalibrationStatusUpdateEventHandler(object sender, CalibrationStatusUpdateEventArgs e);
}
