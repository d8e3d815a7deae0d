/*
 * Reads an SMS task from an XML parameter document, then polls a trigger tag forever and, each
 * time its value changes, sends the configured messages as SOAP requests over HTTP. Init reads the
 * EXEC, COMPL and ERROR tags through TagBuffer to learn their indices. It then parses each setting
 * either as literal text or as a tag reference written as $name, $name[3] or $name[$indextag].
 * When every required setting is present Init calls Exec, which never returns; otherwise it writes
 * the error number to the ERROR tag. Exec resolves tag references to current values before each
 * run and calls SendSMS per message, which builds the envelope in the static XMLT field that
 * CreateSoapEnvelopeX then parses.
 */
using DataCollector;
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Collections.Generic;

namespace EVRETRA
{
    public class IO
    {
        //Промежуточные переменные для имен тегов
        private int execTagi = 0;
        /// <summary>
        /// complTagi, errTagi and execTagi receive tag indices from ReadTag in Init, so Exec can
        /// read EXEC and write ERROR and COMPL by index instead of by name.
        /// </summary>
        private int complTagi = 0;
        private int errTagi = 0;
        /// <summary>
        /// Out status of the most recent TagBuffer call, overwritten by every read and write; Exec
        /// reports it on the ERROR tag when no send failed, so it reflects whichever call ran last.
        /// </summary>
        private int errorCode = 0;
        /// <summary>
        /// Last EXEC value acted on; a run starts only when the tag differs from it.
        /// </summary>
        private int exec = 0;
        private int compl = 0;
        private string TaskName;
        /// <summary>
        /// Stays 0 only if every required setting is found; each missing one overwrites it, so with
        /// both url and tls missing it ends as 107.
        /// </summary>
        private int TaskError = 0;
        /// <summary>
        /// Each tag-capable setting uses four fields: the literal value, the tag name, the name of
        /// a tag holding the index, and a fixed index. A non-empty tag name wins over the literal
        /// at run time.
        /// </summary>
        private string url;
        private string urlTag = "";
        private string urlTagIndexTag = "";
        private int urlTagIndex = 0;
        private string syscode;
        private string syscodeTag = "";
        private string syscodeTagIndexTag = "";
        private int syscodeTagIndex = 0;
        private string clientid;
        private string clientidTag = "";
        private string clientidTagIndexTag = "";
        private int clientidTagIndex = 0;
        private string username = "";
        private string usernameTag = "";
        private string userpass = "";
        private string userpassTag = "";
        /// <summary>
        /// Non-zero makes SendSMS switch the process to TLS 1.2.
        /// </summary>
        private int tls = 0;
        private string prepackid = "";
        private string prepackidTag = "";
        private string prepackidTagIndexTag = "";
        private int prepackidTagIndex = 0;

        /// <summary>
        /// One entry per &lt;data&gt; node, filled once by Init and walked in order on every Exec
        /// run.
        /// </summary>
        private  List<mySMS> SMSList = new List<mySMS>();

        /// <summary>
        /// One message and destination pair; each side holds either literal text or a tag name plus
        /// an index source, resolved the same way as the task settings.
        /// </summary>
        private struct mySMS
        {
            private mySMS(string Number, string NumberTag, string NumberTagIndexTag,
                          int NumberTagIndex, string Message, string MessageTag,
                          string MessageTagIndexTag, int MessageTagIndex)
            {
                this.NUMBER = Number;
                this.NUMBERTAG = NumberTag;
                this.NUMBERTAGINDEXTAG = NumberTagIndexTag;
                this.NUMBERTAGINDEX = NumberTagIndex;
                this.MESSAGE = Message;
                this.MESSAGETAG = MessageTag;
                this.MESSAGETAGINDEXTAG = MessageTagIndexTag;
                this.MESSAGETAGINDEX = MessageTagIndex;
            }
            public string NUMBER { get; set; }
            public string NUMBERTAG { get; set; }
            public string NUMBERTAGINDEXTAG { get; set; }
            public int NUMBERTAGINDEX { get; set; }
            public string MESSAGE { get; set; }
            public string MESSAGETAG { get; set; }
            public string MESSAGETAGINDEXTAG { get; set; }
            public int MESSAGETAGINDEX { get; set; }
        }

        /// <summary>
        /// Shared tag store used for every read and write in this class.
        /// </summary>
        DataCollector.Buffer TagBuffer = new DataCollector.Buffer();

        /// <summary>
        /// Expects Parameters to have a root element with name, url, syscode, clientid, username,
        /// userpass, tls and ppackid children plus any number of data children. On success the call
        /// blocks in Exec and does not return.
        /// </summary>
        public void Init(string ComplTagName, string ExecTagName, string ErrorTagName, XmlDocument Parameters)
        {
            //Инициализация работы тегов COMPL,EXEC,ERROR
            object tagValue = null;
            string tagType = "";
            int tagSize = 0, quality = 0, alrStatus = 0;
            System.DateTime timestamp = default(System.DateTime);

            // The EXEC value is cast to int, so the tag must hold an int; if the read fails exec
            // stays 0 and the first poll triggers on any non-zero value.
            TagBuffer.ReadTag(out this.errorCode, ExecTagName, 0, out tagValue, out tagType, out execTagi, out tagSize, out quality, out alrStatus, out timestamp);

            if (this.errorCode == 0) this.exec = (int)tagValue;

            tagValue = null;
            TagBuffer.ReadTag(out this.errorCode, ComplTagName, 0, out tagValue, out tagType, out complTagi, out tagSize, out quality, out alrStatus, out timestamp);

            if (this.errorCode == 0) this.compl = (int)tagValue;
            

            tagValue = null;
            // Read only to obtain errTagi; the value is not used.
            TagBuffer.ReadTag(out this.errorCode, ErrorTagName, 0, out tagValue, out tagType, out errTagi, out tagSize, out quality, out alrStatus, out timestamp);


            //Обработка задачи: считывание задачи, проверка ее готовности и запуск

            Console.WriteLine("Init SMS SOAP client");

            // A document with no root element sets error 110 and skips all parsing.
            XmlElement root = Parameters.DocumentElement;

            if (root != null)
            {
                XmlNode TaskNodeEl;

                //NAME
                TaskNodeEl = root.SelectSingleNode("name");
                if (TaskNodeEl != null)
                {
                    TaskName = TaskNodeEl.InnerText;
                }
                else
                {
                    // A missing name only sets the error; the console messages then print an empty
                    // name.
                    TaskError = 100;
                }

                //URL <address> or ref
                TaskNodeEl = root.SelectSingleNode("url");
                if (TaskNodeEl != null)
                {
                    string temp = TaskNodeEl.InnerText;
                    // Any "$" switches to tag mode. Splitting "$URL[$IDX]" on "[" gives "$URL" and
                    // "$IDX]", so urlTag is "URL" and urlTagIndexTag is "IDX"; "$URL[2]" instead
                    // sets urlTagIndex to 2.
                    if (temp.Contains("$"))
                    {
                        string[] subs = temp.Split('[');
                        this.urlTag = subs[0].Replace("$", "");
                        if (subs.Length > 1)
                        {
                            if (subs[1].Contains("$"))
                            {
                                this.urlTagIndexTag = subs[1].Replace("]", "");
                                this.urlTagIndexTag = this.urlTagIndexTag.Replace("$", "");
                            }
                            else
                            {
                                // A non-numeric index such as "$URL[a]" makes Convert.ToInt32
                                // throw, and the exception leaves Init. The same holds for every
                                // indexed setting below.
                                this.urlTagIndex = Convert.ToInt32(subs[1].Replace("]", ""));
                            }
                        }
                    }
                    else
                    {
                        this.url = temp;
                    }

                }
                else
                {
                    TaskError = 102;
                }


                //SYSCODE
                TaskNodeEl = root.SelectSingleNode("syscode");
                if (TaskNodeEl != null)
                {
                    string temp = TaskNodeEl.InnerText;
                    if (temp.Contains("$"))
                    {
                        string[] subs = temp.Split('[');
                        this.syscodeTag = subs[0].Replace("$", "");
                        if (subs.Length > 1)
                        {
                            if (subs[1].Contains("$"))
                            {
                                this.syscodeTagIndexTag = subs[1].Replace("]", "");
                                this.syscodeTagIndexTag = this.syscodeTagIndexTag.Replace("$", "");
                            }
                            else
                            {
                                this.syscodeTagIndex  = Convert.ToInt32(subs[1].Replace("]", ""));
                            }
                        }
                    }
                    else
                    {
                        this.syscode = temp;
                    }

                }
                else
                {
                    TaskError = 103;
                }

                //CLIENTID
                TaskNodeEl = root.SelectSingleNode("clientid");
                if (TaskNodeEl != null)
                {
                    string temp = TaskNodeEl.InnerText;
                    if (temp.Contains("$"))
                    {
                        string[] subs = temp.Split('[');
                        this.clientidTag = subs[0].Replace("$", "");
                        if (subs.Length > 1)
                        {
                            if (subs[1].Contains("$"))
                            {
                                this.clientidTagIndexTag = subs[1].Replace("]", "");
                                this.clientidTagIndexTag = this.clientidTagIndexTag.Replace("$", "");
                            }
                            else
                            {
                                this.clientidTagIndex = Convert.ToInt32(subs[1].Replace("]", ""));
                            }
                        }
                    }
                    else
                    {
                        this.clientid = temp;
                    }

                }
                else
                {
                    TaskError = 104;
                }

                //Username
                TaskNodeEl = root.SelectSingleNode("username");
                if (TaskNodeEl != null)
                {
                    string temp = TaskNodeEl.InnerText;
                    if (temp.Contains("$"))
                    {
                        // Only the tag name is kept, so any [index] is dropped and Exec always
                        // reads this tag at index 0; userpass below works the same way.
                        string[] subs = temp.Split('[');
                        this.usernameTag = subs[0].Replace("$", "");
                    }
                    else
                    {
                        this.username = temp;
                    }

                }
                else
                {
                    TaskError = 105;
                }

                //Userpass
                TaskNodeEl = root.SelectSingleNode("userpass");
                if (TaskNodeEl != null)
                {
                    string temp = TaskNodeEl.InnerText;
                    if (temp.Contains("$"))
                    {
                        string[] subs = temp.Split('[');
                        this.userpassTag = subs[0].Replace("$", "");
                    }
                    else
                    {
                        this.userpass = temp;
                    }

                }
                else
                {
                    TaskError = 106;
                }


                //TLS
                TaskNodeEl = root.SelectSingleNode("tls");
                int temp2;
                if (TaskNodeEl != null)
                {
                    // Text that is not an integer leaves tls at 0 without setting an error; only a
                    // missing tls node sets 107.
                    if (int.TryParse(TaskNodeEl.InnerText, out temp2))
                    {
                        tls = Convert.ToInt32(TaskNodeEl.InnerText);
                    }
                }
                else
                {
                    TaskError = 107;
                }


                //Префикс пакета PPACKID
                TaskNodeEl = root.SelectSingleNode("ppackid");
                if (TaskNodeEl != null)
                {
                    string temp = TaskNodeEl.InnerText;
                    if (temp.Contains("$"))
                    {
                        string[] subs = temp.Split('[');
                        this.prepackidTag = subs[0].Replace("$", "");
                        if (subs.Length > 1)
                        {
                            if (subs[1].Contains("$"))
                            {
                                this.prepackidTagIndexTag = subs[1].Replace("]", "");
                                this.prepackidTagIndexTag = this.prepackidTagIndexTag.Replace("$", "");
                            }
                            else
                            {
                                this.prepackidTagIndex = Convert.ToInt32(subs[1].Replace("]", ""));
                            }
                        }
                    }
                    else
                    {
                        this.prepackid = temp;
                    }

                }
                else
                {
                    TaskError = 108;
                }

                //Адреса SMS
                string msgText = "";
                string adrnum="";
                string msgTag = "";
                int msgTagIndex = 0;
                string msgTagIndeTag = "";
                string adrTag = "";
                int adrTagIndex = 0;
                string adrTagIndeTag = "";


                XmlNodeList nodeList = root?.SelectNodes("data");

                foreach (XmlNode node in nodeList)
                {
                    TaskNodeEl = node.SelectSingleNode("tag");
                    if (TaskNodeEl != null)
                    {
                        string temp = TaskNodeEl.InnerText;
                        if (temp.Contains("$"))
                        {
                            // Clearing the literal makes the tag read the only source of the text.
                            msgText = "";
                            string[] subs = temp.Split('[');
                            msgTag = subs[0].Replace("$", "");
                            msgTagIndex = 0;
                            msgTagIndeTag = "";
                            if (subs.Length > 1)
                            {
                                if (subs[1].Contains("$"))
                                {
                                    msgTagIndeTag = subs[1].Replace("]", "");
                                    msgTagIndeTag = msgTagIndeTag.Replace("$", "");
                                }
                                else
                                {
                                    msgTagIndex = Convert.ToInt32(subs[1].Replace("]", ""));
                                }
                            }
                        }
                        else
                        {
                            // Clearing msgTag makes Exec fall back to this literal text.
                            msgText = temp;
                            msgTag = "";
                        }
                    }

                    TaskNodeEl = node.SelectSingleNode("address");
                    if (TaskNodeEl != null)
                    {
                        string temp = TaskNodeEl.InnerText;
                        if (temp.Contains("$"))
                        {
                            adrnum = "";
                            string[] subs = temp.Split('[');
                            adrTag = subs[0].Replace("$", "");
                            adrTagIndex = 0;
                            adrTagIndeTag = "";
                            if (subs.Length > 1)
                            {
                                if (subs[1].Contains("$"))
                                {
                                    adrTagIndeTag = subs[1].Replace("]", "");
                                    adrTagIndeTag = adrTagIndeTag.Replace("$", "");
                                }
                                else
                                {
                                    adrTagIndex = Convert.ToInt32(subs[1].Replace("]", ""));
                                }
                            }
                        }
                        else //address
                        {
                            adrnum = temp;
                            adrTag = "";
                        }
                    }
                    // Added even when the node had neither child, in which case it carries the
                    // previous node's values or empty strings.
                    mySMS SMS = new mySMS()
                    {
                        NUMBER = adrnum,
                        NUMBERTAG = adrTag,
                        NUMBERTAGINDEXTAG = adrTagIndeTag,
                        NUMBERTAGINDEX = adrTagIndex,
                        MESSAGE = msgText,
                        MESSAGETAG = msgTag,
                        MESSAGETAGINDEX = msgTagIndex,
                        MESSAGETAGINDEXTAG = msgTagIndeTag
                    };
                    SMSList.Add(SMS);
                }                            
            }
            else
            {
                TaskError = 110;
            }

            // Exec loops forever, so reaching it means Init never returns.
            if (TaskError == 0)
            {
                Console.WriteLine(TaskName+" готов");
                //запуск выполнения
                Exec();
            }
            else
            {
                int errTagCode = 0;
                // Written by name, since the error tag's index from ReadTag is not used here.
                TagBuffer.WriteValue(out errTagCode, ErrorTagName, TaskError, 0);
                Console.WriteLine(TaskName+" ОШИБКА" + TaskError);
            }

        }

        //Метод выполнения задачи
        void Exec()
        {
            // Exec polls EXEC every 100 ms. Any change of value, up or down, starts one run that
            // resolves the settings, sends every message, then reports the error code and
            // increments COMPL.
            object execValue = null;
            object tagValue = null;
            int tagIndex = 0;
            string mymsg = "";
            string addr = "";

            while (true)
            {
                System.Threading.Thread.Sleep(100);

                TagBuffer.ReadValueI(out this.errorCode, this.execTagi, out execValue);

                //Если появилась задача
                if ((this.errorCode == 0) && (exec != (int)execValue))
                {
                    // Example: exec holds 5 and the tag now reads 6, so one run happens and exec
                    // becomes 6 at its end, stopping a repeat until the tag changes again.
                    tagIndex = 0;

                    // Each setting is resolved the same way: the index comes from the index tag if
                    // one is named, else the fixed index, and the value is read at that index. If
                    // a read fails, the previous value, either the literal or the last good read,
                    // is kept.
                    if (urlTagIndexTag != "")
                    {
                        TagBuffer.ReadValue(out this.errorCode, urlTagIndexTag , 0, out tagValue);

                        if (this.errorCode == 0) tagIndex = (int)tagValue;                        
                    }
                    else tagIndex = urlTagIndex;
                    if (urlTag != "")
                    {
                        TagBuffer.ReadValue(out this.errorCode, urlTag, tagIndex, out tagValue);

                        if (this.errorCode == 0) url = tagValue.ToString();
                    }

                    //prepack
                    tagIndex = 0;
                    if (prepackidTagIndexTag != "")
                    {
                        TagBuffer.ReadValue(out this.errorCode, prepackidTagIndexTag, 0, out tagValue);

                        if (this.errorCode == 0) tagIndex = (int)tagValue;
                    }
                    else tagIndex = prepackidTagIndex;
                    if (prepackidTag != "")
                    {
                        TagBuffer.ReadValue(out this.errorCode, prepackidTag, tagIndex, out tagValue);

                        if (this.errorCode == 0) prepackid = tagValue.ToString();
                    }

                    //Syscode
                    tagIndex = 0;
                    if (syscodeTagIndexTag != "")
                    {
                        TagBuffer.ReadValue(out this.errorCode, syscodeTagIndexTag, 0, out tagValue);

                        if (this.errorCode == 0) tagIndex = (int)tagValue;
                    }
                    else tagIndex = syscodeTagIndex;
                    if (syscodeTag != "")
                    {
                        TagBuffer.ReadValue(out this.errorCode, syscodeTag, tagIndex, out tagValue);

                        if (this.errorCode == 0) syscode = tagValue.ToString();
                    }


                    // username and userpass have no index settings and are always read at index 0.
                    tagIndex = 0;
                    if (usernameTag != "")
                    {
                        TagBuffer.ReadValue(out this.errorCode, usernameTag, tagIndex, out tagValue);

                        if (this.errorCode == 0) username = tagValue.ToString();                        
                    }
                    if (userpassTag != "")
                    {
                        TagBuffer.ReadValue(out this.errorCode, userpassTag, tagIndex, out tagValue);

                        if (this.errorCode == 0) userpass = tagValue.ToString();
                    }

                    //CLIENTID
                    tagIndex = 0;
                    if (clientidTagIndexTag != "")
                    {
                        TagBuffer.ReadValue(out this.errorCode, clientidTagIndexTag, 0, out tagValue);

                        if (this.errorCode == 0) tagIndex = (int)tagValue;
                    }
                    else tagIndex = clientidTagIndex;
                    if (clientidTag != "")
                    {
                        TagBuffer.ReadValue(out this.errorCode, clientidTag, tagIndex, out tagValue);

                        if (this.errorCode == 0) clientid = tagValue.ToString();
                    }

                    

                    // Set to 1001 by any failed send in this run; later successful sends do not
                    // clear it.
                    int sendError = 0;
                    //Цикл по сообщениям-адресам
                    foreach (mySMS SMS in SMSList)
                    {
                        mymsg = "";
                        addr = "";
                        string result = "";

                        // tagIndex is reset before the message side as before every other one, so a
                        // failed message index tag read gives index 0, not the previous read's index.
                        tagIndex = 0;
                        // The message text is resolved first; an empty result skips this entry
                        // without reading its address.
                        if (SMS.MESSAGETAGINDEXTAG != "")
                        {
                            TagBuffer.ReadValue(out this.errorCode, SMS.MESSAGETAGINDEXTAG, 0, out tagValue);
                            if (this.errorCode == 0) tagIndex = (int)tagValue;
                        }
                        else tagIndex = SMS.MESSAGETAGINDEX;
                        if (SMS.MESSAGETAG != "")
                        {
                            TagBuffer.ReadValue(out this.errorCode, SMS.MESSAGETAG, tagIndex, out tagValue);

                            if (this.errorCode == 0) mymsg = tagValue.ToString();
                        }
                        else mymsg = SMS.MESSAGE;


                        // An empty address skips the send, but the empty result is still printed.
                        if (mymsg != "")
                        {
                            tagIndex = 0;
                            if (SMS.NUMBERTAGINDEXTAG != "")
                            {
                                TagBuffer.ReadValue(out this.errorCode, SMS.NUMBERTAGINDEXTAG, 0, out tagValue);

                                if (this.errorCode == 0) tagIndex = (int)tagValue;
                            }
                            else tagIndex = SMS.NUMBERTAGINDEX;
                            if (SMS.NUMBERTAG != "")
                            {
                                TagBuffer.ReadValue(out this.errorCode, SMS.NUMBERTAG, tagIndex, out tagValue);

                                if (this.errorCode == 0) addr = tagValue.ToString();
                            }
                            else addr = SMS.NUMBER;

                            if (addr != "")
                            {
                                // The current time text, whose format follows the current culture,
                                // becomes part of the package and message ids.
                                result = SendSMS(url, prepackid, DateTime.Now.ToString(), mymsg, addr, syscode, username, userpass, clientid, tls);
                                // SendSMS marks every failure, including an exception, with this
                                // prefix.
                                if (result.StartsWith("Error:"))
                                {
                                    sendError = 1001;
                                }
                            }                            
                            Console.WriteLine("SOAP result:" + result);
                        }
                    }

                    // Updated only after all sends. The ERROR tag then gets 1001 if any send
                    // failed, otherwise the status of the last TagBuffer call.
                    exec = (int)execValue;
                    //Записываем код ошибки
                    TagBuffer.WriteValueI(out this.errorCode, this.errTagi, sendError != 0 ? sendError : this.errorCode);
                    

                    //Фиксация выполнения запроса на exec
                    compl++;
                    // COMPL started from the value read in Init and rises by one per run, for
                    // example from 3 to 4, so a watcher can tell when a trigger has been handled.
                    TagBuffer.WriteValueI(out this.errorCode, complTagi, compl);
                }
            }
        }

        /// <summary>
        /// Shared by all instances: SendSMS fills it and CreateSoapEnvelopeX parses it, so the
        /// envelope must be built before it is parsed.
        /// </summary>
        private static string XMLT = "";

        /// <summary>
        /// Builds a SOAP envelope for one message sent to one or more numbers, posts it to SoapURL
        /// and returns the response body. On any exception it returns a string starting with
        /// "Error:".
        /// </summary>
        public string SendSMS(string SoapURL, string PackID,
                              string DateTime, string MsgTxt,
                              string PhNumber, string SysCode,
                              string UserName, string UserPassword,
                              string ClientID = "SCADA", int TLSen = 0)
        {
            //Формирование XML для отправки
            string soap_result = "";

            // PACKAGE_ID is the prefix followed by the date text. For example, prefix "P" with
            // "01.02.2023 10:00:00" gives "P01.02.2023 10:00:00". Every value is escaped, so text
            // such as "R&D" is sent as it is.
            XMLT = @"<?xml version=""1.0""?>
            <soapenv:Envelope xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:urn=""urn:smsgate.example:Common"">
            <soapenv:Header/>
            <soapenv:Body>
            <urn:mt_sendMessage_Req>
            <SYS_CODE>" + System.Security.SecurityElement.Escape(SysCode) + @"</SYS_CODE>
            <PACKAGE_ID>" + System.Security.SecurityElement.Escape(PackID + DateTime) + @"</PACKAGE_ID>
            <SND_DATE_TIME/>
            <ENCODING>4102</ENCODING>
            <LANG>R</LANG>
            <PRIORITY>1</PRIORITY>";

            // A comma-separated list gives one MSG_LST block per number, with spaces removed. For
            // example "7900 1,7900 2" sends to "79001" and "79002", and the counter is placed
            // between the prefix and the date in each MSG_ID.
            string[] myPhNumbArray = PhNumber.Split(',');
            int phn_cnt = 0;

            foreach (string phn in myPhNumbArray)
            {
                phn_cnt++;
                XMLT = XMLT + "<MSG_LST>" +
                "<MSG_ID>" + System.Security.SecurityElement.Escape(PackID + phn_cnt + DateTime) + "M </MSG_ID> " +
                "<CLIENT_ID>" + System.Security.SecurityElement.Escape(ClientID) + "</CLIENT_ID>" +
                "<MSG>" + System.Security.SecurityElement.Escape(MsgTxt) + "</MSG>" +
                "<ADDR>" + System.Security.SecurityElement.Escape(phn.Replace(" ", "")) + "</ADDR>" + "</MSG_LST>";
            }

            // Closes the request element and the envelope that the header part opened.
            XMLT += @"</urn:mt_sendMessage_Req>
            </soapenv:Body>
            </soapenv:Envelope>";

            //Инициализация параметров и отправка XML
            string url = SoapURL;
            
            // SecurityProtocol is a process-wide setting, so once set it stays TLS 1.2 for later
            // requests, including those made with TLSen set to 0.
            if (TLSen != 0)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }

            try
            {
                // soap_result is advanced before each stage. Any of these stages can throw, and
                // the catch then builds an "Error:" result from the exception. That includes
                // LoadXml, should the text still not be well-formed XML.
                XmlDocument soapEnvelopeXml = CreateSoapEnvelopeX();
                soap_result = "Create Web Request " + url;
                HttpWebRequest webRequest = CreateWebRequestX(url);

                // An empty UserName sends the request without credentials; otherwise Basic
                // credentials are registered for the request URL.
                if (UserName != "")
                {
                    NetworkCredential netCredential = new NetworkCredential(UserName, UserPassword);
                    CredentialCache credentials = new CredentialCache();
                    Uri uri = new Uri(SoapURL);
                    credentials.Add(uri, "Basic", netCredential);
                    webRequest.PreAuthenticate = true;
                    webRequest.Credentials = credentials;
                }                

                // Opening the request stream and saving the document writes the envelope as the
                // POST body before the response is requested.
                InsertSoapEnvelopeIntoWebRequest(soapEnvelopeXml, webRequest);

                soap_result = "Call Web Request..";
                // No callback is passed; the wait below collects the result.
                IAsyncResult asyncResult = webRequest.BeginGetResponse(null, null);

                soap_result = "Wait answear from server...";
                // This blocks until the response arrives, so the call is synchronous in effect. The
                // request's Timeout bounds the wait: when it runs out the request is aborted, and
                // EndGetResponse then throws instead of returning the response.
                if (!asyncResult.AsyncWaitHandle.WaitOne(webRequest.Timeout)) webRequest.Abort();

                string soapResult;
                // A non-success HTTP status makes EndGetResponse throw a WebException, which the
                // catch turns into an "Error:" result.
                using (WebResponse webResponse = webRequest.EndGetResponse(asyncResult))
                {
                    using (StreamReader rd = new StreamReader(webResponse.GetResponseStream()))
                    {
                        soapResult = rd.ReadToEnd();
                    }
                    soap_result = soapResult;
                }
            }
            catch (Exception a)
            {
                // Only the first 70 characters of the exception text are kept, so the result stays
                // short in the console and in Exec's check.
                soap_result = "Error:" + a.ToString().Substring(0, 70) + "...";
            }

            // Exec also prints the returned text, so each result appears twice on the console.
            Console.Write(soap_result);
            return soap_result;
        }

        /// <summary>
        /// Parses whatever text XMLT holds at the time of the call.
        /// </summary>
        private static XmlDocument CreateSoapEnvelopeX()
        {
            XmlDocument soapEnvelopeDocument = new XmlDocument();            
            soapEnvelopeDocument.LoadXml(XMLT);
            return soapEnvelopeDocument;
        }

        /// <summary>
        /// Same as CreateWebRequestX but also adds a SOAPAction header; SendSMS builds its requests
        /// with CreateWebRequestX.
        /// </summary>
        private static HttpWebRequest CreateWebRequest(string url, string action)
        {
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Headers.Add("SOAPAction", action);
            webRequest.ContentType = "text/xml;charset=\"utf-8\"";
            webRequest.Accept = "text/xml";
            webRequest.Method = "POST";
            return webRequest;
        }

        /// <summary>
        /// Sets the XML content type and POST method and adds no SOAPAction header.
        /// </summary>
        private static HttpWebRequest CreateWebRequestX(string url)
        {
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.ContentType = "text/xml;charset=\"utf-8\"";
            webRequest.Accept = "text/xml";
            webRequest.Method = "POST";
            return webRequest;
        }

        /// <summary>
        /// The document is written straight into the request body stream, which is disposed when
        /// the using block ends.
        /// </summary>
        private static void InsertSoapEnvelopeIntoWebRequest(XmlDocument soapEnvelopeXml,
                                                             HttpWebRequest webRequest)
        {
            using (Stream stream = webRequest.GetRequestStream())
            {
                soapEnvelopeXml.Save(stream);
            }
        }
    }
}
