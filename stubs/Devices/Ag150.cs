// Stands in for a Mitsubishi AG-150 air-conditioning controller, the device MitsubishiAG150 talks to
// (default port 15021): HTTP POST of XML packets to /servlet/MIMEReceiveServlet. Groups 1-4 each keep
// Drive, Mode, SetTemp, Temp (room temperature in tenths of a degree), AirDirection, FanSpeed, Filter
// and Alarm (an alarm code, 0 for none; group 3 starts with 6607). getRequest answers the group's Bulk
// string, setRequest changes the group (all but Temp), an AlarmStatusList request lists the groups in
// alarm. Every reply carries "NO ERROR" unless the group is unknown; its body follows the headers in
// a write of its own, a moment later.
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;

namespace Devices
{
    static class Ag150
    {
        static readonly Dictionary<int, Dictionary<string, int>> groups = new();
        static readonly Dictionary<string, string[]> words = new()
        {
            ["AirDirection"] = ["SWING", "VERTICAL", "MID2", "MID1", "HORIZONTAL"],
            ["FanSpeed"] = ["LOW", "MID2", "MID1", "HIGH", " ", " ", "AUTO"],
            ["Mode"] = ["FAN", "COOL", "HEAT", "DRY"],
            ["Drive"] = ["OFF", "ON"],
        };

        [ModuleInitializer]
        internal static void Register() => Program.Devices["ag150"] = (15021, Serve);

        static void Serve(int port)
        {
            for (int g = 1; g <= 4; g++)
                groups[g] = new() { ["Drive"] = 0, ["Mode"] = 1, ["SetTemp"] = 22, ["Temp"] = 205 + 10 * g, ["AirDirection"] = 0,
                    ["FanSpeed"] = 3, ["Filter"] = 0, ["Alarm"] = g == 3 ? 6607 : 0 };
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            while (true)
            {
                using var client = listener.AcceptTcpClient();
                try { Session(client.GetStream()); } catch (Exception e) { Console.WriteLine("ag150: " + e.Message); }
            }
        }

        static void Session(NetworkStream s)
        {
            var head = new StringBuilder();
            for (int b; !head.ToString().EndsWith("\r\n\r\n"); head.Append((char)b))
                if ((b = s.ReadByte()) < 0) return;
            string length = head.ToString().Split("\r\n").First(h => h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase));
            byte[] body = new byte[int.Parse(length.Substring(15))];
            s.ReadExactly(body);
            string xml = Encoding.UTF8.GetString(body);
            Console.WriteLine("ag150 <- " + head.ToString().Split("\r\n")[0] + " " + xml.Replace("\r\n", ""));
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            var mnet = (XmlElement)doc.SelectSingleNode("/Packet/DatabaseManager/Mnet");
            string command = doc.SelectSingleNode("/Packet/Command").InnerText, result = "NO ERROR", answer;
            lock (groups)
            {
                if (mnet.SelectSingleNode("AlarmStatusList") != null)
                    answer = "<Mnet><AlarmStatusList>" + string.Concat(groups.Where(g => g.Value["Alarm"] != 0).Select(g =>
                        $"<AlarmStatusRecord Group=\"{g.Key}\" GroupNameWeb=\"Group {g.Key}\" AlarmCode=\"{g.Value["Alarm"]}\" />")) +
                        "</AlarmStatusList></Mnet>";
                else if (!groups.TryGetValue(int.TryParse(mnet.GetAttribute("Group"), out int n) ? n : 0, out var group))
                    (answer, result) = ("<Mnet />", "UNKNOWN GROUP");
                else if (command == "setRequest")
                {
                    foreach (XmlAttribute a in mnet.Attributes)
                        if (group.ContainsKey(a.Name) && a.Name != "Temp")
                            group[a.Name] = words.TryGetValue(a.Name, out var w) && Array.IndexOf(w, a.Value) >= 0 ? Array.IndexOf(w, a.Value) : int.Parse(a.Value);
                    answer = $"<Mnet Group=\"{n}\" />";
                }
                else
                {
                    // Bulk: one hex digit per field at the positions 004 decodes, SetTemp two digits, Temp three.
                    char[] bulk = new string('0', 48).ToCharArray();
                    void Put(int pos, int value, int digits) => value.ToString("X" + digits).CopyTo(0, bulk, pos, digits);
                    Put(3, group["Drive"], 1); Put(5, group["Mode"], 1); Put(6, group["SetTemp"], 2); Put(11, group["Temp"], 3);
                    Put(15, group["AirDirection"], 1); Put(17, group["FanSpeed"], 1); Put(31, group["Filter"], 1); Put(33, group["Alarm"] != 0 ? 1 : 0, 1);
                    answer = $"<Mnet Group=\"{n}\" Bulk=\"{new string(bulk)}\" />";
                }
            }
            string reply = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<Packet><Command>" + command.Replace("Request", "Response") +
                "</Command><DatabaseManager>" + answer + "</DatabaseManager><Result>" + result + "</Result></Packet>\r\n";
            s.Write(Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nConnection: close\r\nContent-Length: " +
                Encoding.UTF8.GetByteCount(reply) + "\r\n\r\n"));
            Thread.Sleep(50);
            s.Write(Encoding.UTF8.GetBytes(reply));
        }
    }
}
