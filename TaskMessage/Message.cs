/*
 * Turns an XML task description into a message notifier driven by a tag buffer, then waits for a
 * trigger tag to change and reacts to each change. Init reads the trigger and completion-counter
 * tags, then parses each XML setting either as a literal or as a "$name[index]" reference into the
 * buffer, and records a numeric error code for each missing element. If no error was recorded,
 * Init hands control to Exec, which polls the trigger every 100 ms. On each change Exec re-reads
 * the tag-bound settings, then passes the composed text to the buffer's message list, to storage,
 * and to the TelegramBot, MaxBot, EMailClient and SMSSender clients that are switched on. Finally
 * it increments the completion counter. All settings live in instance fields that Init fills and
 * Exec refreshes, so Init must run first, and it does not return while Exec is running.
 */
using System.Net.Mail;
using System;
using System.Xml;

namespace TaskMessage
{
    public class Message
    {
        /// <summary>
        /// Taken from the required "name" element and used as the source label in every output and
        /// in console lines.
        /// </summary>
        private string TaskName = "";
        /// <summary>
        /// Channel switches: a nonzero value turns the matching output on, and zero, the default,
        /// turns it off.
        /// </summary>
        private int EmailEn = 0;
        private int TlgEn = 0;
        private int MaxEn = 0;
        private int SMSEn = 0;
        private int ShowMsg = 0;
        private int SaveMsg = 0;
        /// <summary>
        /// Filled only when the "save" element holds a "$name[n]" reference. In that case Exec
        /// re-reads the flag from this tag and fixed index on every trigger.
        /// </summary>
        private string SaveMsgTagName = "";
        private string SaveMsgTagIndexTag = "";
        private int SaveMsgTagIndex = 0;
        /// <summary>
        /// Same pattern for the "show" flag: tag name and fixed index taken from a "$name[n]"
        /// reference.
        /// </summary>
        private string ShowMsgTagName = "";
        private string ShowMsgTagIndexTag = "";
        private int ShowMsgTagIndex = 0;
        private string EmailEnTagName = "";
        private string EmailEnTagIndexTag = "";
        private int EmailEnTagIndex = 0;
        private string TlgEnTagName = "";
        private string TlgEnTagIndexTag = "";
        private int TlgEnTagIndex = 0;
        private string MaxEnTagName = "";
        private string MaxEnTagIndexTag = "";
        private int MaxEnTagIndex = 0;
        private string SMSEnTagName = "";
        private string SMSEnTagIndexTag = "";
        private int SMSEnTagIndex = 0;
        /// <summary>
        /// Destination settings use three fields. TagName is the tag holding the value and TagIndex
        /// is a fixed index. TagIndexTag names a second tag whose value at index 0 supplies the
        /// index at send time. It is set when the bracket part itself starts with "$".
        /// </summary>
        private string EmailAddrTagName = "";
        private int EmailAddrTagIndex = 0;
        private string EmailAddrTagIndexTag = "";
        private string TlgChatTagName = "";
        private int TlgChatTagIndex = 0;
        private string TlgChatTagIndexTag = "";
        private string MaxChatTagName = "";
        private int MaxChatTagIndex = 0;
        private string MaxChatTagIndexTag = "";
        private string SMSPhonesTagName = "";
        private int SMSPhonesTagIndex = 0;
        private string SMSPhonesTagIndexTag = "";
        /// <summary>
        /// Message body. It starts as the literal text, or as the value read from its tag at Init,
        /// and is overwritten on each trigger when bound to a tag.
        /// </summary>
        private string Msg = "";
        private string MsgTagName = "";
        private string MsgTagIndexTag = "";
        private int MsgTagIndex = 0;
        private string MsgUser = "";
        private string MsgUserTagName = "";
        private string MsgUserTagIndexTag = "";
        private int MsgUserTagIndex = 0;
        private string MsgRecipient = "";
        private string MsgRecipientTagName = "";
        private string MsgRecipientTagIndexTag = "";
        private int MsgRecipientTagIndex = 0;
        /// <summary>
        /// Prefix text placed before the body in every output. Its "TagName / IndexTag / Index"
        /// fields work like the destination settings.
        /// </summary>
        private string Prefix = "";
        private string PrefixTagName = "";
        private string PrefixTagIndexTag = "";
        private int PrefixTagIndex = 0;
        /// <summary>
        /// Suffixes are plain literals from "suffix1" and "suffix2". The "$" syntax is not
        /// interpreted for them.
        /// </summary>
        private string Suff1 = "";
        private string Suff2 = "";
        /// <summary>
        /// Last observed value of the trigger tag. A run happens only when the polled value differs
        /// from this.
        /// </summary>
        private int exec;
        /// <summary>
        /// Identifier that ReadTag returns for the trigger tag. Exec passes it to ReadValueI so the
        /// tag is not looked up by name on every poll.
        /// </summary>
        private int execTagi;
        /// <summary>
        /// Identifier of the completion-counter tag, used with WriteValueI after each run.
        /// </summary>
        private int complTagi;
        /// <summary>
        /// Local copy of the completion counter. It starts from the tag's value at Init and is
        /// incremented and written back once per run.
        /// </summary>
        private int compl;
        /// <summary>
        /// Name of the tag that receives TaskError: the failure code on a bad configuration, or
        /// zero after each completed run.
        /// </summary>
        private string errtag;
        /// <summary>
        /// Literal destination or the last value read from its tag. It stays null when the setting
        /// is tag-bound until the first send resolves it.
        /// </summary>
        private string EmailAddr;
        private string TlgChat;
        private string MaxChat;
        private string SMSPhones;

        private DataCollector.Buffer TagBuffer = new DataCollector.Buffer();
        /// <summary>
        /// Status of the most recent buffer or storage call. Every call overwrites it, and zero
        /// means success.
        /// </summary>
        private int err = 0;
        /// <summary>
        /// Configuration status, where zero means usable. Each failing step overwrites it, so with
        /// several problems the code of the last one is reported.
        /// </summary>
        private int TaskError = 0;
        private DataStorage.Storage Storage = new DataStorage.Storage();
        private TelegramBot.bot TLG = new TelegramBot.bot();
        private MaxBot.bot MaxB = new MaxBot.bot();
        private EMailClient.Client Email = new EMailClient.Client();
        private SMSSender.SMS SMS = new SMSSender.SMS();

        /// <summary>
        /// Reads the trigger and counter tags, parses the XML settings and then either starts the
        /// polling loop or writes TaskError to ErrorTagName. Both the trigger and the counter tags
        /// must currently hold boxed int values, because they are unboxed with (int). Missing XML
        /// elements do not stop parsing. Malformed numbers throw from Convert.ToInt32 uncaught.
        /// </summary>
        public void Init(string ComplTagName, string ExecTagName, string ErrorTagName, XmlDocument Parameters)
        {   // Параметлы задачи

            errtag = ErrorTagName;
            // Only the value and the tag identifier from ReadTag are used. The type, size,
            // quality, alarm status and timestamp outputs are discarded.
            object o; string type; int size, quality, alrstatus;
            DateTime dt;
            // The trigger's current value becomes the baseline, so the value present at startup
            // does not cause a run. Only a later change does.
            TagBuffer.ReadTag(out err, ExecTagName, 0, out o, out type, out execTagi, out size, out quality, out alrstatus, out dt);
            if (err == 0) exec = (int)o; else TaskError = err;
            TagBuffer.ReadTag(out err, ComplTagName, 0, out o, out type, out complTagi, out size, out quality, out alrstatus, out dt);
            // Starting from the tag's present value makes the counter continue from where it
            // stands instead of restarting at zero.
            if (err == 0) compl = (int)o; else TaskError = err;
            // XML parse
            XmlElement root = Parameters.DocumentElement;
            // DocumentElement is null for a document with no root element, which is reported as
            // 601.
            if (root != null)
            {
                XmlNode? node;
                object ob;
                // An XPath with a bare name matches only a direct child element of the root, so
                // nested or attribute-based settings are not found.
                node = root.SelectSingleNode("name");
                if (node != null) { TaskName = node.InnerText; }
                else
                {
                    TaskError = 100;
                }
                node = root.SelectSingleNode("show");
                if (node != null)
                {
                    // Example: "$Flags[3]" is split on '[' into "$Flags" and "3]". Removing "$"
                    // and "]" gives tag "Flags" at index 3. Without a bracket the index stays 0.
                    if (node.InnerText.Contains('$'))
                    {
                        string[] parts = node.InnerText.Split('[');
                        ShowMsgTagName = parts[0].Replace("$", "");
                        if (parts.Length > 1)
                        {
                            // Any non-numeric bracket content, including a "$" index tag, makes
                            // Convert.ToInt32 throw here, because flags support only fixed
                            // indexes.
                            ShowMsgTagIndex = Convert.ToInt32(parts[1].Replace("]", ""));

                        }
                        // A failed read leaves the flag at 0 without setting TaskError. Exec reads
                        // it again on each trigger anyway.
                        TagBuffer.ReadValue(out err, ShowMsgTagName, ShowMsgTagIndex, out ob);
                        if (err == 0)
                            ShowMsg = Convert.ToInt32(ob);
                    }
                    else
                    {
                        // A literal flag must be an integer string such as "0" or "1". Otherwise
                        // Convert.ToInt32 throws.
                        ShowMsg = Convert.ToInt32(node.InnerText);
                    }
                }
                else
                {
                    TaskError = 101;
                }
                node = root.SelectSingleNode("save");
                if (node != null)
                {
                    if (node.InnerText.Contains('$'))
                    {
                        string[] parts = node.InnerText.Split('[');
                        SaveMsgTagName = parts[0].Replace("$", "");
                        if (parts.Length > 1)
                        {
                            SaveMsgTagIndex = Convert.ToInt32(parts[1].Replace("]", ""));

                        }
                        TagBuffer.ReadValue(out err, SaveMsgTagName, SaveMsgTagIndex, out ob);
                        if (err == 0)
                            SaveMsg = Convert.ToInt32(ob);
                    }
                    else
                    {
                        SaveMsg = Convert.ToInt32(node.InnerText);
                    }
                }
                else
                {
                    TaskError = 102;
                }
                node = root.SelectSingleNode("mailen");
                if (node != null)
                {
                    if (node.InnerText.Contains('$'))
                    {
                        string[] parts = node.InnerText.Split('[');
                        EmailEnTagName = parts[0].Replace("$", "");
                        if (parts.Length > 1)
                        {
                            EmailEnTagIndex = Convert.ToInt32(parts[1].Replace("]", ""));
                        }
                        TagBuffer.ReadValue(out err, EmailEnTagName, EmailEnTagIndex, out ob);
                        if (err == 0)
                            EmailEn = Convert.ToInt32(ob);
                    }
                    else
                    {
                        EmailEn = Convert.ToInt32(node.InnerText);
                    }
                }
                else
                {
                    TaskError = 103;
                }
                // Unlike the flags, a tag-bound address is not read here. It is resolved in Exec
                // only when an e-mail is about to be sent.
                node = root.SelectSingleNode("mailaddress");
                if (node != null)
                {
                    if (node.InnerText.Contains('$'))
                    {
                        string[] parts = node.InnerText.Split('[');
                        EmailAddrTagName = parts[0].Replace("$", "");
                        if (parts.Length > 1)
                        {
                            // Example: "$Addr[$Sel]" gives parts[1] = "$Sel]", which is stored as
                            // index tag "Sel". At send time the value of Sel at index 0 picks
                            // which element of Addr is used.
                            if (parts[1].Contains('$'))
                            {
                                EmailAddrTagIndexTag = parts[1].Replace("]", "");
                                EmailAddrTagIndexTag = EmailAddrTagIndexTag.Replace("$", "");
                            }
                            else
                                EmailAddrTagIndex = Convert.ToInt32(parts[1].Replace("]", ""));

                        }
                    }
                    else
                    {
                        // A literal value is used as is, with no trimming or validation.
                        EmailAddr = node.InnerText;
                    }
                }
                else
                {
                    TaskError = 104;
                }
                node = root.SelectSingleNode("tlgen");
                if (node != null)
                {
                    if (node.InnerText.Contains('$'))
                    {
                        string[] parts = node.InnerText.Split('[');
                        TlgEnTagName = parts[0].Replace("$", "");
                        if (parts.Length > 1)
                        {
                            TlgEnTagIndex = Convert.ToInt32(parts[1].Replace("]", ""));

                        }
                        TagBuffer.ReadValue(out err, TlgEnTagName, TlgEnTagIndex, out ob);
                        if (err == 0)
                            TlgEn = Convert.ToInt32(ob);
                    }
                    else
                    {
                        TlgEn = Convert.ToInt32(node.InnerText);
                    }
                }
                else
                {
                    TaskError = 105;
                }
                node = root.SelectSingleNode("tlgchat");
                if (node != null)
                {
                    if (node.InnerText.Contains('$'))
                    {
                        string[] parts = node.InnerText.Split('[');
                        TlgChatTagName = parts[0].Replace("$", "");
                        if (parts.Length > 1)
                        {
                            if (parts[1].Contains('$'))
                            {
                                TlgChatTagIndexTag = parts[1].Replace("]", "");
                                TlgChatTagIndexTag = TlgChatTagIndexTag.Replace("$", "");
                            }
                            else
                                TlgChatTagIndex = Convert.ToInt32(parts[1].Replace("]", ""));

                        }
                    }
                    else
                    {
                        TlgChat = node.InnerText;
                    }
                }
                else
                {
                    TaskError = 106;
                }
                node = root.SelectSingleNode("maxen");
                if (node != null)
                {
                    if (node.InnerText.Contains('$'))
                    {
                        string[] parts = node.InnerText.Split('[');
                        MaxEnTagName = parts[0].Replace("$", "");
                        if (parts.Length > 1)
                        {
                            MaxEnTagIndex = Convert.ToInt32(parts[1].Replace("]", ""));

                        }
                        TagBuffer.ReadValue(out err, MaxEnTagName, MaxEnTagIndex, out ob);
                        if (err == 0)
                            MaxEn = Convert.ToInt32(ob);
                    }
                    else
                    {
                        MaxEn = Convert.ToInt32(node.InnerText);
                    }
                }
                else
                {
                    // The Max settings report 113 and 114, outside the 105–108 run used by the
                    // neighbouring elements.
                    TaskError = 113;
                }
                node = root.SelectSingleNode("maxchat");
                if (node != null)
                {
                    if (node.InnerText.Contains('$'))
                    {
                        string[] parts = node.InnerText.Split('[');
                        MaxChatTagName = parts[0].Replace("$", "");
                        if (parts.Length > 1)
                        {
                            if (parts[1].Contains('$'))
                            {
                                MaxChatTagIndexTag = parts[1].Replace("]", "");
                                MaxChatTagIndexTag = MaxChatTagIndexTag.Replace("$", "");
                            }
                            else
                                MaxChatTagIndex = Convert.ToInt32(parts[1].Replace("]", ""));
                        }
                    }
                    else
                    {
                        MaxChat = node.InnerText;
                    }
                }
                else
                {
                    TaskError = 114;
                }
                node = root.SelectSingleNode("smsen");
                if (node != null)
                {
                    if (node.InnerText.Contains('$'))
                    {
                        string[] parts = node.InnerText.Split('[');
                        SMSEnTagName = parts[0].Replace("$", "");
                        if (parts.Length > 1)
                        {
                            SMSEnTagIndex = Convert.ToInt32(parts[1].Replace("]", ""));
                        }
                        TagBuffer.ReadValue(out err, SMSEnTagName, SMSEnTagIndex, out ob);
                        if (err == 0)
                            SMSEn = Convert.ToInt32(ob);
                    }
                    else
                    {
                        SMSEn = Convert.ToInt32(node.InnerText);
                    }
                }
                else
                {
                    TaskError = 107;
                }
                node = root.SelectSingleNode("smsphone");
                if (node != null)
                {
                    if (node.InnerText.Contains('$'))
                    {
                        string[] parts = node.InnerText.Split('[');
                        SMSPhonesTagName = parts[0].Replace("$", "");
                        if (parts.Length > 1)
                        {
                            if (parts[1].Contains('$'))
                            {
                                SMSPhonesTagIndexTag = parts[1].Replace("]", "");
                                SMSPhonesTagIndexTag = SMSPhonesTagIndexTag.Replace("$", "");
                            }
                            else
                                SMSPhonesTagIndex = Convert.ToInt32(parts[1].Replace("]", ""));
                        }
                    }
                    else
                    {
                        SMSPhones = node.InnerText;
                    }
                }
                else
                {
                    TaskError = 108;
                }
                // The message setting accepts an index tag like the destinations, but the Init
                // read below uses MsgTagIndex, which is still 0 when the index comes from a tag.
                // The correct index is applied in Exec.
                node = root.SelectSingleNode("message");
                if (node != null)
                {
                    if (node.InnerText.Contains('$'))
                    {
                        string[] parts = node.InnerText.Split('[');
                        MsgTagName = parts[0].Replace("$", "");
                        if (parts.Length > 1)
                        {
                            if (parts[1].Contains('$'))
                            {
                                MsgTagIndexTag = parts[1].Replace("]", "");
                                MsgTagIndexTag = MsgTagIndexTag.Replace("$", "");
                            }
                            else
                                MsgTagIndex = Convert.ToInt32(parts[1].Replace("]", ""));
                        }
                        TagBuffer.ReadValue(out err, MsgTagName, MsgTagIndex, out ob);
                        if (err == 0)
                            Msg = ob.ToString();
                    }
                    else
                    {
                        Msg = node.InnerText;
                    }
                }
                else
                {
                    TaskError = 109;
                }
                node = root.SelectSingleNode("prefix");
                if (node != null)
                {
                    if (node.InnerText.Contains('$'))
                    {
                        string[] parts = node.InnerText.Split('[');
                        PrefixTagName = parts[0].Replace("$", "");
                        if (parts.Length > 1)
                        {
                            if (parts[1].Contains('$'))
                            {
                                PrefixTagIndexTag = parts[1].Replace("]", "");
                                PrefixTagIndexTag = PrefixTagIndexTag.Replace("$", "");
                            }
                            else
                                PrefixTagIndex = Convert.ToInt32(parts[1].Replace("]", ""));

                        }
                    }
                    else
                    {
                        Prefix = node.InnerText;
                    }
                }
                else
                {
                    TaskError = 110;
                }
                // Both suffix elements are required, and an empty element is accepted as an empty
                // suffix.
                node = root.SelectSingleNode("suffix1");
                if (node != null)
                    Suff1 = node.InnerText;
                else
                {
                    TaskError = 121;
                }
                node = root.SelectSingleNode("suffix2");
                if (node != null)
                    Suff2 = node.InnerText;
                else
                {
                    TaskError = 122;

                }
                // User and recipient are only parsed here. Tag-bound values are first read on the
                // first trigger, so they stay empty until then.
                node = root.SelectSingleNode("user");
                if (node != null)
                {
                    if (node.InnerText.Contains('$'))
                    {
                        string[] parts = node.InnerText.Split('[');
                        MsgUserTagName = parts[0].Replace("$", "");
                        if (parts.Length > 1)
                        {
                            if (parts[1].Contains('$'))
                            {
                                MsgUserTagIndexTag = parts[1].Replace("]", "");
                                MsgUserTagIndexTag = MsgUserTagIndexTag.Replace("$", "");
                            }
                            else
                                MsgUserTagIndex = Convert.ToInt32(parts[1].Replace("]", ""));

                        }
                    }
                    else
                    {
                        MsgUser = node.InnerText;
                    }
                }
                else
                {
                    TaskError = 111;
                }
                node = root.SelectSingleNode("recipient");
                if (node != null)
                {
                    if (node.InnerText.Contains('$'))
                    {
                        string[] parts = node.InnerText.Split('[');
                        MsgRecipientTagName = parts[0].Replace("$", "");
                        if (parts.Length > 1)
                        {
                            if (parts[1].Contains('$'))
                            {
                                MsgRecipientTagIndexTag = parts[1].Replace("]", "");
                                MsgRecipientTagIndexTag = MsgRecipientTagIndexTag.Replace("$", "");
                            }
                            else
                                MsgRecipientTagIndex = Convert.ToInt32(parts[1].Replace("]", ""));

                        }
                    }
                    else
                    {
                        MsgRecipient = node.InnerText;
                    }
                }
                else
                {
                    TaskError = 112;
                }
            }
            else
            {
                TaskError = 601;
            }
            // The storage table is prepared only when saving is on at Init and the whole
            // configuration parsed without error.
            if ((SaveMsg != 0) && (TaskError == 0))
            {
                Storage.CheckStorage("Messages", new string[1], out err); //создать таблицу Messages
            }
            // Exec loops forever, so on success Init never returns. A caller that must continue
            // has to call Init on its own thread.
            if (TaskError == 0)
            {
                Console.WriteLine(TaskName + " готов");
                Exec();
            }
            else
            {
                // The error code goes to index 0 of the error tag. Exec is not started, so this
                // instance then does nothing further.
                TagBuffer.WriteValue(out err, ErrorTagName, TaskError, 0);
                Console.WriteLine(TaskName + " ОШИБКА" + TaskError);
            }
        }
        /// <summary>
        /// Endless polling loop over the trigger tag. It has no exit condition, and an exception
        /// from any output or conversion ends it.
        /// </summary>
        private void Exec()
        {
            object vol; object ov;
            do
            {
                // Polling every 100 ms means several changes inside one interval count as a single
                // run. A value that changes and returns to the same number between two polls is
                // not seen at all.
                System.Threading.Thread.Sleep(100);
                // The read status is not checked before the unboxing below. The cast requires the
                // trigger to hold an int.
                TagBuffer.ReadValueI(out err, execTagi, out vol);
                // Any difference triggers a run, not just an increment. For example 5→6 and 5→0
                // both fire.
                if (exec != (int)vol)
                {   // реагирование на событие Exec
                    #region proof indexes
                    // For each tag-bound text setting, the index tag is read first so that the
                    // value read right after uses the current index. A failed read keeps the
                    // previous index or value.
                    if (PrefixTagName != "")
                    {
                        if (PrefixTagIndexTag != "")
                        {
                            TagBuffer.ReadValue(out err, PrefixTagIndexTag, 0, out ov);
                            if (err == 0)
                            {
                                PrefixTagIndex = Convert.ToInt32(ov);
                            }
                        }
                        TagBuffer.ReadValue(out err, PrefixTagName, PrefixTagIndex, out ov);
                        if (err == 0)
                        {
                            Prefix = Convert.ToString(ov);
                        }
                    }
                    if (MsgTagName != "")
                    {
                        if (MsgTagIndexTag != "")
                        {
                            TagBuffer.ReadValue(out err, MsgTagIndexTag, 0, out ov);
                            if (err == 0)
                            {
                                MsgTagIndex = Convert.ToInt32(ov);
                            }
                        }
                        TagBuffer.ReadValue(out err, MsgTagName, MsgTagIndex, out ov);
                        if (err == 0)
                        {
                            Msg = Convert.ToString(ov);
                        }
                    }
                    if (MsgUserTagName != "")
                    {
                        if (MsgUserTagIndexTag != "")
                        {
                            TagBuffer.ReadValue(out err, MsgUserTagIndexTag, 0, out ov);
                            if (err == 0)
                            {
                                MsgUserTagIndex = Convert.ToInt32(ov);
                            }
                        }
                        TagBuffer.ReadValue(out err, MsgUserTagName, MsgUserTagIndex, out ov);
                        if (err == 0)
                        {
                            MsgUser = Convert.ToString(ov);
                        }
                    }
                    if (MsgRecipientTagName != "")
                    {
                        if (MsgRecipientTagIndexTag != "")
                        {
                            TagBuffer.ReadValue(out err, MsgRecipientTagIndexTag, 0, out ov);
                            if (err == 0)
                            {
                                MsgRecipientTagIndex = Convert.ToInt32(ov);
                            }
                        }
                        TagBuffer.ReadValue(out err, MsgRecipientTagName, MsgRecipientTagIndex, out ov);
                        if (err == 0)
                        {
                            MsgRecipient = Convert.ToString(ov);
                        }
                    }
                    // Flags are re-read on every trigger with their fixed index. A tag can
                    // therefore switch a channel on or off at runtime without restarting the task.
                    if (ShowMsgTagName != "")
                    {
                        TagBuffer.ReadValue(out err, ShowMsgTagName, ShowMsgTagIndex, out ov);
                        if (err == 0)
                            ShowMsg = Convert.ToInt32(ov);
                    }
                    if (SaveMsgTagName != "")
                    {
                        TagBuffer.ReadValue(out err, SaveMsgTagName, SaveMsgTagIndex, out ov);
                        if (err == 0)
                            SaveMsg = Convert.ToInt32(ov);
                    }
                    if (TlgEnTagName != "")
                    {
                        TagBuffer.ReadValue(out err, TlgEnTagName, TlgEnTagIndex, out ov);
                        if (err == 0)
                            TlgEn = Convert.ToInt32(ov);
                    }
                    if (MaxEnTagName != "")
                    {
                        TagBuffer.ReadValue(out err, MaxEnTagName, MaxEnTagIndex, out ov);
                        if (err == 0)
                            MaxEn = Convert.ToInt32(ov);
                    }
                    if (SMSEnTagName != "")
                    {
                        TagBuffer.ReadValue(out err, SMSEnTagName, SMSEnTagIndex, out ov);
                        if (err == 0)
                            SMSEn = Convert.ToInt32(ov);
                    }
                    if (EmailEnTagName != "")
                    {
                        TagBuffer.ReadValue(out err, EmailEnTagName, EmailEnTagIndex, out ov);
                        if (err == 0)
                            EmailEn = Convert.ToInt32(ov);
                    }

                    if (MsgTagName != "")
                    {
                        TagBuffer.ReadValue(out err, MsgTagName, MsgTagIndex, out ov);
                        if (err == 0)
                            Msg = ov.ToString();
                    }
                    #endregion
                    // The buffer's message list and storage receive the entry even when Msg is
                    // empty. The four external channels below require a non-empty Msg.
                    if (ShowMsg != 0)
                    {
                        TagBuffer.AddMessage(TaskName, MsgUser, MsgRecipient, Prefix, Msg, Suff1, Suff2);
                    }
                    if (SaveMsg != 0)
                    {
                        // The record is stamped with the local time of the run, not with a time
                        // taken from any tag.
                        Storage.SaveMessage(TaskName, System.DateTime.Now, MsgUser, MsgRecipient, Prefix, Msg, Suff1, Suff2);
                    }
                    if ((TlgEn != 0) && (Msg != ""))
                    {
                        // Destinations are resolved only for enabled channels, so disabled
                        // channels cause no tag reads.
                        if (TlgChatTagIndexTag != "")
                        {
                            TagBuffer.ReadValue(out err, TlgChatTagIndexTag, 0, out ov);
                            if (err == 0)
                            {
                                TlgChatTagIndex = Convert.ToInt32(ov);
                            }
                        }
                        if (TlgChatTagName != "")
                        {
                            TagBuffer.ReadValue(out err, TlgChatTagName, TlgChatTagIndex, out ov);
                            if (err == 0)
                            {
                                TlgChat = Convert.ToString(ov);
                            }
                        }
                        // The text joins the parts with single spaces. For example user "op",
                        // recipient "all", prefix "P", body "Stop", suffixes "a" and "b" give "op
                        // -> all P Stop a b". Empty parts leave double spaces.
                        TLG.sendmessage(TlgChat, MsgUser +
                                            " -> " + MsgRecipient + " " + Prefix + " " + Msg + " " + Suff1 + " " + Suff2);
                    }
                    // Same resolution and text as the TelegramBot channel, but sent through the
                    // MaxBot client to MaxChat.
                    if ((MaxEn != 0) && (Msg != ""))
                    {
                        if (MaxChatTagIndexTag != "")
                        {
                            TagBuffer.ReadValue(out err, MaxChatTagIndexTag, 0, out ov);
                            if (err == 0)
                            {
                                MaxChatTagIndex = Convert.ToInt32(ov);
                            }
                        }
                        if (MaxChatTagName != "")
                        {
                            TagBuffer.ReadValue(out err, MaxChatTagName, MaxChatTagIndex, out ov);
                            if (err == 0)
                            {
                                MaxChat = Convert.ToString(ov);
                            }
                        }
                        MaxB.sendmessage(MaxChat, MsgUser +
                                            " -> " + MsgRecipient + " " + Prefix + " " + Msg + " " + Suff1 + " " + Suff2);
                    }
                    if ((EmailEn != 0) && (Msg != ""))
                    {
                        if (EmailAddrTagIndexTag != "")
                        {
                            TagBuffer.ReadValue(out err, EmailAddrTagIndexTag, 0, out ov);
                            if (err == 0)
                            {
                                EmailAddrTagIndex = Convert.ToInt32(ov);
                            }
                        }
                        if (EmailAddrTagName != "")
                        {
                            TagBuffer.ReadValue(out err, EmailAddrTagName, EmailAddrTagIndex, out ov);
                            if (err == 0)
                            {
                                EmailAddr = Convert.ToString(ov);
                            }
                        }
                        // The body alone is passed as the second argument, and the full composed
                        // text as the third.
                        Email.sendmessage(EmailAddr, Msg, MsgUser + " -> " + MsgRecipient + " " + Prefix + " " + Msg + " " + Suff1 + " " + Suff2);
                    }
                    // The SMS destination is taken as one string and passed as is, without
                    // splitting.
                    if ((SMSEn != 0) && (Msg != ""))
                    {
                        if (SMSPhonesTagIndexTag != "")
                        {
                            TagBuffer.ReadValue(out err, SMSPhonesTagIndexTag, 0, out ov);
                            if (err == 0)
                            {
                                SMSPhonesTagIndex = Convert.ToInt32(ov);
                            }
                        }
                        if (SMSPhonesTagName != "")
                        {
                            TagBuffer.ReadValue(out err, SMSPhonesTagName, SMSPhonesTagIndex, out ov);
                            if (err == 0)
                            {
                                SMSPhones = Convert.ToString(ov);
                            }
                        }
                        SMS.sendmessage(SMSPhones, MsgUser + " -> " + MsgRecipient + " " + Prefix + " " + Msg + " " + Suff1 + " " + Suff2);
                    }

                    // The baseline is moved to the value read at the start of this run. A change
                    // that arrived during the run is therefore picked up on the next poll.
                    exec = (int)vol;
                    compl = compl + 1;
                    // TaskError is always zero here because Exec starts only after a clean Init,
                    // so each run clears the error tag.
                    TagBuffer.WriteValue(out err, errtag, TaskError, 0);
                    // The incremented counter is written through the identifier from ReadTag. The
                    // next compl + 1 starts from the local copy, not from a new read of the tag.
                    TagBuffer.WriteValueI(out err, complTagi, compl);
                    // The label and "Complete" are printed with no separator between them.
                    Console.WriteLine(TaskName + "Complete");
                }
            }
            while (true);
        }
    }
}
