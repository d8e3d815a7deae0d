/*
 * Queues text messages for the MAX messenger and sends them from the endless loop in Init. The
 * queue, token, address and error tag are static, so sendmessage on any instance feeds the loop,
 * and messages are dropped until Init has stored a token. Once a second the loop posts the oldest
 * message and removes it whatever the result. The error tag gets 0 for sent, 6 for failed, or 2 at
 * start for bad parameters.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace MaxBot
{
    /// <summary>
    /// Отправка сообщений в MAX по образцу EMailClient.Client: общая очередь и настройки,
    /// Init запускается средой один раз и отправляет по одному сообщению за проход
    /// (POST {адрес API}/messages?chat_id=...). Параметры через табуляцию: токен, адрес API.
    /// </summary>
    public class bot
    {
        private struct MMsg
        {
            public string TARGET { get; set; }
            public string TEXT { get; set; }
        }
        private static List<MMsg> MsgList = new List<MMsg>();
        private static string Token = "";
        private static string ApiUrl = "";
        private static string ErrorTagName = "";
        private static int ErrorTagIndex = 0;
        private int MaxError = 0;
        private DataCollector.Buffer TagBuffer = new DataCollector.Buffer();

        public void sendmessage(string target, string text)
        {
            if (Token != "")
                lock (MsgList) MsgList.Add(new MMsg { TARGET = target, TEXT = text });
        }

        public void Init(string ErrTagName, string Parameters)
        {
            // A tag name such as $Level[3] gives the name Level and index 3; without brackets the
            // index stays 0.
            string[] sp = ErrTagName.Replace("$", "").Split('[');
            ErrorTagName = sp[0];
            if (sp.Length > 1) ErrorTagIndex = Convert.ToInt32(sp[1].Replace("]", ""));
            sp = (Parameters ?? "").Split('\t');
            // Exactly two tab-separated fields are required. Otherwise the code is 2 and Token
            // stays empty, so nothing is queued. A trailing slash is cut so the path below joins
            // with a single slash.
            if (sp.Length == 2) { Token = sp[0]; ApiUrl = sp[1].TrimEnd('/'); } else MaxError = 2;
            HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            int notused;
            if (ErrorTagName != "") TagBuffer.WriteValue(out notused, ErrorTagName, MaxError, ErrorTagIndex);
            while (true)
            {
                Thread.Sleep(1000);
                if (MsgList.Count > 0)
                {
                    MMsg msg = MsgList[0];
                    try
                    {
                        HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, ApiUrl + "/messages?chat_id=" + Uri.EscapeDataString(msg.TARGET));
                        // The token goes as the bare header value, without a scheme;
                        // TryAddWithoutValidation skips the header format check.
                        req.Headers.TryAddWithoutValidation("Authorization", Token);
                        req.Content = new StringContent(JsonSerializer.Serialize(new { text = msg.TEXT }), Encoding.UTF8, "application/json");
                        // A non-success HTTP status or any exception, including the 10-second
                        // timeout, gives code 6.
                        MaxError = client.Send(req).IsSuccessStatusCode ? 0 : 6;
                    }
                    catch
                    {
                        MaxError = 6;
                    }
                    // The message is removed even after a failure, so it is not retried.
                    lock (MsgList) MsgList.RemoveAt(0);
                    if (ErrorTagName != "") TagBuffer.WriteValue(out notused, ErrorTagName, MaxError, ErrorTagIndex);
                }
            }
        }
    }
}
