using Xunit;

// 009_SOAPClient and 008_EVRETRA against the stand-in SOAP server (stubs/Devices/SoapServer.cs).
// A timer counts "go" up every second; each count is one run of the task whose exec tag it is.
public class SoapSmsTests
{
    const string Timer = "<task class=\"TaskTimer.Timer\" compl=\"go\" exec=\"on\" error=\"terr\"><name>t</name><interval>1</interval></task>";
    const string TimerTags = "<tag name=\"on\" type=\"int\" value=\"1\"/><tag name=\"go\" type=\"int\"/><tag name=\"terr\" type=\"int\"/>";

    static string Soap(string exec, string compl, string error, string url, string request, string response, string data = "") =>
        $"<task class=\"SOAPClient.IO\" compl=\"{compl}\" exec=\"{exec}\" error=\"{error}\"><name>{compl}</name><url>{url}</url>" +
        $"<username></username><userpass></userpass><tls>0</tls><xmlrequest><![CDATA[<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
        $"<soap:Body>{request}</soap:Body></soap:Envelope>]]></xmlrequest><xmlresponse>{response}</xmlresponse><action>urn:plant</action>{data}</task>";

    // EVRETRA keeps its request in a static field, so two of its tasks must not run at once.
    static string Sms(string exec, string compl, string error, string url, string data) =>
        $"<task class=\"EVRETRA.IO\" compl=\"{compl}\" exec=\"{exec}\" error=\"{error}\"><name>{compl}</name><url>{url}</url><syscode>$Sys</syscode>" +
        $"<clientid>SCADA</clientid><username></username><userpass></userpass><tls>0</tls><ppackid>P</ppackid>{data}</task>";

    static string Entry(string tag, string address) => $"<data><tag>{tag}</tag><address>{address}</address></data>";

    static string Int(string name, int size = 1, int value = 0) => $"<tag name=\"{name}\" type=\"int\" size=\"{size}\" value=\"{value}\"/>";

    static string Str(string name, int size = 1, string value = "") => $"<tag name=\"{name}\" type=\"string\" size=\"{size}\" value=\"{value}\"/>";

    // One run stores Speed and Mode, the next task (started by the first one's compl) reads them back
    // into array elements chosen by a fixed index and by an index tag, with the raw reply.
    [Fact]
    public void SoapClientWritesValuesTheServerKeeps()
    {
        using var dev = new DevicesHost("soap");
        string url = $"http://127.0.0.1:{dev.Ports["soap"]}/";
        using var rt = new RuntimeHost(
            TimerTags + Int("set") + Int("get") + Int("e1") + Int("e2") + Int("Idx", 1, 2) + Int("Speed", 3) + Str("Mode", 2) + Str("Resp", 3),
            Timer + Soap("go", "set", "e1", url, "<SetValues><Speed>42</Speed><Mode>auto</Mode></SetValues>", "none") +
            Soap("set", "get", "e2", url, "<GetValues><Speed/><Mode/></GetValues>", "$Resp[$Idx]",
                "<data><tag>$Speed[$Idx]</tag><address>Speed</address></data><data><tag>$Mode[1]</tag><address>Mode</address></data>"));
        RuntimeHost.WaitFor(() => rt.Json("get").GetProperty("get").GetInt32() > 0, 15000);
        var j = rt.Json("Speed", "Mode", "Resp", "e1", "e2");
        Assert.Equal(42, j.GetProperty("Speed")[2].GetInt32());
        Assert.Equal("auto", j.GetProperty("Mode")[1].GetString());
        Assert.Contains("<GetValuesResponse><Speed>42</Speed><Mode>auto</Mode></GetValuesResponse>", j.GetProperty("Resp")[2].GetString());
        Assert.Equal(0, j.GetProperty("e1").GetInt32() + j.GetProperty("e2").GetInt32());
    }

    // A read of a value never stored is refused by the server (that task writes a response tag too);
    // the other task's server does not answer.
    [Fact]
    public void SoapClientWritesErrorWhenRefusedOrNoAnswer()
    {
        using var dev = new DevicesHost("soap");
        using var rt = new RuntimeHost(TimerTags + Int("c1") + Int("c2") + Int("e1") + Int("e2") + Str("r1"),
            Timer + Soap("go", "c1", "e1", $"http://127.0.0.1:{dev.Ports["soap"]}/", "<GetValues><Pressure/></GetValues>", "$r1") +
            Soap("go", "c2", "e2", $"http://127.0.0.1:{RuntimeHost.FreePort()}/", "<GetValues><Pressure/></GetValues>", "none"));
        RuntimeHost.WaitFor(() => rt.Json("c1", "c2") is var j && j.GetProperty("c1").GetInt32() > 0 && j.GetProperty("c2").GetInt32() > 0, 15000);
        var e = rt.Json("e1", "e2");
        Assert.Equal(1001, e.GetProperty("e1").GetInt32());
        Assert.Equal(1001, e.GetProperty("e2").GetInt32());
    }

    // A message and numbers from tags, then a literal message to a literal number in the same task.
    [Fact]
    public void SmsReachesEveryNumberFromTagsAndLiterals()
    {
        using var dev = new DevicesHost("soap");
        using var rt = new RuntimeHost(TimerTags + Int("done") + Int("err", 1, 7) + Str("Sys", 1, "PLANT1") +
            Str("Msg", 1, "Boiler 2 overheated") + Str("Phones", 1, "+7 900 111 22 33, +7 900 444 55 66"),
            Timer + Sms("go", "done", "err", $"http://127.0.0.1:{dev.Ports["soap"]}/", Entry("$Msg", "$Phones") + Entry("Pump 1 stopped", "+79007778899")));
        RuntimeHost.WaitFor(() => rt.Json("done").GetProperty("done").GetInt32() > 0, 15000);
        Assert.Matches(@"SYS_CODE=PLANT1 PACKAGE_ID=P\S.* MSG_ID=P1\S.* CLIENT_ID=SCADA ADDR=\+79001112233 MSG=Boiler 2 overheated", dev.Output);
        Assert.Matches(@"MSG_ID=P2\S.* CLIENT_ID=SCADA ADDR=\+79004445566 MSG=Boiler 2 overheated", dev.Output);
        Assert.Contains("ADDR=+79007778899 MSG=Pump 1 stopped", dev.Output);
        Assert.Equal(0, rt.Json("err").GetProperty("err").GetInt32());
    }

    // The refused first entry is reported although the entry after it reads its tags and is sent;
    // the other task's server does not answer.
    [Fact]
    public void SmsWritesErrorWhenRefusedOrNoAnswer()
    {
        using var dev = new DevicesHost("soap");
        using var rt = new RuntimeHost(TimerTags + Int("c1") + Int("c2") + Int("e1") + Int("e2") + Str("Sys", 1, "PLANT1") +
            Str("Msg", 1, "Tank full") + Str("Phones", 1, "+79001112233"),
            Timer + Sms("go", "c1", "e1", $"http://127.0.0.1:{dev.Ports["soap"]}/", Entry("Tank low", "operator") + Entry("$Msg", "$Phones")) +
            Sms("c1", "c2", "e2", $"http://127.0.0.1:{RuntimeHost.FreePort()}/", Entry("$Msg", "$Phones")));
        RuntimeHost.WaitFor(() => rt.Json("c1", "c2") is var j && j.GetProperty("c1").GetInt32() > 0 && j.GetProperty("c2").GetInt32() > 0, 15000);
        Assert.Contains("refused: ADDR operator is not a phone number", dev.Output);
        Assert.Contains("ADDR=+79001112233 MSG=Tank full", dev.Output);
        var e = rt.Json("e1", "e2");
        Assert.Equal(1001, e.GetProperty("e1").GetInt32());
        Assert.Equal(1001, e.GetProperty("e2").GetInt32());
    }
}
