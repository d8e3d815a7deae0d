/*
 * Polls a tag buffer and, each time the exec tag's value changes, reads a set of sensors, each
 * named by a hex address, over a TCP socket or a serial port, then writes the scaled readings back
 * into tags. Init reads the exec, completion and error tags and the XML parameters: transport,
 * host, timeout, error value and one entry per data node. It then hands control to Exec, which
 * polls without end. Each cycle opens the link, runs a fixed byte exchange per sensor through
 * Transmit, decodes a signed value from the reply and writes it out. It then closes the link,
 * writes the cycle's error code and increments the completion tag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using System.IO.Ports;
using System.Net.NetworkInformation;
using DataCollector;


namespace OneWire
{
    public class IO
    {
        /// <summary>
        /// Buffer indexes of the exec, completion and error tags, returned by ReadTag in Init. Exec
        /// uses them with ReadValueI and WriteValueI so it does not look the tags up by name on
        /// every poll.
        /// </summary>
        private int execTagi;
        private int complTagi;
        private int errTagi;

        /// <summary>
        /// One configured data entry: target tag name, a fixed index or an index tag, the sensor's
        /// hex address, and the divisor and offset applied to the decoded reading. Init builds
        /// entries with an object initializer, not this constructor.
        /// </summary>
        private struct myTags
        {
            private myTags(string Name, int Index, string IndexTag, string DataAddress, double Add,  double Div, string TagType)
            {
                NAME = Name;
                INDEX = Index;
                INDEXTAG = IndexTag;
                DATAADDRESS = DataAddress;
                ADD = Add;
                DIV = Div;
                TAGTYPE = TagType;
            }

            public string NAME
            {
                get;
                set;
            }
            public int INDEX
            {
                get;
                set;
            }
            public string INDEXTAG
            {
                get;
                set;
            }
            public string DATAADDRESS
            {
                get;
                set;
            }
            public double ADD
            {
                get;
                set;
            }
            public double DIV
            {
                get;
                set;
            }
            public string TAGTYPE
            {
                get;
                set;
            }
        }
        /// <summary>
        /// Filled in document order by Init. Exec reads the sensors in this same order on every
        /// cycle.
        /// </summary>
        private List<myTags> TagList = new List<myTags>();


        /// <summary>
        /// Shared by Init and Exec. It holds the last tag-buffer result and, during a cycle, the
        /// outcome that is finally written to the error tag: 0, 100 for a TCP connect failure, 10
        /// for a serial one, or the last sensor's 301 or 304.
        /// </summary>
        private int errorCode = 0;
        /// <summary>
        /// Last seen value of the exec tag. A cycle starts when the tag holds any other value, so
        /// any change triggers one, whether the value goes up or down.
        /// </summary>
        private int exec = 0;
        /// <summary>
        /// Completion counter. It starts from the tag's value at Init and is incremented and
        /// written back after each cycle.
        /// </summary>
        private int compl = 0;

        private string TaskName = Convert.ToString(0);
        private int TaskError = 0;

        /// <summary>
        /// Set when the ipaddress parameter names a tag with '$'. The host is then read from that
        /// tag, at IPTagindex or at the index held in IPTagindexTag, at the start of each cycle.
        /// </summary>
        private string IPTag = "";
        private int IPTagindex = 0;
        private string IPTagindexTag = "";

        private string ip = "127.0.0.1";
        private ushort port = 502;
        private string sport = "COM1";
        private int sbaudrate = 9600;
        private int sdatabits = 8;
        private int sstopbits = 1;
        private int sparity = 0;
        private ushort timeout = 1000;

        /// <summary>
        /// Value written to a sensor's tag when its read fails. It is used only when enableerrorval
        /// is set, which happens only if the errorval parameter parses as an int.
        /// </summary>
        private int errorval = 0;
        bool enableerrorval = false;
        private string addresses = "";

        /// <summary>
        /// Set by Init when the port parameter is not an integer. In that case sport holds the port
        /// name and portsettings is read instead of ipaddress.
        /// </summary>
        private bool serialtransport = false;

        Socket? tcpClient;
        SerialPort? comport;

        /// <summary>
        /// Used to rewrite both '.' and ',' in div and add into the current culture's separator
        /// before parsing. In a culture using ',', "0.5" becomes "0,5" and parses as 0.5.
        /// </summary>
        private char decSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator[0];


        //####################################################
        //#init
        //####################################################
        public void Init(string ComplTagName, string ExecTagName, string ErrorTagName, XmlDocument Parameters)
        {
            object? execvalue = null;
            string? DataType = null;
            int size = 0, quality = 0, alrstatus = 0;
            DateTime timestamp = default;
            // If the read fails, exec keeps 0. On success the value must be a boxed int, or the
            // cast throws.
            TagBuffer.ReadTag(out errorCode, ExecTagName, 0, out execvalue, out DataType, out execTagi, out size, out quality, out alrstatus, out timestamp);
            if (errorCode==0)  exec = (int)execvalue;

            object? complvalue = null;
            TagBuffer.ReadTag(out errorCode, ComplTagName, 0, out complvalue, out DataType, out complTagi, out size, out quality, out alrstatus, out timestamp);
            if (errorCode == 0) compl = (int)complvalue;

            object? errvalue = null;
            TagBuffer.ReadTag(out errorCode, ErrorTagName, 0, out errvalue, out DataType, out errTagi, out size, out quality, out alrstatus, out timestamp);

            Console.WriteLine("Init OneWire");
            XmlElement? xRoot = Parameters.DocumentElement;
            string xText = "";


            if (xRoot != null)
            {
                XmlNode? xnode = xRoot.SelectSingleNode("name");
                if (xnode is not null)
                {
                    TaskName = xnode.InnerText;
                }
                else
                {
                    TaskError = 100;
                }

                xnode = xRoot.SelectSingleNode("port");
                if (xnode is not null)
                {
                    // A numeric text outside 0 to 65535, such as "70000", passes TryParse but
                    // makes Convert.ToUInt16 throw. Any non-numeric text, such as "COM3", selects
                    // serial transport.
                    if (int.TryParse(xnode.InnerText, out _))
                    {
                        port = Convert.ToUInt16(xnode.InnerText);
                    }
                    else
                    {
                        serialtransport = true;
                        sport = xnode.InnerText;
                    }
                }

                if (serialtransport == false)
                {
                    xnode = xRoot.SelectSingleNode("ipaddress");
                    if (xnode is not null)
                    {
                        xText = xnode.InnerText;
                        //ip tag processing

                        if (xText.Contains("$"))
                        {
                            // "$hosts[2]" gives IPTag "hosts" and IPTagindex 2. "$hosts[$idx]"
                            // gives IPTagindexTag "idx", whose value is read each cycle as the
                            // index. Without brackets the index stays 0.
                            string[] parr = xText.Split('[');
                            IPTag = (parr[0]).Replace("$", "");
                            
                            if (parr.Length > 1)
                            {
                                if (parr[1].Contains("$"))
                                {
                                    IPTagindexTag = parr[1].Replace("]", "");
                                    IPTagindexTag = IPTagindexTag.Replace("$", "");
                                }
                                else
                                {
                                    IPTagindex = Convert.ToInt32(parr[1].Replace("]", ""));
                                }

                            }
                        }
                        else
                        {
                            ip = xText;
                        }
                    }
                }
                else //transport serial
                {
                    xnode = xRoot.SelectSingleNode("portsettings");
                    if (xnode is not null)
                    {
                        xText = xnode.InnerText.ToLower();
                        string[] portsettings = xText.Split(',');
                        // Fields are baud, data bits, parity, stop bits, for example "9600,8,n,1".
                        // Any other count of fields leaves all defaults. A parity letter not
                        // matched below keeps the current parity, which by default is None.
                        if (portsettings.Length == 4)
                        {
                            sbaudrate = Convert.ToInt32(portsettings[0]);
                            sdatabits = Convert.ToInt32(portsettings[1]);
                            // The stop bits number is later cast to the StopBits enum, so 1 is One
                            // and 2 is Two.
                            sstopbits = Convert.ToInt32(portsettings[3]);
                            // The text is matched by its first letter, so "n" and "none" both
                            // give None.
                            if (portsettings[2].ToLower().StartsWith('n')) sparity = (int)Parity.None;
                            if (portsettings[2].ToLower().StartsWith('o')) sparity = (int)Parity.Odd;
                            if (portsettings[2].ToLower().StartsWith('e')) sparity = (int)Parity.Even;
                            if (portsettings[2].ToLower().StartsWith('m')) sparity = (int)Parity.Mark;
                            if (portsettings[2].ToLower().StartsWith('s')) sparity = (int)Parity.Space;

                        }
                    }
                }

                xnode = xRoot.SelectSingleNode("timeout");
                if (xnode is not null)
                {
                    // The timeout is in milliseconds and applies to socket send and receive and to
                    // serial reads. It is set after Connect, so it does not limit the connect itself.
                    timeout = Convert.ToUInt16(xnode.InnerText);
                }

                xnode = xRoot.SelectSingleNode("errorval");
                if (xnode is not null)
                {
                    if (int.TryParse(xnode.InnerText, out errorval))
                    {
                        enableerrorval = true;
                    }
                }

                //<data>
                //    <tag>boiler[2]</tag>
                //    <address>2ead761e000000fd</address>
                //  </data>
                //  <data>
                //    <tag>boiler[3]</tag>
                //    <div>10</div>
                //    <add>-100</add>
                //    <address>f6cb8b09000000a3</address>
                //  </data>

                XmlNodeList? nodes = xRoot?.SelectNodes("data");


                // получаем все дочерние узлы
                int tagi = 0;
                string tag = "";
                int index = 0;
                string indextag = "";


                string DataAddress = "";
                double div = 1;
                double add = 0;

                // tag, DataAddress, div and add live outside the loop. A data node lacking one of
                // them reuses the previous node's value. index and indextag, though, are reset
                // whenever a tag is present.
                foreach (XmlNode node in nodes)
                {

                    xnode = node.SelectSingleNode("tag");
                    if (xnode is not null)
                    {
                        // "boiler[2]" gives NAME "boiler" and INDEX 2. "boiler[$idx]" gives
                        // INDEXTAG "idx", whose value is read at write time. "boiler" alone writes
                        // at index 0.
                        string[] parr = xnode.InnerText.Split('[');

                        tag = (parr[0]).Replace("$", "");
                        index = 0;
                        indextag = "";
                        if (parr.Length > 1)
                        {
                            if (parr[1].Contains("$"))
                            {
                                indextag = parr[1].Replace("]", "");
                                indextag = indextag.Replace("$", "");
                            }
                            else
                            {
                                index = Convert.ToInt32(parr[1].Replace("]", ""));
                            }

                        }
                    }

                    xnode = node.SelectSingleNode("address");
                    if (xnode is not null)
                    {
                        // The address is kept lowercase as hex text. Exec converts it to bytes
                        // with str2bytes on every cycle.
                        DataAddress = (xnode.InnerText).ToLower();
                        addresses += DataAddress;
                    }

                    xnode = node.SelectSingleNode("div");
                    if (xnode is not null)
                    {
                        // Text that does not parse sets div to 1. A missing div node keeps the
                        // previous entry's value, which starts at 1.
                        if (double.TryParse(xnode.InnerText.Replace('.', decSeparator).Replace(',', decSeparator), out div) ==
                            false) div = 1;
                    }

                    xnode = node.SelectSingleNode("add");
                    if (xnode is not null)
                    {
                        if (double.TryParse(xnode.InnerText.Replace('.', decSeparator).Replace(',', decSeparator), out add) ==
                            false) add = 0;
                    }


                    // TAGTYPE takes DataType as last set by the ReadTag call for the error tag.
                    myTags newtag = new myTags() { NAME = tag, INDEX = index, INDEXTAG = indextag, DATAADDRESS = DataAddress, DIV = div, ADD = add, TAGTYPE = DataType };
                    TagList.Add(newtag);

                }



            }
            else
            {
                // Only errorCode is set here and TaskError stays 0, so the branch below still
                // calls Exec. Exec's first poll then overwrites errorCode.
                errorCode = 101; //в программе не задан файл расширения для данного плагина
            }



            int err = 0;
            if (TaskError == 0) //если инициализация до этого момента была удачной, то выполняем задачу
            {
                Console.WriteLine(TaskName + " готов");
                // Exec loops forever, so on this path Init never returns to its caller.
                Exec();
            }
            else
            {
                TagBuffer.WriteValue(out err, ErrorTagName, TaskError, 0);

                Console.WriteLine(TaskName + " ОШИБКА" + Convert.ToString(TaskError));
            }


        }
       

        private void Exec()
        {
            int writeerror = 0;
            int indexerror = 0;

            object? execval = null;
            object? ipval = null;
            object? indexval = null;
            

            while (true)
            {

                // Polls the exec tag every 100 ms.
                Thread.Sleep(100);

                TagBuffer.ReadValueI(out errorCode, execTagi, out execval);

                // execval must be a boxed int for the comparison and for the assignment after the
                // cycle.
                if ((errorCode == 0) && (exec != (int)execval))
                {

                    // A failed tag read leaves the index or host from the previous cycle in place.
                    if ((serialtransport == false) && (IPTag != ""))
                    {
                        if (IPTagindexTag != "") //get index
                        {
                            TagBuffer.ReadValue(out errorCode, IPTagindexTag, 0, out indexval);
                            if (errorCode == 0)
                            {
                                IPTagindex = (int)indexval;                                
                            }
                        }
                        
                        TagBuffer.ReadValue(out errorCode, IPTag, IPTagindex, out ipval);
                        if (errorCode == 0)
                        {
                            ip = (string)ipval;                            
                        }
                    }

                    if (serialtransport == true)
                    {
                        errorCode = connectserial();
                    }
                    else
                    {
                        errorCode = connect(ip, port);
                    }



                    if (errorCode == 0)  //дошли до общения по tcp/serial
                    {

                        

                        byte[] TxData = new byte[1]; //testing
                        double result = 0;


                        // Write TxBuffer

                        TxData[0] = 0xe3; //reset
                        // The reply to this first reset is not checked. Each sensor below starts
                        // with its own reset.
                        byte[] RxBuff = Transmit(TxData, 2);




                        foreach (var elem in TagList)
                        {
                            int sensorerror = 0;

                            // For example, "2ead761e000000fd" gives 8 bytes. An address longer
                            // than 8 bytes does not fit the 11-byte frame below, and Array.Copy
                            // throws.
                            byte[] slaveaddress = str2bytes(elem.DATAADDRESS);


                            TxData = new byte[1]; //testing

                            TxData[0] = 0xe3; //reset
                            RxBuff = Transmit(TxData, 2);

                            TxData[0] = 0x39; //skip
                            RxBuff = Transmit(TxData, 2);
                            //B8 E3 C1** 
                            if (RxBuff[0] != 0x38) sensorerror = 301;


                            if (sensorerror == 0)
                            {
                                TxData[0] = 0xc1; //single drop
                                RxBuff = Transmit(TxData, 2);
                            }

                            if (sensorerror == 0)
                            {
                                // Frame layout: two header bytes, the 8 address bytes at positions
                                // 2 to 9, and a command byte at position 10. The reply to this
                                // frame is not examined.
                                TxData = new byte[11];
                                TxData[0] = 0xe1;
                                TxData[1] = 0x55;
                                Array.Copy(slaveaddress, 0, TxData, 2, slaveaddress.Length);

                                TxData[10] = 0x44;
                                RxBuff = Transmit(TxData, 9);
                            }

                            if (sensorerror == 0)
                            {
                                TxData = new byte[2];
                                TxData[0] = 0xe3; //reset
                                TxData[1] = 0xc1; //single
                                RxBuff = Transmit(TxData, 2);
                            }


                            if (sensorerror == 0)
                            {
                                // Same header and address as above, with a different command byte
                                // at position 10 followed by nine 255 filler bytes. Up to 32 reply
                                // bytes are read.
                                TxData = new byte[20];
                                TxData[0] = 0xe1;
                                TxData[1] = 0x55;
                                Array.Copy(slaveaddress, 0, TxData, 2, slaveaddress.Length);

                                TxData[10] = 0xbe;
                                TxData[11] = 255;
                                TxData[12] = 255;
                                TxData[13] = 255;
                                TxData[14] = 255;
                                TxData[15] = 255;
                                TxData[16] = 255;
                                TxData[17] = 255;
                                TxData[18] = 255;
                                TxData[19] = 255;

                                RxBuff = Transmit(TxData, 32);

                                // Byte 9 is the low 8 bits. Bits 0 to 2 of byte 10 add 256, 512
                                // and 1024, and any higher bit subtracts 2048, giving a signed
                                // count in sixteenths. For example, bytes 0x91 and 0x01 give 401 /
                                // 16 = 25.0625. Bytes 0x5E and 0xFF give 94 + 1792 - 2048 = -162,
                                // which is -10.125.
                                if (RxBuff.Length > 10)
                                {
                                    result = RxBuff[9];
                                    if ((RxBuff[10] & 0x01) != 0) result += 256;
                                    if ((RxBuff[10] & 0x02) != 0) result += 512;
                                    if ((RxBuff[10] & 0x04) != 0) result += 1024;

                                    if ((RxBuff[10] >> 3) > 0) result -= 2048;
                                    result = result / 16.0;
                                }
                                else
                                {
                                    // A reply of 10 bytes or fewer, including the one-byte error
                                    // reply from Transmit, gives 304.
                                    sensorerror = 304;
                                }
                            }
                            // obj stays 0 only when the read failed and no error value is set, and
                            // in that case nothing is written.
                            object obj = 0;

                            
                            
                            if (enableerrorval == true)
                            {
                                obj = errorval; //если не смогли считать - записываем значение ошибки
                            }

                            if (sensorerror == 0)
                            {
                                // With div 10 and add -100, a reading of 25.0625 is written as
                                // 2.50625 - 100 = -97.49375.
                                obj = result / elem.DIV + elem.ADD;
                            }

                            if ((sensorerror == 0) || (enableerrorval == true))
                            {
                                int indexkey = 0;
                                if (elem.INDEXTAG != "")
                                {
                                    // indexerror is not checked. If the read leaves indexval null,
                                    // Convert.ToInt32 returns 0.
                                    TagBuffer.ReadValue(out indexerror, elem.INDEXTAG, 0, out indexval);
                                    indexkey = Convert.ToInt32(indexval);
                                }
                                else
                                {
                                    indexkey = elem.INDEX;
                                }

                                TagBuffer.WriteValue(out writeerror, elem.NAME, obj, indexkey);
                            }

                            // A failed sensor's code goes to the error tag.
                            if (sensorerror != 0) errorCode = sensorerror;

                            // Every sensor ends with this reset, whether or not its read
                            // succeeded.
                            TxData = new byte[2]; //testing
                            TxData[0] = 0xe3; //reset
                            TxData[1] = 0xc1; //single
                            RxBuff = Transmit(TxData, 2);
                        }


                    }
                   
                        // Runs whether or not the connect above succeeded.
                        if (serialtransport) Serialdisconnect(); else disconnect();

                    Console.WriteLine(TaskName + " Complete with Error " + Convert.ToString(errorCode));


                    // Records the value that started this cycle, so the next cycle needs another
                    // change of the exec tag.
                    exec = (int)execval;
                    // The cycle's code is passed by value before the out parameter replaces
                    // errorCode with the write's own result.
                    TagBuffer.WriteValueI(out errorCode, errTagi, errorCode);
                    compl++;
                    TagBuffer.WriteValueI(out errorCode, complTagi, compl);

                }


            }


        }


        /// <summary>
        /// Converts hex text two characters at a time, so "0a1b" gives { 0x0a, 0x1b }. Text of odd
        /// length makes Substring throw on the last character, and a non-hex pair makes
        /// Convert.ToByte throw.
        /// </summary>
        public static byte[] str2bytes(string str)
        {
            return Enumerable.Range(0, str.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(str.Substring(x, 2), 16))
                             .ToArray();
        }


        /// <summary>
        /// One buffer instance per IO object. All tag reads and writes in Init and Exec go through
        /// it.
        /// </summary>
        DataCollector.Buffer TagBuffer = new DataCollector.Buffer();



        //####################################################
        //#connect
        //####################################################

        public int connect(string ip, ushort port)
        {
            int retval = 0;

            try
            {
                         // A name that is not an IP literal is resolved by DNS, and the first
                         // returned address is used.
                         if (IPAddress.TryParse(ip, out var outip) == false)
                {
                    //its not ip adress
                    IPHostEntry i = Dns.GetHostEntry(ip);
                    ip = i.AddressList[0].ToString();
                }
                // The socket family follows the parsed address, so both IPv4 and IPv6 literals
                // work. Any exception from resolving through setting the socket options returns
                // 100.
                tcpClient = new Socket(IPAddress.Parse(ip).AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                tcpClient.Connect(new IPEndPoint(IPAddress.Parse(ip), port));
                tcpClient.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, timeout);
                tcpClient.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout);
                tcpClient.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Debug, 1);

            }
            catch
            {
                Console.WriteLine(Thread.CurrentThread.Name + " connection Error " + ip);
                retval = 100;
            }
            return retval;
        }

        //####################################################
        //#disconnect
        //####################################################
        public void disconnect()
        {
            // Closes the TCP socket only. The serial port is closed by Serialdisconnect.
            Dispose();



        }

        /// <summary>
        /// The finalizer releases only the socket, through Dispose.
        /// </summary>
        ~IO()
        {
            Dispose();
        }

        public void Dispose()
        {

            // The socket is shut down only when it is still connected, and closed either way. The
            // reference is cleared, so the next poll opens a new one.
            if (tcpClient != null)
            {
                if (tcpClient.Connected == true)
                {
                    try
                    {
                        tcpClient.Shutdown(System.Net.Sockets.SocketShutdown.Both);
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
        /// Creates a new SerialPort on each cycle from the parsed settings and returns 0 or 10. It
        /// waits 200 ms before returning, whether the open succeeded or not.
        /// </summary>
        private int connectserial()
        {
            int retval = 0;

            try
            {
                comport = new System.IO.Ports.SerialPort();
                comport.PortName = sport;
                comport.BaudRate = sbaudrate;
                comport.DataBits = sdatabits;
                // Enum.ToObject maps the stored numbers straight onto the enum values: parity 0 to
                // 4 are None, Odd, Even, Mark and Space.
                comport.StopBits = (System.IO.Ports.StopBits)Enum.ToObject(typeof(System.IO.Ports.StopBits), sstopbits); 
                comport.Parity = (System.IO.Ports.Parity)Enum.ToObject(typeof(System.IO.Ports.Parity), sparity); 
                comport.ReadTimeout = timeout;

                
                comport.Open();
                if (comport.IsOpen == false) retval = 10;
                Thread.Sleep(200);
            }
            catch
            {
                retval = 10;
                Thread.Sleep(200);
            }



            return retval;
        }
        /// <summary>
        /// Called at the end of each serial cycle, including after a failed open.
        /// </summary>
        public void Serialdisconnect()
        {
            comport.Close();
            comport.Dispose();
        }

        /// <summary>
        /// The serial port is used in serial mode, the socket otherwise. When there is no open port or
        /// connected socket, or an error happens, the result is a single zero byte, which fails the
        /// 0x38 check on the reply.
        /// </summary>
        private byte[] Transmit(byte[] TxData, int rxlen)
        {
            byte[] rxbytes = new byte[1];
            rxbytes[0] = 0;


            // Checks the link selected by serialtransport. If it is down, nothing is sent and the
            // one-byte zero reply is returned at once.
            if (serialtransport ? comport.IsOpen : (tcpClient != null) && (tcpClient.Connected == true))
            {
                try
                {
                    var buffer = new byte[64];
                    var bufferRX = new byte[64];
                    if (serialtransport) comport.Write(TxData, 0, TxData.Length); else tcpClient.Send(TxData, 0, TxData.Length, SocketFlags.None);

                    // A single Read or Receive may return fewer bytes than rxlen. rxlen must stay
                    // at 64 or below to fit bufferRX.
                    int rxcount = serialtransport ? comport.Read(bufferRX, 0, rxlen) : tcpClient.Receive(bufferRX, 0, rxlen, SocketFlags.None);
                    if (rxcount > 0)
                    {
                        // The returned array is exactly as long as the bytes received, which is
                        // what the length check on the sensor reply relies on.
                        rxbytes = new byte[rxcount];
                        Array.Copy(bufferRX, rxbytes, rxcount);
                    }
                }
                catch (SystemException)
                {
                    // Serial read timeouts (TimeoutException) and socket errors (SocketException)
                    // both derive from SystemException, so they land here and return the zero
                    // byte.
                    rxbytes[0] = 0; //error
                }

            }





            return rxbytes;
        }

        
    }

}
