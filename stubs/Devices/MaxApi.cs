// Stand-in for the MAX messenger bot API server that MaxBot (MaxBot.bot) posts to. HTTP on
// 127.0.0.1, default port 15032 ("max=port" changes it).
// POST /messages?chat_id=<id> with the bot token in the Authorization header and a JSON body {text}:
// the message is numbered, kept and printed, and the reply {"message":{...}} is built from the
// request, as the real API gives it. No token gets 401, any other call 404, no chat_id or text 400.
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;

namespace Devices
{
    public static class MaxApi
    {
        static readonly List<(string Token, long Chat, string Text)> messages = new();

        [ModuleInitializer]
        internal static void Register() => Program.Devices["max"] = (15032, Serve);

        static void Serve(int port) => Program.ServeHttp(port, Answer);

        static (int, string) Answer(HttpListenerRequest req)
        {
            int status = 200;
            string reply;
            try
            {
                string token = req.Headers["Authorization"] ?? req.QueryString["access_token"];
                if (req.HttpMethod != "POST" || req.Url.AbsolutePath != "/messages") { status = 404; throw new Exception("not.found"); }
                if (string.IsNullOrEmpty(token)) { status = 401; throw new Exception("verify.token"); }
                if (!long.TryParse(req.QueryString["chat_id"], out long chat)) { status = 400; throw new Exception("chat_id is missing"); }
                string text = (string)JsonNode.Parse(new StreamReader(req.InputStream).ReadToEnd())?["text"];
                if (string.IsNullOrEmpty(text)) { status = 400; throw new Exception("text is empty"); }
                int n;
                lock (messages) { messages.Add((token, chat, text)); n = messages.Count; }
                Console.WriteLine($"max: message {n} chat={chat} text={text}");
                reply = new JsonObject
                {
                    ["message"] = new JsonObject
                    {
                        ["recipient"] = new JsonObject { ["chat_id"] = chat, ["chat_type"] = "chat" },
                        ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        ["body"] = new JsonObject { ["mid"] = "mid." + n, ["seq"] = n, ["text"] = text }
                    }
                }.ToJsonString();
            }
            catch (Exception e)
            {
                if (status == 200) status = 400;
                reply = new JsonObject { ["code"] = status, ["message"] = e.Message }.ToJsonString();
                Console.WriteLine("max: refused: " + e.Message);
            }
            return (status, reply);
        }
    }
}
