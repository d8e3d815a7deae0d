/*
 * Bridges a tag store and a device. Init reads the indexes of the trigger, completion and error
 * tags, parses the XML settings, then hands the thread to Exec, which polls the trigger tag
 * forever. Each change of the trigger value runs one exchange: the transmit tag is read and
 * encoded as ASCII or space-separated hex, sent over a newly opened TCP socket or serial port, and
 * the reply is decoded the same way and written into the receive tag. The connection is closed
 * after every exchange, the result code goes to the error tag and the completion counter is
 * incremented. The fields hold both the settings fixed by Init and the buffers and lengths shared
 * by Exec and the send/receive methods.
 */
using System;
using System.Net.Sockets;
using System.IO.Ports;
using System.Xml;
using System.Threading;

// Отправляет данные из одного тага на устройство (TCP или COM-порт) и записывает ответ в другой таг по заданному формату
// Формат может быть ascii или hex
// Если формат hex - строка hex разбивается по байтам, затем отправляется

namespace TxRx
{
    public class IO
    {
        /// <summary>
        /// Name of the tag that supplies the address on each exchange when the ipaddress setting
        /// starts with $; while it is empty the fixed ip field is used.
        /// </summary>
        string IPTag = "";
        int IPTagindex = 0;
        string IPTagindexTag = "";
        string ip = "127.0.0.1";
        string ipTag = "";
        string ipTagindexTag = "";
        int ipTagindex = 0;
        /// <summary>
        /// Default TCP port, used when the port element is absent; a numeric port element replaces
        /// it.
        /// </summary>
        ushort port = 502;
        string sport = "COM1";
        int sbaudrate = 9600;
        int sdatabits = 8;
        int sstopbits = 1;
        /// <summary>
        /// Stored as the integer value of the Parity enum; ConnectSerial turns it back into the
        /// enum.
        /// </summary>
        int sparity = 0;
        /// <summary>
        /// Set by Init when the port element is not a number; it then selects serial over TCP for
        /// every exchange.
        /// </summary>
        bool serialtransport = false;
        /// <summary>
        /// Milliseconds, used both as the socket send and receive timeouts and as the total wait
        /// for a reply in both send-receive methods.
        /// </summary>
        ushort timeout = 1000;
        string txtagname = "";
        int txtagindex = 0;
        string txtagindextag = "";
        string txformat = "hex";
        string rxtagname = "";
        int rxtagindex = 0;
        string rxtagindextag = "";
        string rxformat = "hex";
        DataCollector.Buffer TagBuffer = new DataCollector.Buffer();
        /// <summary>
        /// Replaced on each exchange by an array built from the transmit tag; only the first TxLen
        /// bytes are sent.
        /// </summary>
        byte[] Txbuff = new byte[128];
        /// <summary>
        /// Fixed at 128 bytes, which caps how much of a reply is collected in one exchange.
        /// </summary>
        byte[] Rxbuff = new byte[128];
        int TxLen = 0;
        int RxLen = 0;
        /// <summary>
        /// Tag indexes returned by ReadTag in Init, later used for indexed reads and writes in
        /// Exec.
        /// </summary>
        int execTagi;
        int complTagi;
        int errTagi;
        int errorCode;
        /// <summary>
        /// Last trigger value seen; reading a different value starts an exchange.
        /// </summary>
        int exec;
        /// <summary>
        /// Counter written to the completion tag, raised by one after each exchange whether it
        /// succeeded or not.
        /// </summary>
        int compl;

        string TaskName;
        /// <summary>
        /// Stays 0 unless Init finds a problem; a nonzero value keeps Exec from starting.
        /// </summary>
        int TaskError;

        /// <summary>
        /// These codes end up in the error tag. Init itself uses 100 when the name element is
        /// absent and 101 when the parameters have no root element.
        /// </summary>
        public const byte
             excExceptionSerialPortError = 0xfc,
             excExceptionNotConnected = 0xfd,
             excExceptionConnectionLost = 0xfe,
             excExceptionTimeout = 0xff;

        Socket tcpClient;
        SerialPort comport;

        /// <summary>
        /// Reads the three control tags, parses the settings and, when they are valid, enters Exec
        /// and never returns, so the calling thread is given over to this task.
        /// </summary>
        public void Init(string ComplTagName, string ExecTagName, string ErrorTagName, System.Xml.XmlDocument Parameters)
        {
            object execvalue = null;
            string tagtype = null;
            int size = 0, quality = 0, alrstatus = 0;
            DateTime timestamp = default;
            // Caching the current trigger value means a value already present at startup starts
            // nothing; only a later change does.
            TagBuffer.ReadTag(out errorCode, ExecTagName, 0, out execvalue, out tagtype, out execTagi, out size, out quality, out alrstatus, out timestamp);
            if (errorCode == 0) exec = (int)execvalue; // текущее значение таг запуска

            object complvalue = null;
            TagBuffer.ReadTag(out errorCode, ComplTagName, 0, out complvalue, out tagtype, out complTagi, out size, out quality, out alrstatus, out timestamp);
            if (errorCode == 0) compl = (int)complvalue; // текущее значение таг выполнения

            object errvalue = null;
            // Only the index errTagi is kept from this read; the current error value is not used.
            TagBuffer.ReadTag(out errorCode, ErrorTagName, 0, out errvalue, out tagtype, out errTagi, out size, out quality, out alrstatus, out timestamp);

            Console.WriteLine("Init TxRx");
            XmlElement root = Parameters.DocumentElement;
            string xmlstring = "";
            XmlNode node;
            XmlNodeList nodeList;
            int id, istr;

            if (root != null)
            {
                node = root.SelectSingleNode("name");
                if (node != null)
                {
                    TaskName = node.InnerText;
                }
                else
                    TaskError = 100;

                node = root.SelectSingleNode("port");
                if (node != null)
                {
                    // A port of "502" gives TCP port 502, while "COM3" fails the integer parse and
                    // selects serial port COM3.
                    if (int.TryParse(node.InnerText, out istr))
                    {
                        port = Convert.ToUInt16(node.InnerText);
                    }
                    else
                    {
                        serialtransport = true;
                        sport = node.InnerText;
                    }
                }

                if (!serialtransport)
                {
                    node = root.SelectSingleNode("ipaddress");
                    if (node != null)
                    {
                        xmlstring = node.InnerText;
                        // "$Addr[$Idx]" splits at '[' into "$Addr" and "$Idx]", giving IPTag
                        // "Addr" and IPTagindexTag "Idx"; "$Addr[2]" gives fixed index 2; a value
                        // without $ is taken as the address itself.
                        if (xmlstring.Contains("$"))
                        {
                            string[] x = xmlstring.Split('[');
                            IPTag = x[0].Replace("$", "");
                            if (x.Length > 1)
                            {
                                if (x[1].Contains("$"))
                                {
                                    IPTagindexTag = x[1].Replace("]", "");
                                    IPTagindexTag = IPTagindexTag.Replace("$", "");
                                }
                                else
                                {
                                    IPTagindex = Convert.ToInt32(x[1].Replace("]", ""));
                                }
                            }

                        }
                        else
                        {
                            ip = xmlstring;
                        }
                    }
                }
                else
                {
                    node = root.SelectSingleNode("portsettings");
                    if (node != null)
                    {
                        xmlstring = node.InnerText.ToLower();
                        string[] s = xmlstring.Split(',');
                        // Field order is baud rate, data bits, parity, stop bits: "9600,8,n,1"
                        // gives 9600 baud, 8 data bits, no parity and one stop bit; any other
                        // number of fields keeps the defaults.
                        if (s.Length == 4)
                        {
                            sbaudrate = Convert.ToInt32(s[0]);
                            sdatabits = Convert.ToInt32(s[1]);
                            sstopbits = Convert.ToInt32(s[3]);
                            // The first letter picks the parity, so "n" and "none" both give None.
                            // Values 0 to 4 line up with the Parity enum: None, Odd, Even, Mark, Space.
                            if (s[2].ToLower().Trim().StartsWith('n')) sparity = (int)Parity.None;
                            if (s[2].ToLower().Trim().StartsWith('o')) sparity = (int)Parity.Odd;
                            if (s[2].ToLower().Trim().StartsWith('e')) sparity = (int)Parity.Even;
                            if (s[2].ToLower().Trim().StartsWith('m')) sparity = (int)Parity.Mark;
                            if (s[2].ToLower().Trim().StartsWith('s')) sparity = (int)Parity.Space;
                        }

                    }
                }

                node = root.SelectSingleNode("timeout");
                if (node != null)
                {
                    timeout = Convert.ToUInt16(node.InnerText);
                }



                // The first data element describes the transmit tag and each later one overwrites
                // the receive settings, so the last of them wins.
                nodeList = root?.SelectNodes("data");
                id = 0;
                foreach (XmlNode childrenNode in nodeList)
                {
                    node = childrenNode.SelectSingleNode("tag");
                    if (node != null)
                    {
                        // Same syntax as the ipaddress setting: "$Name[$IdxTag]" reads the index
                        // from a tag on each exchange, "$Name[3]" fixes it at 3, and no bracket
                        // means index 0.
                        string[] s = node.InnerText.Split('[');
                        if (id == 0)
                        {
                            txtagname = s[0].Replace("$", "");
                            txtagindex = 0;
                            txtagindextag = "";
                            if (s.Length > 1)
                            {
                                if (s[1].Contains("$"))
                                {
                                    txtagindextag = s[1].Replace("]", "");
                                    txtagindextag = txtagindextag.Replace("$", "");
                                }
                                else
                                {
                                    txtagindex = Convert.ToInt32(s[1].Replace("]", ""));
                                }

                            }
                        }
                        else
                        {
                            rxtagname = s[0].Replace("$", "");
                            rxtagindex = 0;
                            rxtagindextag = "";
                            if (s.Length > 1)
                            {
                                if (s[1].Contains("$"))
                                {
                                    rxtagindextag = s[1].Replace("]", "");
                                    rxtagindextag = rxtagindextag.Replace("$", "");
                                }
                                else
                                {
                                    rxtagindex = Convert.ToInt32(s[1].Replace("]", ""));
                                }
                            }
                        }
                    }

                    // The address element carries the format; Exec treats "ascii" as text and any
                    // other value as hex, and lowercasing here lets "ASCII" match too.
                    node = childrenNode.SelectSingleNode("address");
                    if (node != null)
                    {
                        if (id == 0)
                        {
                            txformat = node.InnerText.ToLower();
                        }
                        else
                        {
                            rxformat = node.InnerText.ToLower();
                        }

                    }

                    id++;
                }


            }
            else
            {
                TaskError = 101;
            }

            int err = 0;
            // On success Exec takes over the thread for good; on failure the code is written to
            // the error tag and Init returns.
            if (TaskError == 0)
            {
                Console.WriteLine(TaskName + " готов");
                Exec();
            }
            else
            {
                TagBuffer.WriteValue(out err, ErrorTagName, TaskError, 0);
                Console.WriteLine(TaskName + " ОШИБКА" + TaskError.ToString());
            }
        }

        /// <summary>
        /// Polls the trigger tag every 100 ms and runs one complete exchange for each change of its
        /// value, looping forever.
        /// </summary>
        void Exec()
        {
            object exectag = null;
            string s;
            object txvalue = null;
            object ipvalue = null;
            object txindexvalue = null;
            object indexvalue = null;
            while (true)
            {
                Thread.Sleep(100);

                TagBuffer.ReadValueI(out errorCode, execTagi, out exectag);
                // Any change counts, not only an increase, so 5 followed by 4 also starts an
                // exchange; when the read fails the loop just waits for the next poll.
                if ((errorCode == 0) && (exec != (int)exectag))
                {
                    s = "";
                    //Now Read Data

                    if (!serialtransport && IPTag != "")
                    {
                        // Index tags are read again on every exchange, so changing an index tag
                        // redirects where the address, the transmit text and the reply come from
                        // or go.
                        if (IPTagindexTag != "")
                        {
                            TagBuffer.ReadValue(out errorCode, IPTagindexTag, 0, out indexvalue);
                            if (errorCode == 0)
                            {
                                IPTagindex = (int)indexvalue;
                            }
                        }
                        TagBuffer.ReadValue(out errorCode, IPTag, IPTagindex, out ipvalue);
                        if (errorCode == 0)
                        {
                            ip = (string)ipvalue;
                        }
                    }

                    if (txtagindextag != "")
                    {
                        TagBuffer.ReadValue(out errorCode, txtagindextag, 0, out txindexvalue);
                        if (errorCode == 0)
                        {
                            txtagindex = (int)txindexvalue;
                        }
                    }

                    TagBuffer.ReadValue(out errorCode, txtagname, txtagindex, out txvalue);

                    if (errorCode == 0)
                    {
                        if (txformat == "ascii")
                        {
                            byte[] b = System.Text.Encoding.ASCII.GetBytes(txvalue.ToString());
                            Txbuff = b;
                            TxLen = b.Length;
                        }
                        else
                        {
                            // Example: "01 03  0A" splits into four parts, one of them empty, so
                            // three bytes 0x01, 0x03, 0x0A are stored and TxLen is 3 even though
                            // the array length is 4.
                            string[] cmd = txvalue.ToString().Split(' ');
                            Txbuff = new byte[cmd.Length];
                            int k = 0;
                            foreach (string s1 in cmd)
                            {
                                if (s1 != "" && s1 != null)
                                {
                                    // Each token is read as base 16, so "0A" and "a" both give 10.
                                    Txbuff[k] = Convert.ToByte(s1, 16);
                                    k++;
                                }
                            }
                            TxLen = k;
                        }
                    }
                    // Nothing is sent when the transmit tag could not be read; its error is reported.
                    if (errorCode == 0 && serialtransport)
                    {
                        errorCode = ConnectSerial();
                        if (errorCode == 0)
                        {
                            if (errorCode == 0)
                            {
                                errorCode = SerialSendReceive(TxLen, out RxLen);
                            }
                        }
                        // The port is closed after every serial exchange, whether opening and
                        // sending worked or not.
                        DisconnectSerial();
                    }
                    else if (errorCode == 0)
                    {
                        errorCode = Connect(ip, port);
                        if (errorCode == 0)
                        {
                            try
                            {
                                // Only a SocketException becomes code 0xfe; a reply that never
                                // arrives comes back from SendReceive as 0xff instead.
                                errorCode = SendReceive(TxLen, out RxLen);
                            }
                            catch (SocketException)
                            {
                                errorCode = excExceptionConnectionLost;
                            }

                        }
                        // Runs even after a failed connect, so each exchange starts with a new
                        // socket.
                        Disconnect();
                    }
                    if (errorCode == 0)
                    {
                        if (rxformat == "ascii")
                        {
                            s = System.Text.Encoding.ASCII.GetString(Rxbuff, 0, RxLen);
                        }
                        else
                        {
                            // BitConverter gives "01-03-0A"; turning dashes into spaces yields "01
                            // 03 0A", the same layout accepted on the transmit side.
                            s = BitConverter.ToString(Rxbuff, 0, RxLen);
                            s = s.Replace("-", " ");
                        }
                    }
                    if (errorCode == 0)
                    {
                        if (rxtagindextag != "")
                        {
                            TagBuffer.ReadValue(out errorCode, rxtagindextag, 0, out indexvalue);
                            if (errorCode == 0)
                            {
                                rxtagindex = (int)indexvalue;
                            }
                        }
                        // Reached only when every earlier step returned 0; otherwise the receive
                        // tag keeps its previous value.
                        TagBuffer.WriteValue(out errorCode, rxtagname, s, rxtagindex);
                    }
                    Console.WriteLine(TaskName + " Complete with Error" + errorCode.ToString());
                    // Updated even after a failure, so a failed exchange is not repeated until the
                    // trigger changes again.
                    exec = (int)exectag;
                    // The value argument is evaluated before WriteValueI sets its out parameter,
                    // so the error tag receives the exchange result rather than this write's
                    // result.
                    TagBuffer.WriteValueI(out errorCode, errTagi, errorCode);
                    compl += 1;
                    TagBuffer.WriteValueI(out errorCode, complTagi, compl);
                }

            }
        }

        /// <summary>
        /// Resolves a host name through DNS when the text is not an IP literal, taking the first
        /// address, opens a TCP socket of that address family and applies the timeout; any
        /// exception is logged and returned as 0xfd.
        /// </summary>
        public int Connect(string ip, ushort port)
        {
            int err = 0;
            try
            {
                if (!System.Net.IPAddress.TryParse(ip, out System.Net.IPAddress ipAddress))
                {
                    System.Net.IPHostEntry ipHost = System.Net.Dns.GetHostEntry(ip);
                    ip = ipHost.AddressList[0].ToString();
                }
                tcpClient = new Socket(System.Net.IPAddress.Parse(ip).AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                tcpClient.Connect(new System.Net.IPEndPoint(System.Net.IPAddress.Parse(ip), port));
                tcpClient.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, timeout);
                tcpClient.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout);
                tcpClient.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Debug, 1);
            }
            catch
            {
                Console.WriteLine(Thread.CurrentThread.Name + " connection Error " + ip);
                err = excExceptionNotConnected;
            }
            return err;
        } //Connect

        public int SendReceive(int txlen, out int rxlen)
        {
            int err = 0;
            int i = 0;
            tcpClient.Send(Txbuff, 0, txlen, SocketFlags.None);
            bool res = true;
            // With a timeout of 1000 the reply wait ends at most about one second after sending.
            DateTime tm = DateTime.Now.AddMilliseconds(Convert.ToDouble(timeout));
            // Runs while nothing has arrived yet or more bytes are pending, until the deadline;
            // once some bytes are in, the loop ends as soon as none are pending right after a read
            // pass, so later parts of a reply are not collected.
            while ((res || tcpClient.Available > 0) && tm > DateTime.Now)
            {
                Thread.Sleep(50);
                while (tcpClient.Available > 0 && i < Rxbuff.Length)
                {
                    // Reads one byte per call and stops at Rxbuff.Length, leaving any bytes past
                    // 128 in the socket.
                    tcpClient.Receive(Rxbuff, i, 1, SocketFlags.None);
                    i++;
                }
                if (i > 0) res = false;
            }
            rxlen = i;
            // The timeout code is returned only when nothing arrived; a partial reply counts as
            // success.
            if (res)
            {
                err = excExceptionTimeout;
            }
            return err;
        } //SendReceive


        /// <summary>
        /// Does nothing when no socket exists; shutdown errors are ignored, then the socket is
        /// closed and dropped so the next Connect builds a new one.
        /// </summary>
        public void Disconnect()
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
        /// Builds a new SerialPort from the settings parsed in Init on each call and returns 0xfc
        /// if opening fails; both paths pause 200 ms after the attempt.
        /// </summary>
        public int ConnectSerial()
        {

            int err = 0;
            try
            {
                comport = new SerialPort();
                comport.PortName = sport;
                comport.BaudRate = sbaudrate;
                comport.DataBits = sdatabits;  // 8,7,6,5
                // Enum.ToObject maps the number onto StopBits, where 1 is One and 2 is Two.
                comport.StopBits = (StopBits)Enum.ToObject(typeof(StopBits), sstopbits);
                comport.Parity = (Parity)Enum.ToObject(typeof(Parity), sparity);
                comport.Open();
                if (!comport.IsOpen) err = excExceptionSerialPortError;
                Thread.Sleep(200);
            }
            catch
            {
                err = excExceptionSerialPortError;
                Thread.Sleep(200);
            }

            return err;
        }  //ConnectSerial     

        /// <summary>
        /// Collects the reply from the serial input buffer by the same rules as SendReceive: same
        /// deadline, same 128-byte cap, and timeout only when no byte arrived.
        /// </summary>
        public int SerialSendReceive(int txlen, out int rxlen)
        {
            int err = 0;
            comport.Write(Txbuff, 0, txlen);
            bool res = true;
            int i = 0;
            DateTime tm = DateTime.Now.AddMilliseconds(Convert.ToDouble(timeout));
            while ((res || comport.BytesToRead > 0) && tm > DateTime.Now)
            {
                Thread.Sleep(50);
                while (comport.BytesToRead > 0 && i < Rxbuff.Length)
                {
                    Rxbuff[i] = (byte)comport.ReadByte();
                    i++;
                }
                if (i > 0) res = false;
            }
            if (res)
            {
                err = excExceptionTimeout;
            }
            rxlen = i;

            return err;
        } //SerialSendReceive

        /// <summary>
        /// Closes and disposes the port created by ConnectSerial; Exec calls this after every
        /// serial exchange, including ones where opening failed.
        /// </summary>
        public void DisconnectSerial()
        {
            comport.Close();
            comport.Dispose();
        } //DisconnectSerial


    }
}
