using System.Text.Json;
using Xunit;
using static AlarmTests;

// TaskTrend in the running program: Level with deviation 1 and Flow with deviation 10, maxinterval 3 s.
public class TrendTests
{
    static string Trend(string compl, string error, string table) =>
        $"<task class=\"TaskTrend.Trend\" compl=\"{compl}\" exec=\"go\" error=\"{error}\"><name>Levels</name>{table}<maxinterval>3</maxinterval>" +
        "<data><tag>$Level</tag><dev>1</dev></data><data><tag>$Flow</tag><dev>10</dev></data></task>";

    // A move past the deviation is saved, one within it is not until maxinterval has passed; every row
    // holds all tags. A trend task without <table> writes 100 and does not start.
    [Fact]
    public void ValuePastDeviationIsSavedWithinItOnlyAfterMaxInterval()
    {
        using var rt = new RuntimeHost(Int("go") + Int("done") + Int("err") + Int("bad") + Int("berr") + Real("Level") + Real("Flow", 3),
            Trend("done", "err", "<table>tr</table>") + Trend("bad", "berr", ""));
        RuntimeHost.WaitFor(() => rt.Json("berr").GetProperty("berr").GetInt32() == 100);
        Scan(rt, "done", 1, "Level=5");
        Scan(rt, "done", 2, "Level=5.5");
        Scan(rt, "done", 3, "Level=7");
        Scan(rt, "done", 4, "Level=7.5");
        Thread.Sleep(3500);
        Scan(rt, "done", 5, "Level=7.5");
        var j = JsonDocument.Parse(rt.Get($"/system.trend.hst-{Days}-tr-Level_0-Flow_0-.json")).RootElement;
        Assert.Equal(new[] { 5, 7, 7.5 }, j.GetProperty("Level_0").EnumerateArray().Select(e => e.GetDouble()));
        Assert.Equal(new[] { 3.0, 3, 3 }, j.GetProperty("Flow_0").EnumerateArray().Select(e => e.GetDouble()));
        Assert.Equal(3, j.GetProperty("datetime").GetArrayLength());
        Assert.Equal(0, rt.Json("err").GetProperty("err").GetInt32());
    }
}
