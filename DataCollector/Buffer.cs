/*
 * An in-memory store of named tags, plus alarm and message lists, all held in static lists shared
 * by every Buffer instance. Each tag is a typed value with quality, alarm status, timestamp, a
 * retain flag and an optional action string. A tag of size N is stored as N consecutive entries
 * under one lowercased name with INDEX 0..N-1. SetTag creates entries and, for retained tags,
 * first loads saved values from tagret.xml under XMLPath. The write methods convert the input
 * through convert, run the tag's action through DoAction when the value changes, replace the
 * struct in the list, and rewrite the retained file through SaveRetValues. Results come back as
 * out error codes: 0 success, 100 full, 200 duplicate, 403 failure inside the try, 404 not found,
 * 405 negative position.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Jint;
using System.Xml;


namespace DataCollector
{
    public class Buffer
    {
        /// <summary>
        /// Tags is a value type, so an entry in TagList cannot be edited in place through the list
        /// indexer. Every method that changes a tag builds a whole new Tags from the old fields and
        /// stores it back at the same position.
        /// </summary>
        public struct Tags
        {
            public string NAME { get; set; }
            public object VALUE { get; set; }
            public int INDEX { get; set; }
            public int SIZE { get; set; }
            public string TYPE { get; set; }
            public int QUALITY { get; set; }
            public int ALRSTATUS { get; set; }
            public int RETAIN { get; set; }
            public DateTime TIMESTAMP { get; set; }
            public string ACT { get; set; }
            /// <summary>
            /// The parameters take Timestamp before Retain, which differs from the property order,
            /// so positional callers must follow this signature.
            /// </summary>
            public Tags(string Name, object Value, int Index, int Size, string Type, int Quality, int AlrStatus, DateTime Timestamp, int Retain, string Act)
            {
                NAME = Name;
                VALUE = Value;
                INDEX = Index;
                SIZE = Size;
                TYPE = Type;
                QUALITY = Quality;
                ALRSTATUS = AlrStatus;
                TIMESTAMP = Timestamp;
                RETAIN = Retain;
                ACT = Act;
            }

        }

        /// <summary>
        /// XMLPath is joined directly with "tagret.xml", with no separator added. It must therefore
        /// end with its own separator; for example "data/" gives "data/tagret.xml".
        /// </summary>
        public static string XMLPath;
        /// <summary>
        /// List positions in TagList are the TagIndex values used by the "I" methods. Entries are
        /// only appended by SetTag and only removed all at once by ClearTags, so a position stays
        /// valid until ClearTags runs. Elements of one array tag sit next to each other because
        /// SetTag appends them in a single loop.
        /// </summary>
        public static List<Tags> TagList = new List<Tags>();
        /// <summary>
        /// Init stores the retained-file folder and then sleeps in an endless loop, so the thread
        /// that calls it never returns from it. XMLPath must be set this way before any retained
        /// tag is created.
        /// </summary>
        public void Init(String path)
        {
            XMLPath = path;
            while (true)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Creates Size entries named sName.ToLower(), with INDEX 0..Size-1 and all of the same
        /// type. The duplicate check looks only at the given Index, and Index is not used when the
        /// entries are built. For example, SetTag("Level", 5, "int", Size: 3) adds level[0],
        /// level[1] and level[2], each holding 5.
        /// </summary>
        public void SetTag(out int err, string sName, object Value, string Type, int Index = 0, int Size = 1, int Retain = 0, int AlrStatus = 0, int Quality = 0)
        {
            string lName = sName.ToLower();
            err = 0;

            // Names are compared after lowercasing, so "Level" and "level" name the same tag.
            if (TagList.FindIndex(x => x.NAME == lName && x.INDEX == Index) < 0)
            {
                try
                {
                    // The slots start as null, and a null slot means "use Value". When GetRetValue
                    // returns fewer saved values than Size, the remaining elements fall back to
                    // Value.
                    object[] retValue = new object[Size];
                    object modvalue;

                    if (Retain > 0)
                    { 
                        // GetRetValue returns a string[], which array covariance lets this
                        // object[] variable hold. Saved values therefore arrive as text and are
                        // turned back into the tag's type by convert below.
                        retValue = GetRetValue(lName, Size);
                    }

                    for (int i = 0; i < Size; i++)
                    {
                        // The list is capped at 64000 entries. Once the cap is reached, the
                        // remaining elements are skipped and err becomes 100, but any elements
                        // already added in this call stay in the list.
                        if (TagList.Count < 64000)
                        {
                            if (retValue[i] == null)
                            {

                                modvalue = convert(Value, Type);
                            }else
                            {
                                modvalue = convert(retValue[i], Type);
                            }
                            // An empty ACT means no action. The write methods test ACT != ""
                            // before calling DoAction.
                            Tags tag = new Tags()
                            {
                                NAME = lName,
                                VALUE = modvalue,
                                TYPE = Type,
                                INDEX = i,
                                SIZE = Size,
                                RETAIN = Retain,
                                QUALITY = Quality,
                                ALRSTATUS = AlrStatus,
                                TIMESTAMP = DateTime.Now,
                                ACT = ""
                            };
                            TagList.Add(tag);

                        }
                        else
                            err = 100;
                    }
                }
                catch
                {
                    // Any exception in the try lands here, whether from convert or from reading
                    // the retained file. Elements added before the failure are not removed.
                    err = 403; ;
                }
            }

            else
            {
                err = 200;//tag exists
            }
        }
        /// <summary>
        /// Attaches an action string to one existing element. The value is left unchanged, so the
        /// action does not run now; it first runs on the next write that changes this element's
        /// value. Passing "" turns the action off.
        /// </summary>
        public void AddTagAction(out int err, string act, string sName, int Index = 0)
        {
            string lName = sName.ToLower();
            err = 0;
            int ind = TagList.FindIndex(x => x.NAME == lName && x.INDEX == Index);

            if (ind >= 0)
            {
                
                 // The element is rebuilt from its current fields with only ACT replaced, because
                 // a struct inside a List cannot be changed through the indexer.
                 TagList[ind] = new Tags()
                 {
                        NAME = TagList[ind].NAME,
                        VALUE = TagList[ind].VALUE,
                        TYPE = TagList[ind].TYPE,
                        INDEX = TagList[ind].INDEX,
                        SIZE = TagList[ind].SIZE,
                        RETAIN = TagList[ind].RETAIN,
                        QUALITY = TagList[ind].QUALITY,
                        ALRSTATUS = TagList[ind].ALRSTATUS,
                        TIMESTAMP = TagList[ind].TIMESTAMP,
                        ACT = act
           };
            }
            else
                err = 404;//tag not exists
        }

 

        /// <summary>
        /// Writes one element found by name and index. Quality and AlrStatus keep their stored
        /// values when they are left at their default of -1. On success the timestamp becomes
        /// DateTime.Now whether or not the value changed.
        /// </summary>
        public void WriteTag(out int err, string sName, object Value, int Index = 0, int Quality = -1, int AlrStatus = -1)
        {
            string lName = sName.ToLower();
            err = 0;
            bool vchanged = false;
            int ind = TagList.FindIndex(x => x.NAME == lName && x.INDEX == Index);
            if (ind >= 0)
            {

                 try
                {
                    
                    // A negative argument means "keep the stored value", so a caller cannot store
                    // a negative alarm status or quality through this method.
                    if (AlrStatus < 0)
                    {
                        AlrStatus = TagList[ind].ALRSTATUS;
                    }

                    int size = TagList[ind].SIZE;
                    if (Quality < 0)
                    {
                        Quality = TagList[ind].QUALITY;
                    }
                    object modvalue = null;

                    // The value is converted to the tag's own TYPE before comparing. For an "int"
                    // tag, for example, the string "7" becomes the boxed int 7, and Equals then
                    // compares it with the stored boxed int.
                    modvalue = convert(Value, TagList[ind].TYPE);


                    if (!modvalue.Equals(TagList[ind].VALUE))
                    {
                        vchanged = true;
                    }

                    // The action runs only when it is set and the converted value differs. It runs
                    // before the new value is stored, so an action that reads this tag still sees
                    // the old value.
                    if (TagList[ind].ACT != "" && (!modvalue.Equals(TagList[ind].VALUE)))
                    {
                        DoAction(TagList[ind].ACT);
                    }

                    // TagList[ind] is read again here, after DoAction. Any changes an action made
                    // to other entries are kept, and this element's VALUE is replaced with
                    // modvalue.
                    TagList[ind] = new Tags()
                    {
                        NAME = TagList[ind].NAME,
                        VALUE = modvalue,
                        TYPE = TagList[ind].TYPE,
                        INDEX = TagList[ind].INDEX,
                        SIZE = size,
                        RETAIN = TagList[ind].RETAIN,
                        QUALITY = Quality,
                        ALRSTATUS = AlrStatus,
                        TIMESTAMP = DateTime.Now,
                        ACT = TagList[ind].ACT
                    };
                    // SaveRetValues rewrites every element of the tag, not just this one, and it
                    // does so only when the value changed. The single & evaluates both operands,
                    // which has no side effect here.
                    if (TagList[ind].RETAIN>0 & vchanged) SaveRetValues(lName, ind,size);
                }
                catch
                {
                    // Besides conversion errors, a failure in DoAction or in saving the file also
                    // ends here. When the save fails, the new value has already been stored in the
                    // list.
                    err = 403; //type conv err
                }

                
            }
            else
                err = 404;//tag not exists


        }
        /// <summary>
        /// Same flow as WriteTag, but quality and alarm status are always copied from the stored
        /// element, so only the value and timestamp change.
        /// </summary>
        public void WriteValue(out int err, string sName, object Value, int Index = 0)
        {
            string lName = sName.ToLower();
            err = 0;
            bool vchanged = false;
            int ind = TagList.FindIndex(x => x.NAME == lName && x.INDEX == Index);
            if (ind >= 0)
            {

                try
                {
                    int AlrStatus = TagList[ind].ALRSTATUS;
                    int size = TagList[ind].SIZE;
                    int Quality = TagList[ind].QUALITY;

                    object modvalue = null;

                    modvalue = convert(Value, TagList[ind].TYPE);


                    if (!modvalue.Equals(TagList[ind].VALUE))
                    {
                        vchanged = true;
                    }

                   if (TagList[ind].ACT != "" && (!modvalue.Equals(TagList[ind].VALUE)))
                    {
                        DoAction(TagList[ind].ACT);
                    }

                    TagList[ind] = new Tags()
                    {
                        NAME = TagList[ind].NAME,
                        VALUE = modvalue,
                        TYPE = TagList[ind].TYPE,
                        INDEX = TagList[ind].INDEX,                        
                        SIZE = size,
                        RETAIN = TagList[ind].RETAIN,
                        QUALITY = Quality,
                        ALRSTATUS = AlrStatus,
                        TIMESTAMP = DateTime.Now,
                        ACT = TagList[ind].ACT
                    };
                    
                    if (TagList[ind].RETAIN > 0 & vchanged) SaveRetValues(lName, ind,size);
                   
                }
                catch
                {
                    err = 403; //type conv err
                }
            }
            else
                err = 404;//tag not exists
        }

        /// <summary>
        /// Writes a whole array tag, starting from its INDEX 0 entry and walking the following size
        /// positions. Value, Quality and AlrStatus must each hold at least size items. A shorter
        /// array throws inside the try, giving 403 after the earlier elements have already been
        /// written.
        /// </summary>
        public void WriteTagArray(out int err, string sName, object[] Value, int[] Quality, int[] AlrStatus)
        {
            err = 0;
            bool vchanged = false;
            int x = 0;
            string lName = sName.ToLower();
            int ind = TagList.FindIndex(a => a.NAME == lName && a.INDEX == 0);
          
            if (ind >= 0)
            {
                int size = TagList[ind].SIZE;
                try
                {
                    // x is the offset into the input arrays, while i is the list position. For
                    // example, a tag whose element 0 sits at position 40 with size 3 writes
                    // positions 40..42 from Value[0..2].
                    for (int i = ind; i < ind + size; i++)
                    {
                        object modvalue = null;
                        modvalue = convert(Value[x], TagList[i].TYPE);


                        if (!modvalue.Equals(TagList[i].VALUE))
                        {
                            vchanged = true;
                        }

                        if (TagList[i].ACT != "" && (!modvalue.Equals(TagList[i].VALUE)))
                        {
                            DoAction(TagList[i].ACT);
                        }

                        TagList[i] = new Tags()
                        {
                            NAME = TagList[i].NAME,
                            VALUE = modvalue,
                            TYPE = TagList[i].TYPE,
                            INDEX = TagList[i].INDEX,
                            SIZE = size,
                            RETAIN = TagList[i].RETAIN,
                            QUALITY = Quality[x],
                            ALRSTATUS = AlrStatus[x],
                            TIMESTAMP = DateTime.Now,
                            ACT = TagList[i].ACT
                        };
                        x++;
                    }
                    // The save runs once for the whole array, after all elements are stored. An
                    // empty name makes SaveRetValues look the name up at position ind.
                    if (TagList[ind].RETAIN > 0 & vchanged) SaveRetValues("",ind, size);
                }
                catch
                {
                    err = 403; //type conv err
                }
            }
            else
                err = 404;//tag not exists
        }

        /// <summary>
        /// Same loop as WriteTagArray, but each element keeps its own stored quality and alarm
        /// status, and only Value is read from the caller.
        /// </summary>
        public void WriteValueArray(out int err, string sName, object[] Value)
        {
            err = 0;
            bool vchanged = false;
            int x = 0;
            string lName = sName.ToLower();
            int ind = TagList.FindIndex(a => a.NAME == lName && a.INDEX == 0);

            if (ind >= 0)
            {
                int size = TagList[ind].SIZE;
                try
                {
                    for (int i = ind; i < ind + size; i++)
                    {
                        int AlrStatus = TagList[i].ALRSTATUS;
                        int Quality = TagList[i].QUALITY;
                        object modvalue = null;
                        modvalue = convert(Value[x], TagList[i].TYPE);


                        if (!modvalue.Equals(TagList[i].VALUE))
                        {
                            vchanged = true;
                        }

                        if (TagList[i].ACT != "" && (!modvalue.Equals(TagList[i].VALUE)))
                        {
                            DoAction(TagList[i].ACT);
                        }                                            

                        TagList[i] = new Tags()
                        {
                            NAME = TagList[i].NAME,
                            VALUE = modvalue,
                            TYPE = TagList[i].TYPE,
                            INDEX = TagList[i].INDEX,
                            SIZE = size,
                            RETAIN = TagList[i].RETAIN,
                            QUALITY = Quality,
                            ALRSTATUS = AlrStatus,
                            TIMESTAMP = DateTime.Now,
                            ACT = TagList[i].ACT
                        };
                        x++;
                    }
                    // A single change anywhere in the array is enough to save all size elements.
                    if (TagList[ind].RETAIN>0 & vchanged) SaveRetValues("",ind,size);
                }
                catch
                {
                    err = 403; //type conv err
                }
            }
            else
                err = 404;//tag not exists
        }
        /// <summary>
        /// Writes by list position, as returned in ReadTag's TagIndex. Only a negative position
        /// gives 405. A position past the end throws inside the try and comes back as 403.
        /// </summary>
        public void WriteTagI(out int err, int TagIndex, object Value, int Quality = -1, int AlrStatus = -1)
        {          
            err = 0;
            bool vchanged = false;
            if (TagIndex >= 0)
            {

                try
                {                   

                    if (AlrStatus < 0)
                    {
                        AlrStatus = TagList[TagIndex].ALRSTATUS;
                    }
                    if (Quality < 0)
                    {
                        Quality = TagList[TagIndex].QUALITY;
                    }
                    object modvalue = null;

                    modvalue = convert(Value, TagList[TagIndex].TYPE);

                    if (!modvalue.Equals(TagList[TagIndex].VALUE))
                    {
                        vchanged = true;
                    }

                    if (TagList[TagIndex].ACT != "" && (!modvalue.Equals(TagList[TagIndex].VALUE)))
                    {
                        DoAction(TagList[TagIndex].ACT);
                    }

                    TagList[TagIndex] = new Tags()
                    {
                        NAME = TagList[TagIndex].NAME,
                        VALUE = modvalue,
                        TYPE = TagList[TagIndex].TYPE,
                        INDEX = TagList[TagIndex].INDEX,
                        SIZE = TagList[TagIndex].SIZE,
                        RETAIN = TagList[TagIndex].RETAIN,
                        QUALITY = Quality,
                        ALRSTATUS = AlrStatus,
                        TIMESTAMP = DateTime.Now,
                        ACT = TagList[TagIndex].ACT
                    };

                    if (TagList[TagIndex].RETAIN > 0 & vchanged)
                    {
                        // The stored NAME is passed along with the position, and SaveRetValues
                        // saves the tag from its INDEX 0 entry, so all of its elements are
                        // written.
                        SaveRetValues(TagList[TagIndex].NAME, TagIndex, TagList[TagIndex].SIZE);
                    }

                }
                catch
                {
                    err = 403; //type conv err
                }
            }
            else
                err = 405;//tag index err
        }
        /// <summary>
        /// Writes by list position and keeps quality and alarm status. DoAction uses this method to
        /// raise counter tags, so a counter that has its own action triggers that action in turn
        /// when its value changes.
        /// </summary>
        public void WriteValueI(out int err, int TagIndex, object Value)
        {
            err = 0;
            bool vchanged = false;
            if (TagIndex >= 0)
            {

                try
                {                 

                    object modvalue = null;

                    modvalue = convert(Value, TagList[TagIndex].TYPE);

                    if (!modvalue.Equals(TagList[TagIndex].VALUE))
                    {
                        vchanged = true;
                    }

                    if (TagList[TagIndex].ACT != "" && (!modvalue.Equals(TagList[TagIndex].VALUE)))
                    {
                        DoAction(TagList[TagIndex].ACT);
                    }

                    TagList[TagIndex] = new Tags()
                    {
                        NAME = TagList[TagIndex].NAME,
                        VALUE = modvalue,
                        TYPE = TagList[TagIndex].TYPE,
                        INDEX = TagList[TagIndex].INDEX,
                        SIZE = TagList[TagIndex].SIZE,
                        QUALITY = TagList[TagIndex].QUALITY,
                        RETAIN = TagList[TagIndex].RETAIN,
                        ALRSTATUS = TagList[TagIndex].ALRSTATUS,
                        TIMESTAMP = DateTime.Now,
                        ACT = TagList[TagIndex].ACT
                    };

                    if (TagList[TagIndex].RETAIN > 0 & vchanged)
                    {
                        SaveRetValues(TagList[TagIndex].NAME, TagIndex, TagList[TagIndex].SIZE);
                    }
                        
                }
                catch
                {
                    err = 403; //type conv err
                }
            }
            else
                err = 405;//tag index err
        }
        /// <summary>
        /// Writes ArrSize consecutive entries starting at TagIndex. The guard only requires the
        /// tag's SIZE to be no larger than ArrSize. With a tag of size 3 at position 10 and ArrSize
        /// 5, positions 10..14 are written, and each is converted with its own TYPE and keeps its
        /// own SIZE.
        /// </summary>
        public void WriteTagArrayI(out int err, int TagIndex, int ArrSize, object[] Value, int[] Quality, int[] AlrStatus)
        {
            err = 0;
            bool vchanged = false;
            int x = 0;
            if (TagIndex >= 0 && TagList[TagIndex].SIZE <= ArrSize)
            {
                
                try
                {
                    for (int i = TagIndex; i < TagIndex + ArrSize; i++)
                    {
                        object modvalue = null;
                        modvalue = convert(Value[x], TagList[i].TYPE);

                        if (!modvalue.Equals(TagList[i].VALUE))
                        {
                            vchanged = true;
                        }

                        if (TagList[i].ACT != "" && (!modvalue.Equals(TagList[i].VALUE)))
                        {
                            DoAction(TagList[i].ACT);
                        }

                        TagList[i] = new Tags()
                        {
                            NAME = TagList[i].NAME,
                            VALUE = modvalue,
                            TYPE = TagList[i].TYPE,
                            INDEX = TagList[i].INDEX,
                            SIZE = TagList[i].SIZE,
                            RETAIN = TagList[i].RETAIN,
                            QUALITY = Quality[x],
                            ALRSTATUS = AlrStatus[x],
                            TIMESTAMP = DateTime.Now,
                            ACT = TagList[i].ACT
                        };
                        x++;
                    }
                    // The retained save covers ArrSize entries counted from the INDEX 0 entry of
                    // the tag named at TagIndex.
                    if (TagList[TagIndex].RETAIN > 0 & vchanged) SaveRetValues("", TagIndex, ArrSize);
                }
                catch
                {
                    err = 403; //type conv 
                }
            }
            else
                err = 405;//tag index err
        }
        /// <summary>
        /// Same position-based loop as WriteTagArrayI, but each entry keeps its stored quality and
        /// alarm status.
        /// </summary>
        public void WriteValueArrayI(out int err, int TagIndex, int ArrSize, object[] Value)
        {
            err = 0;
            bool vchanged = false;
            int x = 0;
            if (TagIndex >= 0 && TagList[TagIndex].SIZE <= ArrSize)
            {
                try
                {
                    for (int i = TagIndex; i < TagIndex + ArrSize; i++)
                    {
                        int AlrStatus = TagList[i].ALRSTATUS;
                        int Quality = TagList[i].QUALITY;
                        object modvalue = null;
                        modvalue = convert(Value[x], TagList[i].TYPE);


                        if (!modvalue.Equals(TagList[i].VALUE))
                        {
                            vchanged = true;
                        }

                        if (TagList[i].ACT != "" && (!modvalue.Equals(TagList[i].VALUE)))
                        {
                            DoAction(TagList[i].ACT);
                        }

                        TagList[i] = new Tags()
                        {
                            NAME = TagList[i].NAME,
                            VALUE = modvalue,
                            TYPE = TagList[i].TYPE,
                            INDEX = TagList[i].INDEX,
                            SIZE = TagList[i].SIZE,
                            RETAIN = TagList[i].RETAIN,
                            QUALITY = Quality,
                            ALRSTATUS = AlrStatus,
                            TIMESTAMP = DateTime.Now,
                            ACT = TagList[i].ACT
                        };
                        x++;
                    }
                    if (TagList[TagIndex].RETAIN > 0 & vchanged) SaveRetValues("",TagIndex,ArrSize);
                }
                catch
                {
                    err = 403; //type conv 
                }
            }
            else
                err = 405;//tag index error
        }

        /// <summary>
        /// On a miss, the outputs keep the defaults set below, and err is 404. On a hit, TagIndex
        /// is the list position of the requested element, which the "I" methods accept. For Index 0
        /// of an array tag, that position is the start of its consecutive elements.
        /// </summary>
        public void ReadTag(out int err, string sName, int Index, out object value, out string type, out int TagIndex, out int size, out int quality, out int alrstatus, out DateTime timestamp)
        {
            err = 0;
            string lName = sName.ToLower();
            value = "";
            type = "";
            size = 0;
            quality = -1;
            alrstatus = -1;
            // The timestamp default is the current time, so a caller cannot tell a miss apart by
            // timestamp alone and must check err.
            timestamp = DateTime.Now;            
            TagIndex = 0;
            Tags tempTag = new Tags();

            int ind = TagList.FindIndex(x => x.NAME == lName && x.INDEX == Index);

            if (ind >= 0)
            {
                tempTag = TagList[ind];
                value = tempTag.VALUE;
                type = tempTag.TYPE;
                size = tempTag.SIZE;
                quality = tempTag.QUALITY;
                alrstatus = tempTag.ALRSTATUS;
                timestamp = tempTag.TIMESTAMP;
                TagIndex = ind;
            }
            else
                err = 404;//tag not exists
        }
        /// <summary>
        /// Reads only the value of one element. On a miss it returns an empty string with err 404.
        /// </summary>
        public void ReadValue(out int err, string sName, int Index, out object value)
        {
            err = 0;
            string lName = sName.ToLower();
            value = "";          

            int ind = TagList.FindIndex(x => x.NAME == lName && x.INDEX == Index);

            if (ind >= 0)
            {
                value = TagList[ind].VALUE;
            }
            else
                err = 404;//tag not exists
        }

        /// <summary>
        /// A negative position gives 404 here, not the 405 the write methods use. This method has
        /// no try, so a position past the end lets the List exception reach the caller.
        /// </summary>
        public void ReadValueI(out int err, int TagIndex, out object value)
        {
            err = 0;
            value = new Object();

            if (TagIndex >= 0)
            {
                value = TagList[TagIndex].VALUE;
            }
            else
                err = 404;//tag not exists
        }

        /// <summary>
        /// Copies ArrSize consecutive values starting at TagIndex. DoAction calls this with the
        /// size reported by ReadTag, which yields exactly one array tag's elements. There is no try
        /// here, so a range past the end of the list throws to the caller.
        /// </summary>
        public void ReadValueArrayI(out int err, int TagIndex, int ArrSize, out object[] value)
        {
            err = 0;
            value = new object[ArrSize];
            int q = 0;
            if (TagIndex >= 0 && (TagList[TagIndex].SIZE <= ArrSize))
            {

                for (int ind = TagIndex; ind < TagIndex + ArrSize; ind++)
                {
                    value[q] = TagList[ind].VALUE;
                    q++;
                }
            }
            else
                err = 404;//tag not exists
        }

        /// <summary>
        /// The output arrays are allocated at ArrSize even when the guard fails. In that case they
        /// hold default values, and err is 404.
        /// </summary>
        public void ReadTagArrayI(out int err, int TagIndex, int ArrSize, out object[] value, out string[] type, out int[] size, out int[] quality, out int[] alrstatus, out DateTime[] timestamp)
        {

            err = 0;
            int q = 0;
            value = new object[ArrSize];
            type = new string[ArrSize];
            size = new int[ArrSize];

            quality = new int[ArrSize];
            alrstatus = new int[ArrSize];
            timestamp = new DateTime[ArrSize];
            Tags tempTag = new Tags();

            if (TagIndex >= 0 && (TagList[TagIndex].SIZE <= ArrSize))
            {
                for (int ind = TagIndex; ind < TagIndex + ArrSize; ind++)
                {
                    tempTag = TagList[ind];
                    value[q] = tempTag.VALUE;
                    type[q] = tempTag.TYPE;
                    size[q] = tempTag.SIZE;
                    quality[q] = tempTag.QUALITY;
                    alrstatus[q] = tempTag.ALRSTATUS;
                    timestamp[q] = tempTag.TIMESTAMP;
                    q++;
                }
            }
            else
                err = 404;//tag not exists
        }

        /// <summary>
        /// Reads every field of the entry at list position Index. The defaults below are returned
        /// only for a negative Index.
        /// </summary>
        public void ReadTagI(out int err, int Index, out object value, out string type, out int size, out int quality, out int alrstatus, out DateTime timestamp)
        {

            err = 0;
            value = "";
            type = "";
            size = 0;
            quality = -1;
            alrstatus = -1;
            timestamp = DateTime.Now;
            Tags tempTag = new Tags();
            if (Index >= 0)
            {
                tempTag = TagList[Index];
                value = tempTag.VALUE;
                type = tempTag.TYPE;
                size = tempTag.SIZE;
                quality = tempTag.QUALITY;
                alrstatus = tempTag.ALRSTATUS;
                timestamp = tempTag.TIMESTAMP;
            }
            else
                err = 404;//tag not exists
        }

        /// <summary>
        /// Removes every tag. Positions that callers got from ReadTag no longer refer to the same
        /// tags after this call.
        /// </summary>
        public void ClearTags()
        {
            TagList.Clear();
        }


        /// <summary>
        /// AddMessage drops the oldest message only when Count is already above 32, so the buffer
        /// settles at 33 entries. At 33 entries, one is removed to leave 32, and the new one brings
        /// it back to 33.
        /// </summary>
        private int MaxMessages = 32;

        /// <summary>
        /// Alarms have no cap and no duplicate check. The list keeps them in the order they were
        /// added.
        /// </summary>
        public static List<Alr> AlrBuffer = new List<Alr>();

        public struct Alr
        {
            public string ID { get; set; }
            public string TAGNAME { get; set; }
            public object VALUE { get; set; }
            public int ALRSTATUS { get; set; }
            public int ALRTYPE { get; set; }
            public DateTime TIMESTAMP { get; set; }
            public string PREF { get; set; }
            public string TXT { get; set; }
            public string SUFF1 { get; set; }
            public string SUFF2 { get; set; }
            /// <summary>
            /// The constructor takes Timestamp as a parameter, and AddAlr passes DateTime.Now.
            /// </summary>
            public Alr(string id, string TagName, object Value, int AlrStatus, int AlrType, DateTime Timestamp, string Pref, string Txt, string Suff1, string Suff2)
            {
                ID = id;
                TAGNAME = TagName;
                VALUE = Value;
                ALRSTATUS = AlrStatus;
                ALRTYPE = AlrType;
                TIMESTAMP = Timestamp;
                PREF = Pref;
                TXT = Txt;
                SUFF1 = Suff1;
                SUFF2 = Suff2;
            }

        }

        /// <summary>
        /// Appends a new alarm on every call. Calling it twice with the same id and tag name gives
        /// two entries, and RemAlr removes one of them per call.
        /// </summary>
        public void AddAlr(string id, string Tagname, object Value, int AlrStatus, int AlrType, string Pref = "", string Txt = "", string Suff1 = "", string Suff2 = "")
        {
            AlrBuffer.Add(new Alr(id, Tagname, Value, AlrStatus, AlrType, DateTime.Now, Pref, Txt, Suff1, Suff2));
        }

        /// <summary>
        /// Only the first entry matching both id and tag name is removed. When nothing matches,
        /// nothing happens.
        /// </summary>
        public void RemAlr(string id, string Tagname)
        {
            int pos = AlrBuffer.FindIndex(x => x.ID == id && x.TAGNAME == Tagname);

            if (pos >= 0)
            {
                AlrBuffer.RemoveAt(pos);
            }
            


        }

        public void ClearAlr()
        {
            AlrBuffer.Clear();
        }

        /// <summary>
        /// Flattens the alarm list into parallel arrays, where the same position in each array
        /// describes the same alarm. The value and timestamp are turned into text with ToString,
        /// using the current culture's default format for DateTime.
        /// </summary>
        public void GetAlarmOnline(out string[] id, out string[] Tagname, out string[] Value, out int[] AlrStatus, out string[] TimeStamp, out string[] Pref, out string[] Txt, out string[] Suff1, out string[] Suff2)
        {
            int q = 0;
            id = new string[AlrBuffer.Count];
            Tagname = new string[AlrBuffer.Count];
            Value = new string[AlrBuffer.Count];
            AlrStatus = new int[AlrBuffer.Count];
            Pref = new string[AlrBuffer.Count];
            Txt = new string[AlrBuffer.Count];
            Suff1 = new string[AlrBuffer.Count];
            Suff2 = new string[AlrBuffer.Count];
            TimeStamp = new string[AlrBuffer.Count];

            foreach (Alr item in AlrBuffer)
            {
                id[q] = item.ID;
                Tagname[q] = item.TAGNAME;
                Value[q] = item.VALUE.ToString();
                AlrStatus[q] = item.ALRSTATUS;
                TimeStamp[q] = item.TIMESTAMP.ToString();
                Pref[q] = item.PREF;
                Txt[q] = item.TXT;
                Suff1[q] = item.SUFF1;
                Suff2[q] = item.SUFF2;
                q++;
            }


        }

        /// <summary>
        /// All fields default to an empty string, and the timestamp is taken when the message is
        /// added. The oldest message is at position 0 and is the one dropped.
        /// </summary>
        public void AddMessage(string id = "", string Username = "", string Recname = "", string Pref = "", string Txt = "", string Suff1 = "", string Suff2 = "")
        {
            Msg Tempmessage = new Msg(id, Username, Recname, DateTime.Now, Pref, Txt, Suff1, Suff2);
            if (MsgBuffer.Count > MaxMessages) MsgBuffer.RemoveAt(0);
            MsgBuffer.Add(Tempmessage);
        }

        /// <summary>
        /// Messages are kept oldest first, and GetMessagesOnline returns them in that order.
        /// </summary>
        public static List<Msg> MsgBuffer = new List<Msg>();

        public struct Msg
        {
            public string ID { get; set; }
            public string USERNAME { get; set; }

            public string RECIPIENTNAME { get; set; }
            public DateTime TIMESTAMP { get; set; }
            public string PREF { get; set; }
            public string TXT { get; set; }
            public string SUFF1 { get; set; }
            public string SUFF2 { get; set; }

            public Msg(string id, string UserName, string RecipientName, DateTime Timestamp, string Pref, string Txt, string Suff1, string Suff2)
            {
                ID = id;
                USERNAME = UserName;
                RECIPIENTNAME = RecipientName;
                TIMESTAMP = Timestamp;
                PREF = Pref;
                TXT = Txt;
                SUFF1 = Suff1;
                SUFF2 = Suff2;
            }

        }

        /// <summary>
        /// Builds parallel arrays in the same way as GetAlarmOnline. Timestamps become text in the
        /// current culture's default DateTime format.
        /// </summary>
        public void GetMessagesOnline(out string[] id, out string[] Username, out string[] Recname, out string[] TimeStamp, out string[] Pref, out string[] Txt, out string[] Suff1, out string[] Suff2)
        {
            int q = 0;
            id = new string[MsgBuffer.Count];
            Username = new string[MsgBuffer.Count];
            Recname = new string[MsgBuffer.Count];
            Pref = new string[MsgBuffer.Count];
            Txt = new string[MsgBuffer.Count];
            Suff1 = new string[MsgBuffer.Count];
            Suff2 = new string[MsgBuffer.Count];
            TimeStamp = new string[MsgBuffer.Count];

           
            foreach (Msg item in MsgBuffer)
            {
                id[q] = item.ID;
                Username[q] = item.USERNAME;
                Recname[q] = item.RECIPIENTNAME;
                TimeStamp[q] = item.TIMESTAMP.ToString();
                Pref[q] = item.PREF;
                Txt[q] = item.TXT;
                Suff1[q] = item.SUFF1;
                Suff2[q] = item.SUFF2;                
                q++;
            }
        }

        
        /// <summary>
        /// Maps a value to the storage type named by a tag's TYPE. Conversion errors propagate to
        /// the write methods' catch blocks, which turn them into 403. An unknown type name falls
        /// through the switch and yields the int 0.
        /// </summary>
        private object convert(object value, string type)
        {
            object result=0;
            switch(type)
            {
                // Booleans are stored as the int 1 or 0, not as bool. The input first goes through
                // Convert.ToInt32, so 2.7 rounds to 3 and becomes 1, while 0.4 rounds to 0 and
                // becomes 0.
                case "bool":
                    if (Convert.ToBoolean(Convert.ToInt32(value)))
                    {
                        result = 1;
                    }
                    else
                    {
                        result = 0;
                    }
                    break;

                case "int":
                    // Convert.ToInt32 rounds fractional numbers to the nearest even integer, so
                    // 2.5 becomes 2 and 3.5 becomes 4. A string such as "2.5" throws instead.
                    result = Convert.ToInt32(value);
                    break;

                case "real":
                    // Strings are parsed with the current culture, so whether "2,5" or "2.5" is
                    // accepted depends on the machine's settings.
                    result = Convert.ToDouble(value);
                    break;

                case "string":
                    result = Convert.ToString(value);
                    break;

                case "datetime":
                    result = Convert.ToDateTime(value);
                    break;

            }
            return result;
        }


        /// <summary>
        /// An action string holding "(" is condition, tab, elseAction, tab, thenAction. The result is thenAction when the
        /// condition is true, otherwise elseAction. Any other string, or that result, is a '+'-separated
        /// list of tag names whose values are each raised by 1.
        /// </summary>
        private void DoAction(string actname)
                {
            // Only strings containing "(" are treated as conditions. Any other string skips
            // straight to the counter list below.
            if (actname.Contains("("))           //if condition string
            {
                try
                {
                    string[] parts = new string[3];
                    // The condition, elseAction and thenAction are separated by tab characters.
                    // With fewer than three parts, reading parts[1] or parts[2] throws, and the
                    // catch below clears the action.
                    parts = actname.Split(Convert.ToChar(9));                    

                    string condition = parts[0];
                    string fullscript = "";
                    string elseAction = parts[1];
                    string thenAction = parts[2];

                    // Tag references in the condition are marked with '$'. The first segment is
                    // always skipped as text before the first marker, so "if ($level>5)" gives "if
                    // (" and then "level>5)", and only the second is used as a tag name.
                    string[] segments = condition.Split(new char[] { '$' }, StringSplitOptions.RemoveEmptyEntries);
                    int s = 0;

                    string delimiters = "~/\\+- <>=!*&?:;,'''()[]\r\n\t";
                    char[] delimiterChars = delimiters.ToCharArray();
                    // The first character of the list is replaced, so '~' is not a delimiter but
                    // the double quote is.
                    delimiterChars[0] = '\"';
                    foreach (string segment in segments)
                    {
                        // The tag name ends at the earliest delimiter found after position 0. For
                        // "level>5)", '>' is at 5 and ')' is at 7, so the name is "level". A
                        // delimiter at position 0 is ignored. When no delimiter is found, the name
                        // is cut only if it is longer than 200 characters.
                        int index = 200;
                        if (s > 0)
                        {
                            string tagname = segment.TrimEnd(' ');
                            for (int j = 0; j < delimiterChars.Length; j++)
                            {
                                int tempind = tagname.IndexOf(delimiterChars[j]);
                                if (tempind < index && tempind > 0) index = tempind;
                            }
                            if (index < tagname.Length) tagname = tagname.Substring(0, index);
                            tagname = tagname.ToLower();

                            // The existence check matches any element of the name, and ReadTag
                            // then reads element 0, which also supplies the array's position and
                            // size.
                            if (TagList.FindIndex(x => x.NAME == tagname) >= 0)
                            {
                                object value;
                                string type;
                                int Err1;
                                int tagIndex, size, quality, alrstatus;
                                DateTime timestamp;
                                ReadTag(out Err1, tagname, 0, out value, out type, out tagIndex, out size, out quality, out alrstatus, out timestamp);
                                if (Err1 == 0)
                                {
                                    // A scalar becomes "let name=value; ". Script variable names
                                    // equal the lowercased tag names, which fits the later
                                    // lowercasing of the condition.
                                    if (size == 1)
                                    {
                                        // Strings are inserted as escaped JS string literals,
                                        // other scalars as their invariant-culture text.
                                        fullscript = fullscript + "let " + tagname + "=" + (type == "string" ? System.Text.Json.JsonSerializer.Serialize(Convert.ToString(value)) : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)) + "; ";
                                    }
                                    else
                                    {
                                        // An array tag becomes a script array literal read through
                                        // ReadValueArrayI, starting from element 0's list
                                        // position.
                                        fullscript = fullscript + "let " + tagname + "=[";
                                        object[] arrayValues;
                                        ReadValueArrayI(out Err1, tagIndex, size, out arrayValues);
                                        foreach (object number in arrayValues)
                                        {
                                            // For non-string elements, a decimal comma from the
                                            // element's ToString is turned into a dot. For
                                            // example, 2,5 becomes 2.5 so the script can read it
                                            // as a number.
                                            if (number.ToString().Contains(",") && type != "string")
                                            {
                                                fullscript = fullscript + number.ToString().Replace(",", ".") + ",";
                                            }
                                            else if (type == "string")
                                            {
                                                fullscript = fullscript + System.Text.Json.JsonSerializer.Serialize(number.ToString()) + ",";
                                            }
                                            else
                                            {

                                                fullscript = fullscript + number.ToString() + ",";
                                            }
                                        }
                                        // The trailing comma is dropped. This branch only runs for
                                        // size > 1, so at least one element was added before it.
                                        fullscript = fullscript.Remove(fullscript.Length - 1, 1) + "];";
                                    }

                                }
                            }

                        }

                        s++;
                    }
                    // The markers, line breaks and tabs are removed and the whole condition is
                    // lowercased. Any text literal written inside the condition is lowercased as
                    // well.
                    condition = condition.Replace("$", "");
                    condition = condition.Replace("\r", "");
                    condition = condition.Replace("\n", "");
                    condition = condition.Replace("\t", "");
                    condition = condition.ToLower();
                    // The condition is placed directly before "{return", so it must be a complete
                    // "if (...)" header. Example: "if (level>5)" with elseAction "x" and thenAction "y" returns
                    // "y" when level is 6.
                    string script = "function SystemConditionIf() {" + fullscript + condition + " {return \"" + thenAction + "\";} else{return \"" + elseAction + "\";} }";
                    // A new Jint engine is created on each call. Execute defines the function, and
                    // Invoke runs it; the returned string becomes the action list processed below.
                    var e = new Engine();
                    
                        e.Execute(script).GetValue("SystemConditionIf");
                        actname = e.Invoke("SystemConditionIf").ToString();
                    
                }
                catch
                {
                    // Any failure, whether a bad split, a script error or an engine error, leaves
                    // an empty action, so no counter is raised.
                    actname = "";
                }
                
            }




            // Reached for plain action strings and for the thenAction or elseAction chosen by the
            // script.
            if (actname != "")    //if not condition string
            {

                // Each '+'-separated name is lowercased and stripped of spaces and '$'. For
                // example, "$Count1 + $Count2" raises count1 and count2. Names that match no tag
                // are ignored.
                string[] ActList = actname.ToLower().Split('+');
                foreach (string act in ActList)
                {
                    string counterName = act.Replace(" ", "");
                    counterName = counterName.Replace("$", "");
                    // The first entry with that name is used, which for an array tag is element 0,
                    // because SetTag appends elements in index order.
                    int ind = TagList.FindIndex(x => x.NAME == counterName);


                    if (ind >= 0)
                    {
                        // The stored value goes through Convert.ToInt32 before 1 is added, so a
                        // real 2.6 becomes 3 and then 4. WriteValueI converts the result back to
                        // the tag's type.
                        object temp = Convert.ToInt32(TagList[ind].VALUE) + 1;
                        int err;
                        WriteValueI(out err, ind, temp);
                    }
                }

            }
        }


        /// <summary>
        /// Returns up to size saved values for one tag, in document order, as text. Extra saved
        /// values are ignored, and missing ones stay null, which makes SetTag fall back to the
        /// default value.
        /// </summary>
        private string[] GetRetValue(string tagname, int size)
        {
            string[] tagvalue = new string[size];


            XmlDocument xdoc = new XmlDocument();
            // When the file is missing, it is created with an empty root. This is what guarantees
            // that SaveRetValues, which only loads the file, finds it later.
            if (System.IO.File.Exists(XMLPath + "tagret.xml") == false)
            {

                System.IO.File.WriteAllText(XMLPath + "tagret.xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?><rettags> </rettags>");
            }
            xdoc.Load(XMLPath + "tagret.xml");
            XmlElement XRoot = xdoc.DocumentElement;

            if (XRoot != null)
            {
                // Tags are matched by their name attribute. SetTag passes the lowercased name,
                // which is the form SaveRetValues writes.
                XmlNode findtag = XRoot.SelectSingleNode("tag[@name='" + tagname + "']");
                if (findtag != null)
                {
                    XmlNodeList lists = findtag?.SelectNodes("value");
                    int cnt = 0;
                    foreach (XmlNode item in lists)
                    {
                        if (cnt < size)
                            tagvalue[cnt] = item.InnerText;
                        cnt++;
                    }
                }
            }


                return tagvalue;
        }

        /// <summary>
        /// Rewrites one tag's saved values in tagret.xml. Every tag with RETAIN above 0 was created
        /// by SetTag, which called GetRetValue first, so the file exists by the time any write
        /// reaches here.
        /// </summary>
        private void SaveRetValues(string tagname = "", int tagindex = 0, int size = 1)
        {
            
            int ind = 0;
            // When a position above 0 or no name is given, the name is taken from the entry at
            // that position. For a call made with position 0 and an explicit name, the given name
            // is used.
            if (tagindex > 0 || tagname == "")
            {
                tagname = TagList[tagindex].NAME;
            }
            // Saving always starts from the tag's INDEX 0 entry and reads size consecutive
            // positions. Writing element 2 of a three-element tag therefore saves all three
            // values.
            ind = TagList.FindIndex(x => x.NAME == tagname && x.INDEX == 0);
            XmlDocument xdoc = new XmlDocument();
            xdoc.Load(XMLPath + "tagret.xml");
            XmlElement XRoot = xdoc.DocumentElement;

            XmlElement tagElem = xdoc.CreateElement("tag");
            XmlAttribute attrName = xdoc.CreateAttribute("name");

            XmlText nameText = xdoc.CreateTextNode(tagname);
            XmlNode findtag = XRoot.SelectSingleNode("tag[@name='" + tagname + "']");

            if (findtag != null)
            {
                // The old element for the tag is removed, and a new one is appended at the end of
                // the root, so each save moves the tag to the end of the file.
                XRoot?.RemoveChild(findtag);
            }

            attrName.AppendChild(nameText);
            tagElem.Attributes.Append(attrName);

            for (int j = 0; j < size; j++)
            {
                XmlElement valueElem = xdoc.CreateElement("value");
                valueElem = xdoc.CreateElement("value");
                // Values are written with ToString. GetRetValue reads them back as text, and
                // SetTag converts them with convert, so both sides use the current culture.
                XmlText valueText = xdoc.CreateTextNode(TagList[ind + j].VALUE.ToString());

                valueElem.AppendChild(valueText);
                tagElem.AppendChild(valueElem);

            }

            XRoot?.AppendChild(tagElem);
            // The whole document is saved on every changed write of a retained tag.
            xdoc.Save(XMLPath + "tagret.xml");
       

            
        }
    }
}
