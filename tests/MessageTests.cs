using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;
using static AlarmTests;

// TaskMessage in the running program, its text from the tag Msg, sent through the four senders.
public class MessageTests
{
    public static string Message(string compl, string error, string channels, string suffix1 = "<suffix1>s1</suffix1>") =>
        $"<task class=\"TaskMessage.Message\" compl=\"{compl}\" exec=\"go\" error=\"{error}\"><name>Shift log</name><show>1</show><save>1</save>" +
        $"{channels}<message>$Msg</message><prefix>P</prefix>{suffix1}<suffix2>s2</suffix2><user>Op</user><recipient>Shift</recipient></task>";

    static string[] List(JsonElement j, string name) => j.GetProperty(name).EnumerateArray().Select(e => e.GetString()).ToArray();

    // An empty text is shown and saved but sent nowhere: the senders send in order, so the one message
    // each server gets, after the empty one was given, is the real one.
    [Fact]
    public void MessageShownSavedAndSentOnEveryChannel()
    {
        using var smtp = new SmtpServer();
        using var dev = new DevicesHost("telegram", "max", "soap");
        using var rt = new RuntimeHost(Int("go") + Int("done") + Int("err", -1) + Str("Msg") + Senders.Tags,
            Senders.Tasks(smtp.Port, dev) + Message("done", "err", AllChannels));
        Scan(rt, "done", 1, "Msg=");
        Scan(rt, "done", 2, "Msg=Pump+1+stopped");
        Assert.Equal(0, rt.Json("err").GetProperty("err").GetInt32());
        foreach (var j in new[] { rt.Get("/system.messages.online.json"), rt.Get($"/system.messages.hst-{Days}.json") }.Select(s => JsonDocument.Parse(s).RootElement))
        {
            Assert.Equal(new[] { "", "Pump 1 stopped" }, List(j, "text"));
            Assert.Equal(new[] { "Shift log", "Shift log" }, List(j, "id"));
            Assert.Equal(new[] { "Op", "Op" }, List(j, "user"));
            Assert.Equal(new[] { "Shift", "Shift" }, List(j, "recipient"));
            Assert.Equal(new[] { "s1", "s1" }, List(j, "suffix1"));
        }
        string text = "Op -> Shift P Pump 1 stopped s1 s2";
        RuntimeHost.WaitFor(() => dev.Output.Contains("chat=1001") && dev.Output.Contains("chat=2002") && dev.Output.Contains("ADDR="));
        Assert.Contains("telegram: message 1 bot=123:abc chat=1001 text=" + text, dev.Output);
        Assert.Contains("max: message 1 chat=2002 text=" + text, dev.Output);
        Assert.Contains("ADDR=+79001112233 MSG=" + text, dev.Output);
        RuntimeHost.WaitFor(() => smtp.Output.Contains("END MESSAGE"), 30000);
        Assert.Contains("Subject: Pump 1 stopped", smtp.Output);
        Assert.Contains(text, smtp.Output);
        Thread.Sleep(1500);
        Assert.Equal(3, Regex.Matches(dev.Output, "telegram: message|max: message|soap: SMS").Count);
        Assert.Single(Regex.Matches(smtp.Output, "MESSAGE FOLLOWS"));
        RuntimeHost.WaitFor(() => Senders.Errors(rt) == "0,0,0,0", 15000);
    }

    // Senders whose servers do not answer write their codes (Telegram and MAX 6, SMS 1001); a
    // message task without <suffix1> writes 121 and does not start.
    [Fact]
    public void SendersWriteErrorWhenServerDoesNotAnswer()
    {
        using var rt = new RuntimeHost(Int("go") + Int("done") + Int("err") + Int("bad") + Int("berr") + Str("Msg", "Tank full") + Senders.Tags,
            Senders.Tasks(RuntimeHost.FreePort(), RuntimeHost.FreePort(), RuntimeHost.FreePort(), RuntimeHost.FreePort()) +
            Message("done", "err", AllChannels) + Message("bad", "berr", AllChannels, ""));
        RuntimeHost.WaitFor(() => rt.Json("berr").GetProperty("berr").GetInt32() == 121);
        Scan(rt, "done", 1, "Msg=Tank+full");
        RuntimeHost.WaitFor(() => Senders.Errors(rt).EndsWith(",6,6,1001"), 15000);
        Assert.Equal(0, rt.Json("bad").GetProperty("bad").GetInt32());
    }
}
