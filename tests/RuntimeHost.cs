using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the built runtime (Runtime) on a project folder of the test's own, as the README's start
// command does, and reads the tags back through the web publisher's tag JSON.
public sealed class RuntimeHost : IDisposable
{
    public static readonly string Root = FindRoot();
    public readonly string Dir;
    public readonly int WebPort = FreePort();
    readonly Process process;
    readonly StringBuilder output = new();
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(10) };

    // tags and tasks are the inner XML of <tags> and <tasks>; the publisher on WebPort is added,
    // with security off unless runtime (the inner XML of <runtime>) switches it on.
    public RuntimeHost(string tags, string tasks, string runtime = "", string dir = null)
    {
        Dir = dir ?? Directory.CreateTempSubdirectory("rt").FullName;
        Directory.CreateDirectory(Path.Combine(Dir, "www"));
        File.WriteAllText(Path.Combine(Dir, "project.xml"),
            $"<project><runtime>{runtime}</runtime><tags>{tags}</tags><tasks>{tasks}" +
            $"<task class=\"WebPublisher.Publisher\">www/,{WebPort}</task></tasks></project>");
        process = Start(output, "Runtime", "Runtime", Dir);
        WaitFor(() => { try { using var c = new TcpClient("127.0.0.1", WebPort); return true; } catch { return false; } }, 20000);
    }

    public string Output { get { lock (output) return output.ToString(); } }

    public JsonElement Json(params string[] tags) => JsonDocument.Parse(Get("/" + string.Join("-", tags) + ".json")).RootElement;

    public string Get(string path) => http.GetStringAsync($"http://127.0.0.1:{WebPort}{path}").Result;

    public void Dispose()
    {
        try { process.Kill(true); process.WaitForExit(); } catch { }
    }

    public static Process Start(StringBuilder output, string folder, string name, params string[] args)
    {
        string cfg = AppContext.BaseDirectory.Contains("Release") ? "Release" : "Debug";
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(Root, folder, "bin", cfg, "net10.0", name + ".dll"));
        foreach (string a in args) psi.ArgumentList.Add(a);
        var p = Process.Start(psi);
        p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Polls until the condition holds; fails the test with the last exception when it never does.
    public static void WaitFor(Func<bool> condition, int ms = 10000)
    {
        Exception last = null;
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            try { if (condition()) return; last = null; } catch (Exception e) { last = e; }
            Thread.Sleep(100);
        }
        throw new Xunit.Sdk.XunitException("condition not met in " + ms + " ms" + (last != null ? ": " + last.Message : ""));
    }

    static string FindRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "Plant.sln"))) d = d.Parent;
        return d.FullName;
    }
}

// The stand-in devices (stubs/Devices), each on a free port of its own.
public sealed class DevicesHost : IDisposable
{
    public readonly Dictionary<string, int> Ports = new();
    readonly Process process;
    readonly StringBuilder output = new();

    public DevicesHost(params string[] devices)
    {
        foreach (string d in devices) Ports[d] = RuntimeHost.FreePort();
        process = RuntimeHost.Start(output, "stubs/Devices", "Devices", Ports.Select(p => p.Key + "=" + p.Value).ToArray());
        foreach (int port in Ports.Values)
            RuntimeHost.WaitFor(() => { try { using var c = new TcpClient("127.0.0.1", port); return true; } catch { return false; } }, 20000);
    }

    public string Output { get { lock (output) return output.ToString(); } }

    public void Dispose()
    {
        try { process.Kill(true); process.WaitForExit(); } catch { }
    }
}
