/*
 * Queues SMS texts and hands them one at a time to the EVRETRA.IO gateway from the endless loop in
 * Init. The queue, settings and error tag are static and shared with sendmessage, which drops
 * messages until Init has stored the settings. Each second the oldest message is sent, removed
 * whatever the outcome, and its status written to the error tag.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SMSSender
{
    /// <summary>
    /// Отправка SMS через шлюз EVRETRA (EVRETRA.IO.SendSMS) по образцу EMailClient.Client: общая
    /// очередь и настройки, Init запускается средой один раз и отправляет по одному сообщению за проход.
    /// Параметры через табуляцию: URL, префикс пакета, код системы, id клиента, пользователь, пароль, TLS.
    /// </summary>
    public class SMS
    {
        private struct SMsg
        {
            public string PHONES { get; set; }
            public string TEXT { get; set; }
        }
        private static List<SMsg> MsgList = new List<SMsg>();
        private static string[] Settings = null;
        private static string ErrorTagName = "";
        private static int ErrorTagIndex = 0;
        private int SMSError = 0;
        private DataCollector.Buffer TagBuffer = new DataCollector.Buffer();
        private EVRETRA.IO Gate = new EVRETRA.IO();

        public void sendmessage(string target, string text)
        {
            if (Settings != null)
                lock (MsgList) MsgList.Add(new SMsg { PHONES = target, TEXT = text });
        }

        public void Init(string ErrTagName, string Parameters)
        {
            string[] sp = ErrTagName.Replace("$", "").Split('[');
            ErrorTagName = sp[0];
            if (sp.Length > 1) ErrorTagIndex = Convert.ToInt32(sp[1].Replace("]", ""));
            sp = (Parameters ?? "").Split('\t');
            // Exactly seven tab-separated fields are required. Otherwise the code is 2 and
            // Settings stays null, so nothing is ever queued.
            if (sp.Length == 7) Settings = sp; else SMSError = 2;
            int notused;
            if (ErrorTagName != "") TagBuffer.WriteValue(out notused, ErrorTagName, SMSError, ErrorTagIndex);
            while (true)
            {
                Thread.Sleep(1000);
                if (MsgList.Count > 0)
                {
                    SMsg msg = MsgList[0];
                    try
                    {
                        // Settings are passed out of their listed order (2, 4, 5, 3), and the
                        // current local time, formatted by the current culture, is the third
                        // argument. A non-numeric TLS field throws here and gives code 7.
                        string result = Gate.SendSMS(Settings[0], Settings[1], DateTime.Now.ToString(), msg.TEXT, msg.PHONES,
                            Settings[2], Settings[4], Settings[5], Settings[3], Convert.ToInt32(Settings[6]));
                        // A gateway reply beginning with "Error:" gives 1001, any other reply 0.
                        SMSError = result.StartsWith("Error:") ? 1001 : 0;
                    }
                    catch
                    {
                        SMSError = 7;
                    }
                    lock (MsgList) MsgList.RemoveAt(0);
                    if (ErrorTagName != "") TagBuffer.WriteValue(out notused, ErrorTagName, SMSError, ErrorTagIndex);
                }
            }
        }
    }
}
