/*
 * Each test saves rows on the day before, the day and the day after Day, then reads back D alone
 * and then D-1 to D+1. Rows come back ordered by time, not by the order they were saved in.
 * Results come back through ref arrays or as ready JSON fragments.
 */
using DataStorage;
using Xunit;

// DataStorage: what is saved comes back for the days asked for only, oldest first.
public class StorageTests
{
    readonly Storage s = new();
    /// <summary>
    /// Day is at noon, so that Day.AddDays(-1).AddHours(11.9) is 23:54 on the day before, just
    /// outside D.
    /// </summary>
    static readonly DateTime Day = new(2024, 3, 2, 12, 0, 0);
    static readonly DateOnly D = DateOnly.FromDateTime(Day);

    /// <summary>
    /// ConnectionString is static, so each test points it at a new temporary file; xUnit builds the
    /// class once per test, and test parallelization is switched off for the assembly, so tests do
    /// not race on it.
    /// </summary>
    public StorageTests() => Storage.ConnectionString = "Data Source=" + Path.Combine(Directory.CreateTempSubdirectory("st").FullName, "storage.db");

    [Fact]
    public void AlarmsComeBackForTheirDays()
    {
        s.CheckStorage("Alarms", new string[1], out int err);
        Assert.Equal(0, err);
        // The rows are saved as after, on, before; the wide query below returns before, on, after,
        // which shows ordering by timestamp.
        s.SaveAlarm("A.0.0", Day.AddDays(1), "T", 3.5, "P", "after", "s1", "s2", 0);
        s.SaveAlarm("A.0.0", Day, "T", 9.5, "P", "on", "s1", "s2", 8);
        s.SaveAlarm("A.0.0", Day.AddDays(-1).AddHours(11.9), "T", 1, "P", "before", "s1", "s2", 1);
        string[] id = null, ts = null, tag = null, value = null, prefix = null, text = null, s1 = null, s2 = null;
        int[] status = null;
        s.GetAlarms(D, D, ref id, ref ts, ref tag, ref value, ref status, ref prefix, ref text, ref s1, ref s2);
        Assert.Equal(new[] { "A.0.0" }, id);
        // The timestamp comes back as text with milliseconds, and the value 9.5 comes back as the
        // string "9.5".
        Assert.Equal(new[] { "2024-03-02 12:00:00.000" }, ts);
        Assert.Equal(new[] { "9.5" }, value);
        Assert.Equal(new[] { 8 }, status);
        Assert.Equal(new[] { "T", "P", "on", "s1", "s2" }, new[] { tag[0], prefix[0], text[0], s1[0], s2[0] });
        s.GetAlarms(D.AddDays(-1), D.AddDays(1), ref id, ref ts, ref tag, ref value, ref status, ref prefix, ref text, ref s1, ref s2);
        Assert.Equal(new[] { "before", "on", "after" }, text);
    }

    // No CheckStorage first, as when TaskMessage's saving is switched on by a tag after its Init.
    [Fact]
    public void MessagesComeBackForTheirDays()
    {
        s.SaveMessage("M", Day.AddDays(-1), "Op", "Shift", "P", "before", "", "");
        s.SaveMessage("M", Day, "Op", "Shift", "P", "on", "s1", "s2");
        s.SaveMessage("M", Day.AddDays(1), "Op", "Shift", "P", "after", "", "");
        string[] id = null, ts = null, user = null, rec = null, prefix = null, text = null, s1 = null, s2 = null;
        s.GetMessages(D, D, ref id, ref ts, ref user, ref rec, ref prefix, ref text, ref s1, ref s2);
        // Assert.Single on every array proves exactly one row falls on D.
        Assert.Equal(new[] { "M", "2024-03-02 12:00:00.000", "Op", "Shift", "P", "on", "s1", "s2" },
            new[] { id, ts, user, rec, prefix, text, s1, s2 }.Select(a => Assert.Single(a)));
        s.GetMessages(D.AddDays(-1), D.AddDays(1), ref id, ref ts, ref user, ref rec, ref prefix, ref text, ref s1, ref s2);
        Assert.Equal(new[] { "before", "on", "after" }, text);
    }

    // A column added later is null in the rows before it; a tag never saved gives an empty list.
    [Fact]
    public void TrendComesBackForItsDays()
    {
        s.SaveTrend("tr", Day.AddDays(-1), new[] { "Level_0" }, new object[] { 1 });
        s.SaveTrend("tr", Day, new[] { "Level_0" }, new object[] { 2.5 });
        // Flow_0 appears only from this row on, and its value is a float.
        s.SaveTrend("tr", Day.AddHours(1), new[] { "Level_0", "Flow_0" }, new object[] { 3, 4.25f });
        s.SaveTrend("tr", Day.AddDays(1), new[] { "Level_0" }, new object[] { 5 });
        string dt = null;
        string[] fields = null;
        // Only Day at 12:00 and Day plus one hour at 13:00 fall on D. The int 3 and the float
        // 4.25f come out as 3 and 4.25.
        s.GetTrend(D, D, "tr", new[] { "Level_0", "Flow_0", "Speed_0" }, ref dt, ref fields);
        Assert.Equal("\"datetime\":[\"2024-03-02 12:00:00.000\",\"2024-03-02 13:00:00.000\"]", dt);
        Assert.Equal(new[] { "\"Level_0\":[2.5,3]", "\"Flow_0\":[null,4.25]", "\"Speed_0\":[]" }, fields);
    }
}
