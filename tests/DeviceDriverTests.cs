/*
 * Starts the runtime on a generated project whose tasks drive the Modbus TCP, AG-150, 1-Wire and
 * TxRx drivers against the devices DevicesHost runs. Each test writes tags through an HMI-style
 * POST, then starts each task with Run, which bumps the exec tag, waits for compl to rise and
 * returns the error tag. The tests then compare the tags the drivers filled, or the error codes
 * they report. Serial cases reach the same devices through a socat pseudo-terminal. The error
 * tests point tasks at closed ports, a missing terminal, and listeners that hang up or stay
 * silent.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

// The Modbus TCP, AG-150, 1-Wire and TxRx drivers run by the runtime against the stand-in devices
// (stubs/Devices); serial lines are socat pseudo-terminals joined to a stand-in's port.
public class DeviceDriverTests
{
    // A runtime on a project of its own: each task (name, class, inner XML) gets the int tags
    // name+"x" (exec), name+"c" (compl) and name+"e" (error).
    static RuntimeHost Runtime(string tags, params (string Name, string Class, string Xml)[] tasks) =>
        new(tags + string.Concat(tasks.Select(t => $"<tag name=\"{t.Name}x\" type=\"int\"/><tag name=\"{t.Name}c\" type=\"int\"/><tag name=\"{t.Name}e\" type=\"int\"/>")),
            string.Concat(tasks.Select(t => $"<task class=\"{t.Class}\" exec=\"{t.Name}x\" compl=\"{t.Name}c\" error=\"{t.Name}e\"><name>{t.Name}</name>{t.Xml}</task>")));

    // Writes tags as an HMI page does (AlarmTests.Post).
    static void Set(RuntimeHost rt, params (string Tag, object Value)[] values) =>
        AlarmTests.Post(rt, string.Join("&", values.Select(v => v.Tag + "=" + Convert.ToString(v.Value, CultureInfo.InvariantCulture))));

    // Starts a task by changing its exec tag; waits for its compl tag to count up; returns its error tag.
    static int Run(RuntimeHost rt, string task)
    {
        // Exec and compl are read together, so the wait below compares against the compl value
        // from before the start.
        var before = rt.Json(task + "x", task + "c");
        // exec is set to its old value plus one, so each run writes a new value to the tag.
        Set(rt, (task + "x", before.GetProperty(task + "x").GetInt32() + 1));
        // The comparison is strictly greater than, so a compl left over from an earlier run cannot
        // end the wait; up to 20000 ms are allowed for slow device timeouts.
        RuntimeHost.WaitFor(() => rt.Json(task + "c").GetProperty(task + "c").GetInt32() > before.GetProperty(task + "c").GetInt32(), 20000);
        return rt.Json(task + "e").GetProperty(task + "e").GetInt32();
    }

    /// <summary>
    /// Reads an array tag from the runtime's JSON as doubles, whatever the tag's declared type.
    /// </summary>
    static double[] Values(RuntimeHost rt, string tag) => rt.Json(tag).GetProperty(tag).EnumerateArray().Select(v => v.GetDouble()).ToArray();

    /// <summary>
    /// Unit 1 and a 500 ms timeout are shared by every Modbus task; each data string becomes one
    /// data element holding tag, address and the optional div and add.
    /// </summary>
    static string Modbus(int port, string command, params string[] data) =>
        $"<ipaddress>127.0.0.1</ipaddress><port>{port}</port><unit>1</unit><timeout>500</timeout><command>{command}</command>" + string.Concat(data.Select(d => $"<data>{d}</data>"));

    /// <summary>
    /// The group number goes into the unit element, and getAlarms below passes 0.
    /// </summary>
    static string Ag150(int port, string command, int group, params string[] data) =>
        $"<ipaddress>127.0.0.1</ipaddress><port>{port}</port><unit>{group}</unit><ec>0</ec><timeout>1000</timeout><command>{command}</command>" + string.Concat(data.Select(d => $"<data>{d}</data>"));

    /// <summary>
    /// Three sensors in one poll: t[0] and t[2] get readings, the second address gets errorval, and
    /// t[2] alone has div 2 and add 100.
    /// </summary>
    const string Sensors = "<data><tag>t[0]</tag><address>28a2d3c40500001f</address></data><data><tag>t[1]</tag><address>28ffffffffffff00</address></data>" +
        "<data><tag>t[2]</tag><address>28B1E4F50600002E</address><div>2</div><add>100</add></data>";

    // A pseudo-terminal at link joined by socat to a stand-in's TCP port, as the README shows.
    sealed class Socat : IDisposable
    {
        /// <summary>
        /// Eight hex digits of a new Guid give each terminal link its own name under the temp
        /// folder, so parallel tests do not clash.
        /// </summary>
        public readonly string Link = Path.Combine(Path.GetTempPath(), "tty" + Guid.NewGuid().ToString("N")[..8]);
        readonly Process p;
        public Socat(int port)
        {
            p = Process.Start("socat", $"pty,link={Link},raw,echo=0 tcp:127.0.0.1:{port}");
            // The constructor waits until socat has created the link, because a driver opening the
            // path earlier would find nothing there.
            RuntimeHost.WaitFor(() => File.Exists(Link));
        }
        /// <summary>
        /// WaitForExit follows Kill so the process has ended before the test finishes.
        /// </summary>
        public void Dispose() { p.Kill(); p.WaitForExit(); }
        // Whether a process other than socat holds the terminal open.
        public bool InUse => Directory.GetDirectories("/proc").Where(d => d != "/proc/" + p.Id).Any(d =>
        {
            // Each entry under /proc/<pid>/fd is a link, and comparing its target with the target
            // of Link finds handles on the same terminal device; a process that exits or denies
            // access counts as not holding it.
            try { return Directory.GetFiles(d + "/fd").Any(f => new FileInfo(f).LinkTarget == new FileInfo(Link).LinkTarget); } catch { return false; }
        });
    }

    [Fact]
    public void Modbus16BitRegistersWithDivAndAdd()
    {
        using var dev = new DevicesHost("modbus");
        int port = dev.Ports["modbus"];
        using var rt = Runtime("<tag name=\"w\" type=\"real\" size=\"2\"/><tag name=\"r\" type=\"real\" size=\"3\"/><tag name=\"w6\" type=\"int\" value=\"-7\"/><tag name=\"i\" type=\"int\"/>",
            ("w16", "ModbusTCPMaster.IO", Modbus(port, "16x", "<tag>w[0]</tag><address>10</address><div>10</div><add>5</add>", "<tag>w[1]</tag><address>11</address><div>1</div><add>0</add>")),
            ("w6", "ModbusTCPMaster.IO", Modbus(port, "6x", "<tag>w6</tag><address>12</address>")),
            ("r3", "ModbusTCPMaster.IO", Modbus(port, "3x", "<tag>r[0]</tag><address>10</address><div>10</div><add>5</add>", "<tag>r[1]</tag><address>11</address><div>1</div><add>0</add>", "<tag>r[2]</tag><address>12</address>")),
            ("r4", "ModbusTCPMaster.IO", Modbus(port, "4x", "<tag>i</tag><address>7</address><add>1</add>")));
        // w[0] and w[1] go through div 10 / add 5 and div 1 / add 0, and r3 reads the same
        // registers with the same div and add, so the values come back unchanged.
        Set(rt, ("w[0]", 30.5), ("w[1]", -300));
        Assert.Equal(0, Run(rt, "w16"));
        // w6 writes its initial value -7 to register 12, which r[2] reads back with no div or add.
        Assert.Equal(0, Run(rt, "w6"));
        Assert.Equal(0, Run(rt, "r3"));
        Assert.Equal([30.5, -300, -7], Values(rt, "r"));
        Assert.Equal(0, Run(rt, "r4"));
        // The expected 71 comes from add 1 applied to what the device holds at input register 7.
        Assert.Equal(71, rt.Json("i").GetProperty("i").GetInt32());
    }

    // 32-bit values at the last two registers of the slave's table (998, 999): the write sets two
    // registers, the read asks for two, and the value comes back in its word order.
    [Theory]
    [InlineData("16xd", "3xd", -123456)]
    [InlineData("16xf", "3xf", 1.25)]
    [InlineData("16xds", "3xds", -123456)]
    [InlineData("16xfs", "3xfs", -2.5)]
    public void Modbus32BitRegisters(string write, string read, double value)
    {
        using var dev = new DevicesHost("modbus");
        using var rt = Runtime("<tag name=\"w\" type=\"real\"/><tag name=\"r\" type=\"real\"/>",
            ("w", "ModbusTCPMaster.IO", Modbus(dev.Ports["modbus"], write, "<tag>w</tag><address>998</address>")),
            ("r", "ModbusTCPMaster.IO", Modbus(dev.Ports["modbus"], read, "<tag>r</tag><address>998</address>")));
        Set(rt, ("w", value));
        Assert.Equal(0, Run(rt, "w"));
        Assert.Equal(0, Run(rt, "r"));
        // Each write/read pair uses matching commands, so the value must survive the round trip
        // exactly.
        Assert.Equal(value, rt.Json("r").GetProperty("r").GetDouble());
    }

    [Fact]
    public void ModbusCoilsAndDiscreteInputs()
    {
        using var dev = new DevicesHost("modbus");
        int port = dev.Ports["modbus"];
        using var rt = Runtime("<tag name=\"w\" type=\"int\" size=\"3\"/><tag name=\"w5\" type=\"int\" value=\"1\"/><tag name=\"r\" type=\"int\" size=\"4\"/><tag name=\"d\" type=\"int\" size=\"2\"/>",
            ("w15", "ModbusTCPMaster.IO", Modbus(port, "15x", "<tag>w[0]</tag><address>3</address>", "<tag>w[1]</tag><address>4</address>", "<tag>w[2]</tag><address>12</address>")),
            ("w5", "ModbusTCPMaster.IO", Modbus(port, "5x", "<tag>w5</tag><address>20</address>")),
            ("r1", "ModbusTCPMaster.IO", Modbus(port, "1x", "<tag>r[0]</tag><address>3</address>", "<tag>r[1]</tag><address>4</address>", "<tag>r[2]</tag><address>12</address>", "<tag>r[3]</tag><address>20</address>")),
            ("r2", "ModbusTCPMaster.IO", Modbus(port, "2x", "<tag>d[0]</tag><address>7</address>", "<tag>d[1]</tag><address>8</address><add>10</add>")));
        // w[1] is left at 0, so coils 3, 4 and 12 are written as 1, 0 and 1, and w5 writes its
        // initial value 1 to coil 20.
        Set(rt, ("w[0]", 1), ("w[2]", 1));
        Assert.Equal(0, Run(rt, "w15"));
        Assert.Equal(0, Run(rt, "w5"));
        Assert.Equal(0, Run(rt, "r1"));
        // r1 reads back the four coils the two writing tasks set.
        Assert.Equal([1, 0, 1, 1], Values(rt, "r"));
        Assert.Equal(0, Run(rt, "r2"));
        // d[1] carries add 10, so the expected 10 is 0 at discrete input 8 plus 10, and d[0] reads
        // 1 at input 7.
        Assert.Equal([1, 10], Values(rt, "d"));
    }

    [Fact]
    public void Ag150GetAndSetRequest()
    {
        using var dev = new DevicesHost("ag150");
        int port = dev.Ports["ag150"];
        string[] fields = ["Drive", "Mode", "SetTemp", "Temp", "AirDirection", "FanSpeed", "Filter", "Alarm"];
        using var rt = Runtime("<tag name=\"ac\" type=\"int\" size=\"8\"/><tag name=\"set\" type=\"int\" size=\"4\"/>",
            ("get", "MitsubishiAG150.IO", Ag150(port, "getRequest", 3, fields.Select((f, i) => $"<tag>ac[{i}]</tag><address>{f}</address>").ToArray())),
            ("set", "MitsubishiAG150.IO", Ag150(port, "setRequest", 3, "<tag>set[0]</tag><address>Drive</address>", "<tag>set[1]</tag><address>Mode</address>",
                "<tag>set[2]</tag><address>SetTemp</address>", "<tag>set[3]</tag><address>FanSpeed</address>")));
        Assert.Equal(0, Run(rt, "get"));
        // The first get shows the group's starting state, in the order of fields.
        Assert.Equal([0, 1, 22, 23, 0, 3, 0, 1], Values(rt, "ac"));
        Set(rt, ("set[0]", 1), ("set[1]", 2), ("set[2]", 26), ("set[3]", 6));
        Assert.Equal(0, Run(rt, "set"));
        Assert.Equal(0, Run(rt, "get"));
        // Only Drive, Mode, SetTemp and FanSpeed changed (indexes 0, 1, 2 and 5); Temp,
        // AirDirection, Filter and Alarm kept the values from the first get.
        Assert.Equal([1, 2, 26, 23, 0, 6, 0, 1], Values(rt, "ac"));
    }

    [Fact]
    public void Ag150GetAlarms()
    {
        using var dev = new DevicesHost("ag150");
        using var rt = Runtime("<tag name=\"g\" type=\"string\" size=\"2\"/><tag name=\"n\" type=\"string\" size=\"2\"/><tag name=\"a\" type=\"string\" size=\"2\"/>",
            ("alarms", "MitsubishiAG150.IO", Ag150(dev.Ports["ag150"], "getAlarms", 0, "<tag>g</tag><address>Group</address>",
                "<tag>n</tag><address>GroupNameWeb</address>", "<tag>a</tag><address>AlarmCode</address>")));
        Assert.Equal(0, Run(rt, "alarms"));
        // The path names the tags joined by dashes; each string tag has two elements, and the
        // reply fills only element 0 of each.
        Assert.Equal("""{"g":["3",""],"n":["Group 3",""],"a":["6607",""]}""", rt.Get("/g-n-a.json"));
    }

    // Sensor 1 carries no ROM the adapter knows: it gets errorval and its code (304) goes to the error
    // tag, and the sensor after it is still read.
    [Fact]
    public void OneWireTemperaturesOverTcp()
    {
        using var dev = new DevicesHost("onewire");
        using var rt = Runtime("<tag name=\"t\" type=\"real\" size=\"3\"/>",
            ("ow", "OneWire.IO", $"<ipaddress>127.0.0.1</ipaddress><port>{dev.Ports["onewire"]}</port><timeout>500</timeout><errorval>-99</errorval>{Sensors}"));
        // The run reports 304 even though it reads t[2] after the failing sensor.
        Assert.Equal(304, Run(rt, "ow"));
        Assert.Equal([25.0625, -99, 94.9375], Values(rt, "t"));
    }

    [Fact]
    public void OneWireTemperaturesOverSerialLine()
    {
        using var dev = new DevicesHost("onewire");
        // The serial case uses the same device as the TCP case, reached through the socat
        // terminal, so the expected values match.
        using var line = new Socat(dev.Ports["onewire"]);
        using var rt = Runtime("<tag name=\"t\" type=\"real\" size=\"3\"/>",
            ("ow", "OneWire.IO", $"<port>{line.Link}</port><portsettings>9600,8,n,1</portsettings><timeout>500</timeout><errorval>-99</errorval>{Sensors}"));
        Assert.Equal(304, Run(rt, "ow"));
        Assert.Equal([25.0625, -99, 94.9375], Values(rt, "t"));
        // InUse is checked after the run, so the driver must have released the terminal by the
        // time compl rose.
        Assert.False(line.InUse); // the poll closed the port it opened
    }

    /// <summary>
    /// tx and atx carry initial values to send; rx and arx start empty and receive the replies.
    /// </summary>
    const string TxRxTags = "<tag name=\"tx\" type=\"string\" value=\"68 69 21\"/><tag name=\"rx\" type=\"string\"/><tag name=\"atx\" type=\"string\" value=\"ok\"/><tag name=\"arx\" type=\"string\"/>";
    /// <summary>
    /// The first data element names the transmit tag and its encoding, and the second the receive
    /// tag and its encoding.
    /// </summary>
    const string HexToAscii = "<timeout>1000</timeout><data><tag>tx</tag><address>hex</address></data><data><tag>rx</tag><address>ascii</address></data>";
    const string AsciiToHex = "<timeout>1000</timeout><data><tag>atx</tag><address>ascii</address></data><data><tag>arx</tag><address>hex</address></data>";

    // Also: transmits longer than 128 bytes go out whole, and a transmit tag that cannot be read
    // (index tag ti past the tag) sends nothing and reports the read's error.
    [Fact]
    public void TxRxOverTcp()
    {
        using var dev = new DevicesHost("raw");
        string at = $"<ipaddress>127.0.0.1</ipaddress><port>{dev.Ports["raw"]}</port>";
        // Thirteen repeats give 130 characters, which is over 128; htx holds the same length of
        // letters written as space-separated hex bytes.
        string digits = string.Concat(Enumerable.Repeat("0123456789", 13)), letters = string.Concat(Enumerable.Repeat("abcdefghij", 13));
        using var rt = Runtime(TxRxTags + $"<tag name=\"ltx\" type=\"string\" value=\"{digits}\"/><tag name=\"htx\" type=\"string\" value=\"{string.Join(" ", letters.Select(c => ((int)c).ToString("X2")))}\"/><tag name=\"ti\" type=\"int\"/>",
            ("hex", "TxRx.IO", at + HexToAscii), ("ascii", "TxRx.IO", at + AsciiToHex), ("long", "TxRx.IO", at + AsciiToHex.Replace(">atx<", ">ltx<")),
            ("longhex", "TxRx.IO", at + HexToAscii.Replace(">tx<", ">htx<")), ("idx", "TxRx.IO", at + HexToAscii.Replace(">tx<", ">tx[$ti]<")));
        Assert.Equal(0, Run(rt, "hex"));
        Assert.Equal(0, Run(rt, "ascii"));
        // The hex task reads its reply as ascii and the ascii task reads its reply as hex.
        Assert.Equal("""{"rx":"hi!","arx":"6F 6B"}""", rt.Get("/rx-arx.json"));
        Assert.Equal(0, Run(rt, "long"));
        Assert.Equal(0, Run(rt, "longhex"));
        // The device's output must hold each long transmit whole, not cut at 128 bytes.
        Assert.Contains(digits, dev.Output);
        Assert.Contains(letters, dev.Output);
        Assert.Equal(0, Run(rt, "idx"));
        Set(rt, ("ti", 1));
        // ti 1 points past the single-element tx, so the read fails with 404 and that code becomes
        // the task's error.
        Assert.Equal(404, Run(rt, "idx"));
    }

    [Fact]
    public void TxRxOverSerialLine()
    {
        using var dev = new DevicesHost("raw");
        using var line = new Socat(dev.Ports["raw"]);
        // Only the port and portsettings change from the TCP case, and the expected replies are
        // the same.
        string at = $"<port>{line.Link}</port><portsettings>9600,8,n,1</portsettings>";
        using var rt = Runtime(TxRxTags, ("hex", "TxRx.IO", at + HexToAscii), ("ascii", "TxRx.IO", at + AsciiToHex));
        Assert.Equal(0, Run(rt, "hex"));
        Assert.Equal(0, Run(rt, "ascii"));
        Assert.Equal("""{"rx":"hi!","arx":"6F 6B"}""", rt.Get("/rx-arx.json"));
    }

    // Devices that answer with a refusal: a Modbus exception for an address past the slave's
    // tables (read and write) and an AG-150 reply without "NO ERROR" for an unknown group.
    [Fact]
    public void ErrorCodesWhenTheDeviceRefuses()
    {
        using var dev = new DevicesHost("modbus", "ag150");
        using var rt = Runtime("<tag name=\"v\" type=\"int\"/>",
            ("mr", "ModbusTCPMaster.IO", Modbus(dev.Ports["modbus"], "3x", "<tag>v</tag><address>1000</address>")),
            ("mw", "ModbusTCPMaster.IO", Modbus(dev.Ports["modbus"], "16x", "<tag>v</tag><address>1000</address>")),
            ("mc", "ModbusTCPMaster.IO", Modbus(dev.Ports["modbus"], "15x", "<tag>v</tag><address>1000</address>")),
            ("ag", "MitsubishiAG150.IO", Ag150(dev.Ports["ag150"], "getRequest", 9, "<tag>v</tag><address>Drive</address>")));
        // Address 1000 lies past the slave's tables, and the read, the register write and the coil
        // write each report 255.
        Assert.Equal(255, Run(rt, "mr"));
        Assert.Equal(255, Run(rt, "mw"));
        Assert.Equal(255, Run(rt, "mc"));
        // Group 9 gets a reply without "NO ERROR", reported as 500.
        Assert.Equal(500, Run(rt, "ag"));
    }

    // No device: a port nobody listens on, a serial port that does not exist, (Modbus) a device that
    // reads the request and hangs up, and (TxRx) a device that takes the connection but never answers.
    [Fact]
    public void ErrorCodesWhenNoDeviceAnswers()
    {
        // FreePort gives a port on which nothing listens, so every connect there is refused.
        int closed = RuntimeHost.FreePort();
        var hangup = new TcpListener(IPAddress.Loopback, 0);
        hangup.Start();
        // Each connection is accepted, up to 300 bytes are read, and the socket is closed; the
        // loop ends when hangup.Stop makes AcceptSocket throw.
        _ = Task.Run(() => { while (true) using (var c = hangup.AcceptSocket()) c.Receive(new byte[300]); });
        var silent = new TcpListener(IPAddress.Loopback, 0);
        // silent is started but never accepts, so a connect succeeds through the backlog while no
        // data ever comes back.
        silent.Start();
        // none is a path nothing creates, and tx receives into s with a 300 ms timeout.
        string none = Path.Combine(Path.GetTempPath(), "ttynone"), tx = "<timeout>300</timeout><data><tag>v</tag><address>hex</address></data><data><tag>s</tag></data>";
        using var rt = Runtime("<tag name=\"v\" type=\"string\" value=\"01\"/><tag name=\"s\" type=\"string\"/><tag name=\"t\" type=\"real\"/>",
            ("mb", "ModbusTCPMaster.IO", Modbus(closed, "3x", "<tag>t</tag><address>0</address>")),
            ("mh", "ModbusTCPMaster.IO", Modbus(((IPEndPoint)hangup.LocalEndpoint).Port, "3x", "<tag>t</tag><address>0</address>")),
            ("ag", "MitsubishiAG150.IO", Ag150(closed, "getRequest", 1, "<tag>t</tag><address>Drive</address>")),
            ("ow", "OneWire.IO", $"<ipaddress>127.0.0.1</ipaddress><port>{closed}</port><timeout>300</timeout><data><tag>t</tag><address>28a2d3c40500001f</address></data>"),
            ("ows", "OneWire.IO", $"<port>{none}</port><timeout>300</timeout><data><tag>t</tag><address>28a2d3c40500001f</address></data>"),
            ("tr", "TxRx.IO", $"<ipaddress>127.0.0.1</ipaddress><port>{closed}</port>{tx}"),
            ("trs", "TxRx.IO", $"<ipaddress>127.0.0.1</ipaddress><port>{((IPEndPoint)silent.LocalEndpoint).Port}</port>{tx}"),
            ("trp", "TxRx.IO", $"<port>{none}</port>{tx}"));
        // Each expected code depends on the driver and on how the connection failed: a refused TCP
        // connect gives 100 for Modbus and 1-Wire, 502 for AG-150 and 253 for TxRx.
        Assert.Equal(100, Run(rt, "mb"));
        Assert.Equal(255, Run(rt, "mh"));
        Assert.Equal(502, Run(rt, "ag"));
        Assert.Equal(100, Run(rt, "ow"));
        // A serial port that does not exist gives 10 for 1-Wire and 252 for TxRx.
        Assert.Equal(10, Run(rt, "ows"));
        Assert.Equal(253, Run(rt, "tr"));
        // The device that hangs up and the silent one both give 255.
        Assert.Equal(255, Run(rt, "trs"));
        Assert.Equal(252, Run(rt, "trp"));
        // The listeners are stopped only after every run, because the tasks need them until then.
        silent.Stop();
        hangup.Stop();
    }
}
