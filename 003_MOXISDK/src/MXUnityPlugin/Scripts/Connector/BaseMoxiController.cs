/*
 * Declares what every suit connection implements: connecting, starting and stopping each data
 * stream, calibration and device settings. It also holds a connection mode and internal callback
 * fields, which stay null until something assigns them.
 */
using System.Collections.Generic;
using MoxiCallback;
using MoxiEnum;

namespace MoxiSdk.Connector
{
    /// <summary>
    /// A connection to the suit (USB or Wi-Fi) and the callbacks it reports through
    /// </summary>
    internal abstract class BaseMoxiController
    {
        /// <summary>
        /// Which kind of connection this instance is. It is a plain field; the empty constructor
        /// does not set it.
        /// </summary>
        internal DeviceConnectionMode mode;

        internal OnDeviceConnected onConnected;
        internal OnDeviceError onDeviceError;
        internal OnCalibrationStatusUpdate onCalibrationStatusUpdate;
        internal OnReceivedMotionData onReceivedMotionData;
        internal OnReceivedRawData onReceivedRawData;
        internal OnReceivedSensorData onReceivedSensorData;
        internal OnReceivedEnginnerData onReceivedEnginnerData;
        internal OnReceivedRawMotionData onReceivedRawMotionData;
        internal OnChangeDeviceSettingFinish onChangeDeviceSettingFinish;

        protected BaseMoxiController()
        {
        }

        public abstract DeviceLinkStatus DeviceLinkStatus { get; }
        public abstract byte[] MotiLink { get; }

        public abstract void Connect();
        public abstract void Disconnect();
        public abstract void StartMotionCapture();
        public abstract void StopMotionCapture();
        public abstract void StartRawData();
        public abstract void StopRawData();
        public abstract void StartSensorData();
        public abstract void StopSensorData();
        /// <summary>
        /// Calibration and raw motion have a Start method but no matching Stop here.
        /// </summary>
        public abstract void StartCalibration();
        public abstract void StartEnginnerData();
        public abstract void StopEnginnerData();
        public abstract void StartRawMotion();
        /// <summary>
        /// data is optional; when given, it holds one byte per MoxiDeviceType for the command.
        /// </summary>
        public abstract void ChangeDeviceSetting(DeviceSettingCommand command, Dictionary<MoxiDeviceType, byte> data = null);
    }
}
