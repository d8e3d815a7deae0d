/*
 * Links tags in a DataCollector buffer to symbols on a TwinCAT PLC over ADS, driven by an
 * execute/complete/error tag handshake. Init reads the handshake tags' indices and starting
 * values, then parses an XML parameter document into connection settings and a list of data items.
 * If every required parameter was found, it enters Exec. Exec polls the execute tag and, on each
 * change, opens a new ADS connection. For every data item it either reads the PLC symbol into the
 * buffer or writes the buffer value to the PLC, with linear scaling. It then reports a stage error
 * code and bumps the completion counter.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using DataCollector;
using Viscon.Communication.Ads;


namespace TwinCatADS
{
    /// <summary>
    /// One instance handles one configured task; Init fills the fields below and Exec then reads
    /// and updates them for the life of the loop.
    /// </summary>
    public class IO
    {
        /// <summary>
        /// One entry per &lt;data&gt; element: NAME with INDEX, or with the index held in tag
        /// INDEXTAG, locates the buffer value; DATAADDRESS holds "symbol:type" for the PLC; ADD and
        /// DIV scale the value; TAGTYPE is the type the buffer reported for NAME.
        /// </summary>
        private struct myTags
        {
            myTags(String Name, int Index, String IndexTag, String DataAddress, double Add, double Div, string TagType)
            {
                NAME = Name;
                INDEX = Index;
                INDEXTAG = IndexTag;
                DATAADDRESS = DataAddress;
                ADD = Add;
                DIV = Div;
                TAGTYPE = TagType;
            }
            public string NAME { get; set; }
            public int INDEX { get; set; }
            public string INDEXTAG { get; set; }
            public string DATAADDRESS { get; set; }
            public double ADD { get; set; }
            public double DIV { get; set; }
            public string TAGTYPE { get; set; }
        }

        /// <summary>
        /// Kept in document order; Exec walks it in that order over one connection per cycle.
        /// </summary>
        List<myTags> TagList = new List<myTags>();

        /// <summary>
        /// When AMSAddressTag is not empty, Exec replaces AMSAddress before each cycle with the
        /// buffer value of that tag, taken at AMSAddressTagindex or at the index read from tag
        /// AMSAddressTagindexTag; the local AMS address and the IP use the same scheme.
        /// </summary>
        string AMSAddress = "1.1.1.1.1.1";
        string AMSAddressTag = "";
        int AMSAddressTagindex = 0;
        string AMSAddressTagindexTag = "";
        string LocAMSAddress = "127.0.0.1.1.1";
        string LocAMSAddressTag = "";
        int LocAMSAddressTagindex = 0;
        string LocAMSAddressTagindexTag = "";

        String ip = "127.0.0.1";
        String IPTag = "";
        int IPTagindex = 0;
        string IPTagindexTag = "";
        /// <summary>
        /// Replaced by the "port" parameter; Init flags error 101 if that parameter is missing or
        /// not an integer.
        /// </summary>
        UInt16 port = 801;
        UInt16 timeout = 1000;
        /// <summary>
        /// false means PLC values are read into the buffer; true (the write constant) means buffer
        /// values are written to the PLC.
        /// </summary>
        bool action = false;
        /// <summary>
        /// Buffer indices of the execute, complete and error tags, returned by ReadTag in Init and
        /// used by ReadValueI/WriteValueI in Exec.
        /// </summary>
        int execTagi;
        int complTagi;
        int errTagi;
        /// <summary>
        /// In Exec this also marks the stage reached in a cycle (10, 20, 11, 12, 13, or 0 after a
        /// finished data item), and that value is what gets reported.
        /// </summary>
        int errorCode;
        /// <summary>
        /// Last seen execute value and the completion counter; Exec fires only when the execute tag
        /// differs from exec.
        /// </summary>
        int exec;
        int compl;
        String TaskName;
        /// <summary>
        /// Stays 0 unless a required parameter is missing or bad; each later check overwrites an
        /// earlier one, so only the last failing code survives.
        /// </summary>
        int TaskError;
        const bool write = true;
        /// <summary>
        /// Used so that "0.5" and "0,5" in the parameters both parse under the current culture.
        /// </summary>
        char decSeparator = CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator[0];
        DataCollector.Buffer TagBuffer = new DataCollector.Buffer();
        /// <summary>
        /// Must run before Exec has useful indices; ends by starting Exec only when TaskError is
        /// still 0.
        /// </summary>
        public void Init(String ComplTagName, string ExecTagName, string ErrorTagName, XmlDocument Parameters)
        {
            Object tagValue = null;
            string tagType = null;
            int tagSize = 0, tagQuality = 0, tagAlrStatus = 0;
            DateTime tagTime = default;
            // Reading the starting values means the first cycle fires only after the execute tag
            // changes after Init.
            TagBuffer.ReadTag(out errorCode, ExecTagName, 0, out tagValue, out tagType, out execTagi, out tagSize, out tagQuality, out tagAlrStatus, out tagTime);
            if (errorCode == 0)
                exec = (int)tagValue;
            TagBuffer.ReadTag(out errorCode, ComplTagName, 0, out tagValue, out tagType, out complTagi, out tagSize, out tagQuality, out tagAlrStatus, out tagTime);
            if (errorCode == 0)
                compl = (int)tagValue;
            // Read only to obtain errTagi; the value is not kept.
            TagBuffer.ReadTag(out errorCode, ErrorTagName, 0, out tagValue, out tagType, out errTagi, out tagSize, out tagQuality, out tagAlrStatus, out tagTime);

            Console.WriteLine("Init TwinCatADS");
            XmlElement xRoot = Parameters.DocumentElement;
            string ParValue = "";
            // A document without a root element gets error 100 and no data items.
            if (xRoot != null)
            {
                XmlNode childnode = xRoot.SelectSingleNode("name");
                if (childnode != null)
                {
                    TaskName = childnode.InnerText;
                }
                else
                {
                    TaskError = 100;
                }
                childnode = xRoot.SelectSingleNode("port");
                if (childnode != null)
                {

                    // A number outside 0..65535, such as 70000, passes the int check, and
                    // Convert.ToUInt16 then throws OverflowException out of Init.
                    if (int.TryParse(childnode.InnerText, out int tryPort))
                    {
                        port = Convert.ToUInt16(childnode.InnerText);
                    }
                    else
                    {
                        TaskError = 101;
                    }
                }
                else
                {
                    TaskError = 101;
                }


                childnode = xRoot.SelectSingleNode("ipaddress");
                if (childnode != null)
                {
                    ParValue = childnode.InnerText;
                    // A value containing "$" names a buffer tag instead of a literal address:
                    // "$IP[2]" splits into "$IP" and "2]", giving IPTag "IP" and IPTagindex 2,
                    // while "$IP[$Sel]" gives IPTagindexTag "Sel" so the index is read at run
                    // time.
                    if (ParValue.Contains("$"))
                    {
                        string[] ipAddress = ParValue.Split(('['));
                        IPTag = ipAddress[0].Replace("$", "");
                        if (ipAddress.Length > 1)
                        {
                            if (ipAddress[1].Contains("$"))
                            {
                                IPTagindexTag = ipAddress[1].Replace("]", "");
                                IPTagindexTag = IPTagindexTag.Replace("$", "");
                            }
                            else
                            {
                                // A non-numeric index here throws FormatException out of Init.
                                IPTagindex = Convert.ToInt32(ipAddress[1].Replace("]", ""));
                            }
                        }
                    }
                    else
                    {
                        ip = ParValue;
                    }
                }
                else
                {
                    TaskError = 102;
                }


                // Same "$tag[index]" scheme as ipaddress; missing gives error 103.
                childnode = xRoot.SelectSingleNode("amsaddress");
                if (childnode != null)
                {
                    ParValue = childnode.InnerText;
                    if (ParValue.Contains("$"))
                    {
                        string[] amsAddress = ParValue.Split(('['));
                        AMSAddressTag = amsAddress[0].Replace("$", "");
                        if (amsAddress.Length > 1)
                        {
                            if (amsAddress[1].Contains("$"))
                            {
                                AMSAddressTagindexTag = amsAddress[1].Replace("]", "");
                                AMSAddressTagindexTag = AMSAddressTagindexTag.Replace("$", "");
                            }
                            else
                            {
                                AMSAddressTagindex = Convert.ToInt32(amsAddress[1].Replace("]", ""));
                            }
                        }
                    }
                    else
                    {
                        AMSAddress = ParValue;
                    }
                }
                else
                {
                    TaskError = 103;
                }


                // Same scheme again for the local AMS address; missing gives error 104.
                childnode = xRoot.SelectSingleNode("locamsaddress");
                if (childnode != null)
                {
                    ParValue = childnode.InnerText;
                    if (ParValue.Contains("$"))
                    {
                        string[] locamsAddress = ParValue.Split(('['));
                        LocAMSAddressTag = locamsAddress[0].Replace("$", "");
                        if (locamsAddress.Length > 1)
                        {
                            if (locamsAddress[1].Contains("$"))
                            {
                                LocAMSAddressTagindexTag = locamsAddress[1].Replace("]", "");
                                LocAMSAddressTagindexTag = LocAMSAddressTagindexTag.Replace("$", "");
                            }
                            else
                            {
                                LocAMSAddressTagindex = Convert.ToInt32(locamsAddress[1].Replace("]", ""));
                            }
                        }
                    }
                    else
                    {
                        LocAMSAddress = ParValue;
                    }
                }
                else
                {
                    TaskError = 104;
                }


                childnode = xRoot.SelectSingleNode("timeout");
                if (childnode != null)
                {
                    // Optional, with no error code; non-numeric text throws from Convert.ToUInt16.
                    timeout = Convert.ToUInt16(childnode.InnerText);
                }

                childnode = xRoot.SelectSingleNode("action");
                if (childnode != null)
                {
                    // Any text containing a "w" in either case, such as "write", selects write
                    // mode; anything else leaves read mode.
                    if (childnode.InnerText.ToLower().Contains("w"))
                        action = write;
                }

                // Each <data> element becomes one myTags entry; with no such elements TagList
                // stays empty.
                XmlNodeList childnodes = xRoot?.SelectNodes("data");
                int index = 0;
                string name = "";
                int myIndex = 0;
                string myIndexTag = "";
                string address = "";
                // add, div and address are reset for each item, so a data item missing one of
                // them gets the default, not the previous item's value.
                double add = 0;
                double div = 1;

                foreach (XmlNode item in childnodes)
                {
                    address = "";
                    add = 0;
                    div = 1;
                    childnode = item.SelectSingleNode("tag");
                    if (childnode != null)
                    {
                        // "$Level[$Sel]" gives NAME "Level" and INDEXTAG "Sel"; "$Level[3]" gives
                        // INDEX 3; "$Level" gives index 0. The index fields are reset per item,
                        // unlike name, which keeps the previous item's value when an item has no
                        // <tag>.
                        string[] dataTag = childnode.InnerText.Split('[');
                        name = dataTag[0].Replace("$", "");
                        myIndex = 0;
                        myIndexTag = "";
                        if (dataTag.Length > 1)
                        {
                            if (dataTag[1].Contains("$"))
                            {
                                myIndexTag = dataTag[1].Replace("]", "");
                                myIndexTag = myIndexTag.Replace("$", "");
                            }
                            else
                            {
                                myIndex = Convert.ToInt32(dataTag[1].Replace("]", ""));
                            }
                        }
                    }
                    childnode = item.SelectSingleNode("address");
                    if (childnode != null)
                    {
                        address = childnode.InnerText;
                    }
                    childnode = item.SelectSingleNode("div");
                    if (childnode != null)
                    {
                        // The text is normalised to the culture's separator, so "0,5" and "0.5"
                        // both give 0.5; text that does not parse falls back to 1.
                        if (!Double.TryParse(childnode.InnerText.Replace('.', decSeparator).Replace(',', decSeparator), out div))
                            div = 1;
                    }
                    childnode = item.SelectSingleNode("add");
                    if (childnode != null)
                    {
                        if (!Double.TryParse(childnode.InnerText.Replace('.', decSeparator).Replace(',', decSeparator), out add))
                            add = 0;
                    }
                    // Only the tag's type is kept; Exec uses it to skip numeric scaling for
                    // "string" values on write.
                    TagBuffer.ReadTag(out _, name, myIndex, out _, out tagType, out _, out _, out _, out _, out _);
                    myTags newTag = new myTags
                    {
                        NAME = name,
                        INDEX = myIndex,
                        INDEXTAG = myIndexTag,
                        DATAADDRESS = address,
                        DIV = div,
                        ADD = add,
                        TAGTYPE = tagType
                    };
                    TagList.Add(newTag);
                }
            }
            else
            {
                TaskError = 100;
            }
            int err = 0;
            // On success the console line prints the task name with "ready" in Russian; on failure
            // it prints "ERROR" in Russian and the code.
            if (TaskError == 0)
            {
                Console.WriteLine(TaskName + " готов");
                // Exec is async void, so it runs on this thread until its first await that does
                // not complete at once; until then Init does not return.
                Exec();
            }
            else
            {
                TagBuffer.WriteValue(out err, ErrorTagName, TaskError, 0);
                Console.WriteLine(TaskName + " ОШИБКА" + TaskError.ToString());
            }
        }

        /// <summary>
        /// Runs for the life of the process: every 100 ms it checks the execute tag, and each
        /// change triggers one full transfer cycle, after which the error and complete tags are
        /// written.
        /// </summary>
        async private void Exec()
        {
            while (true)
            {
                Thread.Sleep(100);
                Object tagVar = null;
                // errorCode is checked before the cast unboxes tagVar, so a failed read is skipped.
                TagBuffer.ReadValueI(out errorCode, execTagi, out tagVar);


                // Any change triggers, including a decrease; if the read failed, the cycle is
                // skipped and retried on the next poll.
                if ((errorCode == 0) && (exec != (int)tagVar))
                {
                    // Addresses are resolved from the buffer at the start of every cycle, so a
                    // changed address tag takes effect on the next trigger; a failed read keeps
                    // the previous address.
                    if (IPTag != "")
                    {
                        if (IPTagindexTag != "")
                        {
                            Object myIndex = null;
                            TagBuffer.ReadValue(out errorCode, IPTagindexTag, 0, out myIndex);
                            if (errorCode == 0)
                                IPTagindex = (int)myIndex;
                        }
                        Object myipAddress = null;
                        TagBuffer.ReadValue(out errorCode, IPTag, IPTagindex, out myipAddress);
                        if (errorCode == 0)
                            ip = (string)myipAddress;
                    }
                    if (AMSAddressTag != "")
                    {
                        if (AMSAddressTagindexTag != "")
                        {
                            Object myIndex = null;
                            TagBuffer.ReadValue(out errorCode, AMSAddressTagindexTag, 0, out myIndex);
                            if (errorCode == 0)
                                AMSAddressTagindex = (int)myIndex;
                        }
                        Object myAmsAddress = null;
                        TagBuffer.ReadValue(out errorCode, AMSAddressTag, AMSAddressTagindex, out myAmsAddress);
                        if (errorCode == 0)
                            AMSAddress = (string)myAmsAddress;
                    }
                    if (LocAMSAddressTag != "")
                    {
                        if (LocAMSAddressTagindexTag != "")
                        {
                            Object myIndex = null;
                            TagBuffer.ReadValue(out errorCode, LocAMSAddressTagindexTag, 0, out myIndex);
                            if (errorCode == 0)
                                LocAMSAddressTagindex = (int)myIndex;
                        }
                        Object myAmsAddress = null;
                        TagBuffer.ReadValue(out errorCode, LocAMSAddressTag, LocAMSAddressTagindex, out myAmsAddress);
                        if (errorCode == 0)
                            LocAMSAddress = (string)myAmsAddress;
                    }
                    // errorCode is set before each risky step so that, if an exception is thrown,
                    // the value left tells where: 10 connect, 20 index lookup, 11 symbol handle,
                    // 12 write, 13 read.
                    try
                    {
                        errorCode = 10;
                        // A new client is created and connected for every cycle and disposed when
                        // the try block exits.
                        using var client = new AdsClient(LocAMSAddress, ip, AMSAddress, port);
                        Console.WriteLine(TaskName + " Connect to amsNetIdSource:" + LocAMSAddress + " ipTarget:" + ip + " amsNetIdTarget:" + AMSAddress);
                        await client.Ams.ConnectAsync();
                        foreach (var tag in TagList)
                        {
                            errorCode = 20;
                            int myindx = 0;
                            // If the index tag cannot be read, myindx stays 0 rather than falling
                            // back to tag.INDEX.
                            if (tag.INDEXTAG != "")
                            {
                                int error = 0;
                                Object myIndex = null;
                                TagBuffer.ReadValue(out error, tag.INDEXTAG, 0, out myIndex);
                                if (error == 0)
                                    myindx = (int)myIndex;
                            }
                            else
                            {
                                myindx = tag.INDEX;
                            }

                            String Name = "";
                            String tagType = "";
                            // "MAIN.Temp : INT" gives Name "MAIN.Temp" and tagType "int"; an
                            // address without ':' leaves both empty, so no switch case below
                            // matches.
                            string[] dataAddress = tag.DATAADDRESS.Split(':');
                            if (dataAddress.Length > 1)
                            {
                                Name = dataAddress[0].Replace(" ", "");
                                tagType = dataAddress[1].Replace(" ", "").ToLower();
                            }

                            errorCode = 11;
                            uint handle = await client.GetSymhandleByNameAsync(Name);
                            // Write path: the buffer value is scaled back to a raw PLC value and
                            // converted to the PLC type named in the address.
                            if (action == write)
                            {
                                errorCode = 12;
                                int error = 0;
                                Object tagValue = null;
                                TagBuffer.ReadValue(out error, tag.NAME, myindx, out tagValue);
                                if (error == 0)
                                {
                                    // This is the inverse of the read scaling raw / DIV + ADD:
                                    // with DIV 10 and ADD 0, a raw 235 reads as 23.5, and writing
                                    // 23.5 sends (23.5 - 0) * 10 = 235.
                                    if (tag.TAGTYPE != "string")
                                        tagValue = (Convert.ToDouble(tagValue) - tag.ADD) * tag.DIV;
                                    // Type names are compared in lower case; an unlisted type
                                    // writes nothing, but the handle is still released and the
                                    // item counts as finished.
                                    switch (tagType)
                                    {
                                        case "bool":
                                            await client.WriteAsync(handle, (double)tagValue != 0);
                                            break;

                                        case "byte" or "usint":
                                            // Convert.ToByte rounds a double to the nearest
                                            // integer and throws OverflowException when it is out
                                            // of range; the exception ends the cycle with
                                            // errorCode 12.
                                            await client.WriteAsync(handle, Convert.ToByte(tagValue));
                                            break;

                                        case "sint":
                                            await client.WriteAsync(handle, Convert.ToSByte(tagValue));
                                            break;

                                        case "word" or "uint":
                                            await client.WriteAsync(handle, Convert.ToUInt16(tagValue));
                                            break;

                                        case "int":
                                            await client.WriteAsync(handle, Convert.ToInt16(tagValue));
                                            break;

                                        case "dword" or "udint":
                                            await client.WriteAsync(handle, Convert.ToUInt32(tagValue));
                                            break;

                                        case "dint":
                                            await client.WriteAsync(handle, Convert.ToInt32(tagValue));
                                            break;

                                        case "real":
                                            await client.WriteAsync(handle, Convert.ToSingle(tagValue));
                                            break;

                                        case "lreal":
                                            await client.WriteAsync(handle, (double)tagValue);
                                            break;

                                        case "string":
                                            await client.WriteAsync(handle, tagValue.ToString());
                                            break;
                                    }

                                }
                            }
                            else
                            {

                                // Read path: the raw PLC value is scaled as raw / DIV + ADD before
                                // it is stored, e.g. a DINT of 1500 with DIV 100 and ADD -5 stores
                                // 10.
                                errorCode = 13;
                                int error = 0;
                                switch (tagType)
                                {
                                    case "bool":
                                        // Booleans are stored unscaled.
                                        bool rec1 = await client.ReadAsync<bool>(handle);
                                        TagBuffer.WriteValue(out error, tag.NAME, rec1, myindx);
                                        break;

                                    case "byte" or "usint":
                                        byte rec2 = await client.ReadAsync<byte>(handle);
                                        // Integer raw values are promoted to double by the
                                        // division, so the buffer receives a double for every
                                        // numeric type.
                                        TagBuffer.WriteValue(out error, tag.NAME, rec2 / tag.DIV + tag.ADD, myindx);
                                        break;

                                    case "sint":
                                        sbyte rec2s = await client.ReadAsync<sbyte>(handle);
                                        TagBuffer.WriteValue(out error, tag.NAME, rec2s / tag.DIV + tag.ADD, myindx);
                                        break;

                                    case "word" or "uint":
                                        UInt16 rec3u = await client.ReadAsync<UInt16>(handle);
                                        TagBuffer.WriteValue(out error, tag.NAME, rec3u / tag.DIV + tag.ADD, myindx);
                                        break;

                                    case "int":
                                        Int16 rec3 = await client.ReadAsync<Int16>(handle);
                                        TagBuffer.WriteValue(out error, tag.NAME, rec3 / tag.DIV + tag.ADD, myindx);
                                        break;

                                    case "dword" or "udint":
                                        UInt32 rec4u = await client.ReadAsync<UInt32>(handle);
                                        TagBuffer.WriteValue(out error, tag.NAME, rec4u / tag.DIV + tag.ADD, myindx);
                                        break;

                                    case "dint":
                                        Int32 rec4 = await client.ReadAsync<Int32>(handle);
                                        TagBuffer.WriteValue(out error, tag.NAME, rec4 / tag.DIV + tag.ADD, myindx);
                                        break;

                                    case "real":
                                        float rec5 = await client.ReadAsync<float>(handle);
                                        TagBuffer.WriteValue(out error, tag.NAME, rec5 / tag.DIV + tag.ADD, myindx);
                                        break;

                                    case "lreal":
                                        double rec6 = await client.ReadAsync<double>(handle);
                                        TagBuffer.WriteValue(out error, tag.NAME, rec6 / tag.DIV + tag.ADD, myindx);
                                        break;

                                    case "string":
                                        string rec7 = await client.ReadAsync<string>(handle);
                                        // Strings get no scaling.
                                        TagBuffer.WriteValue(out error, tag.NAME, rec7, myindx);
                                        break;
                                }
                            }
                            // errorCode returns to 0 after each item, so 0 at the end of the loop
                            // means every item finished; with an empty TagList it stays at 10.
                            await client.ReleaseSymhandleAsync(handle);
                            errorCode = 0;
                        }

                    }
                    catch (Exception e)
                    {
                        // An exception abandons the remaining data items; errorCode keeps the
                        // stage it had reached.
                        Console.WriteLine(TaskName + ":" + e.ToString());
                    }
                    // On success this prints "Complete with Error0".
                    Console.WriteLine(TaskName + " Complete with Error" + errorCode.ToString());
                    // exec is updated whether the cycle succeeded or not, so a failed cycle runs
                    // again only after the execute tag changes again.
                    exec = (int)tagVar;
                    // The value argument is read before the call, so the stage code is written to
                    // the error tag; the out parameter then overwrites errorCode with this write's
                    // own result.
                    TagBuffer.WriteValueI(out errorCode, errTagi, errorCode);
                    // Incremented once per triggered cycle regardless of outcome, so the complete
                    // tag signals that the cycle ended and the error tag tells whether it
                    // succeeded.
                    compl++;
                    TagBuffer.WriteValueI(out errorCode, complTagi, compl);
                }
            }
        }
    }
}
