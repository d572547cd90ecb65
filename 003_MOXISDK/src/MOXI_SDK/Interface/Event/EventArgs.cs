/*
 * Payloads for the SDK's internal events. Each derives from EventArgs and carries only public
 * fields, which the raiser fills and handlers read, with no logic and no defaults beyond those of
 * the field types.
 */
using System;

namespace MoxiSdkW
{
    internal class ConnectionUpdateEventArgs : EventArgs
    {
        public ConnectionStatus Status;
    }

    internal class DataReceivedEventArgs : EventArgs
    {
        public MoxiType Type;
        /// <summary>
        /// An array field holds a reference, so handlers see the raiser's own array, not a copy.
        /// </summary>
        public byte[] Data;
    }

    internal class ErrorTypeEventArgs : EventArgs
    {
        public MoxiType Type;
        public MoxiError Error;
        public byte Data;
    }

    internal class LinkStateEventArgs : EventArgs
    {
        public MoxiEnum.DeviceLinkStatus LinkStatus;
    }

    internal class MotiLinkEventArgs : EventArgs
    {
        public byte[] MotiLink;
    }

    internal class MoxiConnectionUpdateEventArgs : EventArgs
    {
        public MoxiEnum.MoxiConnectionCode Code;
        public MoxiEnum.MoxiPosition[] Positions;
    }

    internal class SettingTypeEventArgs : EventArgs
    {
        public MoxiSdk.Model.DeviceSetting Setting;
    }

    internal class CalibrationStatusUpdateEventArgs : EventArgs
    {
        public MoxiType Type;
        public int Step;
        public byte[] Data;
    }
}
