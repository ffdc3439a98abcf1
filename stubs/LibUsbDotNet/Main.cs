/*
 * Stands in for the LibUsbDotNet package, which no registry here serves: the values and arguments
 * that UsbDevice and its endpoints take and give.
 */
using System;

namespace LibUsbDotNet.Main
{
    /// <summary>
    /// A transfer's outcome: a timeout or an error is anything but None.
    /// </summary>
    public enum ErrorCode
    {
        None = 0,
        IoTimedOut,
        IoError
    }

    public enum ReadEndpointID : byte
    {
        Ep08 = 0x88
    }

    public enum WriteEndpointID : byte
    {
        Ep08 = 0x08
    }

    public class UsbDeviceFinder
    {
        public UsbDeviceFinder(int vid, int pid)
        {
            Vid = vid;
            Pid = pid;
        }

        public int Vid { get; }
        public int Pid { get; }
    }

    public class EndpointDataEventArgs : EventArgs
    {
        public byte[] Buffer { get; init; }
        public int Count { get; init; }
    }
}
