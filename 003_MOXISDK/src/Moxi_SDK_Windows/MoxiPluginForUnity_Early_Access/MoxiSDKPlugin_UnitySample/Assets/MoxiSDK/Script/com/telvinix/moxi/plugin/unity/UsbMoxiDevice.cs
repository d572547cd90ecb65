/*
 * Talks to one device over a serial port: opens it, runs a startup handshake, writes fixed command
 * frames and reads framed replies on a background thread. Every command passes through
 * StartReceiveData, which stops the previous reader by clearing enable and waiting for
 * isThreadRunning to drop, then starts the reader matching the expected reply. Readers hand parsed
 * packets to callbacks stored by the Start methods, so those callbacks run on the reader thread.
 * Startup is a chain in which each successful reader invokes onStartupProcedureComplete to send
 * the next query. Firmware update closes and reopens the port and flashes the device through
 * UsbDevice.UpdateFW.
 */
using Com.Telvinix.Moxi.Plugin.Unity;
using MoxiSdk.Connector;
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;

/// <summary>
/// One instance per port. Fields are read and written both by caller threads and by the reader
/// thread, with no locking. The handshake between them is two flags: enable, which is cleared to
/// ask a reader to stop, and isThreadRunning, which a reader clears as it finishes.
/// </summary>
internal class UsbMoxiDevice
{
    /// <summary>
    /// fwVersion is compared with this through culture-sensitive String.Compare in the
    /// device-information reader. A version sorting at or before it sets the device type and
    /// reports a successful attach at once, ending the startup chain before the registration-code
    /// and sensor-check steps.
    /// </summary>
    private const string DeviceVersionNoSupport = "B06";
    /// <summary>
    /// Text whose presence in fwVersion sends the code down the update paths. The
    /// device-information reader marks a line containing it Broken, StartUpdateDevice skips the
    /// update command and starts flashing directly, and a failed flash sets fwVersion to exactly
    /// this value.
    /// </summary>
    private const string BootloaderVersion = "BL";

    /// <summary>
    /// Serial wrapper for the port; Open makes a new one on each call. It is never reset to null,
    /// so after Close ComPort still returns the old name, which the update code passes back to Open
    /// to reopen the same port.
    /// </summary>
    private UsbDevice usbDevice;

    /// <summary>
    /// Ordinary replies (notify, sensor-check and data frames) begin with PacketStart and end with
    /// PacketTail.
    /// </summary>
    readonly byte PacketStart = 0XFE;
    readonly byte PacketTail = 0XEF;

    /// <summary>
    /// Acknowledgement and error replies use this pair instead; the readers treat such a frame as
    /// BUFFER_SIZE_ERROR_MESSAGE bytes long.
    /// </summary>
    readonly byte ErrorPacketStart = 0X1E;
    readonly byte ErrorPacketTail = 0XE1;

    /// <summary>
    /// Outgoing frames are: start marker, a count of the bytes between it and the tail, those
    /// bytes, then the tail marker. For example Command_CheckSensor has count 1 and one byte after
    /// it, while Command_StartMotionCapture has count 2 and two bytes. Each Start and Stop pair
    /// differs only in its first payload byte.
    /// </summary>
    private byte[] Command_StartMotionCapture = { 0XFE, 0X02, 0X01, 0x02, 0XEF };
    private byte[] Command_StopMotionCapture = { 0XFE, 0X02, 0X02, 0x02, 0XEF };
    private byte[] Command_GetRegistrationCode = { 0XFE, 0X02, 0XA2, 0xC0, 0XEF };
    private byte[] Command_CheckSensor = { 0XFE, 0X01, 0XA0, 0XEF };
    private byte[] Command_DeviceInfomation = { 0XFE, 0X01, 0XA1, 0XEF };
    private byte[] Command_UpdateDevice = { 0XFE, 0X01, 0XBA, 0XEF };
    private byte[] Command_SystemReset = { 0XFE, 0X01, 0XBB, 0XEF };
    private byte[] Command_RecoverSensorDefaultValue = { 0XFE, 0X02, 0XBD, 0X2F, 0XEF };
    private byte[] Command_Reinitialize = { 0XFE, 0X02, 0XBC, 0X2F, 0XEF };

    private byte[] COMMAND_START_RAW_DATA = { 0xFE, 0x02, 0x01, 0x01, 0xEF };
    private byte[] COMMAND_STOP_RAW_DATA = { 0xFE, 0x02, 0x02, 0x01, 0xEF };

    private byte[] COMMAND_START_CALIBRATION_RAW_DATA = { 0xFE, 0x02, 0x01, 0x04, 0xEF };
    private byte[] COMMAND_STOP_CALIBRATION_RAW_DATA = { 0xFE, 0x02, 0x02, 0x04, 0xEF };

    private byte[] COMMAND_START_ENGINEER_DATA = { 0xFE, 0x02, 0x01, 0xD0, 0xEF };

    private byte[] COMMAND_START_MAG_CHECK = { 0xFE, 0x02, 0x01, 0x05, 0xEF };
    private byte[] COMMAND_STOP_MAG_CHECK = { 0xFE, 0x02, 0x02, 0x05, 0xEF };

    private byte[] COMMAND_START_RAW_MOTION_DATA = { 0xFE, 0x02, 0x01, 0x06, 0xEF };

    /// <summary>
    /// The device-setting frames share their first payload byte. The three six-byte ones carry one
    /// variable byte at index 4, which the setting overload of SendCommand overwrites in place
    /// before writing, so the field keeps the last value sent.
    /// </summary>
    private byte[] Command_SensorStatusCheck = { 0xFE, 0x02, 0xA5, 0x03, 0xEF };
    private byte[] Command_OnlyInitialPose = { 0xFE, 0x02, 0xA5, 0x04, 0xEF };
    private byte[] Command_SelectInitialPose = { 0xFE, 0x03, 0xA5, 0x05, 0x00, 0xEF };
    private byte[] Command_SelectSensorDisable = { 0xFE, 0x03, 0xA5, 0x06, 0x2F, 0xEF };
    private byte[] Command_ReverseFlag = { 0xFE, 0x03, 0xA5, 0x07, 0x00, 0xEF };

    /// <summary>
    /// Incoming frame sizes in bytes, markers included. Byte 1 of an incoming frame carries its
    /// total length, and the framed readers accept a frame only when that byte equals the size they
    /// expect. An error frame is start, 5, code, detail, tail; a notify frame carries a status byte
    /// at index 2 and four data bytes at indexes 3 to 6.
    /// </summary>
    const int BUFFER_SIZE_NOTIFY_MESSAGE = 8;
    const int BUFFER_SIZE_MOTION_DATA = 95;
    const int BUFFER_SIZE_ERROR_MESSAGE = 5;
    const int BUFFER_SIZE_RAW_DATA_JMEX = 102;
    const int BUFFER_SIZE_CALIBRATION_RAW_DATA = 192;
    const int BUFFER_SIZE_RAW_MOTION_DATA = 185;
    /// <summary>
    /// Set from the device-information reply (field "01" gives Upper, "02" gives Lower) and
    /// otherwise left as it was; passed to every callback and log line to identify the device.
    /// </summary>
    internal MoxiEnum.MoxiDeviceType clothingType = MoxiEnum.MoxiDeviceType.None;

    internal float[] angles = new float[11];

    /// <summary>
    /// Overwritten with each line the registration reader receives and cleared by Close, so an
    /// empty string means none has been read yet or the device was closed.
    /// </summary>
    internal string registrationCode ="";
    /// <summary>
    /// Filled from the first three comma-separated fields of the device-information reply.
    /// fwVersion is also compared with DeviceVersionNoSupport and searched for BootloaderVersion.
    /// </summary>
    internal string fwVersion = "";
    internal string hwVersion = "";
    internal string algVersion = "";

    /// <summary>
    /// Type of the reader most recently started by StartReceiveData.
    /// </summary>
    private MoxiEnum.DataType dataType = MoxiEnum.DataType.None;
    /// <summary>
    /// Moves to Connecting in Open, Connected when a sensor-check frame arrives, Updating when the
    /// update reader starts, and Broken on the bootloader paths. Close does not change it.
    /// </summary>
    internal MoxiEnum.DeviceStatus status = MoxiEnum.DeviceStatus.Closed;

    /// <summary>
    /// The current reader thread. StopReceiveData sets it to null and StartReceiveData replaces it,
    /// so each new reader takes over only after the old one has stopped.
    /// </summary>
    private Thread thread;
    /// <summary>
    /// Cleared by StopReceiveData and Close to ask the reader to leave its loop, and cleared by
    /// some readers themselves once they have their answer. A reader blocked inside a read notices
    /// only after that read returns or throws.
    /// </summary>
    private bool enable = false;
    /// <summary>
    /// Set before a reader starts and cleared by the reader as it exits; StopReceiveData polls it.
    /// Readers clear it before invoking continuations that may send the next command, because that
    /// send waits on this flag from the same thread.
    /// </summary>
    private bool isThreadRunning = false;
    /// <summary>
    /// Expected frame size for the streaming readers. StartReceiveData sets it only for streaming
    /// types, and the motion readers reassign it per frame from the start byte, so it can change
    /// while a reader runs.
    /// </summary>
    private int BUFFER_SIZE;
    /// <summary>
    /// Frame buffer shared with the streaming readers and handed directly to data callbacks.
    /// Readers clear or refill it right after the callback returns, so a callback that keeps the
    /// data must copy it.
    /// </summary>
    private byte[] sensor_data_buffer;
    /// <summary>
    /// True after a streaming command is sent and false after its stop command; Close does not
    /// change it.
    /// </summary>
    internal bool isRunning = false;

    /// <summary>
    /// Firmware file for the update reader. When empty, the reader only restarts the device and
    /// reconnects without flashing.
    /// </summary>
    private string updateFIlePath = "";

    /// <summary>
    /// Raised when startup ends: with isUnknownDevice true when the type could not be found, or
    /// with an error code and sensor positions when the sensor check fails. Several paths invoke
    /// onUsbAttach without a null check, so it must be assigned before Open.
    /// </summary>
    internal delegate void OnUsbAttach(UsbMoxiDevice device, bool isUnknownDevice, MoxiEnum.MoxiConnectionCode code = MoxiEnum.MoxiConnectionCode.Success, MoxiEnum.MoxiPosition[] positions = null);
    internal OnUsbAttach onUsbAttach = null;
    /// <summary>
    /// Raised instead of onUsbAttach when the device-information reader finds BootloaderVersion in
    /// fwVersion; the startup chain stops there.
    /// </summary>
    internal delegate void OnDeviceBroken(UsbMoxiDevice device);
    internal OnDeviceBroken onDeviceBroken = null;

    /// <summary>
    /// The last setting command passed to the setting overload of SendCommand.
    /// </summary>
    private MoxiEnum.DeviceSettingCommand currentDeviceSettingCommand = MoxiEnum.DeviceSettingCommand.None;

    /// <summary>
    /// Optional writer held by this device; CloseStreamWriter closes and releases it.
    /// </summary>
    internal StreamWriter sw = null;

    /// <summary>
    /// Frame chosen by the most recent SendCommand(Command); a command with no case in its switch
    /// keeps the previous frame.
    /// </summary>
    byte[] currentCommand = { 0XFE, 0X00, 0X00, 0X00, 0XEF };

    /// <summary>
    /// Data callbacks stored by the Start methods and invoked from the reader thread. Each Start
    /// method replaces only the callbacks it takes, so older ones stay in place.
    /// </summary>
    private MoxiCallback.OnCalibrationStatusUpdate onCalibrationStatusUpdate = null;
    private MoxiCallback.OnReceivedMotionData onReceivedMotionData = null;
    private MoxiCallback.OnReceivedRawData onReceivedRawData = null;
    private MoxiCallback.OnReceivedSensorData onReceivedSensorData = null;
    private MoxiCallback.OnReceivedEnginnerData onReceivedEnginnerData = null;
    private MoxiCallback.OnReceivedRawMotionData onReceivedRawMotionData = null;
    /// <summary>
    /// Invoked by the device-setting reader after each setting command it handles, whatever the
    /// outcome.
    /// </summary>
    internal MoxiCallback.OnChangeDeviceSettingFinish onChangeDeviceSettingFinish = null;
    internal delegate void OnCheckSensorFinish(MoxiEnum.MoxiDeviceType type, int a1, int b1, int a2, int b2, int b3);
    internal OnCheckSensorFinish onCheckSensorFinish = null;

    /// <summary>
    /// Update callbacks stored by StartUpdateDevice. Progress and errors come from UpdateDevice,
    /// but completion is raised by the final startup step after the device reconnects, which then
    /// clears it.
    /// </summary>
    private Action<MoxiEnum.MoxiDeviceType> onDeviceUpdateComplete = null;
    private Action<MoxiEnum.MoxiDeviceType, string> onDeviceUpdateError = null;
    private Action<MoxiEnum.MoxiDeviceType, float> onDeviceUpdate = null;

    /// <summary>
    /// Receives device error codes from acknowledgement frames, plus CommandFail or
    /// SensorDisconnect raised by this class itself when writes or reads fail.
    /// </summary>
    internal MoxiCallback.OnDeviceError onDeviceError = null;

    /// <summary>
    /// Continuation that a reader invokes when its reply arrives. StartupDevice installs a stepping
    /// lambda here and the final step clears it; while it is null, the readers' ?.Invoke calls do
    /// nothing.
    /// </summary>
    private Action onStartupProcedureComplete = null;

    /// <summary>
    /// While true, the motion readers expect short notify frames and route them to
    /// ParsingCalibrationData. CalibrationComplete switches them to full data frames at the next
    /// start byte.
    /// </summary>
    private bool calibrating = false;
    private int count = 0;
    /// <summary>
    /// Counts completions of the startup chain; reset by StartupDevice.
    /// </summary>
    private int startupStep = 0;
    /// <summary>
    /// Set by the update reader before it reopens the port so Open skips the startup chain. Open
    /// clears it on that reconnect, so the reopen after flashing does run startup.
    /// </summary>
    private bool isUpdateDeviceReconnect = false;

    /// <summary>
    /// Empty before the first Open; afterwards the wrapper's port name, even once the port is
    /// closed.
    /// </summary>
    internal string ComPort { get { if (usbDevice == null) return ""; else return usbDevice.PortName;} }

    /// <summary>
    /// Opens comPort with a fresh wrapper; on an exception, or a port that does not report open, it
    /// logs, disposes and returns false. Success only means the port is open: the startup chain
    /// then runs on reader threads, and its outcome arrives later through onUsbAttach,
    /// onDeviceBroken or onDeviceError.
    /// </summary>
    internal bool Open(string comPort)
    {
        usbDevice = new UsbDevice(comPort);

        try
        {
            usbDevice.Open();
        }
        catch (Exception e)
        {
            MoxiManager.SendLog(e.ToString());
            usbDevice.Dispose();
            return false;
        }

        if (!usbDevice.IsOpen)
        {
            MoxiManager.SendLog("MOXI open fail", false);
            usbDevice.Dispose();
            return false;
        }
        // An update reconnect keeps the current status and starts no reader, because the update
        // thread that called Open carries on with flashing.
        if (isUpdateDeviceReconnect)
        {
            isUpdateDeviceReconnect = false;
            MoxiManager.SendLog("Device reconnected");
        }
        else
        {
            status = MoxiEnum.DeviceStatus.Connecting;
            StartupDevice();
        }


        return true;
    }

    /// <summary>
    /// Drives startup as a chain. The direct call below sends DeviceInformation; each time a reader
    /// reports success the lambda advances startupStep: step 1 asks for device information again,
    /// step 2 for the registration code, step 3 runs the sensor check, and the fourth completion
    /// finishes. The lambda runs on whichever reader thread invoked it.
    /// </summary>
    private void StartupDevice()
    {
        startupStep = 0;
        onStartupProcedureComplete = () =>
        {
            startupStep += 1;
            MoxiManager.SendLog("StartupDevice " + startupStep);
            switch (startupStep)
            {
                case 1:
                    SendCommand(MoxiEnum.Command.DeviceInformation);
                    break;
                case 2:
                    SendCommand(MoxiEnum.Command.GetRegistrationCode);
                    break;
                case 3:
                    SendCommand(MoxiEnum.Command.CheckSensor);
                    break;
                default:
                    // Final step: reports update completion if an update was pending and clears it
                    // so a later startup does not repeat it, reports a successful attach, and
                    // removes the continuation so later acknowledgements cannot restart the chain.
                    onDeviceUpdateComplete?.Invoke(clothingType);
                    onDeviceUpdateComplete = null;
                    onUsbAttach(this, false, MoxiEnum.MoxiConnectionCode.Success);
                    onStartupProcedureComplete = null;
                    break;
            }
        };

        SendCommand(MoxiEnum.Command.DeviceInformation);
    }

    internal bool IsOpen()
    {
        if (usbDevice == null)
            return false;
             return usbDevice.IsOpen;
    }
    /// <summary>
    /// Clears enable and isThreadRunning directly instead of calling StopReceiveData, so it never
    /// waits; this lets readers call Close on their own thread after an IOException. The
    /// registration code is cleared, but status, version fields and clothingType are kept.
    /// Exceptions while closing are logged and swallowed.
    /// </summary>
    internal void Close()
    {
        MoxiManager.SendLog("Device Close " + clothingType, false);
        if (usbDevice != null)
        {
            try
            {
                enable = false;
                isThreadRunning = false;
                registrationCode = "";


                usbDevice.Close();
                usbDevice.Dispose();

                MoxiManager.SendLog("Device Close Finish");
            }
            catch (Exception e)
            {
                MoxiManager.SendLog(e.ToString());
            }
        }
    }

    /// <summary>
    /// Sends one fixed command. The matching reader is started before the frame is written, so it
    /// is already reading when the reply comes. Returns false when the port is not open or the
    /// write throws IOException; in that case onDeviceError gets CommandFail and the reader is
    /// stopped again. Other exception types from Write are not caught here.
    /// </summary>
    internal bool SendCommand(MoxiEnum.Command command)
    {
        if (!IsOpen())
        {
            MoxiManager.SendLog(clothingType + " is not connect.", false);
            return false;
        }


        switch (command)
        {
            // Motion capture, and mag check below, start the motion reader, whose frame size
            // follows calibrating.
            case MoxiEnum.Command.StartMotionCapture:
                currentCommand = Command_StartMotionCapture;
                StartReceiveData(MoxiEnum.DataType.MotionData);
                isRunning = true;
                break;
            // Stop commands are answered with an acknowledgement frame, so they switch to the
            // error-message reader; starting it stops the streaming reader through
            // StopReceiveData.
            case MoxiEnum.Command.StopMotionCapture:
                currentCommand = Command_StopMotionCapture;
                StartReceiveData(MoxiEnum.DataType.DeviceErrorMessage);
                isRunning = false;
                break;
            case MoxiEnum.Command.GetRegistrationCode:
                currentCommand = Command_GetRegistrationCode;
                StartReceiveData(MoxiEnum.DataType.RegistrationCode);
                break;
            case MoxiEnum.Command.CheckSensor:
                currentCommand = Command_CheckSensor;
                StartReceiveData(MoxiEnum.DataType.CheckSensor);
                break;
            case MoxiEnum.Command.DeviceInformation:
                currentCommand = Command_DeviceInfomation;
                StartReceiveData(MoxiEnum.DataType.DeviceInformation);
                break;
            case MoxiEnum.Command.UpdateDevice:
                currentCommand = Command_UpdateDevice;
                StartReceiveData(MoxiEnum.DataType.UpdateDevice);
                break;
            // These two expect only an acknowledgement frame.
            case MoxiEnum.Command.RecoverSensorDefaultValue:
                currentCommand = Command_RecoverSensorDefaultValue;
                StartReceiveData(MoxiEnum.DataType.DeviceErrorMessage);
                break;
            case MoxiEnum.Command.Reinitialize:
                currentCommand = Command_Reinitialize;
                StartReceiveData(MoxiEnum.DataType.DeviceErrorMessage);
                break;

            case MoxiEnum.Command.StartRawData:
                currentCommand = COMMAND_START_RAW_DATA;
                StartReceiveData(MoxiEnum.DataType.RawDataJMEX);
                isRunning = true;
                break;
            case MoxiEnum.Command.StopRawData:
                currentCommand = COMMAND_STOP_RAW_DATA;
                StartReceiveData(MoxiEnum.DataType.DeviceErrorMessage);
                isRunning = false;
                break;
            case MoxiEnum.Command.StartCalibrationRawData:
                currentCommand = COMMAND_START_CALIBRATION_RAW_DATA;
                StartReceiveData(MoxiEnum.DataType.CalibrationRawData);
                isRunning = true;
                break;
            case MoxiEnum.Command.StopCalibrationRawData:
                currentCommand = COMMAND_STOP_CALIBRATION_RAW_DATA;
                StartReceiveData(MoxiEnum.DataType.DeviceErrorMessage);
                isRunning = false;
                break;

            case MoxiEnum.Command.StartEngineerData:
                currentCommand = COMMAND_START_ENGINEER_DATA;
                StartReceiveData(MoxiEnum.DataType.EngineerData);
                isRunning = true;
                break;

            case MoxiEnum.Command.StartMagCheck:
                currentCommand = COMMAND_START_MAG_CHECK;
                StartReceiveData(MoxiEnum.DataType.MotionData);
                isRunning = true;
                break;

            case MoxiEnum.Command.StopMagCheck:
                currentCommand = COMMAND_STOP_MAG_CHECK;
                StartReceiveData(MoxiEnum.DataType.DeviceErrorMessage);
                isRunning = false;
                break;
            case MoxiEnum.Command.StartRawMotion:
                currentCommand = COMMAND_START_RAW_MOTION_DATA;
                StartReceiveData(MoxiEnum.DataType.RawMotion);
                isRunning = true;
                break;
        }

        try
        {
            MoxiManager.SendLog(clothingType + " Send command " + command);
            usbDevice.Write(currentCommand, 0, currentCommand.Length);
        }
        catch (IOException e)
        {
            MoxiManager.SendLog("Send command fail : " + e.ToString());
            onDeviceError?.Invoke(clothingType, MoxiEnum.MoxiErrorCode.CommandFail, 0);
            StopReceiveData();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Sends a device-setting frame, writing it before starting the reader. data is used only by
    /// the three commands whose frame has a variable byte; the rest ignore it. Returns false for a
    /// closed port or an unlisted command; exceptions from Write are not caught here.
    /// </summary>
    internal bool SendCommand(MoxiEnum.DeviceSettingCommand command, byte data)
    {
        if (!IsOpen())
            return false;

        currentDeviceSettingCommand = command;

        MoxiManager.SendLog(clothingType + " Send device setting command " + command + ", data : " + data.ToString("X"));

        switch (command)
        {
            // The two calibration checks and ReverseFlag wait through the device-setting reader,
            // which ends by invoking onChangeDeviceSettingFinish; the other two use the
            // error-message reader, which does not invoke it.
            case MoxiEnum.DeviceSettingCommand.CalibrationSensorStatusCheck:
                usbDevice.Write(Command_SensorStatusCheck, 0, Command_SensorStatusCheck.Length);
                StartReceiveData(MoxiEnum.DataType.DeviceSetting);
                break;
            case MoxiEnum.DeviceSettingCommand.CalibrationOnlyInitialPose:
                usbDevice.Write(Command_OnlyInitialPose, 0, Command_OnlyInitialPose.Length);
                StartReceiveData(MoxiEnum.DataType.DeviceSetting);
                break;
            case MoxiEnum.DeviceSettingCommand.SelectInitialPose:
                // Index 4 sits between the sub-command byte and the tail marker; the array field
                // itself is changed.
                Command_SelectInitialPose[4] = data;
                usbDevice.Write(Command_SelectInitialPose, 0, Command_SelectInitialPose.Length);
                StartReceiveData(MoxiEnum.DataType.DeviceErrorMessage);
                break;
            case MoxiEnum.DeviceSettingCommand.SelectSensorDisable:
                Command_SelectSensorDisable[4] = data;
                usbDevice.Write(Command_SelectSensorDisable, 0, Command_SelectSensorDisable.Length);
                StartReceiveData(MoxiEnum.DataType.DeviceErrorMessage);
                break;
            case MoxiEnum.DeviceSettingCommand.ReverseFlag:
                Command_ReverseFlag[4] = data;
                usbDevice.Write(Command_ReverseFlag, 0, Command_ReverseFlag.Length);
                StartReceiveData(MoxiEnum.DataType.DeviceSetting);
                break;

            default:
                return false;
        }

        return true;
    }

    /// <summary>
    /// Sets calibrating first so the first frames after the command are read as notify frames for
    /// onCalibrationStatusUpdate; motion frames reach onReceivedMotionData only after
    /// CalibrationComplete. Returns SendCommand's result.
    /// </summary>
    internal bool StartMotionCapture(MoxiCallback.OnCalibrationStatusUpdate onCalibrationStatusUpdate, MoxiCallback.OnReceivedMotionData onReceivedMotionData)
    {
        MoxiManager.SendLog(string.Format("{0} StartMotionCapture", clothingType));
        calibrating = true;
        this.onCalibrationStatusUpdate = onCalibrationStatusUpdate;
        this.onReceivedMotionData = onReceivedMotionData;
        return SendCommand(MoxiEnum.Command.StartMotionCapture);
    }

    /// <summary>
    /// Does nothing, not even storing the callback, when the port is closed; the result of
    /// SendCommand is dropped.
    /// </summary>
    internal void StartRawData(MoxiCallback.OnReceivedRawData onReceivedRawData)
    {
        if (IsOpen())
        {
            this.onReceivedRawData = onReceivedRawData;
            SendCommand(MoxiEnum.Command.StartRawData);
        }
    }

    /// <summary>
    /// Same pattern as StartRawData, but the calibration raw-data reader delivers 192-byte frames
    /// to onReceivedSensorData.
    /// </summary>
    internal void StartSensorData(MoxiCallback.OnReceivedSensorData onReceivedSensorData)
    {
        if (IsOpen())
        {
            this.onReceivedSensorData = onReceivedSensorData;
            SendCommand(MoxiEnum.Command.StartCalibrationRawData);
        }
    }

    /// <summary>
    /// Uses the motion reader (see SendCommand), so while calibrating its notify frames arrive at
    /// onCalibrationStatusUpdate. Unlike StartMotionCapture it does not replace
    /// onReceivedMotionData.
    /// </summary>
    internal bool StartMagCheck(MoxiCallback.OnCalibrationStatusUpdate onCalibrationStatusUpdate)
    {
        calibrating = true;
        this.onCalibrationStatusUpdate = onCalibrationStatusUpdate;
        return SendCommand(MoxiEnum.Command.StartMagCheck);
    }

    /// <summary>
    /// Engineer data arrives as text lines, which the reader passes on as UTF-8 bytes.
    /// </summary>
    internal void StartEnginnerData(MoxiCallback.OnReceivedEnginnerData onReceivedEnginnerData)
    {
        if (IsOpen())
        {
            this.onReceivedEnginnerData = onReceivedEnginnerData;
            SendCommand(MoxiEnum.Command.StartEngineerData);
        }
    }

    /// <summary>
    /// Like StartMotionCapture, but the raw-motion reader delivers 185-byte frames to
    /// onReceivedRawMotionData once calibration is complete.
    /// </summary>
    internal bool StartRawMotion(MoxiCallback.OnCalibrationStatusUpdate onCalibrationStatusUpdate ,MoxiCallback.OnReceivedRawMotionData onReceivedRawMotionData)
    {
        calibrating = true;
        this.onCalibrationStatusUpdate = onCalibrationStatusUpdate;
        this.onReceivedRawMotionData = onReceivedRawMotionData;
        return SendCommand(MoxiEnum.Command.StartRawMotion);
    }
    /// <summary>
    /// Affects only the next frame: a frame already being assembled keeps the size chosen at its
    /// start byte.
    /// </summary>
    internal void CalibrationComplete()
    {
        calibrating = false;
    }
    /// <summary>
    /// Stores the update callbacks and file path, then either sends the update command so the
    /// device can acknowledge and restart, or, when fwVersion already contains BootloaderVersion,
    /// skips the command and starts the update reader directly, which then goes straight to
    /// flashing.
    /// </summary>
    internal void StartUpdateDevice(string updateFIlePath, Action<MoxiEnum.MoxiDeviceType> onDeviceUpdateComplete, Action<MoxiEnum.MoxiDeviceType, string> onDeviceUpdateError, Action<MoxiEnum.MoxiDeviceType, float> onDeviceUpdate)
    {
        this.onDeviceUpdateComplete = onDeviceUpdateComplete;
        this.onDeviceUpdateError = onDeviceUpdateError;
        this.onDeviceUpdate = onDeviceUpdate;
        this.updateFIlePath = updateFIlePath;

        if (fwVersion.Contains(BootloaderVersion))
        {
            StartReceiveData(MoxiEnum.DataType.UpdateDevice);
        }
        else
            SendCommand(MoxiEnum.Command.UpdateDevice);

    }

    /// <summary>
    /// Switches to the reader for type. StopReceiveData runs first so only one thread reads the
    /// port at a time. BUFFER_SIZE changes only for streaming types; the others keep the previous
    /// size and read into their own local arrays, while sensor_data_buffer is sized from whatever
    /// BUFFER_SIZE holds.
    /// </summary>
    private void StartReceiveData(MoxiEnum.DataType type)
    {
        StopReceiveData();

        dataType = type;
        MoxiManager.SendLog("StartReceiveData " + type);

        switch (type)
        {
            case MoxiEnum.DataType.MotionData:
                BUFFER_SIZE = BUFFER_SIZE_MOTION_DATA;
                thread = new Thread(SerialThreadDataReceiveMotionDataV2);
                break;

            case MoxiEnum.DataType.RegistrationCode:
                thread = new Thread(SerialThreadDataReceiveRegistrationCode);
                break;
            case MoxiEnum.DataType.DeviceSetting:
                thread = new Thread(SerialThreadDataReceiveDeviceSettingV2);
                break;
            case MoxiEnum.DataType.CheckSensor:
                thread = new Thread(SerialThreadDataReceiveCheckSensorV2);
                break;
            case MoxiEnum.DataType.DeviceInformation:
                thread = new Thread(SerialThreadDataReceiveDeviceInformation);
                break;
            case MoxiEnum.DataType.UpdateDevice:
                thread = new Thread(SerialThreadDataReceiveUpdateDeviceV2);
                break;

            case MoxiEnum.DataType.DeviceErrorMessage:
                thread = new Thread(SerialThreadDataReceiveDeviceErrorMessage);
                break;

            case MoxiEnum.DataType.Startup:
                thread = new Thread(SerialThreadDataReceiveStartup);
                break;

            case MoxiEnum.DataType.RawDataJMEX:
                BUFFER_SIZE = BUFFER_SIZE_RAW_DATA_JMEX;
                thread = new Thread(SerialThreadDataReceiveRawDataJMEXFormat);
                break;
            case MoxiEnum.DataType.CalibrationRawData:
                BUFFER_SIZE = BUFFER_SIZE_CALIBRATION_RAW_DATA;
                thread = new Thread(SerialThreadDataReceiveCalibrationRawData);
                break;
            case MoxiEnum.DataType.EngineerData:
                thread = new Thread(SerialThreadDataReceiveEngineerData);
                break;
            case MoxiEnum.DataType.RawMotion:
                BUFFER_SIZE = BUFFER_SIZE_RAW_MOTION_DATA;
                thread = new Thread(SerialThreadDataReceiveRawMotionData);
                break;
        }

        // Each switch gets a fresh buffer, so a callback still holding the previous one is not
        // overwritten by the new reader.
        sensor_data_buffer = null;
        sensor_data_buffer = new byte[BUFFER_SIZE];

        // Both flags are set before Start so that a StopReceiveData arriving before the thread
        // runs still waits for it. A background thread does not keep the process alive at exit.
        enable = true;
        isThreadRunning = true;
        thread.IsBackground = true;
        thread.Start();
    }

    /// <summary>
    /// Cooperative stop: clears enable and polls isThreadRunning every 100 ms. A reader only sees
    /// the flag between reads, so this can block for as long as a read takes to return or time out.
    /// When called from a reader thread through a continuation, that reader must already have
    /// cleared isThreadRunning or this loop would wait on itself.
    /// </summary>
    private void StopReceiveData()
    {
        MoxiManager.SendLog(clothingType +" StopReceiveData 1 " +  thread?.Name + " " + thread?.IsAlive + "  " + enable + " " +isThreadRunning);
        {
            enable = false;

            while (isThreadRunning)
            {
                MoxiManager.SendLog("WAIT , enable = " + enable);
                Thread.Sleep(100);
            }

            thread = null;
            MoxiManager.SendLog(clothingType + "StopReceiveData 2");
        }
    }

    /// <summary>
    /// Reads text lines into registrationCode until one is 11 characters long, ten reads have
    /// thrown, or enable is cleared. Every line overwrites the code, so a shorter line is kept only
    /// until the next arrives. The startup chain continues in all these cases, even with an empty
    /// code.
    /// </summary>
    private void SerialThreadDataReceiveRegistrationCode()
    {
        int bufferCount = 0;

        bool isRunning = true;
        while (enable && isRunning && (bufferCount < 10))
        {
            try
            {
                string readData = usbDevice.ReadLine();

                registrationCode = readData;
                MoxiManager.SendLog("Registration Code : " + readData);
                if (readData.Length == 11)
                    isRunning = false;
            }
            catch (Exception e)
            {
                bufferCount++;
            }
        }
        isThreadRunning = false;
        onStartupProcedureComplete?.Invoke();
    }
  
    /// <summary>
    /// Reads lines until one yields the device version and type. Bytes before the first 'B', or
    /// failing that the first 'R', are cut off. A line with commas needs at least four fields, else
    /// indexing throws and the catch counts a failed read; lines with neither a comma nor
    /// BootloaderVersion are skipped. Example: "xB07,H2,A3,01" becomes "B07,H2,A3,01", giving
    /// fwVersion B07 and clothType 01, which leads to Upper and the drain below.
    /// </summary>
    private void SerialThreadDataReceiveDeviceInformation()
    {
        int bufferCount = 0;

        bool isRunning = true;
        while (isRunning && (enable && (bufferCount < 30)))
        {
            try
            {
                string readData = usbDevice.ReadLine();

                if (readData.Contains("B"))
                    readData = readData.Substring(readData.IndexOf('B'));
                else if (readData.Contains("R"))
                    readData = readData.Substring(readData.IndexOf('R'));

                MoxiManager.SendLog("Device info : " + readData);
                string clothType = "";

                if (readData.IndexOf(",") != -1)
                {
                    var split = readData.Split(new char[] { ',' });
                    fwVersion = split[0];
                    hwVersion = split[1];
                    algVersion = split[2];
                    clothType = split[3];

                    // Checks that fwVersion after its first character is an integer ("B07" gives
                    // 07); if not, the reader ends and startup advances without a device type.
                    try
                    {
                        int.Parse(fwVersion.Remove(0, 1));
                    }
                    catch
                    {
                        isThreadRunning = false;
                        onStartupProcedureComplete?.Invoke();
                        return;
                    }
                    
                }
                else if (readData.Contains(BootloaderVersion))
                {
                    status = MoxiEnum.DeviceStatus.Broken;
                    fwVersion = readData;
                }
                else
                {
                    continue;
                }

                // Versions sorting at or before DeviceVersionNoSupport report success straight
                // away and return without invoking the continuation, so the startup chain stops
                // here; the port is not drained on this path.
                if (String.Compare(fwVersion, DeviceVersionNoSupport) <= 0)
                {
                    isRunning = false;
                    switch (clothType)
                    {
                        case "01":
                            clothingType = MoxiEnum.MoxiDeviceType.Upper;
                            break;
                        case "02":
                            clothingType = MoxiEnum.MoxiDeviceType.Lower;
                            break;
                    }

                    isThreadRunning = false;
                    onUsbAttach(this, false, MoxiEnum.MoxiConnectionCode.Success);
                    return;
                }
                else
                {
                    // Above that, a bootloader version reports onDeviceBroken; otherwise a known
                    // type leaves the loop for the drain, and an unknown type reports an unknown
                    // device at once.
                    if (fwVersion.Contains(BootloaderVersion))
                    {
                        isRunning = false;
                        isThreadRunning = false;
                        if (onDeviceBroken != null)
                        {
                            onDeviceBroken.Invoke(this);
                        }
                        return;
                    }
                    else
                    {
                        switch (clothType)
                        {
                            case "01":
                                clothingType = MoxiEnum.MoxiDeviceType.Upper;
                                isRunning = false;
                                break;
                            case "02":
                                clothingType = MoxiEnum.MoxiDeviceType.Lower;
                                isRunning = false;
                                break;
                            default:
                                isThreadRunning = false;
                                onUsbAttach(this, true, MoxiEnum.MoxiConnectionCode.Success);
                                return;
                        }
                    }
                }
            }
            catch(Exception e)
            {
                bufferCount++;
            }
        }
        // Reads and logs single bytes until a read throws, discarding anything still queued before
        // the next command is sent.
        bool isRunning1 = true;
        while (isRunning1)
        {
            try
            {
                var readData = usbDevice.ReadByte();
                MoxiManager.SendLog("Read byte : " + readData);
            }
            catch
            {
                isRunning1 = false;
            }
        }
        isThreadRunning = false;
        // Thirty failed reads report an unknown device; otherwise the chain moves on.
        // isThreadRunning is already false, so the next command's StopReceiveData does not wait on
        // this thread.
        if (bufferCount >= 30)
        {
            onUsbAttach(this, true, MoxiEnum.MoxiConnectionCode.Success);
        }
        else
        {
            onStartupProcedureComplete?.Invoke();
        }

        MoxiManager.SendLog("SerialThreadDataReceiveDeviceInformation END");
    }

    /// <summary>
    /// Forwards each line as UTF-8 bytes until enable is cleared. An IOException reports
    /// SensorDisconnect with detail 0x2F and closes the device, which also ends the loop; other
    /// exceptions, timeouts included, are ignored and reading continues.
    /// </summary>
    private void SerialThreadDataReceiveEngineerData()
    {
        MoxiManager.SendLog("SerialThreadDataReceiveEngineerData " + clothingType);
        while (enable)
        {
            try
            {
                string readData = usbDevice.ReadLine();
                MoxiManager.SendLog("SerialThreadDataReceiveEngineerData " + readData);
                onReceivedEnginnerData?.Invoke(clothingType, System.Text.Encoding.UTF8.GetBytes(readData));
            }
            catch (IOException io)
            {
                MoxiManager.SendLog(string.Format("{0} EngineerData ", clothingType) + io.ToString());
                enable = false;
                onDeviceError?.Invoke(clothingType, MoxiEnum.MoxiErrorCode.SensorDisconnect, 0x2F);
                Close();
            }
            catch (Exception e)
            {

            }
        }
        isThreadRunning = false;
    }

    /// <summary>
    /// Flashes filePath from the update reader thread. Raises the read timeout to 6000 ms, reports
    /// progress 0, then waits for any byte from the device for up to five attempts, closing and
    /// reopening the port with a 2-second pause after each failed read.
    /// </summary>
    private void UpdateDevice(string filePath)
    {
        usbDevice.ReadTimeout = 6000;
        MoxiManager.SendLog("Bootloader connected");
        onDeviceUpdate(clothingType, 0);

        int failCount = 0;
        while (failCount++ < 5)
        {
            try
            {
                byte readData = (byte)usbDevice.ReadByte();
                MoxiManager.SendLog("Receive " + readData);
            }
            catch
            {

                try
                {
                    usbDevice.Close();
                    Thread.Sleep(2000);
                    usbDevice.Open();
                }
                catch { }
                continue;
            }
            break;
        }
        // UpdateFW gets an error callback, which marks the device Broken and sets fwVersion to
        // BootloaderVersion so a retry through StartUpdateDevice skips the update command, and a
        // progress callback forwarded to onDeviceUpdate.
        if (usbDevice.UpdateFW(filePath, (errorMsg) =>
        {
            status = MoxiEnum.DeviceStatus.Broken;
            fwVersion = BootloaderVersion;
            onDeviceUpdateError(clothingType, errorMsg);
        }, (progress) =>
        {
            onDeviceUpdate(clothingType, progress);
        }))
        {
            // After a successful flash, lines are read until the device reports it is jumping to
            // its application; Close then ends the loop. Read errors are only logged, so the loop
            // keeps waiting for that line.
            enable = true;
            while (enable)
            {
                try
                {
                    string readData = usbDevice.ReadLine();
                    MoxiManager.SendLog(readData);

                    if (readData.Contains("Jump to application after 1 second"))
                    {
                        enable = false;
                        Close();
                    }
                }
                catch (Exception e)
                {
                    MoxiManager.SendLog(e.ToString());
                }
            }
            MoxiManager.SendLog("Device close");
            // After a 3-second pause, isThreadRunning is cleared and Open is called until it
            // succeeds, with no delay between attempts. isUpdateDeviceReconnect is false by now,
            // so Open runs the full startup chain, whose final step raises onDeviceUpdateComplete;
            // clearing the flag first keeps that chain's StopReceiveData from waiting on this
            // thread.
            Thread.Sleep(3000);
            MoxiManager.SendLog("Device start reconnect");
            isThreadRunning = false;
            do
            {
                
            }
            while (!Open(ComPort));
            MoxiManager.SendLog("Device reconnected");
        }
    }

    /// <summary>
    /// Assembles motion frames with a counter in three states: 0 hunts for a start byte and picks
    /// the frame size from it (PacketStart gives 8 while calibrating, else 95; ErrorPacketStart
    /// gives 5), 1 requires the length byte to equal that size or resumes hunting, and 2 or more
    /// bulk-reads the rest. A complete frame is dispatched by its last byte, and frames ending in
    /// neither tail are dropped. Example: not calibrating, FE 5F plus 93 more bytes ending EF go to
    /// ParsingMotionData, since 0x5F is 95.
    /// </summary>
    private void SerialThreadDataReceiveMotionDataV2()
    {
        int bufferCount = 0;

        byte[] firstReadData = new byte[1];

        sensor_data_buffer = new byte[BUFFER_SIZE];

        while (enable)
        {
            try
            {
                if (bufferCount == 0)
                {
                    usbDevice.Read(firstReadData, 0, 1);

                    byte readData = firstReadData[0];

                    if (readData == PacketStart)
                    {
                        BUFFER_SIZE = calibrating ? BUFFER_SIZE_NOTIFY_MESSAGE : BUFFER_SIZE_MOTION_DATA;
                    }
                    else if (readData == ErrorPacketStart)
                    {
                        BUFFER_SIZE = BUFFER_SIZE_ERROR_MESSAGE;
                    }
                    else
                    {
                        continue;
                    }

                    // Reallocate only when the frame size changes; otherwise clear and reuse the
                    // same array.
                    if (sensor_data_buffer.Length != BUFFER_SIZE)
                    {
                        sensor_data_buffer = new byte[BUFFER_SIZE];
                    }
                    else
                    {
                        Array.Clear(sensor_data_buffer, 0, sensor_data_buffer.Length);
                    }
                    
                    sensor_data_buffer[0] = readData;

                    bufferCount++;
                }
                else if (bufferCount == 1)
                {
                    usbDevice.Read(firstReadData, 0, 1);

                    byte readData = firstReadData[0];

                    if (readData == sensor_data_buffer.Length)
                    {
                        sensor_data_buffer[1] = readData;
                        bufferCount++;
                    }
                    else
                    {
                        bufferCount = 0;
                    }
                }
                else
                {
                    // Read may return fewer bytes than asked, so the count grows over several
                    // passes until the frame is full.
                    bufferCount += usbDevice.Read(sensor_data_buffer, bufferCount, (BUFFER_SIZE - bufferCount));

                    if (bufferCount >= BUFFER_SIZE)
                    {
                        bufferCount = 0;

                        if (sensor_data_buffer.Last() == PacketTail)
                        {
                            if (calibrating)
                                ParsingCalibrationData();
                            else
                                ParsingMotionData();
                        }
                        if (sensor_data_buffer.Last() == ErrorPacketTail)
                        {
                            ParsingErrorMessage();
                        }

                        // Cleared after the callback returns, so data handed to callbacks must be
                        // copied if kept.
                        Array.Clear(sensor_data_buffer, 0, sensor_data_buffer.Length);
                    }
                }
            }
            catch (TimeoutException e)
            {
                // A timeout only logs; the partial frame and counter are kept, so assembly resumes
                // with the next bytes.
                MoxiManager.SendLog("Receive motion data timeout.");
            }
            catch(ThreadAbortException abort)
            {
                MoxiManager.SendLog(string.Format("{0} SerialThreadDataReceiveMotionDataV2 Abort", clothingType));
                enable = false;
            }
            catch(IOException io)
            {
                // An IOException ends the reader: SensorDisconnect with detail 0x2F is reported
                // and the device closed.
                MoxiManager.SendLog(string.Format("{0} RawMotion ", clothingType) + io.ToString());
                enable = false;
                onDeviceError?.Invoke(clothingType, MoxiEnum.MoxiErrorCode.SensorDisconnect, 0x2F);
                Close();
            }
            catch (Exception e)
            {
                MoxiManager.SendLog("SerialThreadDataReceiveMotionDataV2 " + e.ToString());
            }
        }

        isThreadRunning = false;
        MoxiManager.SendLog("SerialThreadDataReceiveMotionDataV2");
    }

    /// <summary>
    /// Reads and discards one byte at a time until enable is cleared; errors are logged and reading
    /// continues.
    /// </summary>
    private void SerialThreadDataReceiveMagCheck()
    {
        byte[] firstReadData = new byte[1];

        while (enable)
        {
            try
            {
                usbDevice.Read(firstReadData, 0, 1);

                byte readData = firstReadData[0];
            }
            catch (Exception e)
            {
                MoxiManager.SendLog("SerialThreadDataReceiveMagCheck" + e.ToString());
            }
        }

        isThreadRunning = false;

        MoxiManager.SendLog("SerialThreadDataReceiveMagCheck");
    }
    /// <summary>
    /// Byte 2 of the notify frame selects the status number passed to onCalibrationStatusUpdate,
    /// and bytes 3 to 6 are copied into a new array, so the callback may keep them. Any other value
    /// of byte 2 is only logged in hex.
    /// </summary>
    private void ParsingCalibrationData()
    {
        MoxiManager.SendLog("ParsingCalibrationData Start : " + sensor_data_buffer[2]);
        byte[] data = new byte[4];
        Array.Copy(sensor_data_buffer, 3, data, 0, 4);

        switch (sensor_data_buffer[2])
        {
            case 0xD1:    // 1 calibration
                onCalibrationStatusUpdate?.Invoke(clothingType, 1, data);
                break;
            case 0xD0:// 2 initial pose
                onCalibrationStatusUpdate?.Invoke(clothingType, 2, data);
                break;
            case 0xD2:// 3 only pose
                onCalibrationStatusUpdate?.Invoke(clothingType, 3, data);
                break;
            default:
                MoxiManager.SendLog("Error : " + Get16Format(sensor_data_buffer));
                break;
        }
        MoxiManager.SendLog("ParsingCalibrationData complete");
    }

    /// <summary>
    /// Passes the shared buffer itself and invokes without a null check, so onReceivedMotionData
    /// must be set whenever data frames arrive outside calibration.
    /// </summary>
    private void ParsingMotionData()
    {
        onReceivedMotionData(clothingType, sensor_data_buffer);

    }

    /// <summary>
    /// Byte 2 of the 5-byte frame is cast to an error code and byte 3 passed as detail; for 1E 05
    /// cc dd E1 the callback receives code cc and detail dd.
    /// </summary>
    private void ParsingErrorMessage()
    {
        MoxiManager.SendLog("ParsingErrorMessage, data = " + Get16Format(sensor_data_buffer));
        var type = (MoxiEnum.MoxiErrorCode)sensor_data_buffer[2];

        onDeviceError?.Invoke(clothingType, type, sensor_data_buffer[3]);
    }

    /// <summary>
    /// Same assembly as the motion reader, with 185-byte data frames (length byte 0xB9) dispatched
    /// to ParsingRawMotionData. It has no separate timeout handler, so timeouts fall into the
    /// general catch, are logged, and the partial frame is kept.
    /// </summary>
    private void SerialThreadDataReceiveRawMotionData()
    {
        MoxiManager.SendLog("SerialThreadDataReceiveRawMotionData " + enable);
        int bufferCount = 0;

        byte[] firstReadData = new byte[1];

        while (enable)
        {
            try
            {
                if (bufferCount == 0)
                {
                    usbDevice.Read(firstReadData, 0, 1);

                    byte readData = firstReadData[0];

                    if (readData == PacketStart)
                    {
                        BUFFER_SIZE = calibrating ? BUFFER_SIZE_NOTIFY_MESSAGE : BUFFER_SIZE_RAW_MOTION_DATA;
                    }
                    else if (readData == ErrorPacketStart)
                    {
                        BUFFER_SIZE = BUFFER_SIZE_ERROR_MESSAGE;
                    }
                    else
                    {
                        continue;
                    }

                    if (sensor_data_buffer.Length != BUFFER_SIZE)
                    {
                        sensor_data_buffer = new byte[BUFFER_SIZE];
                    }
                    else
                    {
                        Array.Clear(sensor_data_buffer, 0, sensor_data_buffer.Length);
                    }

                    sensor_data_buffer[0] = readData;

                    bufferCount++;
                }
                else if (bufferCount == 1)
                {
                    usbDevice.Read(firstReadData, 0, 1);

                    byte readData = firstReadData[0];

                    if (readData == sensor_data_buffer.Length)
                    {
                        sensor_data_buffer[1] = readData;
                        bufferCount++;
                    }
                    else
                    {
                        bufferCount = 0;
                    }
                }
                else
                {
                    bufferCount += usbDevice.Read(sensor_data_buffer, bufferCount, (BUFFER_SIZE - bufferCount));

                    if (bufferCount >= BUFFER_SIZE)
                    {
                        bufferCount = 0;

                        if (sensor_data_buffer.Last() == PacketTail)
                        {
                            if (calibrating)
                                ParsingCalibrationData();
                            else
                                ParsingRawMotionData();
                        }
                        if (sensor_data_buffer.Last() == ErrorPacketTail)
                        {
                            ParsingErrorMessage();
                        }

                        Array.Clear(sensor_data_buffer, 0, sensor_data_buffer.Length);
                    }
                }
            }
            catch (ThreadAbortException abort)
            {
                MoxiManager.SendLog(string.Format("{0} RawMotion Abort", clothingType));
                enable = false;
            }
            catch (IOException io)
            {
                MoxiManager.SendLog(string.Format("{0} RawMotion ", clothingType) + io.ToString());
                enable = false;
                onDeviceError?.Invoke(clothingType, MoxiEnum.MoxiErrorCode.SensorDisconnect, 0x2F);
                Close();
            }
            catch (Exception e)
            {
                MoxiManager.SendLog("SerialThreadDataReceiveRawMotionData" + e.ToString());
            }
        }

        isThreadRunning = false;
        MoxiManager.SendLog("SerialThreadDataReceiveRawMotionData " + enable);
    }

    /// <summary>
    /// Passes the shared buffer; onReceivedRawMotionData must be set when raw-motion frames arrive
    /// outside calibration.
    /// </summary>
    private void ParsingRawMotionData()
    {
        onReceivedRawMotionData(clothingType, sensor_data_buffer);
    }

    /// <summary>
    /// Waits for one 8-byte PacketStart frame with a valid tail, then evaluates the sensor check
    /// and stops. Frames with a wrong tail are ignored and hunting continues. The device is marked
    /// Connected as soon as an accepted frame arrives, even when the check then fails.
    /// </summary>
    private void SerialThreadDataReceiveCheckSensorV2()
    {
        MoxiManager.SendLog("SerialThreadDataReceiveCheckSensorV2");
        int bufferCount = 0;

        byte[] firstReadData = new byte[1];
        
        while (enable)
        {
            try
            {
                if (bufferCount == 0)
                {
                    usbDevice.Read(firstReadData, 0, 1);

                    byte readData = firstReadData[0];

                    if (readData == PacketStart)
                    {
                        BUFFER_SIZE = BUFFER_SIZE_NOTIFY_MESSAGE;
                    }
                    else
                    {
                        continue;
                    }


                    sensor_data_buffer = new byte[BUFFER_SIZE];
                    sensor_data_buffer[0] = readData;

                    bufferCount++;
                }
                else if (bufferCount == 1)
                {
                    usbDevice.Read(firstReadData, 0, 1);

                    byte readData = firstReadData[0];

                    if (readData == sensor_data_buffer.Length)
                    {
                        sensor_data_buffer[1] = readData;
                        bufferCount++;
                    }
                    else
                    {
                        bufferCount = 0;
                    }
                }
                else
                {
                    bufferCount += usbDevice.Read(sensor_data_buffer, bufferCount, (BUFFER_SIZE - bufferCount));

                    if (bufferCount >= BUFFER_SIZE)
                    {
                        bufferCount = 0;

                        if (sensor_data_buffer.Last() == PacketTail)
                        {
                            status = MoxiEnum.DeviceStatus.Connected;
                            // Bytes 3 to 6 each hold two 4-bit values, low nibble first, giving
                            // eight values named sr1bit1 to sr4bit2.
                            byte[] response = new byte[4];
                            Array.Copy(sensor_data_buffer, 3, response, 0, response.Length);
                            
                            int ignoreData = 0b0000_1111;

                            int sr1bit1 = response[0] & ignoreData;
                            int sr1bit2 = (response[0] >> 4) & ignoreData;
                            int sr2bit1 = response[1] & ignoreData;
                            int sr2bit2 = (response[1] >> 4) & ignoreData;
                            int sr3bit1 = response[2] & ignoreData;
                            int sr3bit2 = (response[2] >> 4) & ignoreData;
                            int sr4bit1 = response[3] & ignoreData;
                            int sr4bit2 = (response[3] >> 4) & ignoreData;

                            // checkResult is only logged; the decision below tests the same five
                            // values one by one. sr3bit1, sr4bit1 and sr4bit2 are logged but not
                            // checked.
                            int checkResult = sr1bit1 & sr1bit2 & sr2bit1 & sr2bit2 & sr3bit2;

                            MoxiManager.SendLog(String.Format("CS : {0}, {1}, {2}, {3}", response[0], response[1], response[2], response[3]));
                            MoxiManager.SendLog(String.Format("CheckSensor : r = {0}\n a1 = {1}, b1 = {2}, a2 = {3}, b2 = {4}, a3 = {5}, b3 = {6}, a4 = {7}, b4 = {8}", checkResult, sr1bit1, sr1bit2, sr2bit1, sr2bit2, sr3bit1, sr3bit2, sr4bit1, sr4bit2));
                            enable = false;
                            // The check passes only when all five tested values equal 1, e.g.
                            // response bytes 0x11, 0x11 and 0x10; then the startup chain moves on.
                            if (sr1bit1 != 1 || sr1bit2 != 1 || sr2bit1 != 1 || sr2bit2 != 1 || sr3bit2 != 1)
                            {
                                isThreadRunning = false;
                                int checkFail = 0;
                                int disConnect = 0;
                                // For each failing value, bit 0 clear sets its bit in checkFail
                                // and bit 3 set sets it in disConnect, the five values mapping to
                                // 0x01, 0x02, 0x04, 0x08 and 0x20. Example: response[0] = 0x18
                                // gives sr1bit1 = 8, so checkFail gets 1 and disConnect gets 1.
                                int sensor_1_bit1 = 1;
                                int sensor_2_bit2 = 8;
                                if (sr1bit1 != 1)
                                {
                                    if ((sr1bit1 & sensor_1_bit1) == 0)
                                        checkFail |= 1;
                                    if ((sr1bit1 & sensor_2_bit2) != 0)
                                        disConnect |= 1;
                                }
                                if (sr1bit2 != 1)
                                {

                                    if ((sr1bit2 & sensor_1_bit1) == 0)
                                        checkFail |= 2;
                                    if ((sr1bit2 & sensor_2_bit2) != 0)
                                        disConnect |= 2;
                                }
                                if (sr2bit1 != 1)
                                {
                                    if ((sr2bit1 & sensor_1_bit1) == 0)
                                        checkFail |= 4;
                                    if ((sr2bit1 & sensor_2_bit2) != 0)
                                        disConnect |= 4;
                                }
                                if (sr2bit2 != 1)
                                {
                                    if ((sr2bit2 & sensor_1_bit1) == 0)
                                        checkFail |= 8;
                                    if ((sr2bit2 & sensor_2_bit2) != 0)
                                        disConnect |= 8;
                                }
                                if (sr3bit2 != 1)
                                {
                                    if ((sr3bit2 & sensor_1_bit1) == 0)
                                        checkFail |= 0x20;
                                    if ((sr3bit2 & sensor_2_bit2) != 0)
                                        disConnect |= 0x20;
                                }

                                MoxiManager.SendLog(String.Format("CS P: {0}, {1}", checkFail, disConnect));

                                // Any disconnect bit takes precedence and is reported as
                                // Error_DeviceCrash; otherwise the failure is
                                // Error_DeviceSensorCheckFail. Either way the manager turns the
                                // mask into positions for this device type, and the continuation
                                // is not invoked.
                                if (disConnect != 0)
                                {
                                    onUsbAttach(this, false, MoxiEnum.MoxiConnectionCode.Error_DeviceCrash, MoxiManager.Instance.GetSensorPosition(clothingType, (byte)disConnect));
                                }
                                else
                                    onUsbAttach(this, false, MoxiEnum.MoxiConnectionCode.Error_DeviceSensorCheckFail, MoxiManager.Instance.GetSensorPosition(clothingType, (byte)checkFail));
                            }
                            else
                                onStartupProcedureComplete?.Invoke();
                            // Leaves the loop after the first accepted frame; enable was already
                            // cleared above.
                            break;
                        }
                    }
                }
            }
            catch(IOException e)
            {
                // An IOException ends the check without any callback; other errors are logged and
                // reading continues.
                MoxiManager.SendLog("CheckSensor IOException : " + e.StackTrace);
                isThreadRunning = false;
                enable = false;
                break;
            }
            catch (Exception e)
            {
                MoxiManager.SendLog("CheckSensor Fail : " + e.ToString());
            }
        }

        MoxiManager.SendLog("CheckSensor Finish");
        isThreadRunning = false;
    }

    /// <summary>
    /// Waits for a 5-byte acknowledgement frame. The success code ends quietly; any other code goes
    /// to onDeviceError. Reading gives up after 50 reads that throw. Whatever the outcome,
    /// onChangeDeviceSettingFinish then receives a freshly constructed DeviceSetting, after
    /// isThreadRunning is cleared so the callback can send another command.
    /// </summary>
    private void SerialThreadDataReceiveDeviceSettingV2()
    {
        MoxiManager.SendLog("SerialThreadDataReceiveDeviceSetting");
        MoxiSdk.Model.DeviceSetting deviceSetting = new MoxiSdk.Model.DeviceSetting();

        int bufferCount = 0;

        byte[] data = new byte[BUFFER_SIZE_ERROR_MESSAGE];      

        int timeout = 0;

        while (enable && timeout < 50)
        {
            try
            {
                if (bufferCount == 0)
                {
                    // While hunting, bytes other than the start marker are skipped and do not
                    // count toward the 50-read limit.
                    usbDevice.Read(data, 0, 1);
                    if (data[0] != ErrorPacketStart)
                        continue;
                    bufferCount++;
                }
                else if (bufferCount == 1)
                {
                    // The length byte lands directly in data[1] and must equal 5 to continue.
                    usbDevice.Read(data, 1, 1);

                    byte readData = data[1];

                    if (readData == data.Length)
                    {
                        data[1] = readData;
                        bufferCount++;
                    }
                    else
                    {
                        bufferCount = 0;
                    }
                }
                else
                {
                    bufferCount += usbDevice.Read(data, bufferCount, data.Length - bufferCount);

                    if (bufferCount >= data.Length)
                    {
                        MoxiManager.SendLog("2-" + Get16Format(data) + "-");

                        bufferCount = 0;

                        if (data.First() == ErrorPacketStart && data.Last() == ErrorPacketTail)
                        {
                            MoxiEnum.MoxiErrorCode result = (MoxiEnum.MoxiErrorCode)data[2];

                            if (result == MoxiEnum.MoxiErrorCode.NoErrorAndCommandCompleted)
                            {
                                timeout = 0;
                                enable = false;
                            }
                            else
                            {
                                MoxiManager.SendLog("SerialThreadDataReceiveDeviceSettingV2 onDeviceError");
                                onDeviceError?.Invoke(clothingType, result, data[3]);
                                enable = false;
                            }
                        }
                        else
                        {
                            // A frame with the wrong markers is discarded and hunting starts
                            // again.
                            Array.Clear(data, 0, data.Count());
                        }
                    }
                }
            }
            catch
            {
                timeout++;
            }
        }

        isThreadRunning = false;
        onChangeDeviceSettingFinish?.Invoke(deviceSetting);
    }
    /// <summary>
    /// Runs the update sequence. Unless fwVersion already contains BootloaderVersion, it first
    /// waits for the device to answer the update command with a 5-byte acknowledgement or an 8-byte
    /// notify frame. A success code, or a notify frame whose byte 2 is 0xDF, closes the port; an
    /// error code is reported and the thread returns without flashing. After 50 failed reads the
    /// port is closed too. It then waits 5 seconds and reopens the port before flashing.
    /// </summary>
    private void SerialThreadDataReceiveUpdateDeviceV2()
    {
        MoxiManager.SendLog("SerialThreadDataReceiveUpdateDevice " + fwVersion + " " + enable);

        status = MoxiEnum.DeviceStatus.Updating;

        if (!fwVersion.Contains(BootloaderVersion))
        {
            int bufferCount = 0;

            byte[] firstReadData = new byte[1];

            bool isRunning = true;
            int timeout = 0;

            while(isRunning && timeout < 50)
            {
                try
                {
                    if (bufferCount == 0)
                    {
                        usbDevice.Read(firstReadData, 0, 1);
                        byte readData = firstReadData[0];

                        //Error notify
                        if (readData == ErrorPacketStart)
                        {
                            // The one-byte array is replaced by one sized for the frame type, and
                            // it is reused across frames until the next start byte replaces it.
                            firstReadData = new byte[BUFFER_SIZE_ERROR_MESSAGE];
                            firstReadData[0] = readData;
                            bufferCount++;
                        }
                        else if (readData == PacketStart)
                        {
                            firstReadData = new byte[BUFFER_SIZE_NOTIFY_MESSAGE];
                            firstReadData[0] = readData;
                            bufferCount++;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    //Recv length byte.
                    else if (bufferCount == 1)
                    {
                        usbDevice.Read(firstReadData, 1, 1);

                        byte readData = firstReadData[1];

                        if (readData == firstReadData.Length)
                        {
                            firstReadData[1] = readData;
                            bufferCount++;
                        }
                        else
                        {
                            bufferCount = 0;
                        }
                    }
                    //Recv total data
                    else
                    {
                        // Read may return part of the frame; the counter accumulates until the
                        // chosen size is reached.
                        bufferCount += usbDevice.Read(firstReadData, bufferCount, (firstReadData.Length - bufferCount));

                        if (bufferCount >= firstReadData.Length)
                        {
                            MoxiManager.SendLog("2-" + Get16Format(firstReadData) + "-");

                            bufferCount = 0;
                            //START_ERROR + Length + ERROR_CODE + EndError
                            if (firstReadData.First() == ErrorPacketStart && firstReadData.Last() == ErrorPacketTail)
                            {
                                MoxiEnum.MoxiErrorCode result = (MoxiEnum.MoxiErrorCode)firstReadData[2];

                                // Success closes the port and leaves the loop for the reconnect
                                // below.
                                if (result == MoxiEnum.MoxiErrorCode.NoErrorAndCommandCompleted)
                                {
                                    timeout = 0;
                                    isRunning = false;
                                    Close();
                                }
                                else
                                {
                                    isThreadRunning = false;
                                    onDeviceError?.Invoke(clothingType, result, firstReadData[3]);
                                    isRunning = false;                             
                                    return;
                                }
                            }
                            else if (firstReadData.First() == PacketStart && firstReadData.Last() == PacketTail)
                            {
                                if(firstReadData[2] == 0xDF)
                                {
                                    isRunning = false;
                                    Close();
                                }
                            }
                            else
                            {
                                Array.Clear(firstReadData, 0, firstReadData.Count());
                            }
                        }
                    }
                }
                catch
                {
                    timeout++;
                }
            }

            // isRunning is still true here only when the loop stopped after 50 failed reads.
            if (isRunning)
            {
                Close();   // no acknowledgement: the port is still held
            }
            // Waits 5 seconds, then retries Open every 100 ms. isUpdateDeviceReconnect makes Open
            // skip startup, so no reader is started and this thread continues with flashing.
            Thread.Sleep(5000);
            MoxiManager.SendLog("FWUpdateThread");

            isUpdateDeviceReconnect = true;
            while (!Open(ComPort))
            {
                Thread.Sleep(100);
            }
        }
            
        // With no file path the device has only been restarted, and status stays Updating.
        if (updateFIlePath != "")
            UpdateDevice(updateFIlePath);
    }

    /// <summary>
    /// Waits for one 5-byte acknowledgement, giving up after 1000 reads that throw. When the loop
    /// ends any other way, the code in byte 2 and detail in byte 3 go to onDeviceError, the success
    /// code included, and the success code also advances the startup chain. Giving up reports
    /// CommandFail with detail 0.
    /// </summary>
    private void SerialThreadDataReceiveDeviceErrorMessage()
    {
        MoxiManager.SendLog("Receive device error message");
        int bufferCount = 0;

        byte[] data = new byte[BUFFER_SIZE_ERROR_MESSAGE];

        int timeout = 0;

        while (timeout < 1000 && enable)
        {
            try
            {
                if(bufferCount == 0)
                {
                    usbDevice.Read(data, 0, 1);
                    if (data[0] != ErrorPacketStart)
                        continue;
                    bufferCount++;
                }
                else if (bufferCount == 1)
                {
                    usbDevice.Read(data, 1, 1);

                    byte readData = data[1];

                    if (readData == data.Length)
                    {
                        data[1] = readData;
                        bufferCount++;
                    }
                    else
                    {
                        bufferCount = 0;
                    }
                }
                else
                {
                    bufferCount += usbDevice.Read(data, bufferCount, (BUFFER_SIZE_ERROR_MESSAGE - bufferCount));

                    if (bufferCount >= BUFFER_SIZE_ERROR_MESSAGE)
                    {
                        bufferCount = 0;

                        if (data.First() == ErrorPacketStart && data.Last() == ErrorPacketTail)
                        {
                            // Any well-formed acknowledgement ends the wait whatever its code; the
                            // code is read after the loop.
                            enable = false;
                        }
                        else
                        {
                            Array.Clear(data, 0, data.Count());
                        }
                    }
                }
            }
            catch
            {
                timeout++;
            }
        }

        // Cleared before the callbacks, since the continuation may send the next command and wait
        // on this flag.
        isThreadRunning = false;

        if(timeout < 1000)
        {
            var ixrobexErrorType = (MoxiEnum.MoxiErrorCode)data[2];

            MoxiManager.SendLog("IxrobexErrorType " + ixrobexErrorType);
        
            onDeviceError?.Invoke(clothingType, ixrobexErrorType, data[3]);
            if(ixrobexErrorType == MoxiEnum.MoxiErrorCode.NoErrorAndCommandCompleted)
                onStartupProcedureComplete?.Invoke();
        }
        else
        {
            MoxiManager.SendLog("Time out fail");
            onDeviceError?.Invoke(clothingType, MoxiEnum.MoxiErrorCode.CommandFail, 0);
        }
    }

    /// <summary>
    /// Waits for a 5-byte acknowledgement, logging each stage in hex. Success advances the startup
    /// chain and an error code goes to onDeviceError. After 40 reads that throw, the chain advances
    /// anyway, so a silent device does not stall startup.
    /// </summary>
    private void SerialThreadDataReceiveStartup()
    {
        MoxiManager.SendLog("Device startup");
        int bufferCount = 0;

        byte[] Data = new byte[BUFFER_SIZE_ERROR_MESSAGE];

        bool isRunning = true;
        int timeout = 0;
        while (isRunning && enable && timeout < 40)
        {
            try
            {
                if (bufferCount == 0)
                {
                    usbDevice.Read(Data, 0, 1);
                    byte readData = Data[0];
                    MoxiManager.SendLog("0-" + Get16Format(Data) + "-");
                    if (readData != ErrorPacketStart)
                        continue;
                    bufferCount++;
                }
                else if (bufferCount == 1)
                {
                    usbDevice.Read(Data, 1, 1);
                    byte readData = Data[1];
                    MoxiManager.SendLog("1-" + Get16Format(Data) + "-");
                    if (readData == Data.Length)
                    {
                        Data[1] = readData;
                        bufferCount++;
                    }
                    else
                    {
                        bufferCount = 0;
                    }
                }
                else
                {
                    bufferCount += usbDevice.Read(Data, bufferCount, (BUFFER_SIZE_ERROR_MESSAGE - bufferCount));
                    if (bufferCount >= BUFFER_SIZE_ERROR_MESSAGE)
                    {
                        MoxiManager.SendLog("2-" + Get16Format(Data) + "-");
                        bufferCount = 0;

                        if (Data.First() == ErrorPacketStart && Data.Last() == ErrorPacketTail)
                        {
                            var ixrobexErrorType = (MoxiEnum.MoxiErrorCode)Data[2];

                            if (ixrobexErrorType == MoxiEnum.MoxiErrorCode.NoErrorAndCommandCompleted)
                            {
                                onStartupProcedureComplete?.Invoke();
                                isRunning = false;
                            }
                            else
                            {
                                MoxiManager.SendLog("Device connect error : " + ixrobexErrorType);
                                onDeviceError?.Invoke(clothingType, ixrobexErrorType, Data[3]);
                                isRunning = false;
                            }
                        }
                        else
                        {
                            Array.Clear(Data, 0, Data.Count());
                        }
                    }
                }
            }
            catch
            {
                timeout++;
            }
        }

        isThreadRunning = false;

        if(timeout >= 40)
        {
            onStartupProcedureComplete?.Invoke();
        }
    }
    /// <summary>
    /// Collects 102-byte frames into the shared buffer without checking the length byte. After each
    /// read, a first byte other than PacketStart discards everything collected; a full buffer
    /// resets the counter, and a counter of 0 with both markers in place delivers the buffer.
    /// Example: a read of 60 bytes starting FE, then one of 42, reaches 102 and delivers if the
    /// last byte is EF.
    /// </summary>
    private void SerialThreadDataReceiveRawDataJMEXFormat()
    {
        int bufferCount = 0;

        while (enable)
        {
            try
            {
                bufferCount += usbDevice.Read(sensor_data_buffer, bufferCount, (BUFFER_SIZE - bufferCount));

                if (sensor_data_buffer[0] != PacketStart)
                {
                    bufferCount = 0;
                }
                else if (bufferCount >= BUFFER_SIZE)
                {
                    bufferCount = 0;
                }
            }
            catch (ThreadAbortException abort)
            {
                // Abort and IOException end the loop; IOException also reports SensorDisconnect
                // with detail 0x2F and closes the device.
                MoxiManager.SendLog(string.Format("{0} RawData Abort", clothingType));
                enable = false;
            }
            catch (IOException io)
            {
                MoxiManager.SendLog(string.Format("{0} RawMotion ", clothingType) + io.ToString());
                enable = false;
                onDeviceError?.Invoke(clothingType, MoxiEnum.MoxiErrorCode.SensorDisconnect, 0x2F);
                Close();
            }
            catch (Exception e)
            {
                MoxiManager.SendLog(e.ToString());
                continue;   // nothing new was read
            }

            // bufferCount is 0 both after a full frame and after a discard; a discarded buffer
            // fails the first marker check, so only full frames are delivered.
            if (sensor_data_buffer[0] == PacketStart && sensor_data_buffer[BUFFER_SIZE -1] == PacketTail && (bufferCount == 0))
            {
                onReceivedRawData?.Invoke(clothingType, sensor_data_buffer);
            }
        }

        isThreadRunning = false;
    }

    /// <summary>
    /// Same scheme as the raw-data reader, with 192-byte frames delivered to onReceivedSensorData;
    /// the next read refills the buffer, so a callback must copy what it keeps.
    /// </summary>
    private void SerialThreadDataReceiveCalibrationRawData()
    {
        int bufferCount = 0;

        while (enable)
        {
            try
            {
                bufferCount += usbDevice.Read(sensor_data_buffer, bufferCount, (BUFFER_SIZE - bufferCount));

                if (sensor_data_buffer[0] != PacketStart)
                {
                    bufferCount = 0;
                }
                else if (bufferCount >= BUFFER_SIZE)
                {
                    bufferCount = 0;
                }
            }
            catch (ThreadAbortException abort)
            {
                MoxiManager.SendLog(string.Format("{0} SensorData Abort", clothingType));
                enable = false;
            }
            catch (IOException io)
            {
                MoxiManager.SendLog(string.Format("{0} RawMotion ", clothingType) + io.ToString());
                enable = false;
                onDeviceError?.Invoke(clothingType, MoxiEnum.MoxiErrorCode.SensorDisconnect, 0x2F);
                Close();
            }
            catch (Exception e)
            {
                MoxiManager.SendLog(e.ToString());
                continue;   // nothing new was read
            }

            if (sensor_data_buffer[0] == PacketStart && sensor_data_buffer[BUFFER_SIZE - 1] == PacketTail && (bufferCount == 0))
            {
                onReceivedSensorData?.Invoke(clothingType, sensor_data_buffer);
            }
        }

        isThreadRunning = false;
    }
    
    /// <summary>
    /// Closes the writer if one is set and drops the reference, so a second call does nothing.
    /// </summary>
    internal void CloseStreamWriter()
    {
        if(sw != null)
        {
            sw.Close();
            sw = null;
        }
    }

    /// <summary>
    /// Formats each byte as uppercase hex without zero padding, each followed by a space; for
    /// example the bytes 1E 05 give "1E 5 ".
    /// </summary>
    private string Get16Format(byte[] array)
    {
        string returnString = "";
        foreach(byte data in array)
        {
            returnString += string.Format("{0:X} ", data);
        }
        return returnString;
    }
}
