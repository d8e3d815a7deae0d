using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using Xunit;
using static AlarmTests;

// EMailClient started by the runtime from its own task entry, fed by a TaskMessage, against Debian's
// SMTP server (python3-aiosmtpd). Each pass of the client waits 10 s and a send another 10 s.
public class EMailTests
{
    // The first mail goes to the port in the port tag, where nothing listens: 6. The reset tag, set
    // meanwhile with the SMTP server's port in the port tag, reloads the settings; the next mail is
    // delivered: 0.
    [Fact]
    public void StatusAfterRefusedAndDeliveredMailAndResetReloadsSettings()
    {
        using var smtp = new SmtpServer();
        using var rt = new RuntimeHost(Int("go") + Int("done") + Int("err") + Int("merr", -1) + Int("MailPort", RuntimeHost.FreePort()) +
            Int("MailReset") + Str("Msg", "Pump 1 stopped"),
            "<task class=\"EMailClient.Client\" error=\"merr\">127.0.0.1\t$MailPort\t0\t\t\t0\tplant@example.com\t5000\t$MailReset</task>" +
            MessageTests.Message("done", "err", NoChannels.Replace("<mailen>0</mailen><mailaddress>", "<mailen>1</mailen><mailaddress>op@example.com")));
        Scan(rt, "done", 1, $"MailPort={smtp.Port}&MailReset=1");
        RuntimeHost.WaitFor(() => rt.Json("merr", "MailReset") is var j && j.GetProperty("merr").GetInt32() == 6 && j.GetProperty("MailReset").GetInt32() == 0, 30000);
        Assert.DoesNotContain("MESSAGE FOLLOWS", smtp.Output);
        Scan(rt, "done", 2, "Msg=Tank+full");
        RuntimeHost.WaitFor(() => rt.Json("merr").GetProperty("merr").GetInt32() == 0, 30000);
        Assert.Contains("From: plant@example.com", smtp.Output);
        Assert.Contains("To: op@example.com", smtp.Output);
        Assert.Contains("Subject: Tank full", smtp.Output);
        Assert.Contains("Op -> Shift P Tank full s1 s2", smtp.Output);
        Assert.DoesNotContain("Pump", smtp.Output);
    }

    // Parameters short of nine fields leave the port empty; the status is still published.
    [Fact]
    public void StatusPublishedWhenParametersAreShort()
    {
        using var rt = new RuntimeHost(Int("merr", -1), "<task class=\"EMailClient.Client\" error=\"merr\">127.0.0.1</task>");
        RuntimeHost.WaitFor(() => rt.Json("merr").GetProperty("merr").GetInt32() > 0);
    }
}

// Debian's SMTP server (python3-aiosmtpd) on a free port of its own; it prints every message it receives.
public sealed class SmtpServer : IDisposable
{
    public readonly int Port = RuntimeHost.FreePort();
    readonly Process process;
    readonly StringBuilder output = new();

    public SmtpServer()
    {
        var psi = new ProcessStartInfo(File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in new[] { "-u", "-m", "aiosmtpd", "-n", "-l", "127.0.0.1:" + Port }) psi.ArgumentList.Add(a);
        process = Process.Start(psi);
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        RuntimeHost.WaitFor(() => { try { using var c = new TcpClient("127.0.0.1", Port); return true; } catch { return false; } }, 20000);
    }

    public string Output { get { lock (output) return output.ToString(); } }

    public void Dispose()
    {
        try { process.Kill(true); process.WaitForExit(); } catch { }
    }
}
