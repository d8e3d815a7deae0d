// Stand-in for the SOAP web services that SOAPClient posts to, and for the SMS gateway whose
// mt_sendMessage_Req EVRETRA builds (EVRETRA.IO.SendSMS, also used by SMSSender.SMS).
// HTTP on 127.0.0.1, default port 15030 ("soap=port" changes it). The first element in the SOAP
// Body is the operation:
// - mt_sendMessage_Req: every MSG_LST (MSG_ID, CLIENT_ID, MSG, ADDR) is stored with SYS_CODE and
//   PACKAGE_ID and printed; the reply counts them. A package without SYS_CODE, PACKAGE_ID or MSG_LST,
//   or a message with an empty field or an ADDR that is not a phone number, is refused.
// - any other operation: each child element with text stores its value under its name, each empty
//   child reads the stored value; the reply <operationResponse> carries every child with its value.
//   Reading a name never stored is refused.
// A refused request gets status 500 and a SOAP Fault.
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Devices
{
    public static class SoapServer
    {
        static readonly Dictionary<string, string> values = new();
        static readonly List<string[]> sms = new();

        [ModuleInitializer]
        internal static void Register() => Program.Devices["soap"] = (15030, Serve);

        static void Serve(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            while (true)
                using (var client = listener.AcceptTcpClient())
                {
                    client.ReceiveTimeout = 5000;
                    try { Handle(client.GetStream()); }
                    catch (Exception e) { Console.WriteLine("soap: " + e.Message); }
                }
        }

        // One HTTP request with a Content-Length body, one reply, then the connection is closed.
        static void Handle(NetworkStream s)
        {
            string head = "";
            while (!head.EndsWith("\r\n\r\n"))
            {
                int c = s.ReadByte();
                if (c < 0) return;
                head += (char)c;
            }
            if (head.Contains("100-continue", StringComparison.OrdinalIgnoreCase)) s.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
            var len = Regex.Match(head, @"Content-Length:\s*(\d+)", RegexOptions.IgnoreCase);
            byte[] body = new byte[len.Success ? int.Parse(len.Groups[1].Value) : 0];
            s.ReadExactly(body);
            string status = "200 OK", reply;
            try { reply = Answer(Encoding.UTF8.GetString(body).TrimStart('\uFEFF')); }
            catch (Exception e)
            {
                status = "500 Internal Server Error";
                reply = Envelope("<soap:Fault><faultcode>soap:Client</faultcode><faultstring>" + SecurityElement.Escape(e.Message) + "</faultstring></soap:Fault>");
                Console.WriteLine("soap: refused: " + e.Message);
            }
            byte[] b = Encoding.UTF8.GetBytes(reply);
            s.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: {b.Length}\r\nConnection: close\r\n\r\n"));
            s.Write(b);
        }

        static string Answer(string request)
        {
            var doc = new XmlDocument();
            doc.LoadXml(request);
            XmlElement op = Children(Children(doc.DocumentElement).FirstOrDefault(e => e.LocalName == "Body")).FirstOrDefault()
                ?? throw new Exception("no operation in a SOAP Body");
            if (op.LocalName == "mt_sendMessage_Req")
            {
                string sys = Need(op, "SYS_CODE"), pack = Need(op, "PACKAGE_ID");
                var list = Children(op).Where(e => e.LocalName == "MSG_LST")
                    .Select(m => new[] { sys, pack, Need(m, "MSG_ID"), Need(m, "CLIENT_ID"), Need(m, "ADDR"), Need(m, "MSG") }).ToList();
                if (list.Count == 0) throw new Exception("no MSG_LST");
                foreach (var m in list)
                    if (!Regex.IsMatch(m[4], @"^\+?\d{5,15}$")) throw new Exception("ADDR " + m[4] + " is not a phone number");
                foreach (var m in list)
                {
                    sms.Add(m);
                    Console.WriteLine($"soap: SMS {sms.Count} SYS_CODE={m[0]} PACKAGE_ID={m[1]} MSG_ID={m[2]} CLIENT_ID={m[3]} ADDR={m[4]} MSG={m[5]}");
                }
                return Envelope($"<mt_sendMessage_Resp><MSG_COUNT>{list.Count}</MSG_COUNT><RESULT>OK</RESULT></mt_sendMessage_Resp>");
            }
            var sb = new StringBuilder();
            foreach (XmlElement c in Children(op))
            {
                if (c.InnerText != "") values[c.LocalName] = c.InnerText;
                else if (!values.ContainsKey(c.LocalName)) throw new Exception(c.LocalName + " is not set");
                sb.Append($"<{c.LocalName}>{SecurityElement.Escape(values[c.LocalName])}</{c.LocalName}>");
            }
            Console.WriteLine($"soap: {op.LocalName} {sb}");
            return Envelope($"<{op.LocalName}Response>{sb}</{op.LocalName}Response>");
        }

        static IEnumerable<XmlElement> Children(XmlNode n) => n == null ? [] : n.ChildNodes.OfType<XmlElement>();

        static string Need(XmlElement e, string name) =>
            Children(e).FirstOrDefault(c => c.LocalName == name)?.InnerText.Trim() is string s && s != "" ? s : throw new Exception("no " + name);

        // Single quotes only, so that the raw reply stays valid inside the publisher's tag JSON.
        static string Envelope(string body) =>
            "<soap:Envelope xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'><soap:Body>" + body + "</soap:Body></soap:Envelope>";
    }
}
