// Stands in for the raw byte device TxRx talks to, over TCP or, through socat, a serial line
// (default port 15023): it answers each request with the bytes it received.
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Devices
{
    static class RawDevice
    {
        [ModuleInitializer]
        internal static void Register() => Program.Devices["raw"] = (15023, Serve);

        static void Serve(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() =>
                {
                    using (client)
                    {
                        var s = client.GetStream();
                        byte[] rx = new byte[1024];
                        int n;
                        try
                        {
                            while ((n = s.Read(rx)) > 0)
                            {
                                Console.WriteLine("raw <- " + BitConverter.ToString(rx, 0, n) + " \"" + System.Text.Encoding.ASCII.GetString(rx, 0, n) + "\"");
                                s.Write(rx, 0, n);
                            }
                        }
                        catch (IOException) { }
                    }
                }) { IsBackground = true }.Start();
            }
        }
    }
}
