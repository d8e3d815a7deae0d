/*
 * Links a KNX bus, reached over USB or IP tunnelling through the Knx.Falcon SDK, to tags held in a
 * DataCollector.Buffer. Init resolves the exec, completion and error tags and parses an XML task
 * description into a list of tag-to-group-address mappings. If no structural error was found, Init
 * enters Exec, which never returns. Exec polls the exec tag every 100 ms, and each change runs one
 * cycle: connect if needed, write tag values to group addresses or request group reads, then
 * report the error code and bump the completion counter. Incoming group messages reach
 * BusOnGroupMessageReceived, which decodes them by datatype, scales them and stores them in the
 * matching tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Threading;
using System.Xml;

using DataCollector;

using Knx.Falcon;
using Knx.Falcon.Configuration;
using Knx.Falcon.Discovery;
using Knx.Falcon.Sdk;


namespace KNXEIB
{
    /// <summary>
    /// One configured KNX task. The bus and busConnected fields are static, so every instance
    /// shares them, and Connect in any instance disposes the bus the others were using.
    /// </summary>
    public class IO
    {
        /// <summary>
        /// Buffer indexes returned by ReadTag in Init, so Exec and the message handler can use the
        /// faster index-based ReadValueI and WriteValueI.
        /// </summary>
        int execTagi;
        int complTagi;
        int errTagi;
        /// <summary>
        /// Shared out parameter that every buffer call overwrites; it only reflects the most recent
        /// call.
        /// </summary>
        int errorCode;

        /// <summary>
        /// Last seen value of the exec tag; a cycle runs whenever the tag differs from it, and then
        /// exec takes the new value.
        /// </summary>
        int exec;
        /// <summary>
        /// Running count written to the completion tag; both Exec cycles and accepted incoming
        /// messages increment it.
        /// </summary>
        int compl;

        string TaskName;
        /// <summary>
        /// Zero means no error. Init refuses to start Exec on nonzero, Exec resets it at the start
        /// of each cycle, and the message handler may also set it.
        /// </summary>
        int TaskError;

        /// <summary>
        /// One entry per data element whose tag was found in the buffer, in configuration order;
        /// the handler matches incoming addresses against it.
        /// </summary>
        List<myTags> TagList = new List<myTags>();
        /// <summary>
        /// Compared case-insensitively: anything containing "usb" skips the port and ipaddress
        /// nodes in Init, and Connect uses USB only when it equals "usb".
        /// </summary>
        string Transport = "USB";
        string IPTag = "";
        int IPTagindex = 0;
        string IPTagindexTag = "";
        /// <summary>
        /// Used as the tunnelling port; kept only if the transport is IP and the port node is
        /// missing, in which case TaskError 102 is also set.
        /// </summary>
        int port = 502;
        string IP;
        /// <summary>
        /// Matched by substring for "read", "listen" and "l", but "write" must match exactly,
        /// ignoring case.
        /// </summary>
        string Command = "Read";
        /// <summary>
        /// Cast directly to MessagePriority when writing group values; a non-numeric config value
        /// falls back to 1.
        /// </summary>
        int priority = 1;

        /// <summary>
        /// Static, so one connection serves every IO instance; Connect disposes and replaces it.
        /// </summary>
        static KnxBus? bus;
        static Boolean busConnected = false;
        /// <summary>
        /// busReceive says a group-message handler is attached, and busReceiveOn records which bus
        /// it was attached to, so Exec can reattach after Connect has replaced the bus.
        /// </summary>
        Boolean busReceive = false;
        KnxBus? busReceiveOn;

        /// <summary>
        /// NumberDecimalSeparator is used so that div and add parse whichever of '.' or ',' the
        /// config uses, under the current culture.
        /// </summary>
        char decSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];

        DataCollector.Buffer TagBuffer = new DataCollector.Buffer();

        /// <summary>
        /// Must be called once per task. It returns only on a configuration error, because on
        /// success it calls Exec, which loops forever.
        /// </summary>
        public void Init(String ComplTagName, String ExecTagName, String ErrorTagName, XmlDocument Parameters)
        {
            // Привязка тегов
			object readValue = null;
			// Only readValue, tagType and the index outputs are used; the rest are just receivers
			// for ReadTag's out parameters.
			string tagType = null;
			int size = 0;
			int quality = 0;
			int alrstatus = 0;
			DateTime timestamp = new DateTime();

            // Seeding exec with the current tag value means the first cycle runs only on a later
            // change; for example, if the tag is 5 at startup, nothing happens until it becomes
            // something other than 5.
            TagBuffer.ReadTag(out errorCode, ExecTagName, 0, out readValue, out tagType, out execTagi, out size, out quality, out alrstatus, out timestamp);
            if (errorCode == 0) exec = Convert.ToInt32(readValue);
			TagBuffer.ReadTag(out errorCode, ComplTagName, 0, out readValue, out tagType, out complTagi, out size, out quality, out alrstatus, out timestamp);
            if (errorCode == 0) compl = Convert.ToInt32(readValue);
			// The error tag is read only to obtain errTagi; its value is discarded.
			TagBuffer.ReadTag(out errorCode, ErrorTagName, 0, out readValue, out tagType, out errTagi, out size, out quality, out alrstatus, out timestamp);

            Console.WriteLine("Init KNXEIB");

            // DocumentElement is null for a document with no root element, which leads to
            // TaskError 110 below.
            XmlElement? xRoot = Parameters.DocumentElement;

            if (xRoot != null)
            {
                String ip = "";
                // Each missing required node sets its own TaskError, and a later missing node
                // overwrites an earlier code, so only the last one found is reported.
                XmlNode? node = xRoot.SelectSingleNode("name");
                if(node!=null)
                {
                    TaskName = node.InnerText;
                }
                else
                {
                    TaskError = 100; // Ошибка структуры файла
                }

                node = xRoot.SelectSingleNode("transport");
                if (node != null)
                {
                    Transport = node.InnerText;
                }
                else
                {
                    TaskError = 101; // Ошибка структуры файла
                }

                // The port and ipaddress nodes are only read for non-USB transports; with USB, IP
                // and port keep their defaults.
                if (!Transport.ToLower().Contains("usb"))
                {
                    node = xRoot.SelectSingleNode("port");
                    if (node != null)
                    {
                        int v;
                        // Convert.ToUInt16 throws OverflowException for text that parses as Int32
                        // but lies outside 0..65535, such as 70000, and Init does not catch it.
                        // Non-numeric text selects 3671 instead.
                        if (Int32.TryParse(node.InnerText, out v))
                        {
                            port = Convert.ToUInt16(node.InnerText);
                        }
                        else
                        {
                            port = 3671;
                        }
                    }
                    else
                    {
                        TaskError = 102; // Ошибка структуры файла
                    }

                    node = xRoot.SelectSingleNode("ipaddress");
                    if (node != null)
                    {
                        ip = node.InnerText;
                        // A "$" marks a reference to a buffer tag rather than a literal address.
                        // "$Addr[3]" gives IPTag "Addr" and IPTagindex 3, and "$Addr[$Sel]" gives
                        // IPTagindexTag "Sel". In this case IP is not assigned.
                        if (ip.Contains("$"))
                        {
                            String[] resultString = ip.Split('[');
                            IPTag = resultString[0].Replace("$", "");
                            if (resultString.Length > 1)
                            {
                                if (resultString[1].Contains("$"))
                                {
                                    IPTagindexTag = resultString[1].Replace("]", "");
                                    IPTagindexTag = IPTagindexTag.Replace("$", "");
                                }
                                else
                                {
                                    // Convert.ToInt32 throws FormatException if the bracket holds
                                    // something that is neither a number nor a "$" tag name.
                                    IPTagindex = Convert.ToInt32(resultString[1].Replace("]", ""));
                                }
                            }
                        }
                        else
                        {
                            IP = ip;
                        }
                    }
                    else
                    {
                        TaskError = 103; // Ошибка структуры файла
                    }
                }

                node = xRoot.SelectSingleNode("priority");
                if (node != null)
                {
                    // TryParse writes 0 on failure, so the explicit reset to 1 is needed to keep a
                    // usable priority.
                    if (!Int32.TryParse(node.InnerText, out priority))
                        priority = 1;
                }
                else
                {
                    TaskError = 104; // Ошибка структуры файла
                }

                node = xRoot.SelectSingleNode("command");
                if (node != null)
                {
                    Command = node.InnerText;
                }
                else
                {
                    TaskError = 105; // Ошибка структуры файла
                }

                // Ищем теги

                XmlNodeList? childnodes = xRoot?.SelectNodes("data");
                // The address and datatype carry over from the previous data element when a child
                // node is missing, so every entry should state its own address and datatype; div and
                // add fall back to 1 and 0.
                int inputindex = 0;
                string INname = "";
                int INindex = 0;
                string INindextag = "";
                string dataaddress = "";
                double div = 1;
                double add = 0;
                int type = 1;
                // SelectNodes returns a (possibly empty) list because xRoot is non-null here; zero
                // data elements leave TagList empty and Exec cycles do nothing on the bus.
                foreach (XmlNode n in childnodes)
                {
                    div = 1; add = 0;
                    node = n.SelectSingleNode("tag");
                    if (node != null)
                    {
                       
                        // "$Temp[2]" gives name "Temp" with fixed index 2, "$Temp[$Row]" gives
                        // name "Temp" with the index taken from tag "Row" at run time, and "$Temp"
                        // gives index 0.
                        String[] resultString = node.InnerText.Split('[');
                        INname = resultString[0].Replace("$", "");
                        // The index and index tag are reset here, but only when a tag node exists,
                        // so an element without one reuses the whole previous tag reference.
                        INindex = 0;
                        INindextag = "";
                        if (resultString.Length > 1)
                        {
                            if (resultString[1].Contains("$"))
                            {
                                INindextag = resultString[1].Replace("]", "");
                                INindextag = INindextag.Replace("$", "");
                            }
                            else
                            {
                                // A non-numeric index without "$" makes Convert.ToInt32 throw out
                                // of Init.
                                INindex = Convert.ToInt32(resultString[1].Replace("]", ""));
                            }
                        }
                    }
                    node = n.SelectSingleNode("address");
                    if (node != null)
                    {
                        // Kept as raw text; the handler compares it with GroupAddress.ToString(),
                        // so it must be written in the same form to match.
                        dataaddress = node.InnerText;
                    }
                    node = n.SelectSingleNode("div");
                    if (node != null)
                    {
						// Both separators become the culture's one, so a thousands-grouped value
						// such as "1,000.5" ends up with two separators, fails to parse and falls
						// back to 1.
						if (!Double.TryParse(node.InnerText.Replace('.', decSeparator).Replace(',', decSeparator), out div))
							div = 1;
                    }
                    node = n.SelectSingleNode("add");
                    if (node != null)
                    {
                        if (!Double.TryParse(node.InnerText.Replace('.', decSeparator).Replace(',', decSeparator), out add))
							add = 0;
                    }
                    node = n.SelectSingleNode("datatype");
                    if (node != null)
                    {
						// Non-numeric text selects 7, while a missing datatype node keeps the
						// previous element's value.
						if (!Int32.TryParse(node.InnerText, out type))
							type = 7;
                    }
                    // Confirms the tag exists and fetches its type. Elements whose tag is not
                    // found are dropped without setting TaskError, and inputindex is not kept.
                    TagBuffer.ReadTag(out errorCode, INname, INindex, out readValue, out tagType, out inputindex, out size, out quality, out alrstatus, out timestamp);
                    if (errorCode == 0)
                    {
                        myTags newTag = new myTags
                        {
                            NAME = INname,
                            INDEX = INindex,
                            INDEXTAG = INindextag,
                            DATAADDRESS = dataaddress,
                            DIV = div,
                            ADD = add,
							TAGTYPE = tagType,
                            DATATYPE = type
                        };
                        TagList.Add(newTag);
                    }
                }
            }
            else
            {
                TaskError = 110; // Ошибка структуры файла
            }
            
            // Exec blocks this thread permanently, so Init does not return when the configuration
            // is valid.
            int writeErr = 0;
            if (TaskError == 0)
            {
                Console.WriteLine(TaskName + " готов");
                Exec();
            }
            else
            {
                // Writes by name because errTagi is only used by Exec, which is not reached on
                // this path.
                TagBuffer.WriteValue(out writeErr, ErrorTagName, TaskError, 0);
                Console.WriteLine(TaskName+" ОШИБКА"+ TaskError.ToString());
            }
        }

        /// <summary>
        /// Rebuilds the shared bus from scratch: it disposes any old one and clears busReceive so
        /// the handler is attached to the new bus.
        /// </summary>
        private void Connect()
        {
            if (bus != null)
            {
                bus.Dispose();
                bus = null;
            }
            busReceive = false;

            ////define the connection you want to use to connect with KNX/IP device
            ConnectorParameters connectorParameters;

            if (Transport.ToLower() == "usb")
            {
                // Only the first attached USB device is used.
                var usbDevice = UsbDeviceDiscovery.GetAttachedUsbDevices().ToArray();
                if (usbDevice.Length == 0)
                {
                    Console.WriteLine(TaskName + " NO USB DEVICES");
                    TaskError = 11;
                    // With TaskError 11 set, the check below skips bus creation, so these
                    // tunnelling parameters are never used.
                    connectorParameters = ConnectorParameters.FromConnectionString("Type=IpTunneling;HostAddress=" + IP + ";ProtocolType=Udp;IpPort=" + port.ToString());
                }
                else
                {
                    connectorParameters = ConnectorParameters.FromConnectionString(usbDevice[0].ToConnectionString());
                }
            }
            else
            {
                connectorParameters = ConnectorParameters.FromConnectionString("Type=IpTunneling;HostAddress=" + IP + ";ProtocolType=Udp;IpPort=" + port.ToString());
            }
            // now inject the connection parameters to the device central
            if (TaskError == 0)
            {

                bus = new KnxBus(connectorParameters);

                try
                {
                    // The state check below overwrites TaskError in both branches, so a throwing
                    // Connect ends up reported as 13, not 12.
                    bus.Connect();
                }
                catch (Exception)
                {
                    TaskError = 12;
                    Console.WriteLine(TaskName + " NO KNX BUS");
                }
                if (bus.ConnectionState == Knx.Falcon.BusConnectionState.Connected)
                {
                    busConnected = true;
                    TaskError = 0;
                }
                else
                {
                    busConnected = false;
                    TaskError = 13;
                    Console.WriteLine(TaskName + " DISCONNECTED KNX BUS");
                }
                // Attached after the connection attempt; each new bus gets its own subscription.
                bus.ConnectionStateChanged += BusOnConnectionStateChanged;
                if (Command.ToLower().Contains("listen") || Command.ToLower().Contains("read"))
                {
                    // busReceive was cleared above, so this always attaches the message handler to
                    // the new bus for listen and read commands.
                    if (!busReceive)
                        busReceive = BusReceive();
                }
            }

        }

        /// <summary>
        /// Subscribes the handler to the current static bus and records that instance in
        /// busReceiveOn; Exec compares the two to detect a replaced bus.
        /// </summary>
        private Boolean BusReceive()
        {
            //register events for new group messages and changed connection state
            bus.GroupMessageReceived += BusOnGroupMessageReceived;
            busReceiveOn = bus;
            Console.WriteLine(TaskName + " Listen...");
            return true;
        }
        /// <summary>
        /// Logs the sender's state but sets busConnected from the static bus, which Exec then uses
        /// to decide whether to reconnect.
        /// </summary>
        void BusOnConnectionStateChanged(object sender, EventArgs e)
        {
            Console.WriteLine(TaskName + " Connection " + ((KnxBus)sender).ConnectionState.ToString());
            if (bus.ConnectionState == Knx.Falcon.BusConnectionState.Connected)
                busConnected = true;
            else
                busConnected = false;
        }

        /// <summary>
        /// Runs for every group message on the subscribed bus. FindIndex returns the first entry
        /// with a matching address text, so with duplicate addresses only that entry is updated.
        /// The completion tag is rewritten even when nothing matches.
        /// </summary>
        void BusOnGroupMessageReceived(object sender, GroupEventArgs e)
        {
            int index = TagList.FindIndex(x => x.DATAADDRESS == e.DestinationAddress.ToString());
            if(index >-1)
            {
                Object obj = e.Value.TypedValue;
                // A read command accepts only responses to its requests. Any command containing
                // "l" (such as "listen") accepts value writes from other devices.
                if ((Command.ToLower().Contains("read") && e.EventType == GroupEventType.ValueResponse) || (Command.ToLower().Contains("l") && e.EventType == GroupEventType.ValueWrite))
                {
                    if (obj != null)
                    {
                        // Reversal makes BitConverter, on a little-endian host, treat the first
                        // received byte as most significant. For example, received 0x01 0x02
                        // becomes 0x02 0x01, and ToUInt16 yields 0x0102 = 258.
                        if (e.Value.Value.Length > 1)
                            Array.Reverse(e.Value.Value);
                        // obj is set again below only when the payload fits the datatype; otherwise
                        // the tag is left as it was.
                        obj = null;
                        // Cases are grouped by required payload length and by signed, unsigned or
                        // float interpretation. A length mismatch sets TaskError 21 or 22, and an
                        // unlisted datatype sets 23.
                        switch (TagList[index].DATATYPE)
                        {
                            case 1:
                            case 2:
                            case 3:
                            case 4:
                            case 5:
                            case 17:
                            case 18:
                            case 20:
                            case 21:
                            case 25:
                            case 26:
                            case 31:
                            case 236:
                            case 238:
                                if (e.Value.Value.Length == 1)
                                    obj = e.Value.Value[0];
                                else
                                    TaskError = 21;
                                break;
                            case 6:
                                if (e.Value.Value.Length == 1)
                                {
                                    // A single byte is read as two's complement, so 200 becomes
                                    // 200 - 256 = -56.
                                    if (e.Value.Value[0] > 127)
                                        obj = e.Value.Value[0] - 256;
                                    else
                                        obj = e.Value.Value[0];
                                }
                                else
                                    TaskError = 22;
                                break;
                            case 7:
                            case 22:
                            case 23:
                            case 200:
                            case 201:
                            case 202:
                            case 204:
                            case 207:
                            case 211:
                            case 234:
                            case 237:
                            case 239:
                                if (e.Value.Value.Length == 2)
                                {
                                    obj = BitConverter.ToUInt16(e.Value.Value);
                                }
                                else
                                    TaskError = 22;
                                break;
                            case 8:
                                if (e.Value.Value.Length == 2)
                                {
                                    obj = BitConverter.ToInt16(e.Value.Value);
                                }
                                else
                                    TaskError = 22;
                                break;
                            case 9:
                                if (e.Value.Value.Length == 2)
                                {
                                    // After the reversal, bytes[1] holds the first received byte,
                                    // which is the layout bytes2float expects.
                                    obj = bytes2float(e.Value.Value);
                                }
                                else
                                    TaskError = 22;
                                break;
                            case 10:
                            case 11:
                            case 30:
                            case 203:
                            case 205:
                            case 206:
                            case 209:
                            case 223:
                            case 225:
                            case 232:
                            case 240:
                                if (e.Value.Value.Length == 3)
                                {
                                    // After the reversal the three bytes are least significant
                                    // first, so padding a zero at the top gives the right value.
                                    // Received 0x01 0x00 0x00 becomes 00 00 01 00, which is 65536.
                                    var tempDt10 = new byte[4];
                                    Array.Copy(e.Value.Value, tempDt10, 3);
                                    obj = BitConverter.ToUInt32(tempDt10);
                                    
                                }
                                else
                                    TaskError = 22;
                                break;
                            case 12:
                            case 27:
                            case 210:
                            case 214:
                            case 220:
                            case 231:
                            case 241:
                                if (e.Value.Value.Length == 4)
                                {
                                    obj = BitConverter.ToUInt32(e.Value.Value);
                                }
                                else
                                    TaskError = 22;
                                break;
                            case 13:
                            case 15:
                                if (e.Value.Value.Length == 4)
                                {
                                    obj = BitConverter.ToInt32(e.Value.Value);
                                }
                                else
                                    TaskError = 22;
                                break;
                            case 14:
                                if (e.Value.Value.Length == 4)
                                {
                                    obj = BitConverter.ToSingle(e.Value.Value);
                                }
                                else
                                    TaskError = 22;
                                break;
                            case 215:
                            case 216:
                            case 218:
                                if (e.Value.Value.Length == 5)
                                {
                                    // Same padding as above: the five reversed bytes become the
                                    // low bytes of a 64-bit value.
                                    var tempDt215 = new byte[8];
                                    Array.Copy(e.Value.Value, tempDt215, 5);
                                    obj = BitConverter.ToUInt64(tempDt215);
                                }
                                else
                                    TaskError = 22;
                                break;
                            case 212:
                            case 219:
                            case 221:
                            case 222:
                            case 224:
                            case 229:
                            case 235:
                                if (e.Value.Value.Length == 6)
                                {
                                    // Six bytes are padded to eight in the same way.
                                    var tempDt212 = new byte[8];
                                    Array.Copy(e.Value.Value, tempDt212, 6);
                                    obj = BitConverter.ToUInt64(tempDt212);
                                }
                                else
                                    TaskError = 22;
                                break;
                            case 213:
                            case 230:
                                if (e.Value.Value.Length == 8)
                                {
                                    obj = BitConverter.ToUInt64(e.Value.Value);
                                }
                                else
                                    TaskError = 22;
                                break;
                            case 19:
                                if (e.Value.Value.Length == 8)
                                {
                                    obj = BitConverter.ToUInt64(e.Value.Value);
                                }
                                else
                                    TaskError = 22;
                                break;
                            case 29:
                                if (e.Value.Value.Length == 8)
                                {
                                    obj = BitConverter.ToInt64(e.Value.Value);
                                }
                                else
                                    TaskError = 22;
                                break;
                            default:
                                TaskError = 23;
                                break;
                        }

                        // Numeric tags get raw / DIV + ADD. For example, raw 250 with DIV 10 and
                        // ADD -5 stores 20. String tags receive the raw number as text without
                        // scaling.
                        if (obj != null && TagList[index].TAGTYPE != "string")
                        {
                            obj = Convert.ToDouble(obj) / TagList[index].DIV + TagList[index].ADD;
                        }
                        else if (obj != null)
                        {
                            obj = obj.ToString();
                        }
                        Int32 tagIndex;
                        // The index tag is read at message time. If the read fails, tmp stays null
                        // and Convert.ToInt32(null) gives 0.
                        if (TagList[index].INDEXTAG != "")
                        {
                            Object tmp = null;
                            TagBuffer.ReadValue(out errorCode, TagList[index].INDEXTAG, 0, out tmp);
                            tagIndex = Convert.ToInt32(tmp);
                        }
                        else
                        {
                            tagIndex = TagList[index].INDEX;
                        }
                        if (obj != null)
                            TagBuffer.WriteValue(out errorCode, TagList[index].NAME, obj, tagIndex);
                        // Counts every accepted message, including ones that failed to decode and
                        // wrote nothing.
                        compl++;
                    }
                    else
                    {
                        TaskError = 20;
                        compl++;
                    }
                }
            }
            TagBuffer.WriteValueI(out errorCode, complTagi, compl);
        }

        /// <summary>
        /// Decodes a 2-byte value laid out as: sign in bit 7 of bytes[1], exponent in bits 3–6,
        /// mantissa bits 8–10 in bits 0–2, and the low mantissa byte in bytes[0]. The result is
        /// mantissa × 2^exponent. For example, bytes[1]=0x0C and bytes[0]=0x1A give exponent 1 and
        /// mantissa 1024+26=1050, so 2100. Any other length returns 0.
        /// </summary>
        double bytes2float(Byte[] bytes)
        {
            int intExp = 0;
            int intMan = 0;
            if (bytes.Length == 2)
            {
                for (int i = 0; i < 4; i++)
                    if (getbit(bytes[1], i + 3))
                        intExp |= 1 << i;

                for (int i = 0; i < 8; i++)
                    if (getbit(bytes[0], i))
                        intMan |= (1 << i);

                for (int i = 8; i < 11; i++)
                    if (getbit(bytes[1], i - 8))
                        intMan |= (1 << i);

                // The sign bit becomes mantissa bit 11, making a 12-bit two's-complement number.
                // Anything above 2047 is then shifted down by 4096, so 0xFFF becomes -1.
                if (getbit(bytes[1], 7))
                    intMan |= (1 << 11);

                if (intMan > 2047)
                    intMan -= 4096;


                return intMan * Math.Pow(2, intExp);
            }
            else
            {
                return (0);
            }
        }

        /// <summary>
        /// True when bit numb (0 = least significant) of byt is set.
        /// </summary>
        Boolean getbit(Byte byt, Int32 numb)
        {
            return (byt & (1 << numb)) != 0;
        }

        /// <summary>
        /// Inverse of bytes2float. It halves val until it fits the signed 12-bit range -2048..2047,
        /// counting the halvings as the exponent. For example, 2100 gives exponent 1 and mantissa
        /// 1050, so bytes[1]=0x0C and bytes[0]=0x1A; Exec then reverses them for sending.
        /// </summary>
        Byte[] float2bytes(Double val)
        {
            Byte[] bytes = new Byte[2];

            int intExp = 0;

            while (val > 2047 || val < -2048)
            {
                intExp++;
                val = val / 2;
            }

            // Convert.ToInt16 rounds to the nearest integer, ties to even. A negative value keeps
            // its two's-complement bits, so bit 11 carries the sign.
            Int16 intMan = Convert.ToInt16(val);

            if ((intMan & (1 << 11)) != 0)
                bytes[1] = (byte)(bytes[1] + (1 << 7));

            // Only exponent bits 0–3 are stored, so an exponent of 16 or more, reached above about
            // 2047 × 2^15, is not represented.
            if ((intExp & (1 << 3)) != 0)
                bytes[1] = (byte)(bytes[1] + (1 << 6));

            if ((intExp & (1 << 2)) != 0)
                bytes[1] = (byte)(bytes[1] + (1 << 5));

            if ((intExp & (1 << 1)) != 0)
                bytes[1] = (byte)(bytes[1] + (1 << 4));

            if ((intExp & (1 << 0)) != 0)
                bytes[1] = (byte)(bytes[1] + (1 << 3));

            if ((intMan & (1 << 10)) != 0)
                bytes[1] = (byte)(bytes[1] + (1 << 2));

            if ((intMan & (1 << 9)) != 0)
                bytes[1] = (byte)(bytes[1] + (1 << 1));

            if ((intMan & (1 << 8)) != 0)
                bytes[1] = (byte)(bytes[1] + (1 << 0));

            if ((intMan & (1 << 7)) != 0)
                bytes[0] = (byte)(bytes[0] + (1 << 7));

            if ((intMan & (1 << 6)) != 0)
                bytes[0] = (byte)(bytes[0] + (1 << 6));

            if ((intMan & (1 << 5)) != 0)
                bytes[0] = (byte)(bytes[0] + (1 << 5));

            if ((intMan & (1 << 4)) != 0)
                bytes[0] = (byte)(bytes[0] + (1 << 4));

            if ((intMan & (1 << 3)) != 0)
                bytes[0] = (byte)(bytes[0] + (1 << 3));

            if ((intMan & (1 << 2)) != 0)
                bytes[0] = (byte)(bytes[0] + (1 << 2));

            if ((intMan & (1 << 1)) != 0)
                bytes[0] = (byte)(bytes[0] + (1 << 1));

            if ((intMan & (1 << 0)) != 0)
                bytes[0] = (byte)(bytes[0] + (1 << 0));

            return (bytes);
        }

        /// <summary>
        /// Runs forever on the Init thread. Each change of the exec tag triggers exactly one bus
        /// cycle, followed by writes to the error and completion tags.
        /// </summary>
        private void Exec()
        {
            Object tmp = null;
            Object TagValue = null;
            Object indexValue = null;
            while (true)
            {
                // Sets the polling rate: changes to the exec tag are noticed within about 100 ms,
                // and a change that reverts within one poll is missed.
                Thread.Sleep(100);
                //Читаем comp
                TagBuffer.ReadValueI(out errorCode, execTagi, out tmp);
                // Any difference triggers a cycle, not only an increment, so setting the tag back
                // to an earlier value also runs one.
                if (errorCode == 0 && exec != Convert.ToInt32(tmp))
                {
                    TaskError = 0;
                    Console.WriteLine(TaskName + " Exec - Connected=" + busConnected.ToString());
                    // busConnected is static and follows the connection-state event, so a dropped
                    // link makes the next cycle rebuild the bus.
                    if (!busConnected)
                        Connect();
                    if (Command.ToLower().Contains("listen") || Command.ToLower().Contains("read"))
                    {
                        // busReceiveOn differs from bus when another Connect has replaced the
                        // shared bus, so the handler is attached again.
                        if (!busReceive || busReceiveOn != bus)
                            busReceive = BusReceive();
                    }
                    if (Command.ToLower() == "write" && bus != null)
                    {
                        // Payload size in bits. A size of 8 or less is sent as a single byte with
                        // that bit width; larger sizes send the byte array reversed into
                        // most-significant-first order.
                        int dt = 1;
                        foreach (myTags obj in TagList)
                        {
                            int tagIndex = 0;
                            if (obj.INDEXTAG != "")
                            {
                                // If the index tag cannot be read, the index stays 0.
                                TagBuffer.ReadValue(out errorCode, obj.INDEXTAG, 0, out indexValue);
                                if (errorCode == 0)
                                    tagIndex = Convert.ToInt32(indexValue);
                            }
                            else
                            {
                                tagIndex = obj.INDEX;
                            }
                            TagBuffer.ReadValue(out errorCode, obj.NAME, tagIndex, out TagValue);
                            Byte[] objBytes;
                            try
                            {
                                switch (obj.DATATYPE)
                                {
                                    case 1:
                                        // Sending inverts the receive scaling: (value - ADD) *
                                        // DIV. For example, 20 with ADD -5 and DIV 10 gives 250.
                                        // Convert.ToByte rounds, and it throws OverflowException
                                        // outside 0..255, which the catch turns into TaskError 25.
                                        // Only the low byte of the Int16 is sent.
                                        objBytes = BitConverter.GetBytes((Int16)Convert.ToByte(((Convert.ToDouble(TagValue) - obj.ADD) * obj.DIV)));
                                        dt = 1;
                                        break;
                                    case 2:
                                        objBytes = BitConverter.GetBytes((Int16)Convert.ToByte(((Convert.ToDouble(TagValue) - obj.ADD) * obj.DIV)));
                                        dt = 2;
                                        break;
                                    case 3:
                                        objBytes = BitConverter.GetBytes((Int16)Convert.ToByte(((Convert.ToDouble(TagValue) - obj.ADD) * obj.DIV)));
                                        dt = 4;
                                        break;
                                    case 4:
                                    case 5:
                                    case 17:
                                    case 18:
                                    case 20:
                                    case 21:
                                    case 25:
                                    case 26:
                                    case 31:
                                    case 236:
                                    case 238:
                                        objBytes = BitConverter.GetBytes((Int16)Convert.ToByte(((Convert.ToDouble(TagValue) - obj.ADD) * obj.DIV)));
                                        dt = 8;
                                        break;
                                    case 6:
                                        // Convert.ToSByte accepts -128..127. The Int16 low byte
                                        // carries the two's-complement bits, so -56 is sent as
                                        // 200.
                                        objBytes = BitConverter.GetBytes((Int16)Convert.ToSByte(((Convert.ToDouble(TagValue) - obj.ADD) * obj.DIV)));
                                        dt = 8;
                                        break;
                                    case 7:
                                    case 22:
                                    case 23:
                                    case 200:
                                    case 201:
                                    case 202:
                                    case 204:
                                    case 207:
                                    case 211:
                                    case 234:
                                    case 237:
                                    case 239:
                                        objBytes = BitConverter.GetBytes(Convert.ToUInt16(((Convert.ToDouble(TagValue) - obj.ADD) * obj.DIV)));
                                        dt = 16;
                                        break;
                                    case 8:
                                        objBytes = BitConverter.GetBytes(Convert.ToInt16(((Convert.ToDouble(TagValue) - obj.ADD) * obj.DIV)));
                                        dt = 16;
                                        break;
                                    case 9:
                                        objBytes = float2bytes(((Convert.ToDouble(TagValue) - obj.ADD) * obj.DIV));
                                        dt = 16;
                                        break;
                                    case 10:
                                    case 11:
                                    case 30:
                                    case 203:
                                    case 205:
                                    case 206:
                                    case 209:
                                    case 223:
                                    case 225:
                                    case 232:
                                    case 240:
                                        // Keeps the low three bytes of the little-endian UInt32;
                                        // the reversal below puts them most significant first.
                                        // 65536 becomes 00 00 01, then 01 00 00. Bits above 24 are
                                        // dropped.
                                        Byte[] tmpDt10 = BitConverter.GetBytes(Convert.ToUInt32(((Convert.ToDouble(TagValue) - obj.ADD) * obj.DIV)));
                                        objBytes = new Byte[3];
                                        Array.Copy(tmpDt10, 0, objBytes, 0, 3);
                                        dt = 24;
                                        break;
                                    case 12:
                                    case 27:
                                    case 210:
                                    case 214:
                                    case 220:
                                    case 231:
                                    case 241:
                                        objBytes = BitConverter.GetBytes(Convert.ToUInt32(((Convert.ToDouble(TagValue) - obj.ADD) * obj.DIV)));
                                        dt = 32;
                                        break;
                                    case 13:
                                    case 15:
                                        objBytes = BitConverter.GetBytes(Convert.ToInt32(((Convert.ToDouble(TagValue) - obj.ADD) * obj.DIV)));
                                        dt = 32;
                                        break;
                                    case 14:
                                        objBytes = BitConverter.GetBytes(Convert.ToSingle(((Convert.ToDouble(TagValue) - obj.ADD) * obj.DIV)));
                                        dt = 32;
                                        break;
                                    case 215:
                                    case 216:
                                    case 218:
                                        // As for three bytes: the low five bytes of the 64-bit
                                        // value are kept, and higher bits are dropped.
                                        Byte[] tmpDt215 = BitConverter.GetBytes(Convert.ToUInt64(((Convert.ToDouble(TagValue) - obj.ADD) * obj.DIV)));
                                        objBytes = new Byte[5];
                                        Array.Copy(tmpDt215, 0, objBytes, 0, 5);
                                        dt = 40;
                                        break;
                                    case 212:
                                    case 219:
                                    case 221:
                                    case 222:
                                    case 224:
                                    case 229:
                                    case 235:
                                        Byte[] tmpDt212 = BitConverter.GetBytes(Convert.ToUInt64(((Convert.ToDouble(TagValue) - obj.ADD) * obj.DIV)));
                                        objBytes = new Byte[6];
                                        Array.Copy(tmpDt212, 0, objBytes, 0, 6);
                                        dt = 48;
                                        break;
                                    case 213:
                                    case 230:
                                        objBytes = BitConverter.GetBytes(Convert.ToUInt64(((Convert.ToDouble(TagValue) - obj.ADD) * obj.DIV)));
                                        dt = 64;
                                        break;
                                    case 19:
                                        objBytes = BitConverter.GetBytes(Convert.ToUInt64(((Convert.ToDouble(TagValue) - obj.ADD) * obj.DIV)));
                                        dt = 64;
                                        break;
                                    case 29:
                                        objBytes = BitConverter.GetBytes(Convert.ToInt64(((Convert.ToDouble(TagValue) - obj.ADD) * obj.DIV)));
                                        dt = 64;
                                        break;
                                    default:
                                        objBytes = new Byte[0];
                                        TaskError = 24;
                                        break;
                                }

                                // Mirrors the reversal in the message handler, so a value written
                                // and read back with the same DIV and ADD comes out as it went in.
                                if (dt > 8)
                                    Array.Reverse(objBytes);
                            }
                            catch (Exception)
                            {
                                TaskError = 25;
                                objBytes = new Byte[0];
                            }

                            // TaskError is not reset for each tag, so after the first failing tag
                            // in a cycle none of the following tags are sent.
                            if (TaskError == 0)
                            {
                                try
                                {
                                    GroupValue res = new GroupValue(objBytes);

                                    // The array form built above is replaced by a byte plus bit
                                    // width; objBytes[0] is the low byte of the converted value.
                                    if (dt <= 8)
                                        res = new GroupValue(objBytes[0], dt);

                                    // GroupAddress.Parse throws on malformed address text, and
                                    // that or a failed send is reported as TaskError 26.
                                    bus.WriteGroupValue(GroupAddress.Parse(obj.DATAADDRESS), res, (MessagePriority)priority);
                                }
                                catch
                                {
                                    TaskError = 26; 
                                }
                            }
                        }
                    }
                    // Requests go out with High priority regardless of the configured priority.
                    // Values come back later as responses through BusOnGroupMessageReceived, not
                    // in this loop, and a failing address sets 27 without stopping the remaining
                    // requests.
                    if (Command.ToLower().Contains("read") && bus != null)
                    {
                        foreach (myTags obj in TagList)
                        {
                            try
                            {
                                bus.RequestGroupValue(GroupAddress.Parse(obj.DATAADDRESS), MessagePriority.High);
                            }
                            catch
                            {
                                TaskError = 27;
                            }
                        }
                    }

                    //Пишем выполнен
                    Console.WriteLine(TaskName + " выполнен ");
                    if(TaskError != 0)
						Console.Write($"с ошибкой {TaskError}");

					// The exec value is recorded only after the cycle, so a change made during the
					// cycle is picked up on the next poll.
					exec = Convert.ToInt32(tmp);
                    TagBuffer.WriteValueI(out errorCode, errTagi, TaskError);
                    compl++;
                    // The message handler also increments compl, so the completion tag counts both
                    // cycles and accepted incoming messages.
                    TagBuffer.WriteValueI(out errorCode, complTagi, compl);
                }
            }
        }

        /// <summary>
        /// One data mapping: NAME and INDEX or INDEXTAG locate the buffer tag, and DATAADDRESS is
        /// the group address text. DIV and ADD scale the value, TAGTYPE "string" bypasses scaling
        /// on receive, and DATATYPE picks the byte layout in both directions.
        /// </summary>
        private struct myTags
        {
            private myTags(string Name, int Index, string IndexTag, string DataAddress, double Add, double Div, string TagType, int DataType)
            {
                NAME = Name;
                INDEX = Index;
                INDEXTAG = IndexTag;
                DATAADDRESS = DataAddress;
                ADD = Add;
                DIV = Div;
                TAGTYPE = TagType;
                DATATYPE = DataType;
            }
            public string NAME { get; set; }
            public int INDEX { get; set; }
            public string INDEXTAG { get; set; }
            public string DATAADDRESS { get; set; }
            public double ADD { get; set; }
            public double DIV { get; set; }
            public string TAGTYPE { get; set; }
            public int DATATYPE { get; set; }
        }
    }
}
