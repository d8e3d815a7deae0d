using System.Net.Sockets;
using System.Text;
using Xunit;

// KNXEIB, OPCUAClient and TwinCatADS in the running program, through their replacement
// libraries in stubs/ (the bus, server and PLC live in the runtime's process): one task writes, others
// listen or read, each started by its own exec tag.
public class KnxOpcAdsTests
{
    static string Tag(string name, string type, object value = null, int size = 1) =>
        $"<tag name=\"{name}\" type=\"{type}\"" + (value != null ? $" value=\"{value}\"" : "") + (size > 1 ? $" size=\"{size}\"" : "") + "/>";

    // Exec, compl and error tags of a task named p: pexec, pc, pe.
    static string Task(string p) => Tag(p + "exec", "int") + Tag(p + "c", "int") + Tag(p + "e", "int", -1);

    static string Open(string cls, string p) => $"<task class=\"{cls}\" compl=\"{p}c\" exec=\"{p}exec\" error=\"{p}e\"><name>{p}</name>";

    static string Data(string tag, string address, string div = "1", string add = "0", string more = "") =>
        $"<data><tag>{tag}</tag><address>{address}</address><div>{div}</div><add>{add}</add>{more}</data>";

    // Writes tags the way an HMI page does: a page naming them, POSTed with the new values.
    static void Post(RuntimeHost rt, string body)
    {
        File.WriteAllText(Path.Combine(rt.Dir, "www", "set.html"),
            "<html><head></head><body>" + string.Concat(body.Split('&').Select(p => " $" + p.Split('=')[0])) + "</body></html>");
        using var c = new TcpClient("127.0.0.1", rt.WebPort);
        c.GetStream().Write(Encoding.ASCII.GetBytes($"POST /set.html HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: {body.Length}\r\n\r\n{body}"));
        new StreamReader(c.GetStream()).ReadToEnd();
    }

    // Starts task p once and waits for its compl tag to reach at least n.
    static void Run(RuntimeHost rt, string p, int n = 1)
    {
        Post(rt, p + "exec=1");
        RuntimeHost.WaitFor(() => rt.Json(p + "c").GetProperty(p + "c").GetInt32() >= n);
    }

    static string Json(RuntimeHost rt, params string[] tags) => rt.Json(tags).GetRawText();

    // 1-bit, 8-bit (type 5), 16-bit float (type 9) and 32-bit (type 13) values, each with its div and add.
    static string Knx(string p, string command, string to, string ip = "127.0.0.1", string more = "") =>
        Open("KNXEIB.IO", p) + $"<transport>ip</transport><port>3671</port><ipaddress>{ip}</ipaddress><priority>1</priority><command>{command}</command>" +
        Data($"${to}1", "1/1/1", more: "<datatype>1</datatype>") + Data($"${to}8", "1/1/2", "2", "10", "<datatype>5</datatype>") +
        Data($"${to}16", "1/1/3", "100", more: "<datatype>9</datatype>") + Data($"${to}32", "1/1/4", "1", "6", "<datatype>13</datatype>") + more + "</task>";

    const string KnxSent = "<tag name=\"w1\" type=\"bool\" value=\"1\"/><tag name=\"w8\" type=\"real\" value=\"30\"/>" +
        "<tag name=\"w16\" type=\"real\" value=\"-12.5\"/><tag name=\"w32\" type=\"int\" value=\"123456\"/>";

    static string KnxTags(string p) => Tag(p + "1", "bool") + Tag(p + "8", "real") + Tag(p + "16", "real") + Tag(p + "32", "int");

    // 1/1/5 is sent as 8 bits to a listener that expects 16: its tag lx is left as it was.
    [Fact]
    public void KnxWriteHeardByListenerAndAnsweredToReader()
    {
        using var rt = new RuntimeHost(Task("l") + Task("w") + Task("r") + KnxTags("l") + KnxTags("r") + KnxSent + Tag("lx", "real", 7),
            Knx("l", "listen", "l", more: Data("$lx", "1/1/5", more: "<datatype>9</datatype>")) +
            Knx("w", "write", "w", more: Data("$w8", "1/1/5", "2", "10", "<datatype>5</datatype>")) + Knx("r", "read", "r"));
        Run(rt, "l");
        Run(rt, "w");
        RuntimeHost.WaitFor(() => Json(rt, "l1", "l8", "l16", "l32") == "{\"l1\":1,\"l8\":30,\"l16\":-12.5,\"l32\":123456}");
        Run(rt, "r", 5);
        Assert.Equal("{\"r1\":1,\"r8\":30,\"r16\":-12.5,\"r32\":123456}", Json(rt, "r1", "r8", "r16", "r32"));
        Assert.Equal("{\"lx\":7,\"le\":0,\"we\":0,\"re\":0,\"lc\":6}", Json(rt, "lx", "le", "we", "re", "lc"));
    }

    // No host address: the bus does not connect, and both the listener and the writer write 13. Then
    // writer g (its exec tag a real) connects the shared bus, and the listener's next run hears it.
    [Fact]
    public void KnxWithoutHostAddressWritesErrors()
    {
        using var rt = new RuntimeHost(Task("l") + Task("w") + Tag("gexec", "real") + Tag("gc", "int") + Tag("ge", "int", -1) + KnxTags("l") + KnxSent,
            Knx("l", "listen", "l", "") + Knx("w", "write", "w", "") + Knx("g", "write", "w"));
        Run(rt, "l");
        Run(rt, "w");
        Assert.Equal("{\"le\":13,\"we\":13}", Json(rt, "le", "we"));
        Run(rt, "g");
        Post(rt, "lexec=2");
        RuntimeHost.WaitFor(() => Json(rt, "lc", "le") == "{\"lc\":2,\"le\":0}");
        Post(rt, "gexec=2");
        RuntimeHost.WaitFor(() => Json(rt, "l1", "l8", "l16", "l32") == "{\"l1\":1,\"l8\":30,\"l16\":-12.5,\"l32\":123456}");
    }

    static string Opc(string p, string command, string data, string server = "opc.tcp://127.0.0.1:4840") =>
        Open("OPCUAClient.IO", p) + $"<server>{server}</server><timeout>2000</timeout><sessiontimeout>60000</sessiontimeout>" +
        $"<command>{command}</command><errorval>-1</errorval>{data}</task>";

    static string OpcData(string p) => Data($"${p}i", "ns=2;s=Plant.Int", "10", "2") + Data($"${p}r", "ns=2;s=Plant.Real", "2") + Data($"${p}b", "ns=2;s=Plant.Bool");

    // Int, real and bool nodes written by one task and read by another (its exec tag a real); a node never written
    // reads as the error value, a node without div and add as it is.
    [Fact]
    public void OpcUaWriteThenRead()
    {
        using var rt = new RuntimeHost(Task("w") + Tag("rexec", "real") + Tag("rc", "int") + Tag("re", "int", -1) +
            Tag("wi", "int", 42) + Tag("wr", "real", 12.75) + Tag("wb", "bool", 1) +
            Tag("ri", "int") + Tag("rr", "real") + Tag("rb", "bool") + Tag("rn", "int", 7) + Tag("rx", "int"),
            Opc("w", "w", OpcData("w")) + Opc("r", "r", OpcData("r") + Data("$rn", "ns=2;s=Plant.Never", "2") +
            "<data><tag>$rx</tag><address>ns=2;s=Plant.Int</address></data>"));
        Run(rt, "w");
        Run(rt, "r");
        Assert.Equal("{\"ri\":42,\"rr\":12.75,\"rb\":1,\"rn\":-1,\"rx\":400,\"we\":0,\"re\":0}", Json(rt, "ri", "rr", "rb", "rn", "rx", "we", "re"));
    }

    [Fact]
    public void OpcUaWithoutServerWritesError()
    {
        using var rt = new RuntimeHost(Task("r") + Tag("ri", "int"), Opc("r", "r", Data("$ri", "ns=2;s=Plant.Int"), "http://127.0.0.1:4840"));
        Run(rt, "r");
        Assert.Equal("{\"re\":402}", Json(rt, "re"));
    }

    static string Ads(string p, string action, string data, string ams = "127.0.0.1.1.1") =>
        Open("TwinCatADS.IO", p) + $"<port>851</port><ipaddress>127.0.0.1</ipaddress><amsaddress>{ams}</amsaddress>" +
        $"<locamsaddress>127.0.0.1.1.2</locamsaddress><timeout>1000</timeout><action>{action}</action>{data}</task>";

    // The real values go through an index tag ($k); the word item has no div or add of its own.
    static string AdsData(string p) => Data($"${p}b", "MAIN.b:bool") + Data($"${p}y", "MAIN.y:byte") + Data($"${p}i", "MAIN.i:int", "10", "5") +
        $"<data><tag>${p}u</tag><address>MAIN.u:word</address></data>" +
        Data($"${p}d", "MAIN.d:dint") + Data($"${p}r[$k]", "MAIN.r:real") + Data($"${p}l", "MAIN.l:lreal") + Data($"${p}s", "MAIN.s:string");

    [Fact]
    public void AdsWriteThenReadEachType()
    {
        using var rt = new RuntimeHost(Task("w") + Task("r") + Tag("k", "int", 1) +
            Tag("wb", "bool", 1) + Tag("wy", "int", 200) + Tag("wi", "real", -123.4) + Tag("wd", "int", 100000) + Tag("wr", "real", 2.5, 3) + Tag("wu", "int", 40000) +
            Tag("wl", "real", 1234.5678) + Tag("ws", "string", "hello") +
            Tag("rb", "bool") + Tag("ry", "int") + Tag("ri", "real") + Tag("rd", "int") + Tag("ru", "int") + Tag("rr", "real", 0, 3) + Tag("rl", "real") + Tag("rs", "string"),
            Ads("w", "write", AdsData("w")) + Ads("r", "read", AdsData("r")));
        Run(rt, "w");
        Run(rt, "r");
        Assert.Equal("{\"rb\":1,\"ry\":200,\"ri\":-123.4,\"ru\":40000,\"rd\":100000,\"rr\":[0,2.5,0],\"rl\":1234.5678,\"rs\":\"hello\",\"we\":0,\"re\":0}",
            Json(rt, "rb", "ry", "ri", "ru", "rd", "rr", "rl", "rs", "we", "re"));
    }

    // An AMS net id the client cannot parse: the connect stage (10) is written.
    [Fact]
    public void AdsWithBadAmsAddressWritesError()
    {
        using var rt = new RuntimeHost(Task("r") + Tag("rd", "int"), Ads("r", "read", Data("$rd", "MAIN.d:dint"), "127.0.0.1"));
        Run(rt, "r");
        Assert.Equal("{\"re\":10}", Json(rt, "re"));
    }
}
