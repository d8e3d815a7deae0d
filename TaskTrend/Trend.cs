/*
 * Logs a configured set of tag values to a trend table each time an exec tag changes. Init reads
 * the exec and complete tags and keeps their buffer indices, then reads the XML parameters: the
 * task name, a table name (fixed or taken from a tag), a maximum interval and the list of data
 * tags with their indices and deviations. If Init recorded no error it enters Exec, which loops
 * forever; otherwise it writes the error code to the error tag. Exec polls the exec tag, reads
 * every listed tag when the exec value changes, and saves a row through Storage when a value moved
 * or the interval ran out. After each exec change it increments the complete counter and writes it
 * back.
 */
using DataCollector;
using DataStorage;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;

namespace TaskTrend
{
    public class Trend
    {
        /// <summary>
        /// Holds one configured data tag. VALUE is only replaced when a reading differs from it by
        /// more than DEVIATION, so each new reading is compared with the last value that counted as
        /// a change, not with the last value read.
        /// </summary>
        struct myTags
        {
            myTags(string Name, int Index, string IndexTag, object Value, double Deviation)
            {
                NAME = Name;
                INDEX = Index;
                INDEXTAG = IndexTag;
                VALUE = Value;
                DEVIATION = Deviation;
            }

            public string NAME { get; set; }
            public int INDEX { get; set; }
            public string INDEXTAG { get; set; }
            public object VALUE { get; set; }
            public double DEVIATION { get; set; }
        }
        /// <summary>
        /// The order of this list matches the slots in TagsNames and TagsValues.
        /// </summary>
        System.Collections.Generic.List<myTags> TagList = new System.Collections.Generic.List<myTags>();
        public int Status = 0;
        int exec;
        int execTagi;
        int complTagi;
        int compl;
        int err = 0;
        int TaskError = 0;
        string TaskName;
        string TableName;
        char decSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];
        string TableNameTagName = "";
        int TableNameTagIndex;
        string TableNameTagIndexTag;
        /// <summary>
        /// A negative value turns off time-based saving. With 0, any exec change after the previous
        /// save also triggers a save.
        /// </summary>
        int MaxInterval = 0;
        DateTime PreSave;

        DataCollector.Buffer TagBuffer = new DataCollector.Buffer();
        Storage Storage = new Storage();
        public void Init(string ComplTagName, string ExecTagName, string ErrorTagName, XmlDocument Parameters)
        {
            Console.WriteLine(TaskName + "  " + ComplTagName);

            //получить начальное состояние
            object value = default;
            string vType = default;
            int iSize = default;
            int iQual = default;
            int iAlrStatus = default;
            DateTime Timestamp = default;
            // ReadTag also returns the tag's buffer index in execTagi, which Exec later uses for
            // the faster ReadValueI. That is why Init must run before Exec.
            TagBuffer.ReadTag(out err, ExecTagName, 0, out value, out vType, out execTagi, out iSize, out iQual, out iAlrStatus, out Timestamp);
            if (err == 0) exec = (int)value;
            else TaskError = err;
            TagBuffer.ReadTag(out err, ComplTagName, 0, out value, out vType, out complTagi, out iSize, out iQual, out iAlrStatus, out Timestamp);
            if (err == 0) compl = (int)value;
            else TaskError = err;


            //получить данные из параметров задания
            XmlElement root = Parameters.DocumentElement;
            if (root != null)
            {
                XmlNode Node;
                Node = root.SelectSingleNode("name");
                if (Node != null)
                {
                    TaskName = Node.InnerText;
                }
                else
                {
                    TaskError = 100;
                }
                Node = root.SelectSingleNode("table");
                if (Node != null)
                {

                    // A table text such as "$Tbl[3]" splits into "$Tbl" and "3]", giving tag name
                    // "Tbl" and index 3. Without a bracket the index stays 0.
                    if (Node.InnerText.Contains("$"))
                    {
                        var strArray = Node.InnerText.Split('[');
                        TableNameTagName = strArray[0].Replace("$", "");
                        if (strArray.Length > 1)
                        {
                            TableNameTagIndex = Convert.ToInt32(strArray[1].Replace("]", ""));
                        }

                        // If this read fails, TableName stays unset, and TaskError is not changed.
                        TagBuffer.ReadValue(out err, TableNameTagName, TableNameTagIndex, out value);
                        if (err == 0) TableName = value.ToString();

                    }
                    else
                    {
                        TableName = Node.InnerText;
                    }
                }
                else
                {
                    TaskError = 100;
                }
                Node = root.SelectSingleNode("maxinterval");
                if (Node != null)
                {
                    MaxInterval = Convert.ToInt32(Node.InnerText);
                }

                XmlNodeList nodelist = root?.SelectNodes("data");
                foreach (XmlNode xn in nodelist)
                {
                    double Deviation = 0;
                    Node = xn.SelectSingleNode("tag");
                    // Tag text "$T[5]" gives a fixed index 5. "$T[$I]" gives index tag "I", which
                    // is read again on each exec change. Plain "$T" gives index 0.
                    var strArray = Node.InnerText.Split('[');
                    string TagName = strArray[0].Replace("$", "");
                    int Index = 0;
                    string IndTag = "";
                    if (strArray.Length > 1)
                    {
                        if (strArray[1].Contains("$"))
                        {
                            IndTag = strArray[1].Replace("]", "");
                            IndTag = IndTag.Replace("$", "");
                        }
                        else
                        {
                            Index = Convert.ToInt32(strArray[1].Replace("]", ""));
                        }
                    }
                    Node = xn.SelectSingleNode("dev");
                    if (Node != null)
                    {
                        // Both '.' and ',' become the current culture's separator, so "0.5" and
                        // "0,5" parse alike. If parsing fails the deviation is 0, so any strictly
                        // different value counts as a change.
                        if (!double.TryParse(Node.InnerText.Replace('.', decSeparator).Replace(',', decSeparator), out Deviation))
                            Deviation = 0;
                    }
                    // VALUE starts at 0, so on the first exec change a tag counts as changed when
                    // its reading differs from 0 by more than its deviation.
                    myTags buf = new myTags() { NAME = TagName, INDEX = Index, INDEXTAG = IndTag, VALUE = 0, DEVIATION = Deviation };
                    TagList.Add(buf);
                }

            }
            else
            {
                TaskError = 101;
            }
            if (TaskError == 0)
            {
                PreSave = DateTime.Now;
                Console.WriteLine(TaskName + " готов");
                // The arrays are sized once. A slot whose read fails keeps its earlier contents,
                // or null if it was never filled.
                TagsNames = new string[TagList.Count];
                TagsValues = new object[TagList.Count];
                Exec();
            }
            else
            {
                TagBuffer.WriteValue(out err, ErrorTagName, TaskError);
                Console.WriteLine(TaskName + " ОШИБКА" + TaskError.ToString());
            }
        }

        string[] TagsNames;
        object[] TagsValues;
        void Exec()
        {
            int iRecalculate = 0;
            object Value = default;
            object newExec = default;
            object IndexValue = default;
            int Index;
            while (true)
            {
                System.Threading.Thread.Sleep(100);
                TagBuffer.ReadValueI(out err, execTagi, out newExec);
                // Any change of the exec value triggers a pass, not only an increase.
                if (exec != (int)newExec)
                {
                    iRecalculate = 0;
                    for (int i = 0; i < TagList.Count; i++)
                    {
                        if (TagList[i].INDEXTAG != "")
                        {
                            TagBuffer.ReadValue(out err, TagList[i].INDEXTAG, 0, out IndexValue);
                            // If the index tag can't be read, this entry is skipped for the pass.
                            if (err != 0) continue;
                            Index = Convert.ToInt32(IndexValue);
                        }
                        else
                            Index = TagList[i].INDEX;

                        TagBuffer.ReadValue(out err, TagList[i].NAME, Index, out Value);
                        if (err == 0)
                        {
                            //Проверим, изменились ли данные
                            if (Math.Abs(Convert.ToDouble(Value) - Convert.ToDouble(TagList[i].VALUE)) > TagList[i].DEVIATION)
                            {
                                iRecalculate++;
                                // myTags is a struct and the list indexer returns a copy, so a new
                                // value is built and assigned back.
                                myTags buf = new myTags()
                                {
                                    NAME = TagList[i].NAME,
                                    INDEX = TagList[i].INDEX,
                                    INDEXTAG = TagList[i].INDEXTAG,
                                    VALUE = Value,
                                    DEVIATION = TagList[i].DEVIATION
                                };
                                TagList[i] = buf;
                            }
                            // The saved name carries the index actually used, for example "T_5".
                            // With an index tag, that index can differ from one save to the next.
                            TagsNames[i] = TagList[i].NAME + "_" + Index.ToString();
                            TagsValues[i] = Value;
                        }
                    }
                    // Saves when any tag changed, or when MaxInterval is not negative and more
                    // than MaxInterval seconds have passed since the last save.
                    if ((iRecalculate > 0) || ((MaxInterval >= 0) && (DateTime.Now > PreSave.AddSeconds(MaxInterval))))
                    {
                        //передать данные в БД
                        if (TableNameTagName != "")
                        {
                            object val = default;
                            TagBuffer.ReadValue(out err, TableNameTagName, TableNameTagIndex, out val);
                            // On a read error the previous table name is kept.
                            if (err == 0) TableName = val.ToString();
                        }
                        Storage.SaveTrend(TableName, DateTime.Now, TagsNames, TagsValues);
                        PreSave = DateTime.Now;    
                    }
                    // Runs after every exec change, whether or not a row was saved, so the
                    // complete counter follows each request.
                    exec = (int)newExec;
                    compl++;
                    TagBuffer.WriteValueI(out err, complTagi, compl);
                    Console.WriteLine(TaskName + "Complete");
                }
            }
        }

    }
}
