/*
 * Each test starts the runtime through RuntimeHost, reads int tags back through the publisher's
 * JSON and changes tags by posting to a page that names them. Timers are checked against the wall
 * clock within ranges, because ticks and polls do not line up exactly. Scripts are checked for the
 * values they write, for the error code they leave when they throw, and for running only when
 * their exec tag changes.
 */
using Xunit;
using System.Diagnostics;

// TaskTimer and TaskScript as the runtime starts them; tags are set through an HMI page's POST.
public class TimerScriptTests
{
    /// <summary>
    /// Passing null leaves out the interval element altogether, which is how TimerWritesErrorCodes
    /// gets error 200.
    /// </summary>
    static string Timer(string compl, string exec, string interval, string err = "err") =>
        $"<task class=\"TaskTimer.Timer\" compl=\"{compl}\" exec=\"{exec}\" error=\"{err}\"><name>{compl}</name>" +
        (interval == null ? "" : $"<interval>{interval}</interval>") + "</task>";

    /// <summary>
    /// go starts at 1 and period at 3; every other tag starts at 0.
    /// </summary>
    static string Ints(params string[] names) => string.Concat(names.Select(n => $"<tag name=\"{n}\" type=\"int\" value=\"{(n == "go" ? 1 : n == "period" ? 3 : 0)}\"/>"));

    static int Int(RuntimeHost h, string tag) => h.Json(tag).GetProperty(tag).GetInt32();

    [Fact]
    public void TickCountsOncePerIntervalGivenOrFromTag()
    {
        using var h = new RuntimeHost(Ints("go", "period", "fast", "slow", "err"), Timer("fast", "go", "1") + Timer("slow", "go", "$period"));
        RuntimeHost.WaitFor(() => Int(h, "fast") >= 1);
        // The baseline is taken after the first tick, so startup time does not count.
        var j0 = h.Json("fast", "slow");
        Thread.Sleep(6000);
        var j = h.Json("fast", "slow");
        // Over six seconds, a 1 s timer gives about 6 ticks (5 to 7 accepted) and the 3 s timer
        // from period about 2 (1 to 3).
        Assert.InRange(j.GetProperty("fast").GetInt32() - j0.GetProperty("fast").GetInt32(), 5, 7);
        Assert.InRange(j.GetProperty("slow").GetInt32() - j0.GetProperty("slow").GetInt32(), 1, 3);
        Assert.Equal(0, Int(h, "err"));
    }

    [Fact]
    public void ExecZeroHoldsTheTimer()
    {
        // hold starts at 0, so three seconds pass with t still at 0; after hold is set to 1, t
        // must reach 2.
        using var h = new RuntimeHost(Ints("hold", "t", "err"), Timer("t", "hold", "1"));
        File.WriteAllText(Path.Combine(h.Dir, "www", "p.html"), "<html><head></head><body>$hold</body></html>");
        Thread.Sleep(3000);
        Assert.Equal(0, Int(h, "t"));
        Web.Send(h.WebPort, "/p.html", "hold=1");
        RuntimeHost.WaitFor(() => Int(h, "t") >= 2);
    }

    [Fact]
    public void TimerWritesErrorCodes()
    {
        // t1 has no interval and writes 200; t2 takes its interval from a tag that does not exist,
        // writes 404 and never counts.
        using var h = new RuntimeHost(Ints("go", "t1", "t2", "e1", "e2"), Timer("t1", "go", null, "e1") + Timer("t2", "go", "$nosuch", "e2"));
        RuntimeHost.WaitFor(() => Int(h, "e1") == 200 && Int(h, "e2") == 404);
        Assert.Equal(0, Int(h, "t2"));
    }

    [Fact]
    public void ScriptRunsOnEachExecChangeAndWritesResults()
    {
        using var h = new RuntimeHost(Ints("go", "done", "sum", "err", "bdone", "berr", "b") +
            "<tag name=\"a\" type=\"int\" value=\"2\"/><tag name=\"arr\" type=\"int\" value=\"5\" size=\"3\"/><tag name=\"txt\" type=\"string\"/>",
            "<task class=\"TaskScript.Script\" compl=\"done\" exec=\"go\" error=\"err\">$sum = $a + $arr[0] + $arr[2]; $arr[1] = $a * 10; $txt = \"a=\" + $a;</task>" +
            "<task class=\"TaskScript.Script\" compl=\"bdone\" exec=\"go\" error=\"berr\">if ($a == 2) nosuch(); $b = $a;</task>");
        File.WriteAllText(Path.Combine(h.Dir, "www", "p.html"), "<html><head></head><body>$go $a</body></html>");
        // go is already 1 at start, yet done stays 0, so a script does not run until its exec tag
        // changes.
        Thread.Sleep(1000);
        Assert.Equal(0, Int(h, "done"));
        Web.Send(h.WebPort, "/p.html", "go=2");
        RuntimeHost.WaitFor(() => Int(h, "done") == 1 && Int(h, "bdone") == 1);
        Assert.Equal(1, Int(h, "berr"));   // the script threw: error 1, no result written
        Assert.Equal(0, Int(h, "b"));
        // With a = 2 and arr = 5,5,5: sum = 2 + 5 + 5 = 12, arr[1] = 2 * 10 = 20, txt = "a=2".
        Assert.Equal("{\"sum\":12,\"arr\":[5,20,5],\"txt\":\"a=2\"}", h.Json("sum", "arr", "txt").GetRawText());
        // With a = 3, the second script skips nosuch, writes b = 3 and resets berr to 0; the first
        // gives sum = 3 + 5 + 5 = 13 and arr[1] = 30.
        Web.Send(h.WebPort, "/p.html", "a=3&go=3");
        RuntimeHost.WaitFor(() => Int(h, "done") == 2 && Int(h, "bdone") == 2);
        Assert.Equal("{\"berr\":0,\"b\":3}", h.Json("berr", "b").GetRawText());
        Assert.Equal("{\"sum\":13,\"arr\":[5,30,5],\"txt\":\"a=3\"}", h.Json("sum", "arr", "txt").GetRawText());
    }
}
