/*
 * Tests the tag store directly. SetTag defines tags, and values are read and written either by
 * name or by the absolute position that ReadTag reports. Tags flagged at definition are saved to
 * tagret.xml, and AddTagAction makes a trigger tag count other tags up when its value changes.
 * Most calls report an error code through an out parameter, and the tests check it where the
 * outcome depends on it.
 */
using Xunit;
using Buffer = DataCollector.Buffer;

// The tag store in process: the static tag list is cleared and tagret.xml goes to a folder of the test's own.
public class BufferTests
{
    readonly Buffer b = new();
    /// <summary>
    /// The trailing separator matters because the saved file is found as dir + "tagret.xml", so
    /// XMLPath is used as a plain prefix.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("buf").FullName + Path.DirectorySeparatorChar;

    public BufferTests()
    {
        // ClearTags runs before every test because the tag list is static, so tags left by another
        // test would otherwise make SetTag report duplicates.
        b.ClearTags();
        Buffer.XMLPath = dir;
    }

    /// <summary>
    /// Fails the test on any nonzero error code; index picks an array element, and 0 serves plain
    /// tags.
    /// </summary>
    object Read(string name, int index = 0)
    {
        b.ReadValue(out int err, name, index, out object v);
        Assert.Equal(0, err);
        return v;
    }

    [Fact]
    public void TagsByNameAndByPosition()
    {
        b.SetTag(out int err, "X", 5, "int");
        Assert.Equal(0, err);
        b.SetTag(out err, "arr", "1.5", "real", 0, 3);
        Assert.Equal(0, err);
        // Names match regardless of case: "x" writes the tag defined as "X", and the string "6" is
        // stored in the int tag as 6.
        b.WriteValue(out err, "x", "6");
        Assert.Equal(6, Read("X"));
        b.ReadTag(out err, "arr", 0, out object v, out string type, out int pos, out int size, out _, out _, out _);
        Assert.Equal((1.5, "real", 3), ((double)v, type, size));
        b.WriteValue(out err, "arr", 9, 2);
        b.WriteValueI(out err, pos + 1, "2.25");
        // Each element was set a different way: 1.5 from SetTag, 2.25 through pos + 1, and 9 by
        // name with index 2, which comes back as 9.0.
        b.ReadValueArrayI(out err, pos, size, out object[] a);
        Assert.Equal(new object[] { 1.5, 2.25, 9.0 }, a);
        b.WriteValueArray(out err, "arr", new object[] { 1, 2, 3 });
        // The ints written into the real array come back as doubles, so element 2 holds 3.0.
        b.ReadValueI(out err, pos + 2, out v);
        Assert.Equal(3.0, v);
        b.ReadTag(out err, "x", 0, out _, out _, out pos, out _, out _, out _, out _);
        b.WriteValueI(out err, pos, 8);
        Assert.Equal(8, Read("x"));
    }

    [Fact]
    public void RetainedTagRestoredAfterFreshStart()
    {
        // The final argument 1 flags the tag for saving, with sizes 1 and 2.
        b.SetTag(out int err, "keep", 1, "int", 0, 1, 1);
        b.SetTag(out err, "keeps", "", "string", 0, 2, 1);
        b.WriteValue(out err, "keep", 42);
        b.WriteValueArray(out err, "keeps", new object[] { "a", "b" });
        // The file already holds the value right after WriteValue, before any other call.
        Assert.Contains("<value>42</value>", File.ReadAllText(dir + "tagret.xml"));
        b.ClearTags();
        // Once the tags are redefined after the clear, the saved 42, "a" and "b" replace the
        // initial 1 and "".
        b.SetTag(out err, "keep", 1, "int", 0, 1, 1);
        b.SetTag(out err, "keeps", "", "string", 0, 2, 1);
        Assert.Equal((42, "a", "b"), (Read("keep"), Read("keeps"), Read("keeps", 1)));
    }

    [Fact]
    public void ActionBumpsCounterOnChange()
    {
        b.SetTag(out int err, "trig", 0, "int");
        b.SetTag(out err, "cnt", 0, "int");
        b.AddTagAction(out err, "$cnt", "trig");
        b.WriteValue(out err, "trig", 1);
        // Writing 1 again is no change, so cnt stays at 1 until trig takes a new value.
        b.WriteValue(out err, "trig", 1);
        Assert.Equal(1, Read("cnt"));
        b.WriteValue(out err, "trig", 2);
        Assert.Equal(2, Read("cnt"));
    }

    [Fact]
    public void ConditionalActionPicksBranch()
    {
        foreach (string n in new[] { "trig", "trig2", "level", "low", "high" }) b.SetTag(out _, n, 0, "int");
        // The action is a condition and two tag names split by tabs: with level 3 the tag low
        // counts up, and with level 9 the tag high does.
        b.AddTagAction(out int err, "if ($level>5)\tlow\thigh", "trig");
        b.WriteValue(out err, "level", 3);
        b.WriteValue(out err, "trig", 1);
        Assert.Equal((1, 0), (Read("low"), Read("high")));
        b.WriteValue(out err, "level", 9);
        b.WriteValue(out err, "trig", 2);
        Assert.Equal((1, 1), (Read("low"), Read("high")));
        // A real under a decimal-comma culture and a string holding a quote.
        b.SetTag(out err, "temp", 2.5, "real");
        b.SetTag(out err, "names", "", "string", 0, 2);
        b.WriteValue(out err, "names", "5\" pipe", 1);
        b.AddTagAction(out err, "if ($temp>2 && $temp<3 && $names[1]!=\"\")\tlow\thigh", "trig2");
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // ru-RU writes decimals with a comma, yet the condition on temp 2.5 still holds here, so
        // high goes from 1 to 2.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("ru-RU");
        try { b.WriteValue(out err, "trig2", 1); } finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        Assert.Equal((1, 2), (Read("low"), Read("high")));
    }

    [Fact]
    public void ErrorCodes()
    {
        b.SetTag(out int err, "x", 0, "int");
        // Defining the same name twice reports 200.
        b.SetTag(out err, "x", 0, "int");
        Assert.Equal(200, err);
        b.ReadValue(out err, "nosuch", 0, out _);
        Assert.Equal(404, err);
        b.WriteValue(out err, "nosuch", 1);
        Assert.Equal(404, err);
        b.AddTagAction(out err, "x", "nosuch");
        Assert.Equal(404, err);
        b.WriteValue(out err, "x", "abc");
        Assert.Equal(403, err);
        // An initial value that cannot be parsed as the tag's type reports 403, the same as the
        // failed write above.
        b.SetTag(out err, "y", "abc", "int");
        Assert.Equal(403, err);
        b.WriteValueI(out err, -1, 1);
        Assert.Equal(405, err);
        b.WriteValueArrayI(out err, -1, 1, new object[] { 1 });
        Assert.Equal(405, err);
    }
}
