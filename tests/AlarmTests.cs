using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

// TaskAlarm in the running program. Each scan is started by a POST of the HMI page that writes
// the tag values and the exec tag, as an operator's page does; the scan is done when compl counts up.
public class AlarmTests
{
    const string Entry = "<data><tag>${0}</tag><condition>{1}</condition><limit>{2}</limit><activetext>{0} on</activetext><normtext>{0} off</normtext>" +
        "<suffix1>s1</suffix1><suffix2>s2</suffix2><hysteresis>2</hysteresis></data>";

    static string Alarm(string compl, string error, string channels, string data, string show = "<show>1</show><save>1</save>") =>
        $"<task class=\"TaskAlarm.Alarm\" compl=\"{compl}\" exec=\"go\" error=\"{error}\"><name>Plant {compl}</name><total>$Total</total>{show}" +
        channels + "<lasteventtag>$Last</lasteventtag><prefix>P</prefix>" + data + "</task>";

    public const string NoChannels = "<mailen>0</mailen><mailaddress></mailaddress><tlgen>0</tlgen><tlgchat></tlgchat><maxen>0</maxen><maxchat></maxchat><smsen>0</smsen><smsphone></smsphone>";
    public const string AllChannels = "<mailen>1</mailen><mailaddress>op@example.com</mailaddress><tlgen>1</tlgen><tlgchat>1001</tlgchat>" +
        "<maxen>1</maxen><maxchat>2002</maxchat><smsen>1</smsen><smsphone>+79001112233</smsphone>";

    public static string Int(string name, int value = 0) => $"<tag name=\"{name}\" type=\"int\" value=\"{value}\"/>";
    public static string Real(string name, double value = 0) => $"<tag name=\"{name}\" type=\"real\" value=\"{value}\"/>";
    public static string Str(string name, string value = "") => $"<tag name=\"{name}\" type=\"string\" value=\"{value}\"/>";
    public static string Days => $"{DateTime.Today.AddDays(-1):yyyy-MM-dd}-{DateTime.Today.AddDays(1):yyyy-MM-dd}";

    // Writes tags the way an HMI page does: a page naming them, POSTed with the new values.
    public static void Post(RuntimeHost rt, string body)
    {
        File.WriteAllText(Path.Combine(rt.Dir, "www", "set.html"),
            "<html><head></head><body>" + string.Concat(body.Split('&').Select(p => " $" + p.Split('=')[0])) + "</body></html>");
        using var c = new TcpClient("127.0.0.1", rt.WebPort);
        c.GetStream().Write(Encoding.ASCII.GetBytes($"POST /set.html HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: {body.Length}\r\n\r\n{body}"));
        new StreamReader(c.GetStream()).ReadToEnd();
    }

    // Posts the values with exec go=n and waits for the task's compl tag to reach n.
    public static void Scan(RuntimeHost rt, string compl, int n, string body)
    {
        Post(rt, body + "&go=" + n);
        RuntimeHost.WaitFor(() => rt.Json(compl).GetProperty(compl).GetInt32() == n);
    }

    static string[] List(JsonElement j, string name) => j.GetProperty(name).EnumerateArray().Select(e => e.GetString()).ToArray();

    // The five conditions (<, <=, >=, >, ==; the >= limit from a tag), all limits 10 and hysteresis 2:
    // raised once past the limit, kept inside the hysteresis band, cleared past it.
    [Fact]
    public void FiveConditionsRaiseOnceAndClearPastHysteresis()
    {
        string data = string.Format(Entry, "V1", 1, 10) + string.Format(Entry, "V2", 2, 10) + string.Format(Entry, "V3", 3, "$Lim") +
            string.Format(Entry, "V4", 4, 10) + string.Format(Entry, "V5", 5, 10) +
            string.Format(Entry, "V1[$NoIdx]", 1, 10) + string.Format(Entry, "Nope", 1, 10) + string.Format(Entry, "V4", 3, "$NoLim");   // reads fail: skipped
        using var rt = new RuntimeHost(Int("go") + Int("done") + Int("err") + Int("bad") + Int("berr") + Int("Total") + Str("Last") + Real("Lim", 10) +
            Real("V1", 20) + Real("V2", 20) + Real("V3") + Real("V4") + Real("V5"),
            Alarm("done", "err", NoChannels, data) + Alarm("bad", "berr", NoChannels, data, "<show>1</show>"));
        RuntimeHost.WaitFor(() => rt.Json("berr").GetProperty("berr").GetInt32() == 102);   // <save> missing: the task does not start

        Scan(rt, "done", 1, "V1=9&V2=10&V3=10&V4=11&V5=10");
        string last = rt.Get("/Last.json");
        for (int i = 1; i <= 5; i++) Assert.Contains($"P V{i} on s1 s2", last);
        Scan(rt, "done", 2, "V1=9");
        var on = rt.Get("/system.alarm.online.json");
        var j = JsonDocument.Parse(on).RootElement;
        Assert.Equal(new[] { "Plantdone.0.0", "Plantdone.1.0", "Plantdone.2.0", "Plantdone.3.0", "Plantdone.4.0" }, List(j, "id"));
        Assert.Equal(new[] { "1", "2", "4", "8", "16" }, List(j, "alrstatus"));
        Assert.Equal(5, rt.Json("Total").GetProperty("Total").GetInt32());
        Assert.Equal("", rt.Json("Last").GetProperty("Last").GetString());   // no event in the second scan

        Scan(rt, "done", 3, "V1=11&V2=12&V3=8&V4=9&V5=12");   // inside the hysteresis band
        Assert.Equal(0, rt.Json("Total").GetProperty("Total").GetInt32());
        Assert.Equal(on, rt.Get("/system.alarm.online.json"));
        Scan(rt, "done", 4, "V1=12&V2=13&V3=7&V4=8&V5=13");
        last = rt.Get("/Last.json");
        for (int i = 1; i <= 5; i++) Assert.Contains($"P V{i} off s1 s2", last);
        Assert.Empty(List(JsonDocument.Parse(rt.Get("/system.alarm.online.json")).RootElement, "id"));

        j = JsonDocument.Parse(rt.Get($"/system.alarm.hst-{Days}.json")).RootElement;
        Assert.Equal("V1 on,V2 on,V3 on,V4 on,V5 on,V1 off,V2 off,V3 off,V4 off,V5 off", string.Join(",", List(j, "text")));
        Assert.Equal("1,2,4,8,16,0,0,0,0,0", string.Join(",", List(j, "alrstatus")));
        Assert.Equal("9,10,10,11,10,12,13,7,8,13", string.Join(",", List(j, "value")));
        Assert.Equal(0, rt.Json("err").GetProperty("err").GetInt32());
    }

    // A raised alarm goes out on every channel through the four senders, each started from its own task entry.
    [Fact]
    public void RaisedAlarmReachesEveryNotificationServer()
    {
        using var smtp = new SmtpServer();
        using var dev = new DevicesHost("telegram", "max", "soap");
        using var rt = new RuntimeHost(Int("go") + Int("done") + Int("err") + Int("Total") + Str("Last") + Real("Level", 50) + Senders.Tags,
            Senders.Tasks(smtp.Port, dev) + Alarm("done", "err", AllChannels, string.Format(Entry, "Level", 4, 80)));
        Scan(rt, "done", 1, "Level=90");
        string text = "P Level on s1 s2";
        RuntimeHost.WaitFor(() => dev.Output.Contains("chat=1001 text=") && dev.Output.Contains("chat=2002 text=") && dev.Output.Contains("ADDR=+79001112233"));
        Assert.Matches(@"telegram: message 1 bot=123:abc chat=1001 text=\S+ \S+ " + text, dev.Output);
        Assert.Matches(@"max: message 1 chat=2002 text=\S+ \S+ " + text, dev.Output);
        Assert.Contains("ADDR=+79001112233 MSG=" + text, dev.Output);
        RuntimeHost.WaitFor(() => smtp.Output.Contains("END MESSAGE"), 30000);
        Assert.Contains("To: op@example.com", smtp.Output);
        Assert.Contains("Subject: P", smtp.Output);
        Assert.Matches(@"\S+ \S+ " + text, smtp.Output);
        RuntimeHost.WaitFor(() => Senders.Errors(rt) == "0,0,0,0", 15000);
    }
}

// The four senders, each started by the runtime from its own task entry with tab-separated settings.
public static class Senders
{
    public const string Tags = "<tag name=\"merr\" type=\"int\" value=\"-1\"/><tag name=\"terr\" type=\"int\" value=\"-1\"/>" +
        "<tag name=\"xerr\" type=\"int\" value=\"-1\"/><tag name=\"serr\" type=\"int\" value=\"-1\"/>";

    public static string Tasks(int smtp, DevicesHost dev) => Tasks(smtp, dev.Ports["telegram"], dev.Ports["max"], dev.Ports["soap"]);

    public static string Tasks(int smtp, int telegram, int max, int soap) =>
        $"<task class=\"EMailClient.Client\" error=\"merr\">127.0.0.1\t{smtp}\t0\t\t\t0\tplant@example.com\t5000\t</task>" +
        $"<task class=\"TelegramBot.bot\" error=\"terr\">123:abc\thttp://127.0.0.1:{telegram}</task>" +
        $"<task class=\"MaxBot.bot\" error=\"xerr\">maxtoken\thttp://127.0.0.1:{max}</task>" +
        $"<task class=\"SMSSender.SMS\" error=\"serr\">http://127.0.0.1:{soap}/\tP\tPLANT\tSCADA\t\t\t0</task>";

    public static string Errors(RuntimeHost rt)
    {
        var j = rt.Json("merr", "terr", "xerr", "serr");
        return string.Join(",", new[] { "merr", "terr", "xerr", "serr" }.Select(n => j.GetProperty(n).GetInt32()));
    }
}
