/*
 * Runs a JavaScript snippet through Jint whenever a trigger tag in the DataCollector buffer
 * changes, using tags as the script's variables. Init reads the trigger and completion tags, pulls
 * the tag names marked with '$' out of the script text, and records each one's buffer index, size
 * and type. It then strips the markers and hands control to Exec, which never returns. Exec polls
 * the trigger, declares every listed tag as a JavaScript variable holding its current value, runs
 * the script, and writes the variables back to their tags. It then writes an error flag and bumps
 * a completion counter.
 */
using System;
using System.Collections.Generic;

using Jint;
using DataCollector;



namespace TaskScript
{
    //######################################################################################

    public class Script
    {
        /// <summary>
        /// Set to 1 once Init has parsed the script and collected its tags, just before the polling
        /// loop starts.
        /// </summary>
        public int Status = 0;

        string scriptsrc = "";

        /// <summary>
        /// Describes one tag used by the script: its name, its index in the buffer, its element
        /// count (above 1 means an array), and its type string.
        /// </summary>
        private struct myTags
        {
            private myTags(String Name, int Index, int Size, string TagType)
            {
                NAME = Name;
                INDEX = Index;
                SIZE = Size;
                TAGTYPE = TagType;
            }

            public string NAME { get; set; }
            public int INDEX { get; set; }
            public int SIZE { get; set; }
            public string TAGTYPE { get; set; }
        };

        /// <summary>
        /// Holds each distinct tag name found in the script, in first-appearance order, which is
        /// also the order of the generated declarations.
        /// </summary>
        List<myTags> TagList = new List<myTags>();
        DataCollector.Buffer TagBuffer = new DataCollector.Buffer();
        object x = 0;
        string scrheader = "";
        /// <summary>
        /// exec is the last trigger value acted on, and compl is the completion counter written
        /// back after each run.
        /// </summary>
        int exec, compl = 0;
        string execTag, complTag, errorTag;
        int execTagi, complTagi;
        int buzy = 0; // флаг занятости (0 - свободен)
        object oexec = 0;
        public string[] tags;
        string type;
        int size;
        int quality;
        int alrstatus;
        DateTime tstmp;
        int tindex;

        /// <summary>
        /// Both trigger tags must hold int values, since the values are cast to int. Their buffer
        /// indexes are kept so that Exec can poll them by index rather than by name.
        /// </summary>
        public void Init(string ComplTagName, string ExecTagName, string ErrorTagName, Object Parameters)
        {

            int err;
            object value;
            string ttype;
            int size, quality, alrstatus;
            DateTime tstmp;

            errorTag = ErrorTagName;
            TagBuffer.ReadTag(out err, ExecTagName, 0, out value, out ttype, out execTagi, out size, out quality, out alrstatus, out tstmp);
            exec = (int)value;
            TagBuffer.ReadTag(out err, ComplTagName, 0, out value, out ttype, out complTagi, out size, out quality, out alrstatus, out tstmp);
            compl = (int)value;
            Console.WriteLine("Init script");

            if (Parameters != null)
            {
                
                scriptsrc = Parameters.ToString();
                // Part 0 is the text before the first '$', and every later part begins with a tag
                // name.
                string[] scriptparts = scriptsrc.Split(new char[] { '$' }, StringSplitOptions.None);

                int i = 0;
                // выделяем имена тегов

                string delimitersfortags = "~" + "/" + "\"" + @"\" + "+" + "-" + " " + "<" + ">" + "=" + "!" + "*" + "&" + "?" + ":" + ";" + "," + "." + "\'" + "\'" + "\'" + "(" + ")" + "[" + "]" + "\r" + "\n" + "\t";
                char[] delimitersfortagsc = delimitersfortags.ToCharArray();
                // The first delimiter, '~', is replaced by a double quote, so '~' does not end a
                // tag name.
                delimitersfortagsc[0] = '\"';
                foreach (string tagname in scriptparts)
                {
                    // If no delimiter is found past position 0, m stays 200, which cuts the name
                    // to 200 characters, and the length check below then rejects it.
                    int m = 200;
                    if (i > 0) // 0 -main script
                    {
                        string searchtagname = tagname.TrimEnd(' ');
                        for (int j = 0; j < delimitersfortagsc.Length; j++)
                        {
                            int k = searchtagname.IndexOf(delimitersfortagsc[j]);
                            // A delimiter at position 0 is ignored, so only one that follows at
                            // least one character can end the name. For example, "Temp1 + 2" ends
                            // at the space at 5, giving "Temp1".
                            if (k < m & k > 0)
                                m = k;
                        }


                        if (m < searchtagname.Length)
                            searchtagname = searchtagname.Substring(0, m);

                        if (searchtagname.Length > 0 && searchtagname.Length < 128) // проверка на корректное имя тега
                            if (TagList.FindIndex(x => x.NAME == searchtagname) < 0)   // проверка что нет в списке уже
                            {
                                // Reads the tag only to learn its index, size and type, and its
                                // current value is not used here.
                                TagBuffer.ReadTag(out err, searchtagname, 0, out value, out ttype, out tindex, out size, out this.quality, out this.alrstatus, out this.tstmp);
                                myTags tag = new myTags { NAME = searchtagname, SIZE = size, INDEX = tindex, TAGTYPE = ttype };
                                TagList.Add(tag);
                            }
                    }

                    i++;
                }
            }

            // Removing the markers turns each "$Name" into a plain JavaScript identifier that
            // matches the declared variable.
            scriptsrc = scriptsrc.Replace("$", "");
            Status = 1;
            Console.WriteLine("Init script complete");

            // Blocks the calling thread forever, so Init does not return.
            Exec();
        }

        private static string JsString(string s)
        {
            // Wraps the text in double quotes as a JavaScript string literal. Backslashes are
            // escaped first so that the backslashes added for quotes and line breaks are not
            // doubled. For example, a"b becomes "a\"b".
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
        }

        private void Exec()
        {
            // One engine is created and kept for every run in this loop.
            Jint.Engine engine = new Jint.Engine();
            Console.WriteLine("Starts Engine ");
            int err;

            while(true)
            {
                System.Threading.Thread.Sleep(100);
                TagBuffer.ReadValueI(out err, execTagi, out oexec);
                // Any change of the trigger value starts a run, not only an increase.
                if (exec != (int)oexec)
                {
                    buzy = 1;
                    Console.WriteLine("1Start script");

                    scrheader = "";
                    for (int i = 0; i < TagList.Count; i++)
                    {
                        if (TagList[i].SIZE > 1)
                        {
                            object[] avalues;

                            TagBuffer.ReadValueArrayI(out err, TagList[i].INDEX, TagList[i].SIZE, out avalues);
                            if (err != 0)
                            {
                                Console.WriteLine("Tag ERROR " + err.ToString());
                            }

                            scrheader += "let " + TagList[i].NAME + "=[";
                            foreach (object o in avalues)
                            {
                                // For a non-string type, commas are turned into dots, so a value
                                // printed as 3,5 under a comma-decimal culture becomes the
                                // JavaScript number 3.5.
                                if (o.ToString().Contains(",") && TagList[i].TAGTYPE != "string")
                                {
                                    scrheader += o.ToString().Replace(",", ".") + ",";
                                }
                                else if (TagList[i].TAGTYPE == "string")
                                {
                                    scrheader += JsString(o.ToString()) + ",";
                                }
                                else
                                {
                                    scrheader += o.ToString() + ",";
                                }

                            }
                            // Drops the comma after the last element before closing the array
                            // literal.
                            scrheader = scrheader.Remove(scrheader.Length - 1, 1) + "];";
                        }
                        else

                        {
                            Object svalue;
                            TagBuffer.ReadValueI(out err, TagList[i].INDEX, out svalue);
                            if (err != 0)
                            {
                                Console.WriteLine("Tag ERROR " + err.ToString());
                            }

                            if (svalue.ToString().Contains(",") && TagList[i].TAGTYPE != "string")
                            {
                                scrheader += "let " + TagList[i].NAME + "=" + svalue.ToString().Replace(",", ".") + ";";
                            }
                            else if (TagList[i].TAGTYPE == "string")
                            {
                                scrheader += "let " + TagList[i].NAME + "=" + JsString(svalue.ToString()) + ";";
                            }
                            else
                            {
                                scrheader += "let " + TagList[i].NAME + "=" + svalue.ToString() + ";";
                            }
                        }
                    }

                    // The declarations come before the script body, so the script sees each tag as
                    // an already defined variable.
                    var script = scrheader + scriptsrc;
                    // The completion value is not used; results are taken from the tag variables
                    // after the run. A script that throws writes error 1 and no results; the
                    // next change of the trigger runs it again.
                    int scripterr = 0;
                    try
                    {
                        engine.Execute(script).GetCompletionValue();
                    }
                    catch { scripterr = 1; }
                    // The error tag is written on every run: 0 after a successful run, 1 after a
                    // throw.
                    TagBuffer.WriteValue(out err, errorTag, scripterr, 0);

                    //   теги
                    for (int i = 0; scripterr == 0 && i < TagList.Count; i++)
                    {
                        try
                        {
                            if (TagList[i].SIZE > 1)
                            {
                                // The value is cast to object[], so the script must leave array
                                // tags holding arrays. A failure is caught per tag, and the
                                // remaining tags are still written.
                                object[] avalues = (object[])engine.GetValue(TagList[i].NAME).ToObject();
                                TagBuffer.WriteValueArrayI(out err, TagList[i].INDEX, TagList[i].SIZE, avalues);

                            }
                            else
                            {
                                object svalue = engine.GetValue(TagList[i].NAME).ToObject();
                                TagBuffer.WriteValueI(out err, TagList[i].INDEX, svalue);
                            }
                        }
                        catch { Console.WriteLine("Script error"); }
                    }

                    // Records the trigger value read at the start of this run, so a change made
                    // during the run is caught on the next poll.
                    exec = (int)oexec;
                    compl++;
                    // Increments the completion counter and writes it after the results, so a
                    // reader that watches it sees the new tag values.
                    TagBuffer.WriteValueI(out err, complTagi, compl);
                    Console.WriteLine("Script finish");
                    buzy = 0;
                }
            }
            
        }
    }
}
