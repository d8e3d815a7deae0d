/*
 * Watches a configured list of process tags for limit conditions, then raises, clears and reports
 * the alarms. Init reads the exec and completion tags and parses the XML parameters into settings
 * and a list of myTags entries. It checks the alarm storage when saving is on and, if no error was
 * recorded, calls Exec; Exec loops forever, so Init returns only after an error. Exec polls the
 * exec tag every 100 ms, and each change of its value runs one scan over all entries. A scan
 * latches or clears one status bit per condition in each tag's alarm status, then shows, stores
 * and sends every change, writes the alarm count and last-event text, and bumps the completion
 * counter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DataCollector;
using DataStorage;
using TelegramBot;
using EMailClient;
using MaxBot;
using SMSSender;

namespace TaskAlarm  //Класс сигнализаций
{
    /// <summary>
    /// One instance serves one configured task. All settings and resolved tag bindings live in
    /// fields that Init fills and Exec reads and updates, so Init must run first. Exec then runs on
    /// the same thread that called Init.
    /// </summary>
    public class Alarm
    {
        /// <summary>
        /// Monitored entries in the order of the data nodes. Each entry's position is part of its
        /// ID, so reordering the data nodes in the XML changes the IDs under which alarms are shown
        /// and stored.
        /// </summary>
        List<myTags> TagList = new List<myTags>();
        public int Status = 0;
        /// <summary>
        /// Read from the name node. With spaces removed it starts every entry ID, and it labels the
        /// console messages.
        /// </summary>
        string TaskName = "";
        /// <summary>
        /// Tag that receives, on each scan, the number of entries whose condition holds. An empty
        /// name means the count is never written. Its index can only be a number, never an index
        /// tag.
        /// </summary>
        string TotalAlrTagName = "";
        int TotalAlrTagIndex = 0;
        int TotalAlr = 0;
        /// <summary>
        /// exec holds the exec tag value the last scan was run for. execTagi is the buffer index
        /// returned by ReadTag in Init, which Exec uses to read the tag by index instead of by
        /// name.
        /// </summary>
        int exec, execTagi;
        /// <summary>
        /// compl counts finished scans, starting from the completion tag's value read in Init.
        /// complTagi is the buffer index it is written back to after each scan.
        /// </summary>
        int complTagi, compl;
        /// <summary>
        /// Nonzero turns on the active alarm list in the buffer (ShowAlr) or the Alarms storage
        /// (SaveAlr). Both come from the XML only as plain numbers.
        /// </summary>
        int ShowAlr = 0;
        int SaveAlr = 0;
        /// <summary>
        /// Channel enable flags, where nonzero means on. Each is either a constant from the XML or
        /// bound to a tag through the matching EnTagName. A bound flag is read in Init and again at
        /// the start of every scan.
        /// </summary>
        int EmailEn = 0;
        int TlgEn = 0;
        int MaxEn = 0;
        int SMSEn = 0;
        /// <summary>
        /// Destinations used when sending. A literal from the XML is kept as is. When bound to a
        /// tag, the value is read again for each event, and a failed read keeps the last resolved
        /// value. A destination that is never set stays null.
        /// </summary>
        string EmailAddr;
        string TlgChat;
        string MaxChat;
        string SMSPhones;
        /// <summary>
        /// Each tag reference is kept as a name, a fixed index and, for address, chat, phones, last
        /// event and prefix, an index tag. A non-empty IndexTag wins over the fixed index: element
        /// 0 of that tag is read at use time and stored back into the Index field. An empty name
        /// means the setting is not bound to a tag.
        /// </summary>
        string EmailEnTagName = "";
        string EmailEnTagIndexTag = "";
        int EmailEnTagIndex = 0;
        string TlgEnTagName = "";
        string TlgEnTagIndexTag = "";
        int TlgEnTagIndex = 0;
        string MaxEnTagName = "";
        string MaxEnTagIndexTag = "";
        int MaxEnTagIndex = 0;
        string SMSEnTagName = "";
        string SMSEnTagIndexTag = "";
        int SMSEnTagIndex = 0;
        string EmailAddrTagName = "";
        int EmailAddrTagIndex = 0;
        string EmailAddrTagIndexTag = "";
        string TlgChatTagName = "";
        int TlgChatTagIndex = 0;
        string TlgChatTagIndexTag = "";
        string MaxChatTagName = "";
        int MaxChatTagIndex = 0;
        string MaxChatTagIndexTag = "";
        string SMSPhonesTagName = "";
        int SMSPhonesTagIndex = 0;
        string SMSPhonesTagIndexTag = "";
        /// <summary>
        /// Tag that receives the text of the events found in each scan, joined by newlines.
        /// </summary>
        string LastEventTagName = "";
        string LastEventTagIndexTag = "";
        int LastEventTagIndex = 0;
        /// <summary>
        /// Text put in front of every event message. It is either a literal or read from
        /// PrefixTagName at the moment of each event.
        /// </summary>
        string Prefix = "";
        string PrefixTagName = "";
        int PrefixTagIndex = 0;
        string PrefixTagIndexTag = "";

        /// <summary>
        /// First character of the current culture's decimal separator. Both '.' and ',' in limit
        /// and hysteresis text are replaced with it before parsing, so the XML may use either
        /// separator under any culture.
        /// </summary>
        char decSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];
        DataCollector.Buffer TagBuffer = new DataCollector.Buffer();
        Storage Storage = new Storage();
        /// <summary>
        /// Shared out variable for every buffer call. Each call overwrites it, so it is only
        /// meaningful right after the call that set it.
        /// </summary>
        int err = 0;
        /// <summary>
        /// Stays 0 while the configuration is valid. Each problem overwrites it, so only the last
        /// code found is reported.
        /// </summary>
        int TaskError = 0;
        TelegramBot.bot TLG = new TelegramBot.bot();
        Client Email = new Client();
        SMS SMS = new SMS();
        MaxBot.bot MaxB = new MaxBot.bot();

        /// <summary>
        /// One monitored condition: the tag and how its index is found, the limit as a constant or
        /// as a tag reference, the condition number, and the texts used in messages.
        /// </summary>
        struct myTags
        {
            public string ID { get; set; }
            public string NAME { get; set; }
            public int INDEX { get; set; }
            public string INDEXTAG { get; set; }
            public object LIMIT { get; set; }
            public string TAGLIMIT { get; set; }
            public int TAGLIMITINDEX { get; set; }
            public string TAGLIMITINDEXTAG { get; set; }
            /// <summary>
            /// Condition number 1 to 5 that selects the comparison in Exec. Any other value,
            /// including the default 0 when the condition node is missing, matches no case, so the
            /// entry never alarms.
            /// </summary>
            public int LIMITTYPE { get; set; }
            public int ALRSTATUS { get; set; }
            public object VALUE { get; set; }
            public string ACTIVETXT { get; set; }
            public string NORMTXT { get; set; }
            public string SUFF1 { get; set; }
            public string SUFF2 { get; set; }
            /// <summary>
            /// How far the value must move back past the limit before a latched alarm clears. With
            /// 0, the alarm clears as soon as the condition stops holding.
            /// </summary>
            public double HYSTERESIS { get; set; }

            private myTags(string id, string Name, int Index, string IndexTag, object Limit, string TagLimit, int TagLimitIndex, string TagLimitIndexTag, int LimitType, int AlrStatus, object Value, string AtiveTxt, string NormTxt, string Suff1, string Suff2, double hysteresis)
            {
                ID = id;
                NAME = Name;
                INDEX = Index;
                INDEXTAG = IndexTag;
                LIMIT = Limit;
                TAGLIMIT = TagLimit;
                TAGLIMITINDEX = TagLimitIndex;
                TAGLIMITINDEXTAG = TagLimitIndexTag;
                LIMITTYPE = LimitType;
                ALRSTATUS = AlrStatus;
                VALUE = Value;
                ACTIVETXT = AtiveTxt;
                NORMTXT = NormTxt;
                SUFF1 = Suff1;
                SUFF2 = Suff2;
                HYSTERESIS = hysteresis;
            }
        }

        /// <summary>
        /// Reads the exec and completion tags by name to get their starting values and buffer
        /// indexes, then parses Parameters. A missing required node sets TaskError but parsing goes
        /// on, so later nodes are still read. On success it never returns, because Exec loops
        /// forever. On failure it writes TaskError to ErrorTagName.
        /// </summary>
        public void Init(string ComplTagName,string ExecTagName, string ErrorTagName, System.Xml.XmlDocument Parameters)
        {
            // Out targets for ReadTag. Only the value and the tag index are used from them.
            object RetValue = new object();
            DateTime RetTimestamp = new DateTime();
            string RetType = "";
            int RetSize = 0;
            int RetQuality = 0;
            int RetAlrStatus = 0;

            // A failed read leaves exec at 0 and records the buffer's error code. On success, the
            // cast needs the buffer to hold a boxed int, or it throws.
            TagBuffer.ReadTag(out err, ExecTagName, 0, out RetValue, out RetType, out execTagi, out RetSize, out RetQuality, out RetAlrStatus, out RetTimestamp);
            if (err == 0) exec = (int)RetValue;
            else TaskError = err;

            TagBuffer.ReadTag(out err, ComplTagName, 0, out RetValue, out RetType, out complTagi, out RetSize, out RetQuality, out RetAlrStatus, out RetTimestamp);
            if (err == 0) compl = (int)RetValue;
            else TaskError = err;

            // Expected root children: name, total, show, save, mailen, mailaddress, tlgen,
            // tlgchat, maxen, maxchat, smsen, smsphone, lasteventtag, prefix and any number of
            // data nodes. Every root node except total and data records an error code when
            // missing.
            System.Xml.XmlElement? xRoot = Parameters.DocumentElement; //начало разбора XML параметров
            if (xRoot != null)
            {
                System.Xml.XmlNode? childnode;
                System.Xml.XmlNodeList? childnodes;
                int tags;

                childnode = xRoot.SelectSingleNode("name");
                if (childnode != null)
                {
                    TaskName = childnode.InnerText;
                }
                else
                {
                    TaskError = 100;
                }

                // A '$' marks a tag reference. '$Alarms[2]' splits at '[' into '$Alarms' and '2]',
                // which gives name Alarms and index 2. Without a bracket the index stays 0. Text
                // without '$' is ignored, so the count is never written.
                childnode = xRoot.SelectSingleNode("total");
                if ((childnode != null) && (childnode.InnerText.Contains('$')))
                {
                    string[] strArr = childnode.InnerText.Split('[');
                    TotalAlrTagName = strArr[0].Replace("$", "");
                    if (strArr.Length > 1) TotalAlrTagIndex = Convert.ToInt32(strArr[1].Replace("]", ""));
                }

                // show and save must be plain integers. Non-numeric text makes Convert.ToInt32
                // throw a FormatException.
                childnode = xRoot.SelectSingleNode("show");
                if (childnode != null) ShowAlr = Convert.ToInt32(childnode.InnerText);
                else
                {
                    TaskError = 101;
                }

                childnode = xRoot.SelectSingleNode("save");
                if (childnode != null) SaveAlr = Convert.ToInt32(childnode.InnerText);
                else
                {
                    TaskError = 102;
                }

                // The enable is either a number or a '$Tag[n]' reference, and here the index must
                // be numeric. A reference is read once now, so the flag is set before the first
                // scan. If that read fails, the flag stays 0 until a scan reads the tag
                // successfully.
                childnode = xRoot.SelectSingleNode("mailen");
                if (childnode != null)
                {
                    if (childnode.InnerText.Contains("$"))
                    {
                        string[] strArr = childnode.InnerText.Split('[');
                        EmailEnTagName = strArr[0].Replace("$", "");
                        if (strArr.Length > 1)
                        {
                            EmailEnTagIndex = Convert.ToInt32(strArr[1].Replace("]", ""));
                        }
                        object value = new object();
                        TagBuffer.ReadValue(out err, EmailEnTagName, EmailEnTagIndex, out value);
                        if (err == 0)
                            EmailEn = Convert.ToInt32(value);
                    }
                    else
                    {
                        EmailEn = Convert.ToInt32(childnode.InnerText);
                    }
                }
                else
                {
                    TaskError = 103;
                }

                // The address is either literal text or a tag reference whose index is a number or
                // another tag. '$Mail[$Sel]' gives name Mail and index tag Sel, and both are read
                // again at each send.
                childnode = xRoot.SelectSingleNode("mailaddress");
                if (childnode != null)
                {
                    if (childnode.InnerText.Contains('$'))
                    {
                        
                        string[] strArr = childnode.InnerText.Split('[');
                        EmailAddrTagName = strArr[0].Replace("$", "");
                        if (strArr.Length > 1)
                        {
                            if (strArr[1].Contains("$"))
                            {
                                EmailAddrTagIndexTag = strArr[1].Replace("]", "");
                                EmailAddrTagIndexTag = EmailAddrTagIndexTag.Replace("$", "");
                            }
                            else
                            {
                                EmailAddrTagIndex = Convert.ToInt32(strArr[1].Replace("]", ""));
                            }
                        }  
                    }
                    else
                    {
                        EmailAddr = childnode.InnerText;
                    }

                }
                else
                {
                    TaskError = 104;
                }

                // Telegram enable, parsed by the same rules as mailen; error 105 when missing.
                childnode = xRoot.SelectSingleNode("tlgen");
                if (childnode != null)
                {
                    if (childnode.InnerText.Contains("$"))
                    {
                        string[] strArr = childnode.InnerText.Split('[');
                        TlgEnTagName = strArr[0].Replace("$", "");
                        if (strArr.Length > 1)
                        {
                            TlgEnTagIndex = Convert.ToInt32(strArr[1].Replace("]", ""));
                        }
                        object value = new object();
                        TagBuffer.ReadValue(out err, TlgEnTagName, TlgEnTagIndex, out value);
                        if (err == 0)
                            TlgEn = Convert.ToInt32(value);
                    }
                    else
                    {
                        TlgEn = Convert.ToInt32(childnode.InnerText);
                    }
                }
                else
                {
                    TaskError = 105;
                }

                // Telegram chat, parsed by the same rules as mailaddress; error 106 when missing.
                childnode = xRoot.SelectSingleNode("tlgchat");
                if (childnode != null)
                {
                    if (childnode.InnerText.Contains('$'))
                    {
                        string[] strArr = childnode.InnerText.Split('[');
                        TlgChatTagName = strArr[0].Replace("$", "");
                        if (strArr.Length > 1)
                        {
                            if (strArr[1].Contains("$"))
                            {
                                TlgChatTagIndexTag = strArr[1].Replace("]", "");
                                TlgChatTagIndexTag = TlgChatTagIndexTag.Replace("$", "");
                            }
                            else
                            {
                                TlgChatTagIndex = Convert.ToInt32(strArr[1].Replace("]", ""));
                            }
                        }

                    }
                    else
                    {
                        TlgChat = childnode.InnerText;
                    }
                }
                else
                {
                    TaskError = 106;
                }

                // Max enable, parsed like mailen; a missing node reports 113.
                childnode = xRoot.SelectSingleNode("maxen");
                if (childnode != null)
                {
                    if (childnode.InnerText.Contains("$"))
                    {
                        string[] strArr = childnode.InnerText.Split('[');
                        MaxEnTagName = strArr[0].Replace("$", "");
                        if (strArr.Length > 1)
                        {
                            MaxEnTagIndex = Convert.ToInt32(strArr[1].Replace("]", ""));
                        }
                        object value = new object();
                        TagBuffer.ReadValue(out err, MaxEnTagName, MaxEnTagIndex, out value);
                        if (err == 0)
                            MaxEn = Convert.ToInt32(value);
                    }
                    else
                    {
                        MaxEn = Convert.ToInt32(childnode.InnerText);
                    }
                }
                else
                {
                    TaskError = 113;
                }

                // Max chat destination, parsed like mailaddress; a missing node reports 114.
                childnode = xRoot.SelectSingleNode("maxchat");
                if (childnode != null)
                {
                    if (childnode.InnerText.Contains('$'))
                    {
                        string[] strArr = childnode.InnerText.Split('[');
                        MaxChatTagName = strArr[0].Replace("$", "");
                        if (strArr.Length > 1)
                        {
                            if (strArr[1].Contains("$"))
                            {
                                MaxChatTagIndexTag = strArr[1].Replace("]", "");
                                MaxChatTagIndexTag = MaxChatTagIndexTag.Replace("$", "");
                            }
                            else
                            {
                                MaxChatTagIndex = Convert.ToInt32(strArr[1].Replace("]", ""));
                            }
                        }

                    }
                    else
                    {
                        MaxChat = childnode.InnerText;
                    }
                }
                else
                {
                    TaskError = 114;
                }

                // SMS enable, parsed like mailen; a missing node reports 107.
                childnode = xRoot.SelectSingleNode("smsen");
                if (childnode != null)
                {
                    if (childnode.InnerText.Contains("$"))
                    {
                        string[] strArr = childnode.InnerText.Split('[');
                        SMSEnTagName = strArr[0].Replace("$", "");
                        if (strArr.Length > 1)
                        {
                            SMSEnTagIndex = Convert.ToInt32(strArr[1].Replace("]", ""));
                        }
                        object value = new object();
                        TagBuffer.ReadValue(out err, SMSEnTagName, SMSEnTagIndex, out value);
                        if (err == 0)
                            SMSEn = Convert.ToInt32(value);
                    }
                    else
                    {
                        SMSEn = Convert.ToInt32(childnode.InnerText);
                    }
                }
                else
                {
                    TaskError = 107;
                }

                // Phone list for SMS, parsed like mailaddress; a missing node reports 108.
                childnode = xRoot.SelectSingleNode("smsphone");
                if (childnode != null)
                {
                    if (childnode.InnerText.Contains('$'))
                    {
                        
                        string[] strArr = childnode.InnerText.Split('[');
                        SMSPhonesTagName = strArr[0].Replace("$", "");
                        if (strArr.Length > 1)
                        {
                            if (strArr[1].Contains("$"))
                            {
                                SMSPhonesTagIndexTag = strArr[1].Replace("]", "");
                                SMSPhonesTagIndexTag = SMSPhonesTagIndexTag.Replace("$", "");
                            }
                            else
                            {
                                SMSPhonesTagIndex = Convert.ToInt32(strArr[1].Replace("]", ""));
                            }
                        }
                    }
                    else
                    {
                        SMSPhones = childnode.InnerText;
                    }
                    
                }
                else
                {
                    TaskError = 108;
                }

                // Unlike the destinations, text without '$' is accepted but stores nothing.
                // LastEventTagName then stays empty, and Exec never writes a last-event text.
                childnode = xRoot.SelectSingleNode("lasteventtag");
                if (childnode != null)
                {
                    if (childnode.InnerText.Contains('$'))
                    {
                        string[] strArr = childnode.InnerText.Split('[');
                        LastEventTagName = strArr[0].Replace("$", "");
                        if (strArr.Length > 1)
                        {
                            if (strArr[1].Contains("$"))
                            {
                                LastEventTagIndexTag = strArr[1].Replace("]", "");
                                LastEventTagIndexTag = LastEventTagIndexTag.Replace("$", "");
                            }
                            else
                            {
                                LastEventTagIndex = Convert.ToInt32(strArr[1].Replace("]", ""));
                            }
                        }

                    }

                }
                else
                {
                    TaskError = 110;
                }

                // A literal prefix never changes. A tag-bound prefix is read again whenever an
                // entry changes state, before that event's texts are built.
                childnode = xRoot.SelectSingleNode("prefix");
                if (childnode != null)
                {
                    if (childnode.InnerText.Contains('$'))
                    {
                        string[] strArr = childnode.InnerText.Split('[');
                        PrefixTagName = strArr[0].Replace("$", "");
                        if (strArr.Length > 1)
                        {
                            if (strArr[1].Contains("$"))
                            {
                                PrefixTagIndexTag = strArr[1].Replace("]", "");
                                PrefixTagIndexTag = PrefixTagIndexTag.Replace("$", "");
                            }
                            else
                            {
                                PrefixTagIndex = Convert.ToInt32(strArr[1].Replace("]", ""));
                            }
                        }

                    }
                    else
                    {
                        Prefix = childnode.InnerText;
                    }

                }
                else
                {
                    TaskError = 109;
                }

                // Each data node becomes one entry. tags counts the entries built so far; it forms
                // the ID and is added to the per-field error bases 110, 210, 310, 410 and 510.
                childnodes = xRoot?.SelectNodes("data");

                tags = 0;
                foreach (System.Xml.XmlNode node in childnodes)
                {
                    // The tag text is split like the other references. Replace removes every '$',
                    // so 'Temp[3]' and '$Temp[3]' give the same entry. An index containing '$'
                    // names an index tag that is read on every scan.
                    childnode = node.SelectSingleNode("tag");
                    string[] strArr= childnode.InnerText.Split('[');
                    string TagName = strArr[0].Replace("$", "");
                    int TagIndex = 0;
                    string TagIndexTag = "";
                    string TagIndexTagLim = "";
                    if (strArr.Length > 1)
                    {
                        if (strArr[1].Contains("$"))
                        {
                            TagIndexTag = strArr[1].Replace("]", "");
                            TagIndexTag = TagIndexTag.Replace("$", "");
                        }
                        else
                        {
                            TagIndex = Convert.ToInt32(strArr[1].Replace("]", ""));
                        }
                    }

                    childnode = node.SelectSingleNode("condition");
                    int Condition = 0;
                    if (childnode != null) Condition = Convert.ToInt32(childnode.InnerText);
                    else
                    {
                        TaskError = 110 + tags;
                    }

                    // The limit defaults to a boxed 0. A tag reference sets TagLimit plus either a
                    // fixed index or an index tag.
                    Object Limit = 0;
                    childnode = node.SelectSingleNode("limit");
                    string TagLimit = "";
                    int TagLimitIndex = 0;

                    if (childnode != null)
                    {
                        if (childnode.InnerText.Contains("$"))
                        {
                            strArr = childnode.InnerText.Split('[');
                            TagLimit = strArr[0].Replace("$", "");
                            if (strArr.Length > 1)
                            {
                                if (strArr[1].Contains("$"))
                                {
                                    TagIndexTagLim = strArr[1].Replace("]", "");
                                    TagIndexTagLim = TagIndexTagLim.Replace("$", "");
                                }
                                else
                                {
                                    TagLimitIndex = Convert.ToInt32(strArr[1].Replace("]", ""));
                                }
                            }
                        }
                        else
                        {
                            // A constant limit is parsed as a float after separator normalisation.
                            // For example, '12.5' under a culture with ',' becomes '12,5' and then
                            // 12.5.
                            Limit = Convert.ToSingle(childnode.InnerText.Replace('.', decSeparator).Replace(',', decSeparator));
                        }
                    }
                    else
                    {
                        TaskError = 100;
                    }

                    string ActiveText = "";
                    childnode = node.SelectSingleNode("activetext");
                    if (childnode != null) ActiveText = childnode.InnerText;
                    else
                    {
                        TaskError = 210 + tags;
                    }

                    string NormText = "";
                    childnode = node.SelectSingleNode("normtext");
                    if (childnode != null) NormText = childnode.InnerText;
                    else
                    {
                        TaskError = 310 + tags;
                    }

                    string Suffix1 = "";
                    childnode = node.SelectSingleNode("suffix1");
                    if (childnode != null) Suffix1 = childnode.InnerText;
                    else
                    {
                        TaskError = 410 + tags;
                    }

                    string Suffix2 = "";
                    childnode = node.SelectSingleNode("suffix2");
                    if (childnode != null) Suffix2 = childnode.InnerText;
                    else
                    {
                        TaskError = 510 + tags;
                    }

                    Double Hyst = 0;
                    childnode = node.SelectSingleNode("hysteresis");
                    if (childnode != null)
                    {
                        try
                        {
                            // Hysteresis is optional and takes '.' or ',' like the limit. Text
                            // that does not parse leaves it at 0, which means no hysteresis.
                            Hyst= Convert.ToDouble(childnode.InnerText.Replace('.', decSeparator).Replace(',', decSeparator));
                        }
                        catch
                        {
                            Hyst= 0;
                        }
                    }

                    
                    // The ID is TaskName without spaces plus the entry's position: 'Boiler 1' and
                    // the third entry give 'Boiler1.2'. Exec appends the resolved tag index for
                    // the display and storage keys.
                    myTags tag = new myTags { ID = TaskName.Replace(" ", "")+"." + tags.ToString(), NAME = TagName, INDEX = TagIndex, INDEXTAG = TagIndexTag, LIMIT = Limit,TAGLIMIT = TagLimit, TAGLIMITINDEX = TagLimitIndex, TAGLIMITINDEXTAG = TagIndexTagLim, LIMITTYPE = Condition, VALUE = 0, ALRSTATUS = 0, ACTIVETXT = ActiveText, NORMTXT = NormText, SUFF1 = Suffix1, SUFF2 = Suffix2, HYSTERESIS=Hyst };
                    TagList.Add(tag);
                    tags++;
                   
                }


            }   //конец разбора XML параметров
            else
            {
                TaskError = 601;
            }

            // Storage is checked only when saving is on and no error has been recorded.
            // CheckStorage writes its own result into TaskError, so a storage error also blocks
            // the start.
            if (SaveAlr != 0 && TaskError == 0)
            {
                var SaveColNames = new string[1];
                Storage.CheckStorage("Alarms", SaveColNames, out TaskError);
            }

            // Exec never returns, so on success the console line is the last thing Init does.
            if (TaskError == 0)
            {
                Console.WriteLine(TaskName + " готов");
                Exec();
            }
            else
            {
                // The error code is written to index 0 of the error tag. The task then ends
                // without scanning.
                TagBuffer.WriteValue(out err, ErrorTagName, TaskError, 0);
                Console.WriteLine(TaskName + " ОШИБКА" + TaskError);
            }
        }

        /// <summary>
        /// Runs forever on the caller's thread. Each pass sleeps 100 ms and reads the exec tag by
        /// its buffer index. Any change of its value, up or down, starts one scan.
        /// </summary>
        private void Exec() //основной рабочий метод
        {
            int alrev = 0;
            int TagIndex;
            int iTagi = 0;
            // newstatus is only read when alrev is nonzero, and alrev becomes nonzero only in a
            // branch that also sets newstatus. So a value left over from an earlier entry is never
            // written.
            int newstatus = 0;
            object ExecTagValue = new object();

            string iType = "";
            object iValue = new object();
            double paramlimit;
            string alrtext;
            string LastEvent;
            int paramindex;
            int iSize = 0;
            int iQuality = 0;
            int iAlrStatus = 0;
            DateTime iTimestamp = new DateTime();

            while (true)
            {
                // This sleep sets the polling rate of the exec tag, and with it the longest delay
                // before a requested scan begins.
                System.Threading.Thread.Sleep(100);

                TagBuffer.ReadValueI(out err, execTagi, out ExecTagValue);

                // exec is updated only after the scan, to the value read here. If the tag then
                // holds a different value, the next poll starts another scan.
                if (exec != (int)ExecTagValue)  //опрос тега управления 
                {
                    // Tag-bound enables are refreshed at the start of each scan, so one setting
                    // applies to every event in that scan. A failed read keeps the previous flag.
                    if (TlgEnTagName != "")
                    {
                        object value = new object();
                        TagBuffer.ReadValue(out err, TlgEnTagName, TlgEnTagIndex, out value);
                        if (err == 0) TlgEn = Convert.ToInt32(value);
                    }

                    if (MaxEnTagName != "")
                    {
                        object value = new object();
                        TagBuffer.ReadValue(out err, MaxEnTagName, MaxEnTagIndex, out value);
                        if (err == 0) MaxEn = Convert.ToInt32(value);
                    }

                    if (SMSEnTagName != "")
                    {
                        object value = new object();
                        TagBuffer.ReadValue(out err, SMSEnTagName, SMSEnTagIndex, out value);
                        if (err == 0) SMSEn = Convert.ToInt32(value);
                    }

                    if (EmailEnTagName != "")
                    {
                        object value = new object();
                        TagBuffer.ReadValue(out err, EmailEnTagName, EmailEnTagIndex, out value);
                        if (err == 0) EmailEn = Convert.ToInt32(value);
                    }

                    // TotalAlr counts entries whose condition holds right now, not latched ones:
                    // an entry inside its hysteresis band keeps its bit set but is not counted.
                    // LastEvent collects only this scan's events.
                    TotalAlr = 0;

                    LastEvent = "";
                    for (int j = 0; j < TagList.Count; j++)
                    {
                        // alrev becomes +1 when a bit is set and -1 when one is cleared, so each
                        // entry has at most one change per scan.
                        alrev = 0;
                        paramlimit = 0;
                        paramindex = 0;
                        // A failed read of the index tag, the tag, the limit or its index tag
                        // skips the entry for this scan.
                        if (TagList[j].INDEXTAG != "")
                        {
                            object value = new object();
                            TagBuffer.ReadValue(out err, TagList[j].INDEXTAG, 0, out value);
                            if (err != 0) continue;
                            TagIndex=Convert.ToInt32(value);
                        }
                        else
                        {
                            TagIndex = TagList[j].INDEX;
                        }
                        // The tag's alarm status word iAlrStatus holds the latch bits, one per condition:
                        // 0x01, 0x02, 0x04, 0x08 and 0x10. Because the latch lives in the tag
                        // itself, the alarm state lives in the tag buffer rather than in this
                        // task.
                        TagBuffer.ReadTag(out err, TagList[j].NAME, TagIndex, out iValue, out iType, out iTagi, out iSize, out iQuality, out iAlrStatus, out iTimestamp);
                        if (err != 0) continue;

                        // The limit index comes either from an index tag, read at element 0, or
                        // from the fixed index. It is used only when the limit is itself a tag.
                        if (TagList[j].TAGLIMITINDEXTAG != "")
                        {
                            object value = new object();
                            TagBuffer.ReadValue(out err, TagList[j].TAGLIMITINDEXTAG, 0, out value);
                            if (err == 0)
                            {
                                paramindex = Convert.ToInt32(value);
                            }
                            else continue;
                        }
                        else
                        {
                            paramindex = TagList[j].TAGLIMITINDEX;
                        }

                        // A tag limit is read on every scan, so a setpoint change applies at once.
                        // A constant limit was stored as a float and is widened to double here.
                        if (TagList[j].TAGLIMIT != "")
                        {
                            object value = new object();
                            TagBuffer.ReadValue(out err,TagList[j].TAGLIMIT, paramindex, out value);
                            if (err == 0)
                            {
                                paramlimit = Convert.ToDouble(value);
                            }
                            else continue;
                        }
                        else
                        {
                            paramlimit = Convert.ToDouble(TagList[j].LIMIT);
                        }

                        // Conditions: 1 value < limit, 2 <=, 3 >=, 4 >, 5 ==. Each has its own
                        // bit, so entries that watch the same tag and index with different
                        // conditions keep separate latches in one status word.
                        switch (TagList[j].LIMITTYPE)   //определение превышения уставки
                        {
                            // Example with limit 10 and hysteresis 2: 9 sets bit 0x01 and is
                            // counted. 11 is no longer counted but stays latched, because 11 < 12.
                            // 12 clears it. A low value while already latched is counted but gives
                            // no new event.
                            case 1:
                                if (Convert.ToDouble(iValue) < paramlimit)
                                {
                                    TotalAlr++;
                                    if ((iAlrStatus & 0x01) != 0x01)
                                    {
                                        newstatus = iAlrStatus | 0x01;
                                        alrev++;
                                    }
                                }
                                else
                                {
                                    if (((iAlrStatus) & 0x01) == 0x01)
                                    {
                                        if (Convert.ToDouble(iValue) >= paramlimit + TagList[j].HYSTERESIS)
                                        {
                                            // The mask clears bit 0 and keeps the other bits.
                                            // Because it is a 16-bit mask, it also drops any bits
                                            // above 0xFFFF in iAlrStatus.
                                            newstatus = iAlrStatus & 0xFFFE;
                                            alrev--;
                                        }
                                    }

                                }
                                break;

                            // Like case 1, but the limit value itself alarms. With limit 10 and
                            // hysteresis 2, 10 sets the bit, 12 holds it, and 12.1 clears it,
                            // because clearing needs a value strictly above 12.
                            case 2:
                                if (Convert.ToDouble(iValue) <= paramlimit)
                                {
                                    TotalAlr++;
                                    if ((iAlrStatus & 0x02) != 0x02)
                                    {
                                        newstatus = iAlrStatus | 0x02;
                                        alrev++;
                                    }
                                }
                                else
                                {
                                    if (((iAlrStatus) & 0x02) == 0x02)
                                    {
                                        if (Convert.ToDouble(iValue) > paramlimit + TagList[j].HYSTERESIS)
                                        {
                                            newstatus = iAlrStatus & 0xFFFD;
                                            alrev--;
                                        }
                                    }
                                }
                                break;

                            // High alarm: with limit 80 and hysteresis 5, it sets at 80, holds at
                            // 75 and clears at 74.9, because clearing needs a value strictly below
                            // 75.
                            case 3:
                                if (Convert.ToDouble(iValue) >= paramlimit)
                                {
                                    TotalAlr++;
                                    if ((iAlrStatus & 0x04) != 0x04)
                                    {
                                        newstatus = iAlrStatus | 0x04;
                                        alrev++;
                                    }
                                }
                                else
                                {
                                    if (((iAlrStatus) & 0x04) == 0x04)
                                    {
                                        if (Convert.ToDouble(iValue) < paramlimit - TagList[j].HYSTERESIS)
                                        {
                                            newstatus = iAlrStatus & 0xFFFB;
                                            alrev--;
                                        }
                                    }
                                }
                                break;

                            // Like case 3 but strict: 80 does not alarm and 80.1 does. With
                            // hysteresis 5, a value of 75 clears it.
                            case 4:
                                if (Convert.ToDouble(iValue) > paramlimit)
                                {
                                    TotalAlr++;
                                    if ((iAlrStatus & 0x08) != 0x08)
                                    {
                                        newstatus = iAlrStatus | 0x08;
                                        alrev++;
                                    }
                                }
                                else
                                {
                                    if (((iAlrStatus) & 0x08) == 0x08)
                                    {
                                        if (Convert.ToDouble(iValue) <= paramlimit - TagList[j].HYSTERESIS)
                                        {
                                            newstatus = iAlrStatus & 0xFFF7;
                                            alrev--;
                                        }
                                    }
                                }
                                break;

                            // Exact equality on doubles. The alarm clears once the value leaves
                            // the band from limit minus to limit plus hysteresis: with limit 3 and
                            // hysteresis 0.5, a latched alarm holds at 3.4 and clears at 3.6.
                            case 5:
                                if (Convert.ToDouble(iValue) == paramlimit)
                                {
                                    TotalAlr++;
                                    if ((iAlrStatus & 0x10) != 0x10)
                                    {
                                        newstatus = iAlrStatus | 0x10;
                                        alrev++;
                                    }
                                }
                                else
                                {
                                    if (((iAlrStatus) & 0x10) == 0x10)
                                    {
                                        if ((Convert.ToDouble(iValue) > paramlimit + TagList[j].HYSTERESIS) || ((Convert.ToDouble(iValue) < paramlimit - TagList[j].HYSTERESIS)))
                                        {
                                            newstatus = iAlrStatus & 0xFFEF;
                                            alrev--;
                                        }
                                    }
                                }
                                break;

                        }

                        // Only a state change writes back, shows, stores or sends. A steady state
                        // causes no writes and no messages.
                        if (alrev != 0) //если статус изменился
                        {
                            // Writes the value just read back unchanged, together with the new
                            // status word, so the latch is there on the next scan.
                            TagBuffer.WriteTagI(out err, iTagi, iValue, -1, newstatus);
                            alrtext = "";
                            // The prefix is resolved once per event, so every output for this
                            // event uses the same text. A failed read keeps the last prefix.
                            if (PrefixTagName != "")
                            {
                                if (PrefixTagIndexTag != "")
                                {
                                    object value = new object();
                                    TagBuffer.ReadValue(out err, PrefixTagIndexTag, 0, out value);
                                    if (err == 0)
                                    {
                                        PrefixTagIndex = Convert.ToInt32(value);
                                    }
                                }
                                object value1 = new object();
                                TagBuffer.ReadValue(out err, PrefixTagName, PrefixTagIndex, out value1);
                                if (err == 0)
                                {
                                    Prefix = Convert.ToString(value1);
                                }
                            }
                            
                            // alrev > 0 means a bit was just set; otherwise one was just cleared.
                            if (alrev > 0) //авария
                            {
                                alrtext = TagList[j].ACTIVETXT;
                                // The alarm is shown only when it has active text. An empty
                                // activetext suppresses display and every notice for this entry,
                                // since each later step checks alrtext.
                                if ((ShowAlr != 0) && (alrtext != ""))
                                {
                                    // The display key is the entry ID plus the resolved index,
                                    // such as 'Boiler1.2.5'. So one entry with an index tag shows
                                    // separate alarms for different indexes.
                                    TagBuffer.AddAlr(TagList[j].ID + "." + TagIndex.ToString(), TagList[j].NAME, iValue, newstatus, 4, Prefix, alrtext, TagList[j].SUFF1, TagList[j].SUFF2);
                                }
                            }
                            else //сброс аварии или квитирование
                            {
                                // A clear removes the displayed alarm under the same key even when
                                // normtext is empty. An empty normtext only stops the clear from
                                // being stored or sent.
                                alrtext = TagList[j].NORMTXT;
                                if (ShowAlr != 0)
                                {
                                    TagBuffer.RemAlr(TagList[j].ID + "." + TagIndex.ToString(), TagList[j].NAME);
                                }
                            }

                            // Both set and clear events are stored, each with newstatus, so the
                            // record holds the status bits as they stand after the change.
                            if ((SaveAlr != 0) && (alrtext != ""))
                            {
                                Storage.SaveAlarm(TagList[j].ID + "." + TagIndex.ToString(), DateTime.Now, TagList[j].NAME, iValue, Prefix, alrtext, TagList[j].SUFF1, TagList[j].SUFF2, newstatus);
                            }

                            // The chat is resolved at send time: first its index tag, if any, then
                            // the chat tag. A failed read falls back to the last value, which is
                            // the literal from the XML or null if none was set. The text is the
                            // timestamp, prefix, event text and both suffixes, separated by
                            // spaces.
                            if ((TlgEn != 0) && (alrtext != ""))   //если разрешена телеграмм отправка
                            {
                                if (TlgChatTagIndexTag != "")
                                {
                                    object value = new object();
                                    TagBuffer.ReadValue(out err, TlgChatTagIndexTag, 0, out value);
                                    if (err == 0)
                                    {
                                        TlgChatTagIndex = Convert.ToInt32(value);
                                    }
                                }
                                if (TlgChatTagName != "")
                                {
                                    object value1 = new object();
                                    TagBuffer.ReadValue(out err, TlgChatTagName, TlgChatTagIndex, out value1);
                                    if (err == 0)
                                    {
                                        TlgChat = Convert.ToString(value1);
                                    }
                                }
                                TLG.sendmessage(TlgChat, DateTime.Now.ToString() + " " + Prefix + " " + alrtext + " " + TagList[j].SUFF1 + " " + TagList[j].SUFF2);
                            }

                            // Same resolution and text layout as the Telegram branch, but for the
                            // Max chat.
                            if ((MaxEn != 0) && (alrtext != ""))   //если разрешена max отправка
                            {
                                if (MaxChatTagIndexTag != "")
                                {
                                    object value = new object();
                                    TagBuffer.ReadValue(out err, MaxChatTagIndexTag, 0, out value);
                                    if (err == 0)
                                    {
                                        MaxChatTagIndex = Convert.ToInt32(value);
                                    }
                                }
                                if (MaxChatTagName != "")
                                {
                                    object value1 = new object();
                                    TagBuffer.ReadValue(out err, MaxChatTagName, MaxChatTagIndex, out value1);
                                    if (err == 0)
                                    {
                                        MaxChat = Convert.ToString(value1);
                                    }
                                }
                                MaxB.sendmessage(MaxChat, DateTime.Now.ToString() + " " + Prefix + " " + alrtext + " " + TagList[j].SUFF1 + " " + TagList[j].SUFF2);
                            }

                            // The email call also gets Prefix as a separate argument, before the
                            // full text.
                            if ((EmailEn != 0) && (alrtext != "")) //если разрешена email отправка
                            {
                                if (EmailAddrTagIndexTag != "")
                                {
                                    object value = new object();
                                    TagBuffer.ReadValue(out err, EmailAddrTagIndexTag, 0, out value);
                                    if (err == 0)
                                    {
                                        EmailAddrTagIndex = Convert.ToInt32(value);
                                    }
                                }
                                if (EmailAddrTagName != "")
                                {
                                    object value1 = new object();
                                    TagBuffer.ReadValue(out err, EmailAddrTagName, EmailAddrTagIndex, out value1);
                                    if (err == 0)
                                    {
                                        EmailAddr = Convert.ToString(value1);
                                    }
                                }
                                Email.sendmessage(EmailAddr, Prefix, DateTime.Now.ToString() + " " + Prefix + " " + alrtext + " " + TagList[j].SUFF1 + " " + TagList[j].SUFF2);
                            }

                            // Unlike the other channels, the SMS text has no timestamp.
                            if ((SMSEn != 0) && (alrtext != "")) //если разрешена SMS отправка
                            {
                                if (SMSPhonesTagIndexTag != "")
                                {
                                    object value = new object();
                                    TagBuffer.ReadValue(out err, SMSPhonesTagIndexTag, 0, out value);
                                    if (err == 0)
                                    {
                                        SMSPhonesTagIndex = Convert.ToInt32(value);
                                    }
                                }
                                if (SMSPhonesTagName != "")
                                {
                                    object value1 = new object();
                                    TagBuffer.ReadValue(out err,SMSPhonesTagName, SMSPhonesTagIndex, out value1);
                                    if (err == 0)
                                    {
                                        SMSPhones = Convert.ToString(value1);
                                    }
                                }
                                SMS.sendmessage(SMSPhones, Prefix + " " + alrtext + " " + TagList[j].SUFF1 + " " + TagList[j].SUFF2);
                            }

                            // Every change in this scan is added, including clears with an empty
                            // normtext, and only the first line has a timestamp. Two events give
                            // 'time P1 text1 a b', a newline, then 'P2 text2 a b'.
                            if (LastEventTagName != "") //последнее событие в строковую переменную
                            {
                                if (LastEvent != "") LastEvent += "\n";
                                else LastEvent = DateTime.Now.ToString() + " ";
                                LastEvent += Prefix + " " + alrtext + " " + TagList[j].SUFF1 + " " + TagList[j].SUFF2;
                            }

                        }
                    }  //конец цикла тегов

                    // Written after every scan, so it holds 0 when no condition holds.
                    if (TotalAlrTagName != "")
                    {
                        TagBuffer.WriteValue(out err, TotalAlrTagName, TotalAlr, TotalAlrTagIndex);
                    }

                    // Written after every scan. A scan without changes writes an empty string, so
                    // the tag shows only the latest scan's events.
                    if (LastEventTagName != "")
                    {
                        if (LastEventTagIndexTag != "")
                        {
                            object value = new object();
                            TagBuffer.ReadValue(out err, LastEventTagIndexTag, 0, out value);
                            if (err == 0)
                            {
                                LastEventTagIndex = Convert.ToInt32(value);
                            }
                        }
                        TagBuffer.WriteValue(out err, LastEventTagName, LastEvent, LastEventTagIndex);
                    }

                    // exec takes the value read before the scan. The incremented compl written to
                    // the completion tag signals that this scan has finished.
                    exec = (int)ExecTagValue;
                    compl++;
                    TagBuffer.WriteValueI(out err, complTagi, compl);
                    Console.WriteLine(TaskName + "Complete");
                }
            }
        }
    }
}
