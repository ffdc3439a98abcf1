/*
 * Stands in for the LibUsbDotNet package, which no registry here serves. A device is reached through
 * the bus folder (USB_BUS_DIR, else usb-bus in the temporary folder): a plugged device is a Unix
 * domain socket named after its IDs in lowercase hex, vendor then product, such as ffff-1501.
 * Opening a device connects to its socket, and both endpoints use that one connection.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public class UsbDevice
    {
        readonly Socket socket;

        UsbDevice(Socket socket)
        {
            this.socket = socket;
        }

        internal static string PastaBarramento()
        {
            var pasta = Environment.GetEnvironmentVariable("USB_BUS_DIR") ?? Path.Combine(Path.GetTempPath(), "usb-bus");
            Directory.CreateDirectory(pasta);
            return pasta;
        }

        /// <summary>
        /// Returns null when no socket has the finder's name or its connection is refused.
        /// </summary>
        public static UsbDevice OpenUsbDevice(UsbDeviceFinder finder)
        {
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try
            {
                socket.Connect(new UnixDomainSocketEndPoint(Path.Combine(PastaBarramento(), $"{finder.Vid:x4}-{finder.Pid:x4}")));
            }
            catch (SocketException)
            {
                socket.Dispose();
                return null;
            }
            return new UsbDevice(socket);
        }

        /// <summary>
        /// The bus holds nothing beyond each device's own connection, which Close frees.
        /// </summary>
        public static void Exit()
        {
        }

        public bool IsOpen => socket.Connected;

        public void Close()
        {
            socket.Close();
        }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID) => new UsbEndpointReader(socket);

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID) => new UsbEndpointWriter(socket);
    }

    public abstract class UsbEndpointBase
    {
        internal readonly Socket socket;

        internal UsbEndpointBase(Socket socket)
        {
            this.socket = socket;
        }

        /// <summary>
        /// Every endpoint of a bus device has 64-byte packets.
        /// </summary>
        public UsbEndpointInfo EndpointInfo { get; } = new UsbEndpointInfo();

        /// <summary>
        /// One send or one receive of at most count bytes within timeout milliseconds.
        /// </summary>
        public ErrorCode Transfer(byte[] buffer, int offset, int count, int timeout, out int transferLength)
        {
            transferLength = 0;
            try
            {
                transferLength = Move(buffer, offset, count, timeout);
                return ErrorCode.None;
            }
            catch (SocketException ex)
            {
                return ex.SocketErrorCode == SocketError.TimedOut ? ErrorCode.IoTimedOut : ErrorCode.IoError;
            }
        }

        internal abstract int Move(byte[] buffer, int offset, int count, int timeout);
    }

    public class UsbEndpointReader : UsbEndpointBase
    {
        internal UsbEndpointReader(Socket socket) : base(socket) { }

        internal override int Move(byte[] buffer, int offset, int count, int timeout)
        {
            socket.ReceiveTimeout = timeout;
            return socket.Receive(buffer, offset, count, SocketFlags.None);
        }
    }

    public class UsbEndpointWriter : UsbEndpointBase
    {
        internal UsbEndpointWriter(Socket socket) : base(socket) { }

        internal override int Move(byte[] buffer, int offset, int count, int timeout)
        {
            socket.SendTimeout = timeout;
            return socket.Send(buffer, offset, count, SocketFlags.None);
        }

        /// <summary>
        /// Sends count bytes from unmanaged memory; a zero-length transfer sends nothing.
        /// </summary>
        public ErrorCode Transfer(IntPtr buffer, int offset, int count, int timeout, out int transferLength)
        {
            var bytes = new byte[count];
            if (count > 0) Marshal.Copy(buffer + offset, bytes, 0, count);
            return Transfer(bytes, 0, count, timeout, out transferLength);
        }
    }

    public class UsbEndpointInfo
    {
        public UsbEndpointDescriptor Descriptor { get; } = new UsbEndpointDescriptor();
    }

    public class UsbEndpointDescriptor
    {
        public int MaxPacketSize => 64;
    }
}
