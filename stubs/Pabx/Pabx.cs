/*
 * The PABX stand-in, a plain stand-in for the device (a device is not rebuilt). It plugs itself into
 * the bus folder (USB_BUS_DIR, else usb-bus in the temporary folder) as a Unix domain socket named
 * after its IDs: bound under a temporary name, listening, then renamed into place. Each receive on a
 * connection is one request: a first line "METHOD PATH HTTP/1.x" gets 200 OK and a body naming the
 * method and path, anything else gets 400 Bad Request. Dispose unplugs it by deleting the socket.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Stubs
{
    public sealed class Pabx : IDisposable
    {
        readonly Socket listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);

        public Pabx(int vid = 0xFFFF, int pid = 0x1501)
        {
            var pasta = Environment.GetEnvironmentVariable("USB_BUS_DIR") ?? Path.Combine(Path.GetTempPath(), "usb-bus");
            Directory.CreateDirectory(pasta);
            Caminho = Path.Combine(pasta, $"{vid:x4}-{pid:x4}");
            var temporario = Path.Combine(pasta, $".{Guid.NewGuid():N}");
            listener.Bind(new UnixDomainSocketEndPoint(temporario));
            listener.Listen();
            File.Move(temporario, Caminho, true);
            Task.Run(Atende);
        }

        public string Caminho { get; }

        async Task Atende()
        {
            try
            {
                while (true)
                {
                    var conexao = await listener.AcceptAsync();
                    _ = Task.Run(() => Responde(conexao));
                }
            }
            catch (Exception)
            {
                // Unplugged: Dispose closed the listener.
            }
        }

        static async Task Responde(Socket conexao)
        {
            using (conexao)
            {
                var buffer = new byte[65536];
                int lidos;
                while ((lidos = await conexao.ReceiveAsync(buffer)) > 0)
                {
                    var linha = Encoding.UTF8.GetString(buffer, 0, lidos).Split('\n')[0].TrimEnd('\r');
                    var pedido = Regex.Match(linha, @"^(\S+) (\S+) HTTP/1\.\d$");
                    var corpo = pedido.Success ? $"{pedido.Groups[1].Value} {pedido.Groups[2].Value}" : "";
                    var resposta = $"HTTP/1.1 {(pedido.Success ? "200 OK" : "400 Bad Request")}\r\nContent-Length: {Encoding.UTF8.GetByteCount(corpo)}\r\n\r\n{corpo}";
                    await conexao.SendAsync(Encoding.UTF8.GetBytes(resposta));
                }
            }
        }

        public void Dispose()
        {
            File.Delete(Caminho);
            listener.Dispose();
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            using var pabx = args.Length == 2 ? new Pabx(Convert.ToInt32(args[0], 16), Convert.ToInt32(args[1], 16)) : new Pabx();
            Console.WriteLine($"PABX conectado em {pabx.Caminho}. Enter, fim da entrada ou Ctrl+C o desconecta.");
            var fim = new TaskCompletionSource();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; fim.TrySetResult(); };
            Task.Run(() => { Console.ReadLine(); fim.TrySetResult(); });
            fim.Task.Wait();
        }
    }
}
