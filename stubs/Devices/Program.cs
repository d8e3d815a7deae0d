// Stand-in devices and servers for the drivers and senders, all on 127.0.0.1.
// Each device file registers itself in Devices with a [ModuleInitializer]: name, default port, and
// the method that serves it. With no arguments every device starts on its default port; arguments
// name=port start only the devices named, on the ports given, e.g. "modbus=15020".
using System.Collections.Concurrent;

namespace Devices
{
    public static class Program
    {
        public static readonly ConcurrentDictionary<string, (int Port, Action<int> Serve)> Devices = new();

        public static void Main(string[] args)
        {
            var ports = new Dictionary<string, int>();
            foreach (string a in args)
            {
                string[] kv = a.Split('=');
                if (kv.Length == 2) ports[kv[0]] = int.Parse(kv[1]);
            }
            foreach (var d in Devices.OrderBy(x => x.Key).Where(x => ports.Count == 0 || ports.ContainsKey(x.Key)))
            {
                int port = ports.TryGetValue(d.Key, out int p) ? p : d.Value.Port;
                var serve = d.Value.Serve;
                new Thread(() => serve(port)) { IsBackground = true }.Start();
                Console.WriteLine($"{d.Key} on 127.0.0.1:{port}");
            }
            Thread.Sleep(Timeout.Infinite);
        }

        // Serves HTTP on 127.0.0.1:port, one request at a time; answer gives the status and the JSON reply.
        public static void ServeHttp(int port, Func<System.Net.HttpListenerRequest, (int Status, string Reply)> answer)
        {
            var listener = new System.Net.HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            while (true)
            {
                var ctx = listener.GetContext();
                var (status, reply) = answer(ctx.Request);
                byte[] b = System.Text.Encoding.UTF8.GetBytes(reply);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(b);
                ctx.Response.Close();
            }
        }

        // Accepts connections on 127.0.0.1:port and serves each on a thread of its own.
        public static void Listen(int port, Action<System.Net.Sockets.TcpClient> session)
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
            listener.Start();
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => session(client)) { IsBackground = true }.Start();
            }
        }
    }
}
