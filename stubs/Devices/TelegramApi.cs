// Stand-in for the Telegram Bot API server that TelegramBot (TelegramBot.bot, through the
// Telegram.Bot package) sends to. HTTP on 127.0.0.1, default port 15031 ("telegram=port" changes it).
// POST /bot<token>/sendMessage with a JSON body {chat_id, text}: the message is numbered, kept and
// printed, and the reply is the sent Message built from the request, as the real API gives it.
// Any other method gets 404, a message without chat_id or text gets 400.
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Devices
{
    public static class TelegramApi
    {
        static readonly List<(string Token, long Chat, string Text)> messages = new();

        [ModuleInitializer]
        internal static void Register() => Program.Devices["telegram"] = (15031, Serve);

        static void Serve(int port) => Program.ServeHttp(port, req =>
        {
            try { return (200, Answer(req.HttpMethod, req.Url.AbsolutePath, new StreamReader(req.InputStream).ReadToEnd())); }
            catch (Exception e)
            {
                int status = e is KeyNotFoundException ? 404 : 400;
                Console.WriteLine("telegram: refused: " + e.Message);
                return (status, new JsonObject { ["ok"] = false, ["error_code"] = status, ["description"] = e.Message }.ToJsonString());
            }
        });

        static string Answer(string method, string path, string body)
        {
            Match m = Regex.Match(path, @"^/bot([^/]+)/sendMessage$", RegexOptions.IgnoreCase);
            if (method != "POST" || !m.Success) throw new KeyNotFoundException("Not Found");
            JsonNode req = JsonNode.Parse(body);
            JsonNode chat = req?["chat_id"] ?? throw new Exception("Bad Request: chat_id is empty");
            string text = (string)req["text"];
            if (string.IsNullOrEmpty(text)) throw new Exception("Bad Request: message text is empty");
            long id = chat.GetValueKind() == JsonValueKind.Number ? (long)chat : long.Parse((string)chat);
            int n;
            lock (messages) { messages.Add((m.Groups[1].Value, id, text)); n = messages.Count; }
            Console.WriteLine($"telegram: message {n} bot={m.Groups[1].Value} chat={id} text={text}");
            return new JsonObject
            {
                ["ok"] = true,
                ["result"] = new JsonObject
                {
                    ["message_id"] = n,
                    ["date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    ["chat"] = new JsonObject { ["id"] = id, ["type"] = id < 0 ? "group" : "private" },
                    ["text"] = text
                }
            }.ToJsonString();
        }
    }
}
