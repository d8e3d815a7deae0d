/*
 * Runs a Modbus TCP master task that moves values between tags in a DataCollector buffer and one
 * remote device. Init reads an XML configuration into fields and a list of tag-to-address
 * mappings, then, when nothing is missing, hands control to Exec, which polls an exec tag every
 * 100 ms and runs one request each time that tag changes. Each request method opens a new socket
 * with connect, builds a frame with CreateReadHeader or CreateWriteHeader, exchanges it through
 * WriteSyncData, maps data to or from tags using each entry's address, div and add, and closes
 * with disconnect. MinDataAddress and MaxDataAddress set the span of every request, errorCode
 * carries the latest status, and a completion counter is written after each request.
 */
using DataCollector;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace ModbusTCPMaster
{
    /// <summary>
    /// One instance serves one configured task; because Init ends in the endless Exec loop, the
    /// thread that calls Init stays inside this object for as long as the task runs.
    /// </summary>
    public class IO
    {
        /// <summary>
        /// Holds one entry per data node, in configuration order. Reads look up an entry with
        /// FindIndex by DATAADDRESS, so if two entries share an address only the first gets the
        /// value; writes visit every entry.
        /// </summary>
        List<myTags> TagList = new List<myTags>();
        /// <summary>
        /// When the ipaddress text holds a tag reference, IPTag names the tag. The index comes
        /// either from a tag named in IPTagindexTag or from the fixed IPTagindex. Example:
        /// "$Addr[$Idx]" gives IPTag "Addr" and IPTagindexTag "Idx", and "$Addr[3]" gives IPTag
        /// "Addr" and IPTagindex 3. The unit fields follow the same pattern. An empty IPTag keeps
        /// the fixed ip field.
        /// </summary>
        string IPTag = "", IPTagindexTag = "", unitAddressTag = "", unitAddressTagindexTag = "";
        int IPTagindex = 0, unitAddressTagindex = 0;
        /// <summary>
        /// Every tag read and write in this class goes through this buffer.
        /// </summary>
        private DataCollector.Buffer TagBuffer = new DataCollector.Buffer();
        /// <summary>
        /// Maps one data node to one Modbus address, with the element index and the scaling used in
        /// both directions.
        /// </summary>
        private struct myTags
        {
            private myTags(string Name, int Index, string IndexTag, ushort DataAddress, double Add, double Div, string TagType)
            {
                NAME = Name;
                INDEX = Index;
                INDEXTAG= IndexTag;
                DATAADDRESS = DataAddress;
                ADD = Add;
                DIV = Div;
                TAGTYPE = TagType;
            }
            public string NAME { get; set; }
            public int INDEX { get; set; }
            /// <summary>
            /// When not empty, this names a tag that is read at element 0 on every transfer to get
            /// the element index, and INDEX is then ignored.
            /// </summary>
            public string INDEXTAG { get; set; }
            /// <summary>
            /// For 32-bit commands this is the first of the two registers the value occupies.
            /// </summary>
            public UInt16 DATAADDRESS { get; set; }
            /// <summary>
            /// Reads compute raw / DIV + ADD and writes compute (value - ADD) * DIV, so the two
            /// undo each other. Example with DIV 10 and ADD 0: raw 235 reads as 23.5, and writing
            /// 23.5 sends 235. A coil read adds ADD to 0 or 1 and does not apply DIV.
            /// </summary>
            public double ADD { get; set; }
            public double DIV { get; set; }
            /// <summary>
            /// Init fills this from the tagType out-value of its last ReadTag call, the error tag,
            /// so every entry gets the same text.
            /// </summary>
            public string TAGTYPE { get; set; }
        }

        /// <summary>
        /// These are the index out-values from Init's ReadTag calls. Exec passes them to ReadValueI
        /// and WriteValueI so that it can reach the exec, completion and error tags without their
        /// names.
        /// </summary>
        int execTagi, complTagi, errTagi;
        /// <summary>
        /// Shared status that buffer calls, the request methods and WriteSyncData all overwrite.
        /// Exec stores the request method's return value here and copies it into the error tag.
        /// </summary>
        int errorCode; 
        /// <summary>
        /// exec holds the last exec value that was seen, and a request runs when the tag differs
        /// from it. compl is the running count that is written to the completion tag.
        /// </summary>
        int exec, compl;
        string TaskName;
        /// <summary>
        /// Stays 0 only when every required node is present. Each missing node overwrites the
        /// value, so the last one checked wins: with both name and timeout missing, the result is
        /// 104.
        /// </summary>
        int TaskError;

        #region Modbus Variables
        //Modbus  
        public delegate void ExceptionData(ushort id, byte unit, byte function, byte exception);
        public delegate void ResponseData(ushort id, byte unit, byte function, byte[] data);
        public event ResponseData OnResponseData;
        /// <summary>
        /// Raised by CallException with the transaction id, unit, function and exception code.
        /// </summary>
        public event ExceptionData OnException;

        #endregion

        /* Variables */
        private string ip = "127.0.0.1";
        private string ipTag = "";
        private string ipTagindexTag= "";
        private int ipTagindex = 0;      
        /// <summary>
        /// Used as-is when the port node is missing, and reset to 502 when its text is not a
        /// number.
        /// </summary>
        private UInt16 port = 502;        
        /// <summary>
        /// Milliseconds. connect applies this value as both the send timeout and the receive
        /// timeout of the socket.
        /// </summary>
        private UInt16 timeout = 1000;
        /// <summary>
        /// Exec passes this field to every request and nothing here assigns it, so every frame
        /// carries transaction id 0.
        /// </summary>
        private UInt16 id = 0;
        byte unitAddress;
        /// <summary>
        /// Text such as "3x", "4xu", "3xf", "16xds" or "5x". The part before 'x' is the function
        /// code. After it, 'u' means unsigned, 'd' means 32-bit integer, 'f' means 32-bit float,
        /// and 's' means the high word comes first.
        /// </summary>
        string MBCommand;
        /// <summary>
        /// Init swaps both '.' and ',' in div and add for this character so that double.TryParse
        /// under the current culture accepts either form. Example: "0.5" becomes "0,5" where the
        /// separator is a comma.
        /// </summary>
        char decSeparator = CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator[0];
        /// <summary>
        /// Reused for every reply. A reply must fit in 2048 bytes, because receiving stops when the
        /// buffer is full.
        /// </summary>
        byte[] tcpBuffer = new byte[2048];
        /// <summary>
        /// The lowest and highest address among the data nodes. Every request starts at
        /// MinDataAddress, and its count is derived from the difference between the two.
        /// </summary>
        UInt16 MinDataAddress, MaxDataAddress;
        /* Modbus function codes */
        const byte fctReadCoil = 1;
        /// <summary>
        /// Modbus function codes. Exec passes the command's numeric prefix directly as the function
        /// byte, and these values are compared against it.
        /// </summary>
        const byte fctReadDiscreteInputs = 2;
        const byte fctReadHoldingRegister = 3;
        const byte fctReadInputRegister = 4;
        const byte fctWriteSingleCoil = 5;
        const byte fctWriteSingleRegister = 6;
        const byte fctWriteMultipleCoils = 15;
        const byte fctWriteMultipleRegister = 16;
        const byte fctReadWriteMultipleRegister = 23;

        /* Exception offset */
        public const byte excIllegalFunction = 0x01;
        /// <summary>
        /// Exception codes 1 to 10 are the ones a device returns. The codes 253 to 255 are set
        /// locally for no connection, lost connection and timeout.
        /// </summary>
        public const byte excIllegalDataAdr = 0x02;
        public const byte excIllegalDataVal = 0x03;
        public const byte excSlaveDeviceFailure = 0x04;
        public const byte excAck = 0x05;
        public const byte excSlaveIsBusy = 0x06;
        public const byte excGatePathUnavailable = 0x0A;
        public const byte excExceptionNotConnected = 253;
        public const byte excExceptionConnectionLost = 254;
        public const byte excExceptionTimeout = 255;

        /// <summary>
        /// A device reports an exception by adding 128 to the function code, and WriteSyncData
        /// tests for a value above this.
        /// </summary>
        const byte excExceptionOffset = 128;       /* Offset for response code */
        /// <summary>
        /// connect returns this value when it fails, and each request method passes it on when
        /// connect does not return 0.
        /// </summary>
        const byte excSendFailt = 100;             /* Send faild*/

        /* TCPClient */
        Socket tcpClient;
        /// <summary>
        /// Static, so one flag is shared by every IO instance. connect sets it to match the outcome
        /// of its last attempt.
        /// </summary>
        static bool ClientConnected;

        /// <summary>
        /// Receives the data bytes of the latest read reply from WriteSyncData, or null when the
        /// exchange failed.
        /// </summary>
        byte[] values;

        /// <summary>
        /// Loads the current exec and completion values, so that the first loop reacts only to a
        /// later change and the count continues from where it stands. It then parses the
        /// configuration. With no configuration error it calls Exec and never returns; otherwise it
        /// writes TaskError into the error tag.
        /// </summary>
        public void Init(string ComplTagName, string ExecTagName,string ErrorTagName, XmlDocument Parameters)
        {
            object exec_tagValc;
            string tagType;
            int size, quality, alrstatus; 
            DateTime timeStamp;
            // The value is cast to int only when errorCode is 0, so the exec tag must hold an int.
            TagBuffer.ReadTag(out errorCode, ExecTagName, 0, out exec_tagValc, out tagType, out execTagi, out size, out quality, out alrstatus, out timeStamp);
            if (errorCode == 0) exec = (int)exec_tagValc;
            object compl_tagValc;
            TagBuffer.ReadTag(out errorCode, ComplTagName, 0, out compl_tagValc, out tagType,out complTagi, out size, out quality, out alrstatus, out timeStamp);
            if (errorCode == 0) compl = (int)compl_tagValc;
            // The error tag is read only to obtain errTagi; its value is not used.
            TagBuffer.ReadTag(out errorCode, ErrorTagName, 0, out object error_tagValc,out tagType,out errTagi,out size, out quality, out alrstatus, out timeStamp);
            Console.WriteLine("Init ModbusTCPMaster");
            XmlElement root = Parameters.DocumentElement;
            if (root != null)
            {
                string ss = "";
                XmlNode node = root.SelectSingleNode("name");
                if (node != null)
                {
                    TaskName = node.InnerText;
                }
                else
                {
                    TaskError = 100;
                }
                node = root.SelectSingleNode("port");
                if (node != null)
                {
                    int i;
                    // TryParse only checks that the text is numeric. Convert.ToUInt16 then throws
                    // for numbers outside 0..65535, such as "70000", and that exception leaves
                    // Init.
                    if (Int32.TryParse(node.InnerText, out i))
                    {
                        port = Convert.ToUInt16(node.InnerText);
                    }
                    else
                    {
                        port = 502;
                    }
                }
                else
                {
                    TaskError = 101;
                }
                node = root.SelectSingleNode("ipaddress");
                if (node != null)
                {
                    ss = node.InnerText;
                    // A '$' marks a tag reference instead of a fixed host. The part after '[' is
                    // either an index tag (it contains '$') or a numeric index.
                    if (ss.Contains("$"))
                    {
                        string[] s = ss.Split('[');
                        IPTag = s[0].Replace("$", "");
                        if (s.Length > 1)
                        {
                            if (s[1].Contains("$"))
                            {
                                IPTagindexTag = s[1].Replace("]", "");
                                IPTagindexTag = IPTagindexTag.Replace("$", "");
                            }
                            else IPTagindex = Convert.ToInt32(s[1].Replace("]", ""));
                        }
                    }
                    else ip = ss;
                }
                else
                {
                    TaskError = 102;
                }
                node = root.SelectSingleNode("unit");
                if (node != null)
                {
                    ss = node.InnerText;
                    if (ss.Contains("$"))
                    {
                        string[] s = ss.Split('[');
                        unitAddressTag = s[0].Replace("$", "");
                        if (s.Length > 1)
                        {
                            if (s[1].Contains("$"))
                            {
                                unitAddressTagindexTag = s[1].Replace("]", "");
                                unitAddressTagindexTag = unitAddressTagindexTag.Replace("$", "");
                            }
                            else unitAddressTagindex = Convert.ToInt32(s[1].Replace("]", ""));
                        }
                    }
                    else unitAddress = Convert.ToByte(ss);                   
                }
                else
                {
                    TaskError = 103;
                }
                node = root.SelectSingleNode("timeout");
                if (node != null)
                {
                    // Unlike port, this is converted without a TryParse check, so text that is not
                    // a number throws.
                    timeout = Convert.ToUInt16(node.InnerText);
                }
                else
                {
                    TaskError = 104;
                }
                node = root.SelectSingleNode("command");
                if (node != null)
                {
                    MBCommand = node.InnerText;
                }
                else
                {
                    TaskError = 105;
                }
                XmlNodeList data = root?.SelectNodes("data");
                // Counts only the first address seen, so that Min and Max start from a real
                // address instead of 0. Example: addresses 10, 4 and 7 give Min 4 and Max 10.
                int addressSeen = 0;
                // These values are declared outside the loop, so a data node that lacks a child
                // keeps the previous node's value. A node without div, for example, reuses the div
                // of the node before it.
                string tag = "";
                int tagIndex = 0;
                string tagIndexTag = "";
                UInt16 address = 0;
                double add = 0;
                double div = 1;
                foreach (XmlNode node_ in data)
                {
                    node = node_.SelectSingleNode("tag");
                    if (node != null)
                    {
                        // Parsed the same way as ipaddress, except that the leading '$' is
                        // optional because it is simply stripped.
                        string[] sstag = node.InnerText.Split('[');
                        tag = sstag[0].Replace("$", "");
                        tagIndex = 0;
                        tagIndexTag = "";
                        if (sstag.Length > 1)
                        {
                            if (sstag[1].Contains("$"))
                            {
                                tagIndexTag = sstag[1].Replace("]", "");
                                tagIndexTag = tagIndexTag.Replace("$", "");
                            }
                            else tagIndex = Convert.ToInt32(sstag[1].Replace("]", ""));
                        }
                    }
                    node = node_.SelectSingleNode("address");
                    if (node != null)
                    {
                        address = Convert.ToUInt16(node.InnerText);
                        if (addressSeen == 0)
                        {
                            MinDataAddress = address;
                            MaxDataAddress = address;
                            addressSeen++;
                        }
                        else
                        {
                            if (MinDataAddress > address) { MinDataAddress = address; }
                            if (MaxDataAddress < address) { MaxDataAddress = address; }
                        }
                    }
                    node = node_.SelectSingleNode("div");
                    if (node != null)
                    {
                        // Text that cannot be parsed falls back to a div of 1 instead of keeping
                        // the previous value.
                        if (!double.TryParse(node.InnerText.Replace('.', decSeparator).Replace(',', decSeparator), out div))
                            div = 1;
                    }
                    node = node_.SelectSingleNode("add");
                    if (node != null)
                    {
                        // Text that cannot be parsed falls back to an add of 0.
                        if (!double.TryParse(node.InnerText.Replace('.', decSeparator).Replace(',', decSeparator), out add))
                            add = 0;
                    }
                    myTags newtag = new myTags();
                    {
                        newtag.NAME = tag;
                        newtag.INDEX = tagIndex;
                        newtag.INDEXTAG = tagIndexTag;
                        newtag.DATAADDRESS = address;
                        newtag.DIV = div;
                        newtag.ADD = add;
                        newtag.TAGTYPE = tagType;
                    }
                    ;
                    // The entry is added even when the node has no tag child. In that case its
                    // name is the previous node's name, or "" for the first node.
                    TagList.Add(newtag);
                }
            }
            else
            {
                TaskError = 110;
            }
            if (TaskError == 0)
            {
                Console.WriteLine(TaskName + " готов");
                // Exec loops forever, so Init does not return on this path.
                Exec();
            }
            else
            {
                int err1;
                // The code is written to element 0 of the error tag, and no request is ever
                // started.
                TagBuffer.WriteValue(out err1, ErrorTagName, TaskError, 0);
                Console.WriteLine(TaskName + " ОШИБКА" + TaskError.ToString());
            }
        }
        /// <summary>
        /// Watches the exec tag and runs one Modbus request for each change. It then writes the
        /// request's status to the error tag and increments the completion counter. It never
        /// returns.
        /// </summary>
        private void Exec()
        {
            UInt16 arrlength = 0, regn = 0;
            // Example: "16xf" splits into "16" and "f". cmd[0] selects the function. A command
            // with no 'x' leaves the whole text in cmd[0].
            string[] cmd = MBCommand.Split('x');
            while (true)
            {
                Thread.Sleep(100);
                TagBuffer.ReadValueI(out errorCode, execTagi, out object exec_valo);

                // Any change triggers a request, whether the value goes up or down. A failed read
                // of the exec tag skips this cycle.
                if (errorCode == 0 && exec != (int)exec_valo)
                {
                    // The address is taken from the tag again before every request. The index tag
                    // is read first, then the address tag at that index. When either read fails,
                    // the previous value is kept.
                    if (IPTag != "")
                    {
                        if (IPTagindexTag !="")
                        {
                            TagBuffer.ReadValue(out errorCode, IPTagindexTag, 0, out object ipindex_valo);
                            if (errorCode == 0)
                            {
                                IPTagindex = (int)ipindex_valo;
                            }
                        }
                        TagBuffer.ReadValue(out errorCode, IPTag, IPTagindex, out object ip_valo);
                        if (errorCode == 0)
                        {
                            ip = (string)ip_valo;
                        }
                    }
                    // The unit is refreshed from its tag in the same way as the address, with the
                    // same fallback to the previous value.
                    if (unitAddressTag != "")
                    {
                        if (unitAddressTagindexTag != "")
                        {
                            TagBuffer.ReadValue(out errorCode, unitAddressTagindexTag, 0, out object unitindex_valo);
                            if (errorCode == 0)
                            {
                                unitAddressTagindex = (int)unitindex_valo;
                            }
                        }
                        TagBuffer.ReadValue(out errorCode, unitAddressTag, unitAddressTagindex, out object unit_valo);
                        if (errorCode == 0)
                        {
                            unitAddress = Convert.ToByte(unit_valo);
                        }
                    }

                    if (cmd[0] == "3" || cmd[0] == "4")
                    {
                        if (MBCommand.Contains("d")|| MBCommand.Contains("f"))
                        {
                            // A 32-bit value at MaxDataAddress also occupies the next register, so
                            // one extra register is requested. Example: addresses 100 and 102 with
                            // "3xf" give 102 - 100 + 2 = 4 registers, covering 100..103.
                            regn = (UInt16)(MaxDataAddress - MinDataAddress + 2);
                        }
                        else
                        {
                            // One register per address. Example: addresses 100..105 give 6
                            // registers.
                            regn= (UInt16)(MaxDataAddress- MinDataAddress + 1);
                        }
                        errorCode = ReadRegisters(id, unitAddress, Convert.ToByte(cmd[0]), MinDataAddress, regn);
                    }
                    if (cmd[0] == "1" || cmd[0] == "2")
                    {
                        // For coils the count is in bits: one per address from Min to Max.
                        arrlength= (UInt16)(MaxDataAddress - MinDataAddress + 1);
                        errorCode = ReadCoils(id, unitAddress, Convert.ToByte(cmd[0]), MinDataAddress, arrlength);
                    }
                    if (cmd[0] == "6" || cmd[0] == "16")
                    {
                        // Writes use the same register counts as reads, so the frame has room for
                        // the last 32-bit value.
                        if (MBCommand.Contains("d")|| MBCommand.Contains("f"))
                        {
                            regn= (UInt16)(MaxDataAddress- MinDataAddress + 2);
                        }
                        else
                        {                            
                            regn= (UInt16)(MaxDataAddress - MinDataAddress + 1);
                        }
                        errorCode = WriteRegisters(id, unitAddress, Convert.ToByte(cmd[0]), MinDataAddress, regn);
                    }
                    if (cmd[0] == "5" || cmd[0] == "15")
                    {
                        arrlength= (UInt16)(MaxDataAddress - MinDataAddress + 1);
                        errorCode = WriteCoils(id, unitAddress, Convert.ToByte(cmd[0]), MinDataAddress, arrlength);
                    }
                    // Updating exec only after the request means the next change of the tag starts
                    // the next request.
                    exec = (int)exec_valo;
                    // The third argument is read before the call assigns the out parameter, so the
                    // request's status is what gets written.
                    TagBuffer.WriteValueI(out errorCode, errTagi, errorCode);
                    // The counter advances after every request, whether it succeeded or failed.
                    compl++;
                    TagBuffer.WriteValueI(out errorCode, complTagi, compl);
                }
            }
        }
        /// <summary>
        /// Host names that are not IP literals are resolved by DNS, and the first address returned
        /// is used. The connection wait is fixed at 10 s, independent of the configured timeout.
        /// Returns 0 on success and 100 on timeout or on any exception.
        /// </summary>
        public int connect(string ip, ushort port)
        {
            int ret= 0;
            try
            {
                if (!IPAddress.TryParse(ip, out IPAddress ipAddress))
                {
                    IPHostEntry ipHost = Dns.GetHostEntry(ip);
                    ip = ipHost.AddressList[0].ToString();
                }
                Console.WriteLine(Thread.CurrentThread.Name + " connection " + ip);
                tcpClient = new Socket(IPAddress.Parse(ip).AddressFamily, SocketType.Stream,ProtocolType.Tcp);
                tcpClient.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, timeout);
                tcpClient.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout);
                tcpClient.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Debug, 1);
                var connected = tcpClient.BeginConnect(IPAddress.Parse(ip), port, null, null);
                // On timeout the socket stays in tcpClient. Each request method calls disconnect
                // on this path as well, which closes it.
                var success = connected.AsyncWaitHandle.WaitOne(10 * 1000, true);
                if (success)
                {
                    // EndConnect throws if the attempt finished without connecting, for example
                    // when the connection was refused. The catch below turns that into 100.
                    tcpClient.EndConnect(connected);
                    ClientConnected = true;
                    return ret;
                }
                ClientConnected = false;
                Console.WriteLine(Thread.CurrentThread.Name + " connection Error " + ip);
                ret = excSendFailt;
                return ret;
            }
            catch
            {
                ClientConnected = false;
                Console.WriteLine(Thread.CurrentThread.Name + " connection Error " + ip);
                ret = excSendFailt;
                return ret;
            }
        }
        public void disconnect()
        {
            Dispose();
        }
        ~IO()
        {
            Dispose();
        }
        /// <summary>
        /// The socket is shut down only if it is still connected, and errors from the shutdown are
        /// ignored. It is then always closed and set to null, so the next connect creates a new
        /// socket and a second call here does nothing.
        /// </summary>
        public void Dispose()
        {
            if (tcpClient != null)
            {
                if (tcpClient.Connected)
                {
                    try
                    {
                        tcpClient.Shutdown(SocketShutdown.Both);
                    }
                    catch
                    {
                    }
                }
                tcpClient.Close();
                tcpClient = null;
            }
        }        
        /// <summary>
        /// Does nothing, and does not raise OnException, when there is no socket. For a lost
        /// connection the socket is closed and set to null before the handler runs, so the caller's
        /// later disconnect finds nothing to close.
        /// </summary>
        internal void CallException(ushort id, byte unit, byte function, byte exception)
        {
            ExceptionData handler = OnException;
            if (tcpClient == null)
                return;
            if (exception == excExceptionConnectionLost)
            {
                tcpClient.Close();
                tcpClient = null;
            }
            if (handler != null)
                handler(id, unit, function, exception);
        }      
        /// <summary>
        /// Swaps the two bytes of a 16-bit value. Example: 0x1234 becomes 0x3412.
        /// </summary>
        internal static ushort SwapUInt16(ushort inValue)
        {
            return (ushort)(((inValue & 0xff00) >> 8) |
                                 ((inValue & 0x00ff) << 8));
        }
        /// <summary>
        /// Returns 0, 3 when more than 2000 bits are requested, 100 when connect fails, or 255 when
        /// no data comes back. Every path ends with disconnect.
        /// </summary>
        public int ReadCoils(UInt16 id, byte unit, byte cmd, UInt16 startAddress, UInt16 numInputs)
        {
            int ret = 0;
            if (connect(ip, port) == 0)
            {
                //Length
                if (numInputs > 2000)
                {
                    ret = excIllegalDataVal;
                    disconnect();
                    return ret;
                }
                values = WriteSyncData(CreateReadHeader(id, unit, startAddress, numInputs, cmd), id);
                if (values != null)
                {
                    // Each reply byte carries 8 coils, least significant bit first, and count
                    // follows the bit's address. Example: start 10 and first byte 0b00000101 give
                    // 1 at addresses 10 and 12, and 0 at 11. Padding bits in the last byte map to
                    // addresses above MaxDataAddress, where no entry exists.
                    int count = startAddress;
                    foreach (byte val in values)
                    {
                        for (int i = 0; i < 8; i++)
                        {
                            int tagn = TagList.FindIndex(x => x.DATAADDRESS == count);
                            if (tagn >= 0)
                            {
                                // The bit is converted to 0 or 1 and ADD is added; DIV plays no
                                // part in a coil read.
                                object val_out = Convert.ToInt32((val & (1 << i)) != 0) + TagList[tagn].ADD;
                                int index_out;
                                if (TagList[tagn].INDEXTAG !="")
                                {
                                    TagBuffer.ReadValue(out int error, TagList[tagn].INDEXTAG, 0, out object indexVal_out);
                                    index_out = Convert.ToInt32(indexVal_out);
                                }
                                else
                                {
                                    index_out= TagList[tagn].INDEX;
                                }
                                TagBuffer.WriteValue(out int err, TagList[tagn].NAME, val_out, index_out);
                            }
                            count++;
                        }
                    }
                }
                else ret = excExceptionTimeout;
            }
            else
            {
                ret = excSendFailt;
            }
            disconnect();
            return ret;
        }
        /// <summary>
        /// Builds either a single-coil frame for "5x" or a multiple-coil frame, setting one bit for
        /// each tag whose scaled value is nonzero. It returns the status of the last tag read, or
        /// 255 when the exchange fails, 3 when the limits are exceeded, or 100 when connect fails.
        /// </summary>
        public int WriteCoils(UInt16 id, byte unit,byte cmd, UInt16 startAddress, UInt16 numBits)
        {
            int ret = 0;
            if (connect(ip, port) == 0)
            {
                // Rounds up to whole bytes. Example: 10 bits give 1 byte plus 1 for the remainder,
                // so 2 bytes.
                UInt16 numBytes = Convert.ToUInt16(numBits / 8);
                if (numBits % 8 > 0)
                {
                    numBytes++;
                }
                if (MBCommand=="5x")
                {
                    // A single-coil request carries a 2-byte value, FF 00 for on and 00 00 for
                    // off, whatever the address span is.
                    numBytes = 2;
                }
                if (numBytes >250 || numBits>2000)
                {
                    CallException(id, unit, fctWriteMultipleCoils, excIllegalDataVal);
                    ret = excIllegalDataVal;
                    disconnect();
                    return ret;
                }
                byte[] write_data = CreateWriteHeader(id, unit, startAddress, numBits, numBytes, cmd);
                int index = 0, ndx = 0, ndx2 = 0;
                int offset = 10;
                // For function 15 the header includes the quantity and byte-count fields, so the
                // coil data starts at byte 13 instead of 10.
                if (MBCommand.Contains("15")) offset = 13;
                byte[] tag_bytes = new byte[numBytes];
                for(int j=0;j< TagList.Count; j++)
                {
                    int index_out;
                    if (TagList[j].INDEXTAG != "")
                    {
                        TagBuffer.ReadValue(out ret, TagList[j].INDEXTAG, 0, out object indexVal_out);
                        index_out = Convert.ToInt32(indexVal_out);
                    }
                    else
                    {
                        index_out = TagList[j].INDEX;
                    }
                    TagBuffer.ReadValue(out ret, TagList[j].NAME, index_out, out object tag_val);
                    // ret takes the buffer status of each read. A tag whose read fails is skipped,
                    // and the last status becomes the method's result unless the exchange fails
                    // afterwards.
                    if (ret == 0)
                    {
                        // The bit position is counted from the start address. Example: address 13
                        // with start 4 gives index 9, which is byte 1, bit 1.
                        index = TagList[j].DATAADDRESS - startAddress;
                        ndx = index / 8;
                        ndx2 = index % 8;
                        // The value is inverse-scaled and rounded to an integer, and any nonzero
                        // result turns the coil on. Example with ADD 0 and DIV 1: 0.4 rounds to 0,
                        // which is off.
                        if (Convert.ToInt16((Convert.ToSingle(tag_val) - TagList[j].ADD) * TagList[j].DIV) != 0)
                        {
                            tag_bytes[ndx] |= (byte)(1 << ndx2);
                            if (MBCommand == "5x")
                            {
                                // Together with the zero second byte, this forms the FF 00 "on"
                                // value for a single coil.
                                tag_bytes[0] = 0xff;
                            }
                        }                        
                    }
                }
                Array.Copy(tag_bytes, 0, write_data, offset, numBytes);
                // On success WriteSyncData returns the two echoed bytes, which are not examined
                // here.
                if (WriteSyncData(write_data, id) == null) ret = excExceptionTimeout;
            }
            else
            {
                ret = excSendFailt;
            }
            disconnect();           
            return ret;
        }
        /// <summary>
        /// Decodes the reply either as 16-bit registers or as 32-bit values spanning two registers,
        /// and writes each value to the entry at its address. It returns 3 when more than 255
        /// registers are requested, 100 when connect fails, or 255 when no data comes back.
        /// </summary>
        private int ReadRegisters(UInt16 id, byte unit, byte cmd, UInt16 startAddress, UInt16 numReg)
        {
            int ret = 0;
            if (connect(ip, port) == 0)
            {
                //Length
                if (numReg >255)
                {
                    ret = excIllegalDataVal;
                    disconnect();
                    return ret;
                }
                values = WriteSyncData(CreateReadHeader(id, unit, startAddress, numReg, cmd), id);
                if (values != null)
                {
                    // Only these four exact commands are decoded as 16-bit registers; every other
                    // read command goes to the 32-bit branch.
                    if (MBCommand == "3x" || MBCommand == "4x" || MBCommand == "3xu" || MBCommand == "4xu")
                    {
                        int count = startAddress;
                        // y alternates, so a register is decoded at its second byte, and i points
                        // at that register's high byte. The two bytes are reversed for
                        // BitConverter on a little-endian host. Example: 0x01 0x2C decodes to 300,
                        // and 0xFF 0xFE decodes to -2, or to 65534 with "u".
                        int i = 0, y = 1,val16;                        
                        foreach (byte val in values)
                        {
                            if (y == 0)
                            {
                                byte[] bytes = new byte[2];
                                bytes[0] = values[i + 1];
                                bytes[1] = values[i];
                                if (MBCommand.Contains("u"))
                                {
                                    val16 = BitConverter.ToUInt16(bytes, 0);
                                    i += 2;
                                }
                                else
                                {
                                    val16 =BitConverter.ToInt16(bytes, 0);
                                    i += 2;
                                }
                                int tagn = TagList.FindIndex(x => x.DATAADDRESS == count );
                                if (tagn >= 0)
                                {
                                    // Example with DIV 10 and ADD 0: a raw 300 is written to the
                                    // tag as 30.
                                    object val_out = val16/TagList[tagn].DIV + TagList[tagn].ADD;
                                    int index_out;
                                    if (TagList[tagn].INDEXTAG != "")
                                    {
                                        TagBuffer.ReadValue(out ret, TagList[tagn].INDEXTAG, 0, out object indexVal_out);
                                        index_out = Convert.ToInt32(indexVal_out);
                                    }
                                    else
                                    {
                                        index_out = TagList[tagn].INDEX;
                                    }
                                    TagBuffer.WriteValue(out ret, TagList[tagn].NAME, val_out, index_out);                                    
                                    val16 = 0;
                                }                                
                                // count advances once per register, whether or not an entry
                                // matches it.
                                count++;
                            }
                            if(y>0)
                            {
                                y = 0;
                            }
                            else y = 1;
                        }
                    }
                    else
                    {
                        int count = startAddress;
                        // y counts down from 3, so a value is decoded at the fourth byte of each
                        // pair of registers, with i pointing at the first of those bytes.
                        int i = 0, y = 3;
                        double val32 = 0;
                        foreach (byte val in values)
                        {
                            if (y == 0)
                            {                                
                                byte[] bytes = new byte[4];
                                // With 's' the first register holds the high word, and all four
                                // bytes are reversed. Without 's' the first register holds the low
                                // word, and each word is byte-swapped in place. Example: 12.5
                                // arrives as 0x4148 0x0000 with "3xfs" and as 0x0000 0x4148 with
                                // "3xf".
                                if (MBCommand.Contains("s"))
                                {
                                    bytes[0] = values[i + 3];
                                    bytes[1] = values[i + 2];
                                    bytes[2] = values[i + 1];
                                    bytes[3] = values[i];
                                }
                                else
                                {
                                    bytes[0] = values[i+1];
                                    bytes[1] = values[i];
                                    bytes[2] = values[i + 3];
                                    bytes[3] = values[i + 2];
                                }

                                // 'f' takes precedence over 'u'. Without either, the bytes are
                                // read as a signed 32-bit integer.
                                if (MBCommand.Contains("f"))
                                {
                                    val32 = BitConverter.ToSingle(bytes, 0);
                                    i += 4;
                                }
                                else if (MBCommand.Contains("u"))
                                {
                                    val32 = BitConverter.ToUInt32(bytes, 0);
                                    i += 4;
                                }
                                else
                                {
                                    val32 = BitConverter.ToInt32(bytes, 0);
                                    i += 4;
                                }
                                int tagn = TagList.FindIndex(x => x.DATAADDRESS == count);
                                if (tagn >= 0)
                                {
                                    object val_out = val32/TagList[tagn].DIV + TagList[tagn].ADD;
                                    int index_out;
                                    if (TagList[tagn].INDEXTAG != "")
                                    {
                                        TagBuffer.ReadValue(out ret, TagList[tagn].INDEXTAG, 0, out object indexVal_out);
                                        index_out = Convert.ToInt32(indexVal_out);
                                    }
                                    else
                                    {
                                        index_out = TagList[tagn].INDEX;
                                    }
                                    TagBuffer.WriteValue(out ret, TagList[tagn].NAME, val_out, index_out);                                    
                                    val32 = 0;
                                }
                                // Each value spans two addresses, so entries are found only at
                                // MinDataAddress plus an even offset. Example with Min 100:
                                // entries at 100 and 102 are found, but one at 101 is not.
                                count +=2;
                            }
                            y--;
                            if (y < 0)
                            {
                                y = 3;
                            }
                        }
                    }
                }
                else
                {
                    // A null result covers timeouts, exception replies and lost connections alike.
                    ret = excExceptionTimeout;
                    Console.WriteLine("TIMEOUT");
                }
            }
            else
            {
                ret = excSendFailt;
            }
            disconnect();
            return ret;
        }

        /// <summary>
        /// Fills a write frame from every entry's scaled tag value, formatted according to
        /// MBCommand, and sends it. The result follows the same pattern as WriteCoils: the last
        /// tag-read status, 255, 3 when more than 250 registers are requested, or 100.
        /// </summary>
        public int WriteRegisters(UInt16 id, byte unit, byte cmd, UInt16 startAddress, UInt16 numReg)
        {
            int ret = 0;
            if (connect(ip, port) == 0)
            {               
                if (numReg > 250)
                {
                    ret = excIllegalDataVal;
                    disconnect();
                    return ret;
                }
                // The frame reserves two bytes per register.
                byte[] write_data = CreateWriteHeader(id, unit, startAddress, numReg, Convert.ToUInt16(numReg * 2), cmd);
                int count = startAddress;
                int offset = 10;
                // For function 16 the header includes the quantity and byte-count fields, so
                // register data starts at byte 13 instead of 10.
                if (MBCommand.Contains("16")) offset = 13;
                byte[] bytes = new byte[4];
                for (int j = 0; j < TagList.Count; j++)
                {
                    int index_out;
                    if (TagList[j].INDEXTAG != "")
                    {
                        TagBuffer.ReadValue(out ret, TagList[j].INDEXTAG, 0, out object indexVal_out);
                        index_out = Convert.ToInt32(indexVal_out);
                    }
                    else
                    {
                        index_out = TagList[j].INDEX;
                    }
                    TagBuffer.ReadValue(out ret, TagList[j].NAME, index_out, out object tag_val);
                    if (ret == 0)
                    {
                        // The data position is two bytes per address from the start. Example:
                        // start 100 and address 103 give count 6, so the bytes land at 19..20.
                        // Example value: 23.5 with DIV 10 gives 235, which is sent as 0x00 0xEB. A
                        // scaled value outside -32768..32767 makes Convert.ToInt16 throw, and
                        // nothing here catches it.
                        if (MBCommand == "16x")
                        {
                            count = (TagList[j].DATAADDRESS - startAddress) * 2;
                            Int16 data = Convert.ToInt16((Convert.ToSingle(tag_val) - TagList[j].ADD) * TagList[j].DIV);
                            byte[] bytess = BitConverter.GetBytes(data);
                            bytes[0] = bytess[1];
                            bytes[1] = bytess[0];
                            Array.Copy(bytes, 0, write_data, offset + count, 2);

                        }
                        // A single-register frame has one value slot, so each entry overwrites the
                        // same two bytes and the last entry in the list is what gets sent.
                        if (MBCommand == "6x")
                        {
                            Int16 data = Convert.ToInt16((Convert.ToSingle(tag_val) - TagList[j].ADD) * TagList[j].DIV);
                            byte[] bytess = BitConverter.GetBytes(data);
                            bytes[0] = bytess[1];
                            bytes[1] = bytess[0];
                            Array.Copy(bytes, 0, write_data, offset, 2);

                        }
                        if (MBCommand == "16xu")
                        {
                            count = (TagList[j].DATAADDRESS - startAddress) * 2;
                            UInt16 data = Convert.ToUInt16((Convert.ToSingle(tag_val) - TagList[j].ADD) * TagList[j].DIV);
                            byte[] bytess = BitConverter.GetBytes(data);
                            bytes[0] = bytess[1];
                            bytes[1] = bytess[0];
                            Array.Copy(bytes, 0, write_data, offset + count, 2);

                        }
                        if (MBCommand == "6xu")
                        {
                            UInt16 data = Convert.ToUInt16((Convert.ToSingle(tag_val) - TagList[j].ADD) * TagList[j].DIV);
                            byte[] bytess = BitConverter.GetBytes(data);
                            bytes[0] = bytess[1];
                            bytes[1] = bytess[0];
                            Array.Copy(bytes, 0, write_data, offset, 2);

                        }
                        // The word order matches ReadRegisters. Without 's' the low word comes
                        // first; with 's' the high word comes first. Example: 70000, which is
                        // 0x00011170, is sent as 11 70 00 01, or as 00 01 11 70 with 's'.
                        if (MBCommand.Contains("16xd"))
                        {
                            count = (TagList[j].DATAADDRESS - startAddress) * 2;
                            Int32 data = Convert.ToInt32((Convert.ToSingle(tag_val) - TagList[j].ADD) * TagList[j].DIV);
                            byte[] bytess = BitConverter.GetBytes(data);
                            if (MBCommand.Contains("s"))
                            {
                                bytes[2] = bytess[1];
                                bytes[3] = bytess[0];
                                bytes[0] = bytess[3];
                                bytes[1] = bytess[2];
                            }
                            else
                            {
                                bytes[0] = bytess[1];
                                bytes[1] = bytess[0];
                                bytes[2] = bytess[3];
                                bytes[3] = bytess[2];
                            }
                            Array.Copy(bytes, 0, write_data, offset + count, 4);

                        }
                        // "16xud" does not contain "16xd", so unsigned commands are handled only
                        // here.
                        if (MBCommand.Contains("16xud"))
                        {
                            count = (TagList[j].DATAADDRESS - startAddress) * 2;
                            UInt32 data = Convert.ToUInt32((Convert.ToSingle(tag_val) - TagList[j].ADD) * TagList[j].DIV);
                            byte[] bytess = BitConverter.GetBytes(data);
                            if (MBCommand.Contains("s"))
                            {
                                bytes[2] = bytess[1];
                                bytes[3] = bytess[0];
                                bytes[0] = bytess[3];
                                bytes[1] = bytess[2];
                            }
                            else
                            {
                                bytes[0] = bytess[1];
                                bytes[1] = bytess[0];
                                bytes[2] = bytess[3];
                                bytes[3] = bytess[2];
                            }
                            Array.Copy(bytes, 0, write_data, offset + count, 4);

                        }
                        if (MBCommand.Contains("16xf"))
                        {
                            count = (TagList[j].DATAADDRESS - startAddress) * 2;
                            // The value is inverse-scaled as a float and laid out in the same word
                            // order as the integer cases.
                            Single data = Convert.ToSingle((Convert.ToSingle(tag_val) - TagList[j].ADD) * TagList[j].DIV);
                            byte[] bytess = BitConverter.GetBytes(data);
                            if (MBCommand.Contains("s"))
                            {
                                bytes[2] = bytess[1];
                                bytes[3] = bytess[0];
                                bytes[0] = bytess[3];
                                bytes[1] = bytess[2];
                            }
                            else
                            {
                                bytes[0] = bytess[1];
                                bytes[1] = bytess[0];
                                bytes[2] = bytess[3];
                                bytes[3] = bytess[2];
                            }
                            Array.Copy(bytes, 0, write_data, offset + count, 4);

                        }
                    }
                }
                if (WriteSyncData(write_data, id) == null) ret = excExceptionTimeout;
            }
            else
            {
                ret = excSendFailt;
            }
            disconnect();
            return ret;
        }

        /// <summary>
        /// Builds a 12-byte read request. The transaction id, protocol id and a length of 6 form
        /// the MBAP header, followed by unit, function, start address and count, all big-endian.
        /// Example: unit 1, function 3, start 100 and count 4 give 00 00 00 00 00 06 01 03 00 64 00
        /// 04.
        /// </summary>
        private byte[] CreateReadHeader(UInt16 id, byte unit, UInt16 startAddress, UInt16 length, byte function)
        {
            byte[] data = new byte[12];

            //Transaction ID
            byte[] value = BitConverter.GetBytes((short)id);
            data[0] = value[1];
            data[1] = value[0];

            //Length
            data[5] = 6;

            //Unit ID
            data[6] = unit;

            //Function
            data[7] = function;

            //Starting address
            value = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)startAddress));
            data[8] = value[0];
            data[9] = value[1];

            //Number of coils
            value = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)length));
            data[10] = value[0];
            data[11] = value[1];

            return data;
        }

        /// <summary>
        /// Builds a write frame with room for numBytes of data. Functions 15 and above also get a
        /// 3-byte quantity and byte-count field, so their data starts at 13 instead of 10. The
        /// length field counts everything after the first 6 bytes. Example: function 16 with 2
        /// registers gives 4 + 10 + 3 = 17 bytes and a length of 11.
        /// </summary>
        private byte[] CreateWriteHeader(UInt16 id, byte unit, UInt16 startAddress, UInt16 numData, UInt16 numBytes, byte function)
        {
            int addCount = 0;
            if (function >= fctWriteMultipleCoils)
                addCount = 3;
            byte[] data = new byte[numBytes + 10 + addCount];

            //Transaction ID
            byte[] value = BitConverter.GetBytes((short)id);
            data[0] = value[1];
            data[1] = value[0];

            //Length
            value = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(data.Length - 6)));
            data[4] = value[0];
            data[5] = value[1];

            //Unit ID
            data[6] = unit;

            //Function
            data[7] = function;

            //Starting address
            value = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)startAddress));
            data[8] = value[0];
            data[9] = value[1];

            if (function >= fctWriteMultipleCoils)
            {
                //Quantity of outputs
                value = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)numData));
                data[10] = value[0];
                data[11] = value[1];

                //Byte count
                data[12] = (byte)numBytes;
            }
            return data;
        }

        /// <summary>
        /// Builds a function 23 frame: read start and count, write start and count, a byte count of
        /// 2n, then 2n value bytes that are left zero. Example: 3 registers to write give 23 bytes
        /// and a length of 17.
        /// </summary>
        private byte[] CreateReadWriteHeader(UInt16 id, byte unit, UInt16 startReadAddress, UInt16 numRead,
           UInt16 startWriteAddress, UInt16 numWrite)
        {
            byte[] data = new byte[((numWrite * 2) + 17)];

            //Transaction ID
            byte[] value = BitConverter.GetBytes((short)id);
            data[0] = value[1];
            data[1] = value[0];

            //Length
            value = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(11 + (numWrite * 2))));
            data[4] = value[0];
            data[5] = value[1];

            //Unit ID
            data[6] = unit;

            //Function
            data[7] = fctReadWriteMultipleRegister;

            //Reference Read
            value = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)startReadAddress));
            data[8] = value[0];
            data[9] = value[1];

            //Word Count Read
            value = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)numRead));
            data[10] = value[0];
            data[11] = value[1];

            //Reference Write
            value = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)startWriteAddress));
            data[12] = value[0];
            data[13] = value[1];

            //Word Count Write
            value = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)numWrite));
            data[14] = value[0];
            data[15] = value[1];

            //Write Byte Count
            data[16] = (byte)(numWrite * 2);
            return data;
        }
        /// <summary>
        /// Sends the frame and blocks until a complete reply arrives. It returns the data bytes of
        /// a read reply, the two bytes at offset 10 of a write reply, or null on failure. The
        /// errorCode it sets is later overwritten by Exec with the calling method's return value.
        /// </summary>
        private byte[] WriteSyncData(byte[] write_data, UInt16 id)
        {
            byte[] bytes2;
            // Clear in variable how much information is received
            int total = 0;
            if (tcpClient.Connected)
            {
                try
                {
                    //Send request
                    tcpClient.Send(write_data, 0, write_data.Length, SocketFlags.None);
                    //--------------
                    //Get response with blocking
                    total = tcpClient.Receive(tcpBuffer, 0, tcpBuffer.Length, SocketFlags.None);
                    //A reply can arrive in parts: receive until the length its header gives is in
                    while (total > 0 && (total < 6 || total < 6 + (tcpBuffer[4] << 8 | tcpBuffer[5])))
                    {
                        // A reply is complete once 6 header bytes plus the length field have
                        // arrived. Example: a reply to a read of 4 registers has a length of 11
                        // and is complete at 17 bytes. A receive of 0 bytes sets total to 0, which
                        // marks the connection as lost.
                        int part = tcpClient.Receive(tcpBuffer, total, tcpBuffer.Length - total, SocketFlags.None);
                        total = part == 0 ? 0 : total + part;
                    }
                    byte unit = tcpBuffer[6];
                    byte function = tcpBuffer[7];
                    if (total == 0)
                    {
                        // Raising connection-lost also closes the socket and sets it to null
                        // through CallException.
                        CallException(id, unit, write_data[7], excExceptionConnectionLost);
                        errorCode = excExceptionConnectionLost;
                        return null;
                    }
                    //Analice if is a Exception response
                    if (function > excExceptionOffset)
                    {
                        //Exception response
                        function -= excExceptionOffset;
                        // An exception reply returns null, and the exception code in byte 8 is not
                        // passed on.
                        errorCode = 0x80;
                        return null;
                    }
                    else
                    {
                        //Write response
                        if ((function >= fctWriteSingleCoil) && (function != fctReadWriteMultipleRegister))
                        {
                            // Write replies for functions 5, 6, 15 and 16 carry two bytes at
                            // offset 10: the written value for single writes, or the quantity for
                            // multiple writes.
                            bytes2 = new byte[2];
                            Array.Copy(tcpBuffer, 10, bytes2, 0, 2);
                            return bytes2;
                        }
                        else
                        {
                            //Read response
                            bytes2 = new byte[tcpBuffer[8]];
                            Array.Copy(tcpBuffer, 9, bytes2, 0, tcpBuffer[8]);
                            return bytes2;
                        }
                    }
                }
                catch (SystemException)
                {
                    // A receive timeout raises SocketException, which lands here and gives code
                    // 254 and a null result.
                    errorCode = 254;
                }
            }
            else
                errorCode = 254;
            return null;
        }

    }
}
/*
* Reading of 'n' consecutive words (digital outputs)
* master > id | 0 | 0 | 0 | 6 | slaveID | 0x03 | StartAdr Hi | StartAdr Lo | No.Of.Points Hi | No.Of.Points Lo |		
* slave < id | 0 | 0 | 0 | 3 + 2 * n | slaveID | 0x03 | ByteCount | HighOrder byte of 1st holding word | LowOrder byte 1st holding word | ... | HighOrder byte of nth holding word | LowOrder byte nth HighOrder holding word |
* Write a single word (digital output)
* master > id | 0 | 0 | 0 | 6 | slaveID | 0x06 | StartAdr Hi | StartAdr Lo | Value Hi | Value Lo |
* slave < id | 0 | 0 | 0 | 6 | slaveID | 0x06 | StartAdr Hi | StartAdr Lo | Value Hi | Value Lo |
* Write multiple words (digital outputs)
* master > id | 0 | 0 | 0 | 7 + 2 * n | slaveID | 0x10 | StartAdr Hi | StartAdr Lo | NoOfWords Hi | NoOfWords Lo | ByteCount | 1st value Hi | 1st value Lo | ... | nth value Hi | nth value Lo |
* slave < id | 0 | 0 | 0 | 6 | slaveID | 0x10 | StartAdr Hi | StartAdr Lo | NoOfWords Hi | NoOfWords Lo |
* Read/Write multiple words(analog in/output)
* master > id | 0 | 0 | 0 | 11 + 2 * n | slaveID | 0x17 | ReadRef Hi | ReadRef Lo | ReadCount Hi | ReadCount Lo | WriteRef Hi | WriteRef Lo | WriteCount Hi | WriteCount Lo | WriteByteCount | write value 1 Hi | write value 1 Lo | ... | write value n Hi | write value n Lo |
* slave < id | 0 | 0 | 0 | 3 + 2 * n | slaveID | 0x17 | ByteCount | Read value 1 Hi | Read value 1 Lo | ... | Read value n Hi | Read value n Lo |
* Reading of 'n' consecutive words (analogue inputs)
* master > id | 0 | 0 | 0 | 6 | slaveID | 0x04 | StartAdr Hi | StartAdr Lo | No.Of.Points Hi | No.Of.Points Lo |		
* slave < id | 0 | 0 | 0 | 3 + 2 * n | slaveID | 0x04 | ByteCount | HighOrder byte of 1st holding word | LowOrder byte 1st holding word | ... | HighOrder byte of nth holding word | LowOrder byte nth holding word |
*/
