/*
 * Queues messages for Telegram and sends them through Telegram.Bot from the endless loop in Init,
 * once a second and oldest first. Queue, token, address and error tag are static and shared with
 * sendmessage, which drops messages until Init has stored a token. Each message is removed after
 * one attempt. The error tag gets 0 or 6, or 2 at start for bad parameters.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Telegram.Bot;

namespace TelegramBot
{
    /// <summary>
    /// Отправка сообщений в Telegram по образцу EMailClient.Client: общая очередь и настройки,
    /// Init запускается средой один раз и отправляет по одному сообщению за проход.
    /// Параметры через табуляцию: токен, адрес API.
    /// </summary>
    public class bot
    {
        private struct TMsg
        {
            public string TARGET { get; set; }
            public string TEXT { get; set; }
        }
        private static List<TMsg> MsgList = new List<TMsg>();
        private static string Token = "";
        private static string ApiUrl = "";
        private static string ErrorTagName = "";
        private static int ErrorTagIndex = 0;
        private int TLGError = 0;
        private DataCollector.Buffer TagBuffer = new DataCollector.Buffer();

        public void sendmessage(string target, string text)
        {
            if (Token != "")
                lock (MsgList) MsgList.Add(new TMsg { TARGET = target, TEXT = text });
        }

        public void Init(string ErrTagName, string Parameters)
        {
            string[] sp = ErrTagName.Replace("$", "").Split('[');
            ErrorTagName = sp[0];
            if (sp.Length > 1) ErrorTagIndex = Convert.ToInt32(sp[1].Replace("]", ""));
            sp = (Parameters ?? "").Split('\t');
            if (sp.Length == 2) { Token = sp[0]; ApiUrl = sp[1]; } else TLGError = 2;
            // With bad parameters the token is empty and "0:0" is passed in its place; nothing is
            // queued then, since sendmessage checks Token. An empty address becomes null, leaving
            // the library's default server.
            TelegramBotClient client = new TelegramBotClient(new TelegramBotClientOptions(Token == "" ? "0:0" : Token, ApiUrl == "" ? null : ApiUrl));
            int notused;
            if (ErrorTagName != "") TagBuffer.WriteValue(out notused, ErrorTagName, TLGError, ErrorTagIndex);
            while (true)
            {
                Thread.Sleep(1000);
                if (MsgList.Count > 0)
                {
                    TMsg msg = MsgList[0];
                    try
                    {
                        // Wait blocks the loop until Telegram answers. Any failure arrives wrapped
                        // in an AggregateException and gives code 6, and the message is still
                        // removed below.
                        client.SendMessage(msg.TARGET, msg.TEXT).Wait();
                        TLGError = 0;
                    }
                    catch
                    {
                        TLGError = 6;
                    }
                    lock (MsgList) MsgList.RemoveAt(0);
                    if (ErrorTagName != "") TagBuffer.WriteValue(out notused, ErrorTagName, TLGError, ErrorTagIndex);
                }
            }
        }
    }
}
