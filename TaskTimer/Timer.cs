/*
 * Runs a blocking periodic counter driven by buffer tags. Init reads the completion counter, then
 * parses the XML parameters into a task name and an interval in milliseconds, given either as
 * literal seconds or as a $tag[index] reference. It reports setup errors to the error tag. It then
 * polls the exec tag once a second until that tag turns nonzero, after which it sleeps one
 * interval per cycle and writes the incremented counter back. Init does not return while every tag
 * call succeeds.
 */
using System;
using System.Threading;
using System.Xml;
using DataCollector;

namespace TaskTimer
{
    public class Timer
    {
        /// <summary>
        /// Index that ReadTag reports for the completion tag; WriteValueI later writes through this
        /// index instead of by name.
        /// </summary>
        private int complTagi;
        private int compl;
        private string TaskName;

        public void Init(string ComplTagName, string ExecTagName, string ErrorTagName, XmlDocument Parameters)
        {
            int Error = 0;
            object value;
            string type;
            int size;
            int quality;
            int alrstatus;
            DateTime timestamp;

            TagBuffer.ReadTag(out Error, ComplTagName, 0, out value, out type, out complTagi, out size, out quality, out alrstatus, out timestamp);
            if (Error == 0)
            {
                // If the read fails, the counter starts from zero.
                compl = (int)value;
            }
            XmlElement root = Parameters.DocumentElement;
            if (root != null)
            {
                string intervalstr = "";
                XmlNode node = root.SelectSingleNode("name");
                if (node != null)
                {
                    TaskName = node.InnerText; 
                }
                else
                {
                    Error = 200;
                }
                node = root.SelectSingleNode("interval");
                if (node != null)
                    intervalstr = node.InnerText;
                else
                    Error = 200;
                if (intervalstr.Contains('$'))
                {
                    // For "$T[3]", the name becomes "T[3]", the split gives "T" and "3]", so the
                    // index is 3; a tag value of 5 then gives 5000 ms.
                    intervaltagname = intervalstr.Replace("$", "");
                    if (intervaltagname.Contains('['))
                    {
                        string[] split = intervaltagname.Split('[');
                        intervaltagname = split[0];
                        intervaltagindex = Convert.ToInt32(split[1].Replace("]", ""));
                        object v;
                        TagBuffer.ReadValue(out Error, intervaltagname, intervaltagindex, out v);
                        if (Error == 0) interval = ((int)v)*1000; else interval = 0;
                    }
                }
                else if (intervalstr != "")
                    interval = Convert.ToInt32(intervalstr) * 1000;
            }
            else
            {
                Error = 201;
            }
            if (Error != 0)
            {
                // The write keeps its own status, so Error still stops the loop below.
                TagBuffer.WriteValue(out int werr, ErrorTagName, Error, 0);
            }


            Console.WriteLine(TaskName + " Готов "+interval.ToString()+" "+Error.ToString());
            bool work = false;
            // The loop ends only when a tag read or write leaves Error nonzero.
            while (Error == 0)
            {
                object exec;
                object interval1;
                if (!work)
                {
                    TagBuffer.ReadValue(out Error, ExecTagName, 0, out exec);
                    // Once set, work is never cleared, so later changes to the exec tag are not
                    // read.
                    if (Error == 0 && (int)exec != 0) work = true;
                    Thread.Sleep(1000);
                }
                else
                {
                    // Ждем окончания теймера
                    if (interval > 0)
                        Thread.Sleep(interval);
                    else
                        Thread.Sleep(1000);
                    // A tag-based interval is re-read after every sleep, so changing the tag
                    // changes the next period.
                    if (intervaltagname != "")
                    {
                        TagBuffer.ReadValue(out Error, intervaltagname, intervaltagindex, out interval1);
                        if (Error == 0) interval = ((int)interval1)*1000; else
                        {
                            interval = 0;
                            TagBuffer.WriteValue(out Error, ErrorTagName, Error, 0);
                        }
                    }
                    // Если период не равен нулю инкрементируем счетчик выполнения
                    if (interval>0)
                    {
                        // Counting happens only with a positive interval; with zero the loop still
                        // sleeps one second per cycle.
                        compl++;
                        TagBuffer.WriteValueI(out Error, complTagi, compl);
                    }
                }
            }
        }
        public int Exec = 0;
        public int Complete = 0;
        public int Status = 0;
        int interval=0;
        /// <summary>
        /// Stays empty for literal intervals, which turns off the re-read in the loop.
        /// </summary>
        String intervaltagname="";
        int intervaltagindex = 0;

        private DataCollector.Buffer TagBuffer = new DataCollector.Buffer();
        // Задача
        public Timer()
        {
        }
    }
}
