using Xunit;

// SOAPClient and EVRETRA against the stand-in SOAP server (stubs/Devices/SoapServer.cs).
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
    static string Sms(string exec, string compl, string error, string url, string data, string sys = "$Sys") =>
        $"<task class=\"EVRETRA.IO\" compl=\"{compl}\" exec=\"{exec}\" error=\"{error}\"><name>{compl}</name><url>{url}</url><syscode>{sys}</syscode>" +
        $"<clientid>SCADA</clientid><username></username><userpass></userpass><tls>0</tls><ppackid>P</ppackid>{data}</task>";

    static string Entry(string tag, string address) => $"<data><tag>{tag}</tag><address>{address}</address></data>";

    static string Int(string name, int size = 1, int value = 0) => $"<tag name=\"{name}\" type=\"int\" size=\"{size}\" value=\"{value}\"/>";

    static string Str(string name, int size = 1, string value = "") => $"<tag name=\"{name}\" type=\"string\" size=\"{size}\" value=\"{value}\"/>";

    // One run stores Speed, Mode and ErrorCount, the next task (started by the first one's compl) reads
    // them back into array elements chosen by a fixed index and by an index tag, with the raw reply,
    // and Speed once more scaled by div and add.
    [Fact]
    public void SoapClientWritesValuesTheServerKeeps()
    {
        using var dev = new DevicesHost("soap");
        string url = $"http://127.0.0.1:{dev.Ports["soap"]}/";
        using var rt = new RuntimeHost(
            TimerTags + Int("set") + Int("get") + Int("e1") + Int("e2") + Int("Idx", 1, 2) + Int("Speed", 3) + Str("Mode", 2) + Str("Resp", 3) + "<tag name=\"Level\" type=\"real\"/>",
            Timer + Soap("go", "set", "e1", url, "<SetValues><Speed>42</Speed><Mode>auto</Mode><ErrorCount>0</ErrorCount></SetValues>", "none") +
            Soap("set", "get", "e2", url, "<GetValues><Speed/><Mode/><ErrorCount/></GetValues>", "$Resp[$Idx]",
                "<data><tag>$Speed[$Idx]</tag><address>Speed</address></data><data><tag>$Mode[1]</tag><address>Mode</address></data>" +
                "<data><tag>$Level</tag><address>Speed</address><div>10</div><add>1</add></data>"));
        RuntimeHost.WaitFor(() => rt.Json("get").GetProperty("get").GetInt32() > 0, 15000);
        var j = rt.Json("Speed", "Mode", "Resp", "e1", "e2", "Level");
        Assert.Equal(42, j.GetProperty("Speed")[2].GetInt32());
        Assert.Equal(5.2, j.GetProperty("Level").GetDouble(), 6);
        Assert.Equal("auto", j.GetProperty("Mode")[1].GetString());
        Assert.Contains("<GetValuesResponse><Speed>42</Speed><Mode>auto</Mode><ErrorCount>0</ErrorCount></GetValuesResponse>", j.GetProperty("Resp")[2].GetString());
        Assert.Equal(0, j.GetProperty("e1").GetInt32() + j.GetProperty("e2").GetInt32());
    }

    // A read of a value never stored is refused by the server (that task writes a response tag too);
    // the second task's server does not answer, the third task's request is not well-formed and the
    // fourth task's URL (from a tag) is a plain-text page.
    [Fact]
    public void SoapClientWritesErrorWhenRefusedOrNoAnswer()
    {
        using var dev = new DevicesHost("soap");
        using var rt = new RuntimeHost(TimerTags + Int("c1") + Int("c2") + Int("c3") + Int("c4") + Int("e1") + Int("e2") + Int("e3") + Int("e4") + Str("r1") + Str("U"),
            Timer + Soap("go", "c1", "e1", $"http://127.0.0.1:{dev.Ports["soap"]}/", "<GetValues><Pressure/></GetValues>", "$r1") +
            Soap("go", "c2", "e2", $"http://127.0.0.1:{RuntimeHost.FreePort()}/", "<GetValues><Pressure/></GetValues>", "none") +
            Soap("go", "c3", "e3", $"http://127.0.0.1:{dev.Ports["soap"]}/", "<GetValues><Pressure></GetValues>", "none") +
            Soap("go", "c4", "e4", "$U", "<GetValues><Pressure/></GetValues>", "none", Entry("$r1", "Pressure")));
        File.WriteAllText(Path.Combine(rt.Dir, "www", "ok.txt"), "OK");
        AlarmTests.Post(rt, $"U=http://127.0.0.1:{rt.WebPort}/ok.txt");
        int n = rt.Json("c4").GetProperty("c4").GetInt32();
        RuntimeHost.WaitFor(() => rt.Json("c1", "c2", "c3", "c4") is var j && j.GetProperty("c1").GetInt32() > 0 && j.GetProperty("c2").GetInt32() > 0 &&
            j.GetProperty("c3").GetInt32() > 0 && j.GetProperty("c4").GetInt32() > n + 1, 15000);
        var e = rt.Json("e1", "e2", "e3", "e4");
        Assert.Equal(1001, e.GetProperty("e1").GetInt32());
        Assert.Equal(1001, e.GetProperty("e2").GetInt32());
        Assert.Equal(1001, e.GetProperty("e3").GetInt32());
        Assert.Equal(1001, e.GetProperty("e4").GetInt32());
    }

    // A message and numbers from tags, then a literal message to a literal number in the same task;
    // a second task (started by the first one's compl) sends with a system code holding an ampersand.
    [Fact]
    public void SmsReachesEveryNumberFromTagsAndLiterals()
    {
        using var dev = new DevicesHost("soap");
        using var rt = new RuntimeHost(TimerTags + Int("done") + Int("err", 1, 7) + Int("done2") + Int("err2", 1, 7) + Str("Sys", 1, "PLANT1") +
            Str("Msg", 1, "Boiler 2 overheated") + Str("Phones", 1, "+7 900 111 22 33, +7 900 444 55 66"),
            Timer + Sms("go", "done", "err", $"http://127.0.0.1:{dev.Ports["soap"]}/", Entry("$Msg", "$Phones") + Entry("Pump 1 stopped", "+79007778899")) +
            Sms("done", "done2", "err2", $"http://127.0.0.1:{dev.Ports["soap"]}/", Entry("Tank 3 &amp; 4 full", "+79001234567"), "R&amp;D"));
        RuntimeHost.WaitFor(() => rt.Json("done2").GetProperty("done2").GetInt32() > 0, 15000);
        Assert.Matches(@"SYS_CODE=PLANT1 PACKAGE_ID=P\S.* MSG_ID=P1\S.* CLIENT_ID=SCADA ADDR=\+79001112233 MSG=Boiler 2 overheated", dev.Output);
        Assert.Matches(@"MSG_ID=P2\S.* CLIENT_ID=SCADA ADDR=\+79004445566 MSG=Boiler 2 overheated", dev.Output);
        Assert.Contains("ADDR=+79007778899 MSG=Pump 1 stopped", dev.Output);
        Assert.Contains("SYS_CODE=R&D", dev.Output);
        Assert.Contains("ADDR=+79001234567 MSG=Tank 3 & 4 full", dev.Output);
        Assert.Equal(0, rt.Json("err").GetProperty("err").GetInt32() + rt.Json("err2").GetProperty("err2").GetInt32());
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
