/*
 * Drives the runtime's web server over raw TCP sockets and checks its replies: logon, session
 * links, access levels, live tag values, writes through form posts, the online alarm and message
 * JSON, the user account pages and logoff. Each test copies the shipped www folder into a fresh
 * temporary directory and starts a RuntimeHost on it, so page edits and account changes stay
 * inside that test. Logon returns a session token that later requests put as the first path
 * segment. Without a valid token requests get 403; with one, pages above the user's access level
 * get 401.
 */
using Xunit;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

// Raw HTTP in one write, as a browser form sends it; with late the body follows in a later write.
public static class Web
{
    /// <summary>
    /// Returns the whole raw reply, status line and headers included. ReadToEnd returns only once
    /// the server closes the connection, so a reply left open fails after the 10 s ReceiveTimeout.
    /// </summary>
    public static string Send(int port, string path, string body = null, bool late = false)
    {
        using var c = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 };
        var s = c.GetStream();
        // Content-Length is body.Length in characters, which matches the UTF-8 byte count only for
        // ASCII bodies. That is why the account test sends its @ as b%40x.
        s.Write(Encoding.UTF8.GetBytes(body == null ? $"GET {path} HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"
            : $"POST {path} HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: {body.Length}\r\n\r\n" + (late ? "" : body)));
        // With late, the headers go out alone and the body follows 500 ms later. The server must
        // then wait for the rest of Content-Length instead of taking the first read as the whole
        // request.
        if (late) { Thread.Sleep(500); s.Write(Encoding.UTF8.GetBytes(body)); }
        return new StreamReader(s, Encoding.UTF8).ReadToEnd();
    }
}

// The shipped pages (project/www) on a project of the test's own, with security on.
public class WebPublisherTests
{
    /// <summary>
    /// Both users share this hash, which is why Logon defaults the password.
    /// </summary>
    const string Hash = "AJmVX3lGnNxFQ0DEnfu0vvFVz5HbbSTZUgRDAJ8+zGEa5NhgOSgrqc4+56W/F6gDDg=="; // "admin"
    /// <summary>
    /// The admins group is at access level 3 and operators at level 1. The op user is in operators,
    /// which the forbidden test uses to get 401 on the account pages.
    /// </summary>
    const string Security = "<secenabled>1</secenabled><sectimeout>5</sectimeout>" +
        "<group name=\"admins\"><accesslevel>3</accesslevel><defpage>hmi.html</defpage></group>" +
        "<group name=\"operators\"><accesslevel>1</accesslevel><defpage>hmi.html</defpage></group>" +
        "<user name=\"admin\"><mygroup>admins</mygroup><pass>" + Hash + "</pass></user>" +
        "<user name=\"op\"><mygroup>operators</mygroup><pass>" + Hash + "</pass></user>";

    /// <summary>
    /// Every file under project/www is copied with its subfolders kept, so tests can add or
    /// overwrite pages such as msg.html or hmi.css. The tags tick, setpoint and level always come
    /// first, in the order the hmi.html assertions expect. Passing security as "" starts the host
    /// without logon.
    /// </summary>
    static RuntimeHost Start(string tags = "", string tasks = "", string security = Security)
    {
        string dir = Directory.CreateTempSubdirectory("web").FullName, www = Path.Combine(RuntimeHost.Root, "project", "www");
        foreach (string f in Directory.GetFiles(www, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(dir, "www", Path.GetRelativePath(www, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to);
        }
        return new RuntimeHost("<tag name=\"tick\" type=\"int\" value=\"5\"/><tag name=\"setpoint\" type=\"real\" value=\"20\"/>" +
            "<tag name=\"level\" type=\"real\" value=\"1.5\"/>" + tags, tasks, security, dir);
    }

    /// <summary>
    /// Returns the first "systemuid" plus digits in the reply. On a failed logon Regex.Match finds
    /// nothing and Value is the empty string, which the delete check relies on.
    /// </summary>
    static string Logon(RuntimeHost h, string user, string pass = "admin") =>
        Regex.Match(Web.Send(h.WebPort, "/logon.htm", $"username={user}&userpass={pass}"), @"systemuid\d+").Value;

    [Fact]
    public void LogonGivesSessionLinkOrSaysWhy()
    {
        using var h = Start();
        string ok = Web.Send(h.WebPort, "/logon.htm", "username=admin&userpass=admin");
        Assert.Contains("OK : hmi.html", ok);
        Assert.Matches(@"href=""systemuid\d{16}/hmi.html""", ok);
        string wrong = Web.Send(h.WebPort, "/logon.htm", "username=admin&userpass=nope");
        Assert.Contains("Неверный пароль", wrong);
        Assert.DoesNotContain("systemuid", wrong);
        Assert.Contains("Неверное имя пользователя", Web.Send(h.WebPort, "/logon.htm", "username=nobody&userpass=admin"));
    }

    [Fact]
    public void HmiPageShowsLiveValuesAndPostWritesTag()
    {
        using var h = Start("<tag name=\"note\" type=\"string\" value=\"a&quot;b\\c\"/>");
        string s = Logon(h, "admin");
        string page = Web.Send(h.WebPort, $"/{s}/hmi.html");
        // The page opens with a script that declares the user name, then each tag with its current
        // value, in declaration order.
        Assert.Contains("let system_username=\"admin\";let tick=5;let setpoint=20;let level=1.5;</script>", page);
        Assert.Contains("textContent = tick;", page);
        // The posted value is written before the page is rendered, so this same reply already
        // shows 42.5. The JSON read after it confirms the tag kept it.
        Assert.Contains("let setpoint=42.5;", Web.Send(h.WebPort, $"/{s}/hmi.html", "setpoint=42.5"));
        // A JSON path joins tag names with '-'. The headers end in a bare "\n\n", not "\r\n\r\n".
        Assert.EndsWith("\n\n{\"tick\":5,\"setpoint\":42.5,\"level\":1.5}", Web.Send(h.WebPort, $"/{s}/tick-setpoint-level.json"));
        Assert.Contains("let setpoint=7;", Web.Send(h.WebPort, $"/{s}/hmi.html", "setpoint=7", late: true));
        string note = Web.Send(h.WebPort, $"/{s}/note.json");
        // The XML value decodes to a"b\c. Parsing the JSON back checks that the quote and the
        // backslash were escaped.
        Assert.Equal("a\"b\\c", System.Text.Json.JsonDocument.Parse(note[(note.IndexOf("\n\n") + 2)..]).RootElement.GetProperty("note").GetString());
        File.WriteAllText(Path.Combine(h.Dir, "www", "hmi.css"), "p { margin: 0 }");
        Assert.Contains("Content-Type: text/css\n", Web.Send(h.WebPort, "/hmi.css"));
        // A second host without security serves the page with no session and an empty user name.
        using var open = Start(security: "");
        Assert.Contains("let system_username=\"\";let tick=5;", Web.Send(open.WebPort, "/hmi.html"));
    }

    [Fact]
    public void OnlineAlarmAndMessageJson()
    {
        using var h = Start("<tag name=\"mgo\" type=\"int\"/><tag name=\"mc\" type=\"int\"/><tag name=\"me\" type=\"int\"/>",
            "<task class=\"TaskMessage.Message\" compl=\"mc\" exec=\"mgo\" error=\"me\"><name>m1</name><show>1</show><save>0</save>" +
            "<mailen>0</mailen><mailaddress/><tlgen>0</tlgen><tlgchat/><maxen>0</maxen><maxchat/><smsen>0</smsen><smsphone/>" +
            "<message>Pump on</message><prefix>P</prefix><suffix1>S1</suffix1><suffix2>S2</suffix2><user>op</user><recipient>all</recipient></task>");
        File.WriteAllText(Path.Combine(h.Dir, "www", "msg.html"), "<html><head></head><body>$mgo</body></html>");
        string s = Logon(h, "admin");
        Assert.EndsWith("\n\n{\"id\":[],\"tagname\":[],\"value\":[],\"alrstatus\":[],\"timestamp\":[],\"prefix\":[],\"text\":[],\"suffix1\":[],\"suffix2\":[]}",
            Web.Send(h.WebPort, $"/{s}/system.alarm.online.json"));
        Web.Send(h.WebPort, $"/{s}/msg.html", "mgo=1");
        // Posting mgo=1 sets the task's exec tag. The test waits until the completion tag mc turns
        // 1 before reading the message list.
        RuntimeHost.WaitFor(() => Web.Send(h.WebPort, $"/{s}/mc.json").EndsWith("{\"mc\":1}"));
        // The timestamp changes from run to run, so it is replaced by T before comparing.
        string json = Regex.Replace(Web.Send(h.WebPort, $"/{s}/system.messages.online.json"), @"""timestamp"":\[""[^""]+""]", "\"timestamp\":[\"T\"]");
        Assert.EndsWith("\n\n{\"id\":[\"m1\"],\"user\":[\"op\"],\"recipient\":[\"all\"],\"timestamp\":[\"T\"],\"prefix\":[\"P\"],\"text\":[\"Pump on\"],\"suffix1\":[\"S1\"],\"suffix2\":[\"S2\"]}", json);
    }

    [Fact]
    public void ForbiddenWithoutSessionUnauthorizedAboveAccessLevel()
    {
        using var h = Start();
        Assert.StartsWith("HTTP/1.1 403", Web.Send(h.WebPort, "/hmi.html"));
        Assert.StartsWith("HTTP/1.1 403", Web.Send(h.WebPort, "/tick.json"));
        Assert.StartsWith("HTTP/1.1 403", Web.Send(h.WebPort, "/system/useraccounts.htm"));
        // A session-shaped prefix that was never issued is rejected just like a missing one. So is
        // a prefix like systemuidlogon, whose tail is not digits.
        Assert.StartsWith("HTTP/1.1 403", Web.Send(h.WebPort, "/systemuid1234567890123456/hmi.html"));
        Assert.StartsWith("HTTP/1.1 403", Web.Send(h.WebPort, "/systemuidlogon/system/useraccountedit.htm"));
        // A path without an extension gets no reply at all; the connection closes empty.
        Assert.Equal("", Web.Send(h.WebPort, "/hmi"));
        string op = Logon(h, "op");
        Assert.StartsWith("HTTP/1.1 200", Web.Send(h.WebPort, $"/{op}/hmi.html"));
        Assert.StartsWith("HTTP/1.1 401", Web.Send(h.WebPort, $"/{op}/system/useraccounts.htm"));
        Assert.StartsWith("HTTP/1.1 401", Web.Send(h.WebPort, $"/{op}/system/useraccountedit.htm"));
    }

    [Fact]
    public void UserAccountPagesListAddChangeDeleteAndOwnEntry()
    {
        using var h = Start();
        string a = "/" + Logon(h, "admin") + "/system/";
        Assert.Contains("<td>admin</td><td>admins</td>", Web.Send(h.WebPort, a + "useraccounts.htm"));
        // A post to the edit page adds the user. The form's percent-encoding is decoded, as the
        // list row b@x shows.
        string edit = Web.Send(h.WebPort, a + "useraccountedit.htm", "name=bob&mygroup=operators&pass=pw&contact=b%40x&fullname=Bob");
        Assert.Contains("<option value=\"operators\">operators</option>", edit);
        Assert.Contains("<p>OK</p>", edit);
        Assert.Contains("<td>bob</td><td>operators</td><td>b@x</td><td>Bob</td>", Web.Send(h.WebPort, a + "useraccounts.htm"));
        Assert.NotEmpty(Logon(h, "bob", "pw"));

        // An empty pass keeps the old password, so the following logon with pw still works.
        Web.Send(h.WebPort, a + "useraccountedit.htm", "name=bob&mygroup=admins&pass=&contact=&fullname=Robert");
        // The user to edit is picked from the query string, with or without a trailing '&'.
        Assert.Contains("value=\"Robert\"", Web.Send(h.WebPort, a + "useraccountedit.htm?&bob&"));
        Assert.Contains("value=\"Robert\"", Web.Send(h.WebPort, a + "useraccountedit.htm?&bob"));
        Assert.NotEmpty(Logon(h, "bob", "pw"));

        // Posting deluser to the list page removes the user. The later Logon then finds no session
        // link.
        Assert.DoesNotContain("<td>bob</td>", Web.Send(h.WebPort, a + "useraccounts.htm", "deluser=bob"));
        Assert.Empty(Logon(h, "bob", "pw"));

        // This page lets a user edit their own entry, including one in the level-1 operators
        // group.
        string op = "/" + Logon(h, "op") + "/system/useraccounteditpass.htm";
        Assert.Contains("User: op, group: operators", Web.Send(h.WebPort, op));
        string own = Web.Send(h.WebPort, op, "pass=new&contact=c1&fullname=Operator");
        Assert.Contains("value=\"Operator\"", own);
        Assert.Contains("<p>OK</p>", own);
        Assert.NotEmpty(Logon(h, "op", "new"));
        // Account changes are written to project.xml in the host's directory.
        Assert.Contains("<fullname>Operator</fullname>", File.ReadAllText(Path.Combine(h.Dir, "project.xml")));
    }

    [Fact]
    public void LogoffEndsTheSession()
    {
        using var h = Start();
        string s = Logon(h, "admin");
        Assert.StartsWith("HTTP/1.1 200", Web.Send(h.WebPort, $"/{s}/hmi.html"));
        string off = Web.Send(h.WebPort, $"/{s}/logoff.htm");
        Assert.StartsWith("HTTP/1.1 200", off);
        Assert.Contains("Logged off.", off);
        // After logoff the same session token is refused with 403.
        Assert.StartsWith("HTTP/1.1 403", Web.Send(h.WebPort, $"/{s}/hmi.html"));
        // The logoff page answers even without a session.
        Assert.Contains("Logged off.", Web.Send(h.WebPort, "/logoff.htm"));
    }
}
