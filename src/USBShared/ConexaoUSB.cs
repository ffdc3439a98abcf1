/*
 * Sends text commands to one USB device, matched by fixed vendor and product IDs, and returns its
 * decoded reply. It also reports plug-in and removal to a callback the caller supplies. Each
 * EnviaComando call holds a named mutex, opens the device, writes the command, reads one reply and
 * closes the device again, repeating up to three times until the reply contains "200 OK". A static
 * device notifier feeds OnDeviceNotifyEvent, which on arrival sends a firmware query through
 * EnviaComando and reports CONECTADO only if that query succeeds. The device handle, the last
 * reply and the attempt count live in static fields shared by every instance.
 */
using System;
using LibUsbDotNet;
using LibUsbDotNet.DeviceNotify;
using LibUsbDotNet.Main;
using System.Threading;

namespace USBShared
{
    public enum TipoEvento
    {
        DESCONECTADO = 0,
        CONECTADO = 1
    }

    public class ConexaoUSB
    {
        /// <summary>
        /// Static, so one notifier serves every instance, and each constructor adds its own handler
        /// to it.
        /// </summary>
        static IDeviceNotifier UsbDeviceNotifier = DeviceNotifier.OpenDeviceNotifier();
        public static DateTime LastDataEventDate = DateTime.Now;

        /// <summary>
        /// Each reply is read into this buffer in one transfer, and only the first bytesRead bytes
        /// are decoded.
        /// </summary>
        byte[] readBuffer = new byte[1000000];

        static String resposta = "";
        /// <summary>
        /// Counts attempts in EnviaComando's retry loop and is reset to 0 on every exit, so the
        /// next call starts from zero.
        /// </summary>
        static int tentativas = 0;

        /// <summary>
        /// The notify handler compares arriving devices against these two IDs, and MyUsbFinder
        /// below is built from them.
        /// </summary>
        public static int VID_PABX = 65535;
        public static int PID_PABX = 5377;

        public static UsbDeviceFinder MyUsbFinder = new UsbDeviceFinder(VID_PABX, PID_PABX);
        public delegate void CallbackDelegate(TipoEvento status);
        public delegate void CallbackDelegateLogger(string log);
        public delegate void CallbackDelegateNotifyBilhete(string buffer);

        private CallbackDelegate callbackNotifyEvent;
        private CallbackDelegateLogger callbackLogger;
        private CallbackDelegateNotifyBilhete callbackBilheteNotify;
        

        public static UsbDevice MyUsbDevice = null;
        public static UsbDevice dispositivoNotify = null;

        private Mutex m;

        public ConexaoUSB(CallbackDelegate callback, CallbackDelegateLogger logger, CallbackDelegateNotifyBilhete billete)
        {
            UsbDeviceNotifier.OnDeviceNotify += OnDeviceNotifyEvent;
            callbackNotifyEvent = callback;
            callbackLogger = logger;
            callbackBilheteNotify = billete;

            // The mutex is named, so every instance, and any other process that opens the same
            // name, shares one lock around device access.
            m = new Mutex(false,"ConexaoUSBGarvania");
        }
        ~ConexaoUSB() {
        }

        public void ReleaseInterface() {
            // Disables the static notifier itself, which stops notifications for all instances,
            // not only this one.
            UsbDeviceNotifier.Enabled = false;
            UsbDeviceNotifier.OnDeviceNotify -= OnDeviceNotifyEvent;
        }

        /// <summary>
        /// Returns the last reply, decoded with the system default encoding. A null or empty
        /// command returns "Comando vazio." at once, without retrying.
        /// </summary>
        public String EnviaComando(String comando)
        {
            // Blocks with no timeout until the mutex is free, and every return path below releases
            // it.
            m.WaitOne();
            ErrorCode ec = ErrorCode.None;
            resposta = "";
            do
            {
                try
                {
                    MyUsbDevice = UsbDevice.OpenUsbDevice(MyUsbFinder);

                    if (MyUsbDevice == null)
                    {
                        throw new Exception("Dispositivo não encontrado.");
                    }

                    // Open endpoints
                    UsbEndpointReader reader = MyUsbDevice.OpenEndpointReader(ReadEndpointID.Ep08);
                    UsbEndpointWriter writer = MyUsbDevice.OpenEndpointWriter(WriteEndpointID.Ep08);

                    if (!string.IsNullOrEmpty(comando))
                    {
                        int bytesWritten;

                        // Write that line to the PABX.
                        byte[] tempdata = System.Text.Encoding.Default.GetBytes(comando);
                        if (writer.Transfer(tempdata, 0, tempdata.Length, 15000, out bytesWritten) != ErrorCode.None) throw new Exception("Submit Async Read Failed.");

                        // When the write length is an exact multiple of the packet size, such as
                        // 128 bytes with 64-byte packets, a zero-length packet follows so the
                        // device can tell the command has ended.
                        if (bytesWritten % writer.EndpointInfo.Descriptor.MaxPacketSize == 0)
                        {
                            if (writer.Transfer(0, 0, 0, 100, out bytesWritten) != ErrorCode.None) throw new Exception("Submit Async Read Failed.");
                        }

                        int bytesRead;

                        // Read from the PABX.
                        if (reader.Transfer(readBuffer, 0, readBuffer.Length, 15000, out bytesRead) != ErrorCode.None) throw new Exception("Submit Async Read Failed.");

                            // Overwrites the shared reply. If a later attempt throws, this earlier
                            // reply is the one that gets returned.
                            resposta = System.Text.Encoding.Default.GetString(readBuffer, 0, bytesRead);
                            callbackLogger.Invoke("Comando: " + comando);
                            callbackLogger.Invoke("Resposta: " + resposta);
                    }
                    else
                    {
                        tentativas = 0;
                        m.ReleaseMutex();
                        return "Comando vazio.";
                    }
                }
                catch (Exception ex)
                {
                    // Failures are only printed. The loop then closes the device and counts the
                    // attempt.
                    Console.WriteLine();
                    Console.WriteLine((ec != ErrorCode.None ? ec + ":" : String.Empty) + ex.Message);
                }
                finally
                {
                    // Runs after every attempt, whether it succeeded or not, so each retry reopens
                    // the device from scratch.
                    if (MyUsbDevice != null)
                    {
                        if (MyUsbDevice.IsOpen)
                        {
                            MyUsbDevice.Close();
                        }
                        MyUsbDevice = null;
                    } 

                    // Free usb resources
                    UsbDevice.Exit();
                    
                }
                // With three failed attempts the counter goes 1, 2, 3 and the loop stops. A reply
                // containing "200 OK" on the first attempt stops it at 1.
                tentativas++;
            } while (!resposta.Contains("200 OK") && (tentativas < 3));
            tentativas = 0;
            m.ReleaseMutex();
            return resposta;
        }

        private void OnRxEndPointData(object sender, EndpointDataEventArgs e)
        {
            // Decodes only the e.Count bytes received and passes them to the callback as text.
            callbackBilheteNotify.Invoke(System.Text.Encoding.Default.GetString(e.Buffer, 0, e.Count));
        }

        /// <summary>
        /// Checks presence by opening the device and closing it again at once, without sending
        /// anything. It holds EnviaComando's named mutex, so a command's device is not touched.
        /// </summary>
        public static bool DispositivoConectado()
        {
            using Mutex mutex = new Mutex(false, "ConexaoUSBGarvania");
            mutex.WaitOne();
            MyUsbDevice = UsbDevice.OpenUsbDevice(MyUsbFinder);

            if (MyUsbDevice == null)
            {
                mutex.ReleaseMutex();
                return false;
            }

            if (MyUsbDevice.IsOpen)
            {
                MyUsbDevice.Close();
            }
            MyUsbDevice = null;

            // Free usb resources
            UsbDevice.Exit();
            mutex.ReleaseMutex();
            return true;
        }

        private void OnDeviceNotifyEvent(object sender, DeviceNotifyEventArgs e)
        {
            // Events without device information are ignored, and so are devices whose IDs differ.
            if (e.Device != null)
            {
                int idP = e.Device.IdProduct;
                int idV = e.Device.IdVendor;
                if (idP == PID_PABX && idV == VID_PABX) {
                    if (e.EventType == EventType.DeviceArrival)
                    {
                        // Arrival alone is not reported as connected. The device must answer this
                        // firmware request with "200 OK" within EnviaComando's three attempts.
                        String cmd = "GET /informacoes/firmware HTTP/1.1\r\n\r\n";
                        String resposta = EnviaComando(cmd);
                        if (!resposta.Contains("200 OK")) {
                            callbackNotifyEvent.Invoke(TipoEvento.DESCONECTADO);
                        } else
                        {
                            callbackNotifyEvent.Invoke(TipoEvento.CONECTADO);
                        }
                    }
                    else if (e.EventType == EventType.DeviceRemoveComplete)
                    {
                        // Removal is reported directly, without contacting the device.
                        callbackNotifyEvent.Invoke(TipoEvento.DESCONECTADO);
                    }
                }
                
            }
        }
    }
}
