/*
 * Each test gives RuntimeHost a project folder of its own, then checks tag values through the web
 * publisher's JSON and the runtime's console output. The first test covers initial values, arrays
 * and a timer driving a script. The second stops the process, starts it again on the same folder
 * and compares a retained tag with one that is not retained.
 */
using Xunit;
// The runtime as the README starts it: tags from <tags>, every task of <tasks> on its own thread.
public class RuntimeTests
{
    [Fact]
    public void CreatesTagsWithTypesAndSizesAndStartsEveryTask()
    {
        // The tag bad has the value x, and a second tag named i follows the first; both are here
        // to make the runtime print the codes checked below, and the JSON still shows i as 7.
        using var h = new RuntimeHost(
            "<tag name=\"b\" type=\"bool\" value=\"1\"/><tag name=\"i\" type=\"int\" value=\"7\"/><tag name=\"r\" type=\"real\" value=\"2.5\"/>" +
            "<tag name=\"s\" type=\"string\" value=\"hi\"/><tag name=\"d\" type=\"datetime\" value=\"2024-05-06 07:08:09\"/>" +
            "<tag name=\"a\" type=\"int\" value=\"3\" size=\"4\"/><tag name=\"z\" type=\"string\" size=\"2\"/>" +
            "<tag name=\"go\" type=\"int\" value=\"1\"/><tag name=\"tick\" type=\"int\"/><tag name=\"n\" type=\"int\"/><tag name=\"runs\" type=\"int\"/>" +
            "<tag name=\"err\" type=\"int\"/><tag name=\"bad\" type=\"int\" value=\"x\"/><tag name=\"i\" type=\"int\"/>",
            "<task class=\"TaskTimer.Timer\" compl=\"tick\" exec=\"go\" error=\"err\"><name>t</name><interval>1</interval></task>" +
            "<task class=\"TaskScript.Script\" compl=\"runs\" exec=\"tick\" error=\"err\">$n = $n + 1;</task>");
        var j = h.Json("b", "i", "r", "s", "a", "z");
        // A bool set to 1 reads back as 1, size 4 with value 3 gives four 3s, and a string array
        // of size 2 with no value gives two empty strings.
        Assert.Equal("{\"b\":1,\"i\":7,\"r\":2.5,\"s\":\"hi\",\"a\":[3,3,3,3],\"z\":[\"\",\"\"]}", j.GetRawText());
        Assert.Contains("07:08:09", h.Get("/d.json"));
        Assert.Contains("bad: 403", h.Output);
        Assert.Contains("i: 200", h.Output);
        foreach (string task in new[] { "TaskTimer.Timer", "TaskScript.Script", "WebPublisher.Publisher" })
            Assert.Contains(task + " started", h.Output);
        // Each tick changes tick, the script's exec tag, so n and runs both reaching 2 shows the
        // script ran at least twice.
        RuntimeHost.WaitFor(() => h.Json("n").GetProperty("n").GetInt32() >= 2 && h.Json("runs").GetProperty("runs").GetInt32() >= 2);
    }

    [Fact]
    public void RetainedTagRestoredAfterRestart()
    {
        const string tags = "<tag name=\"keep\" type=\"int\" value=\"1\" retain=\"1\"/><tag name=\"lose\" type=\"int\" value=\"1\"/>";
        string dir;
        // The using block kills the first process before tagret.xml is read.
        using (var h = new RuntimeHost(tags, ""))
        {
            dir = h.Dir;
            File.WriteAllText(Path.Combine(dir, "www", "p.html"), "<html><head></head><body>$keep $lose</body></html>");
            Web.Send(h.WebPort, "/p.html", "keep=42&lose=42");
            Assert.Equal("{\"keep\":42,\"lose\":42}", h.Json("keep", "lose").GetRawText());
        }
        Assert.Contains("<value>42</value>", File.ReadAllText(Path.Combine(dir, "tagret.xml")));
        // Passing the same dir rewrites project.xml there and keeps tagret.xml, so keep returns as
        // 42 while lose starts again at its value 1.
        using var h2 = new RuntimeHost(tags, "", dir: dir);
        Assert.Equal("{\"keep\":42,\"lose\":1}", h2.Json("keep", "lose").GetRawText());
    }
}
