/*
 * Polls a tag buffer for a change in an execute tag. On each change it sends one XML command over
 * HTTP, through a raw TCP socket, to a remote controller's servlet, then copies the parsed reply
 * back into tags. Init reads the execute, completion and error tags and loads the XML parameters:
 * address, port, group, Ec, timeout, command and a list of data tags. If no parameter is missing,
 * Init enters Exec, which loops forever. Each run resolves tag-bound addresses, calls connect and
 * WriteSyncData, and decodes the reply with ch2int or fills alarm arrays. After every run the
 * error code and an incremented completion count are written back.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MitsubishiAG150
{
public class IO
{
  /// <summary>
  /// Tag indices returned by ReadTag in Init. Exec later passes them to ReadValueI and WriteValueI,
  /// so these tags are addressed by index rather than looked up by name on every poll.
  /// </summary>
  int execTagi = 0;
  int complTagi = 0;
  int errTagi = 0;
  /// <summary>
  /// Shared scratch result of every buffer call. At the end of a run it also carries the run's
  /// status into the error tag.
  /// </summary>
  int errorCode = 0;
  /// <summary>
  /// exec holds the last execute-tag value already acted on, and Exec runs a command only when the
  /// tag differs from it. compl counts finished runs and is written to the completion tag.
  /// </summary>
  int exec = 0;
  int compl = 0;

  string TaskName = "";
  /// <summary>
  /// Stays 0 only if every required parameter node is present. Each missing node sets its own code,
  /// and the last missing one checked wins.
  /// </summary>
  int TaskError = 0;

  // переменные
  List<myTags> TagList = new List<myTags>();
  /// <summary>
  /// The address, unit and Ec settings each have three forms: a literal value, a tag name with a
  /// fixed index, or a tag name whose index is read from another tag. An empty tag string means the
  /// literal value is used.
  /// </summary>
  string IPTag = "";
  int    IPTagindex = 0;
  string IPTagindexTag = "";

  string unitAddressTag = "";
  int    unitAddressTagindex = 0;
  string unitAddressTagindexTag = "";
  byte   unitAddress = 0;

  string ecAddressTag = "";
  int    ecAddressTagindex = 0;
  string ecAddressTagindexTag = "";
  byte ecAddress = 0;

  string ip = "127.0.0.1";
  string ipTag = "";
  string ipTagindexTag = "";
  int ipTagindex = 0;
  /// <summary>
  /// Defaults kept when the parameters don't override them. timeout is passed to the socket send
  /// and receive timeouts, which are in milliseconds.
  /// </summary>
  ushort port = 80;
  ushort timeout = 1000;
  ushort id = 0;

  DataCollector.Buffer TagBuffer = new DataCollector.Buffer();
  // переменные

  public void Init(string ComplTagName, string ExecTagName, string ErrorTagName, XmlDocument Parameters)
  {
    object tobj = null;
    string tstr = "";
    int tcount = 0, tquality = 0, talrstatus = 0;
    DateTime ttime = DateTime.Now;

    // The execute tag's current value becomes the starting exec, so a value already present at
    // start-up does not trigger a run. The (int) cast throws if the stored value is not a boxed
    // int.
    TagBuffer.ReadTag(out errorCode, ExecTagName, 0, out tobj, out tstr, out execTagi, out tcount, out tquality, out talrstatus, out ttime);
    if (errorCode == 0)
      exec = (int)tobj;

    // compl continues counting from the completion tag's stored value rather than from zero.
    TagBuffer.ReadTag(out errorCode, ComplTagName, 0, out tobj, out tstr, out complTagi, out tcount, out tquality, out talrstatus, out ttime);
    if (errorCode == 0)
      compl = (int)tobj;

    // Only the error tag's index is kept; its value is not used.
    TagBuffer.ReadTag(out errorCode, ErrorTagName, 0, out tobj, out tstr, out errTagi, out tcount, out tquality, out talrstatus, out ttime);


    Console.WriteLine("Init MitsubishiAG150");

    // Загружаем конфигурацию
    XmlElement root = Parameters.DocumentElement;
    // Without a document element nothing is loaded, TaskError becomes 110 and Exec is never
    // entered.
    if (root != null)
    {
      string taddress = "";

      XmlNode xnode = root.SelectSingleNode("name");
      if (xnode != null)
      {
        TaskName = xnode.InnerText;
      } else TaskError = 100;

      xnode = root.SelectSingleNode("port");
      if (xnode != null)
      {
        // Text that parses as an int but lies outside 0–65535 makes Convert.ToUInt16 throw, and
        // Init does not catch this. Non-numeric text falls back to port 80.
        if (int.TryParse(xnode.InnerText, out int portip))
        {
          port = Convert.ToUInt16(xnode.InnerText);
    }
        else
          port = 80;
      } else TaskError = 101;

      xnode = root.SelectSingleNode("ipaddress");
      if (xnode != null)
      {
        taddress = xnode.InnerText;
        // Example: "$IP[$Sel]" gives IPTag "IP" and IPTagindexTag "Sel". "$IP[2]" gives IPTagindex
        // 2, and "$IP" leaves the index at 0. Text without '$', such as a host name, is used
        // directly as ip.
        if (taddress.Contains("$"))
        {
          // Тэг
          string[] address = taddress.Split('[');
          IPTag = address[0].Replace("$", "");
          if (address.Length > 1)
          {
            if (address[1].Contains("$"))
            {
              IPTagindexTag = address[1].Replace("]", "");
              IPTagindexTag = IPTagindexTag.Replace("$", "");
            }
            else
              IPTagindex = Convert.ToInt32(address[1].Replace("]", ""));
          }
        }
        else
        {
          ip = taddress;
        }
      } else TaskError = 102;

      xnode = root.SelectSingleNode("unit");
      if (xnode != null)
      {
        taddress = xnode.InnerText;
        if (taddress.Contains("$"))
        {
          // Тэг
          string[] address = taddress.Split('[');
          unitAddressTag = address[0].Replace("$", "");
          if (address.Length > 1)
          {
            if (address[1].Contains("$"))
            {
              unitAddressTagindexTag = address[1].Replace("]", "");
              unitAddressTagindexTag = unitAddressTagindexTag.Replace("$", "");
            }
            else
              unitAddressTagindex = Convert.ToInt32(address[1].Replace("]", ""));
          }
        }
        else
        {
          // A literal unit must fit in a byte (0–255), otherwise Convert.ToByte throws.
          unitAddress = Convert.ToByte(taddress);
        }
      } else TaskError = 103;

      xnode = root.SelectSingleNode("ec");
      if (xnode != null)
      {
        taddress = xnode.InnerText;
        if (taddress.Contains("$"))
        {
          // Тэг
          string[] address = taddress.Split('[');
          ecAddressTag = address[0].Replace("$", "");
          if (address.Length > 1)
          {
            if (address[1].Contains("$"))
            {
              ecAddressTagindexTag = address[1].Replace("]", "");
              ecAddressTagindexTag = ecAddressTagindexTag.Replace("$", "");
            }
            else
              ecAddressTagindex = Convert.ToInt32(address[1].Replace("]", ""));
          }
        }
        else
        {
          // An Ec of 0 means Exec adds no Ec attribute to the request.
          ecAddress = Convert.ToByte(taddress);
        }
      } else TaskError = 106;

      xnode = root.SelectSingleNode("timeout");
      if (xnode != null)
      {
        timeout = Convert.ToUInt16(xnode.InnerText);
      } else TaskError = 104;

      xnode = root.SelectSingleNode("command");
      if (xnode != null)
      {
        // Exec handles "getRequest", "setRequest" and "getAlarms"; the value is also copied into
        // the Command element.
        MCommand = xnode.InnerText;
      } else TaskError = 105;

      XmlNodeList dataList = root?.SelectNodes("data");
      int i = 0;

      // Declared outside the loop, so a data node lacking a tag or address node reuses the
      // previous node's values.
      string tag = "";
      int ind = 0;
      string indtag = "";
      string datadr = "";

      foreach (XmlNode xndata in dataList)
      {
        xnode = xndata.SelectSingleNode("tag");
        if (xnode != null)
        {
          string[] address = xnode.InnerText.Split('[');
          tag = address[0].Replace("$", "");
          ind = 0;
          indtag = "";
          if (address.Length > 1)
          {
            if (address[1].Contains("$"))
            {
              indtag = address[1].Replace("]", "");
              indtag = indtag.Replace("$", "");
            }
            else
              ind = Convert.ToInt32(address[1].Replace("]", ""));
          }
        }

        xnode = xndata.SelectSingleNode("address");
        if (xnode != null)
        {
          datadr = xnode.InnerText;
        }

        // TAGTYPE receives tstr from the last ReadTag call above, which is the error tag's type
        // string.
        myTags mytag = new myTags
        { NAME = tag, INDEX = ind, INDEXTAG = indtag, DATAADDRESS = datadr, TAGTYPE = tstr };

        TagList.Add(mytag);
      }
    }
    else TaskError = 110;
    int terr = 0;

    // Exec never returns, so on success Init blocks its calling thread for the life of the task.
    if (TaskError == 0)
    {
      Console.WriteLine(TaskName + " готов");
      Exec();
    }
    else
    {
      TagBuffer.WriteValue(out terr, ErrorTagName, TaskError, 0);
      Console.WriteLine(TaskName + " ОШИБКА" + TaskError);
    }
  }

  /// <summary>
  /// Polls the execute tag every 100 ms. Each change in its value runs one request/response cycle,
  /// then records the status and bumps the completion count. A change in either direction triggers
  /// a run, not only an increase.
  /// </summary>
  void Exec()
  {
    // HTTP header template. !HOST! is replaced with ip, and the body length plus a blank line are
    // appended after "Content-Length: ".
    string reqPost1 = "POST /servlet/MIMEReceiveServlet HTTP/1.1\r\n" +
    "Content-type: text/xml\r\n" +
    "Connection: close\r\n" +
    "Cache-Control: no-cache\r\n" +
    "Pragma: no-cache\r\n" +
    "User-Agent: Mozilla/4.0\r\n" +
    "Host: !HOST!\r\n" +
    "Accept: text/html, image/gif, image/jpeg, *; q=.2, */*; q=.2\r\n" +
    "Content-Length: ";

    string buf = "";

    // Opens the Mnet element; attributes are appended to it and the closing text is added per
    // command.
    string reqPost2 = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
    "<Packet>\r\n" +
    " <Command>!COMMAND!</Command>\r\n" +
    " <DatabaseManager>\r\n" +
    "  <Mnet ";

    // Used only for getAlarms: the AlarmStatusList element takes the place of the Group
    // attributes.
    string reqPostA = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
    "<Packet>\r\n" +
    " <Command>!COMMAND!</Command>\r\n" +
    " <DatabaseManager>\r\n" +
    "  <Mnet>\r\n" +
    "   <AlarmStatusList";

    string reqEcCode = " Ec =\"!EC!\" ";

    string reqPost3 = "Group =\"!GROUP!\" Bulk=\"*\" />\r\n" +
    " </DatabaseManager>\r\n" +
    "</Packet>\r\n";

    string reqPostAEnd = "/>\r\n" +
    "  </Mnet>\r\n" +
    " </DatabaseManager>\r\n" +
    "</Packet>\r\n";
    object tobj = null;
    object texec = null;
    int terr = 0;
    string tstr = "";
    int ti = 0, tcount = 0, tquality = 0, talrstatus = 0;
    DateTime ttime = DateTime.Now;
    while (true)
    {
      Thread.Sleep(100);

      TagBuffer.ReadValueI(out errorCode, execTagi, out texec);
      if ( errorCode == 0 && exec != (int)texec )
      {
        // выполняем комманду 
        try
        {

        // Адрес
        if (IPTag != "")
        {
          // The index tag is read first so the address tag is read at the current index. A failed
          // read keeps the previous ip or index.
          if (IPTagindexTag != "")
          {
            TagBuffer.ReadValue(out errorCode, IPTagindexTag, 0, out tobj);
            if (errorCode == 0)
            {
              IPTagindex = (int)tobj;
            }
          }
          TagBuffer.ReadValue(out errorCode, IPTag, IPTagindex, out tobj);
          if (errorCode == 0)
          {
            ip = (string)tobj;
          }
        }

        // Управляемый блок
        if (unitAddressTag != "")
        {
          if (unitAddressTagindexTag != "")
          {
            TagBuffer.ReadValue(out errorCode, unitAddressTagindexTag, 0, out tobj);
            if (errorCode == 0)
            {
              unitAddressTagindex = (int)tobj;
            }
          }
          TagBuffer.ReadValue(out errorCode, unitAddressTag, unitAddressTagindex, out tobj);
          if (errorCode == 0)
          {
            unitAddress = Convert.ToByte(tobj);
          }
        }

        // Удаленный блок через пульт
        if (ecAddressTag != "")
        {
          if (ecAddressTagindexTag != "")
          {
            TagBuffer.ReadValue(out errorCode, ecAddressTagindexTag, 0, out tobj);
            if (errorCode == 0)
            {
              ecAddressTagindex = (int)tobj;
            }
          }
          TagBuffer.ReadValue(out errorCode, ecAddressTag, ecAddressTagindex, out tobj);
          if (errorCode == 0)
          {
            ecAddress = Convert.ToByte(tobj);
          }
        }

          Console.WriteLine(TaskName + " подключение к " + ip);
          // A new socket is opened on every run; connect returns 0 on success and 100 on failure,
          // which leads to 502.
          if (connect(ip, port) == 0)
          {
            string requeststr = reqPost1.Replace("!HOST!", ip);
            if (MCommand != "getAlarms")
            {
              buf = reqPost2.Replace("!COMMAND!", MCommand);
              //Контроллер через плату, индекс
              if (ecAddress > 0) buf += reqEcCode.Replace("!EC!", ecAddress.ToString());

              // Asks for all attributes of one group (Bulk="*"), whose number is unitAddress.
              if (MCommand == "getRequest") buf = buf + "Group =\"" + unitAddress.ToString() + "\" Bulk=\"*\" />\r\n" +
                                                " </DatabaseManager>\r\n" +
                                                "</Packet>\r\n";
              if (MCommand == "setRequest")
              {
                // index and val live outside the loop, so a failed read sends the previous tag's
                // value. Example: DataAddress "Mode" with value 1 adds Mode="COOL" through
                // strfromint.
                int index = 0;
                int val = 0;
                buf = buf + "Group =\"" + unitAddress.ToString() + "\" ";
                foreach (myTags tag in TagList)
                {
                  if (tag.INDEXTAG != "")
                  {
                    TagBuffer.ReadValue(out errorCode, tag.INDEXTAG, 0, out tobj);
                    if (errorCode == 0)
                      index = (int)tobj;
                  }
                  else
                    index = tag.INDEX;

                  TagBuffer.ReadValue(out errorCode, tag.NAME, index, out tobj);
                  if (errorCode == 0) 
                    val = (int)tobj;

                  buf = buf + tag.DATAADDRESS + "=\"" + strfromint(tag.DATAADDRESS, val) + "\" ";
                }
                buf = buf + "/>\r\n" +
                            " </DatabaseManager>\r\n" +
                            "</Packet>\r\n";
              }
            }
            else
            {
              // getAlarms sends Command "getRequest" with an AlarmStatusList element instead of a
              // Group.
              buf = reqPostA.Replace("!COMMAND!", "getRequest");
              //Контроллер через плату, индекс
              if (ecAddress > 0) buf += reqEcCode.Replace("!EC!", ecAddress.ToString());
              buf = buf + reqPostAEnd;
            }
            // The header ends with the body's length, an empty line, then the XML body.
            requeststr = requeststr + buf.Length.ToString() + "\r\n\r\n" + buf;

            byte[] data_tx = System.Text.Encoding.UTF8.GetBytes(requeststr);

            byte[] data_rx = WriteSyncData(data_tx);
            if (data_rx != null)
            {
              string datarx = System.Text.Encoding.UTF8.GetString(data_rx);
              // A reply without the text "NO ERROR" gives 500, and no tags are written.
              if (datarx.Contains("NO ERROR"))
              {
                if (MCommand != "setRequest")
                {
                  // If the XML declaration is absent, IndexOf returns -1 and Substring throws. The
                  // catch below then sets 1000.
                  int pos = datarx.IndexOf(@"<?xml version=""1.0"" encoding=""UTF-8""?>");
                  string xmlstring = datarx.Substring(pos, datarx.Length - pos);
                  XmlDocument doc = new XmlDocument();
                  doc.LoadXml(xmlstring);
                  XmlElement dxRoot = doc.DocumentElement;
                  XmlNode dbMgr = dxRoot.SelectSingleNode("DatabaseManager");
                  if (dbMgr != null)
                  {
                    XmlNode mNet = dbMgr.SelectSingleNode("Mnet");
                    if (mNet != null)
                    {
                      if (MCommand == "getRequest")
                      {
                        // Bulk is read as a string of hex digits in which each value sits at a
                        // fixed character position.
                        string rxBulk = mNet.SelectSingleNode("@Bulk")?.Value.ToString();
                        char[] rxBit = rxBulk.ToCharArray();
                        // rxBit[33] is the highest position read, so the length must exceed 33. A
                        // shorter Bulk gives 506 and writes no tags.
                        if (rxBit.Length > 33)
                        {
                          int rxVal = 0;
                          foreach (myTags tag in TagList)
                          {
                            if (tag.DATAADDRESS == "Drive")
                              rxVal = ch2int('0', '0', rxBit[3]);
                            else
                            if (tag.DATAADDRESS == "Mode")
                              rxVal = ch2int('0', '0', rxBit[5]);
                            else
                            if (tag.DATAADDRESS == "SetTemp")
                              rxVal = ch2int('0', rxBit[6], rxBit[7]);
                            else
                            if (tag.DATAADDRESS == "Temp")
                              rxVal = ch2int(rxBit[11], rxBit[12], rxBit[13]) / 10;
                            else
                            if (tag.DATAADDRESS == "AirDirection")
                              rxVal = ch2int('0', '0', rxBit[15]);
                            else
                            if (tag.DATAADDRESS == "FanSpeed")
                              rxVal = ch2int('0', '0', rxBit[17]);
                            else
                            if (tag.DATAADDRESS == "Filter")
                              rxVal = ch2int('0', '0', rxBit[31]);
                            else
                            if (tag.DATAADDRESS == "Alarm")
                              rxVal = ch2int('0', '0', rxBit[33]);
                            else
                              rxVal = 0;

                            int index = 0;
                            if (tag.INDEXTAG != "")
                            {
                              TagBuffer.ReadValue(out errorCode, tag.INDEXTAG, 0, out tobj);
                              if (errorCode == 0)
                                index = (int)tobj;
                            }
                            else
                              index = tag.INDEX;

                            // A DataAddress not listed above writes 0 to its tag.
                            TagBuffer.WriteValue(out errorCode, tag.NAME, rxVal, index);
                          }
                        }
                        else
                          errorCode = 506;
                      }
                      if (MCommand == "getAlarms")
                      {
                        XmlNode alarmStatusList = mNet.SelectSingleNode("AlarmStatusList");
                        if (alarmStatusList != null)
                        {
                          XmlNodeList rxAlarmStatusRecord = alarmStatusList.SelectNodes("AlarmStatusRecord");
                          if (rxAlarmStatusRecord != null)
                          {
                            // Sized one larger than the record count, so the last slot stays null
                            // until each array is resized to its tag's length below.
                            string[] group = new string[rxAlarmStatusRecord.Count+1];
                            string[] groupNameWeb = new string[rxAlarmStatusRecord.Count+1];
                            string[] alarmCode = new string[rxAlarmStatusRecord.Count+1];

                            if (rxAlarmStatusRecord.Count > 0)
                            {
                              int cnt = 0;
                              foreach (XmlNode rxRecord in rxAlarmStatusRecord)
                              {
                                group[cnt] = rxRecord.SelectSingleNode("@Group")?.Value;
                                groupNameWeb[cnt] = rxRecord.SelectSingleNode("@GroupNameWeb")?.Value;
                                alarmCode[cnt] = rxRecord.SelectSingleNode("@AlarmCode")?.Value;
                                cnt++;
                              }
                            }                          
  
                            foreach (myTags tag in TagList)
                            {
                              // ReadTag supplies the tag's element count tcount. Array.Resize pads
                              // with nulls or drops trailing records to match it, and tstatus is a
                              // zero-filled array of the same length.
                              TagBuffer.ReadTag(out terr, tag.NAME, 0, out tobj, out tstr, out ti, out tcount, out tquality, out talrstatus, out ttime);
                              int[] tstatus = new int[tcount];
                              if (tag.DATAADDRESS == "Group")
                              {
                                if (group.Length != tcount)
                                  Array.Resize(ref group, tcount);
                                TagBuffer.WriteTagArray(out terr, tag.NAME, group, tstatus, tstatus);
                              }
                              if (tag.DATAADDRESS == "GroupNameWeb")
                              {
                                if (groupNameWeb.Length != tcount)
                                  Array.Resize(ref groupNameWeb, tcount);
                                TagBuffer.WriteTagArray(out terr, tag.NAME, groupNameWeb, tstatus, tstatus);
                              }
                              if (tag.DATAADDRESS == "AlarmCode")
                              {
                                if (alarmCode.Length != tcount)
                                  Array.Resize(ref alarmCode, tcount);
                                TagBuffer.WriteTagArray(out terr, tag.NAME, alarmCode, tstatus, tstatus);
                              }

                            }                            
                          }
                          else
                            errorCode = 510;
                        }
                        else
                          errorCode = 509;
                      }
                    }
                    else
                      errorCode = 508;
                  }
                  else
                    errorCode = 507;
                }
              }
              else
                errorCode = 500;
            }
            else
              errorCode = 501;

          }
          else
            errorCode = 502;
        }
        catch (Exception e)
        {
          // Any exception inside a run, including parse and cast failures, ends the run with 1000
          // and prints its message.
          errorCode = 1000;
          Console.WriteLine(TaskName + " " + e.Message);
        }

        Console.WriteLine(TaskName + " выполнен. Ошибка " + errorCode);

        // Updated even after a failure, so a failed command is not retried until the execute tag
        // changes again.
        exec = (int)texec; // перезаписываем фактическое исполнение
        
        // The out parameter overwrites errorCode with the write's own result after the status has
        // been passed in.
        TagBuffer.WriteValueI(out errorCode, errTagi, errorCode);

        // Incremented after every run, whether it succeeded or not.
        compl++;
        TagBuffer.WriteValueI(out errorCode, complTagi, compl);
      }
    }
  }

  string MCommand;
  /// <summary>
  /// Maps a numeric value to the controller's word for that attribute. Example: ("Mode", 1) gives
  /// "COOL" and ("FanSpeed", 6) gives "AUTO". An unnamed attribute or an out-of-range value such as
  /// ("Mode", 7) falls back to the decimal text "7".
  /// </summary>
  public string strfromint(string dict, int ival)
  {
    if (dict == "AirDirection" && ival < 5) return AirDirection[ival];
    else if (dict == "FanSpeed" && ival < 7) return FanSpeed[ival];
    else if (dict == "Mode" && ival < 4) return Mode[ival];
    else if (dict == "Drive" && ival < 2) return Drive[ival];
    else return ival.ToString();
  }

  private string[] AirDirection = { "SWING", "VERTICAL", "MID2", "MID1", "HORIZONTAL" };
  private string[] FanSpeed = { "LOW", "MID2", "MID1", "HIGH", " ", " ", "AUTO" };
  private string[] Mode = { "FAN", "COOL", "HEAT", "DRY" };
  private string[] Drive = { "OFF", "ON" };


  /// <summary>
  /// Reads three hex digits as one number, most significant first. Example: ('0','1','A') gives
  /// 0*256 + 1*16 + 10 = 26.
  /// </summary>
  public int ch2int(char ch1, char ch2, char ch3)
  {
    int ret = 0;

    // Characters below 'A' (code 65) are taken as digits by subtracting '0' (48); others as
    // letters counted from 'A' = 10. Only uppercase letters give 10–15.
    int a = (ch1 < 65) ? ch1 - 48 : 10 + (ch1 - 65);
    int b = (ch2 < 65) ? ch2 - 48 : 10 + (ch2 - 65);
    int c = (ch3 < 65) ? ch3 - 48 : 10 + (ch3 - 65);

    return 256 * a + 16 * b + c;
  }
  private byte[] tcpBuffer = new byte[2048];

  private static bool ClientConnected;
  private Socket tcpClient = null;

  /// <summary>
  /// Opens a fresh TCP socket to ip:port and returns 0 on success or 100 on any failure.
  /// WriteSyncData needs this to have succeeded first.
  /// </summary>
  public int connect(string ip, ushort port)
  {
    int ret = 0;
    try
    {
      if (!IPAddress.TryParse(ip, out IPAddress ipAddr))
      {
        // A host name that is not an IP literal is resolved through DNS, and its first address is
        // used.
        IPHostEntry ipHost = Dns.GetHostEntry(ip);
        ip = ipHost.AddressList[0].ToString();
      }

      // The previous run's socket is closed before a new one replaces it.
      tcpClient?.Close();
      tcpClient = new Socket(IPAddress.Parse(ip).AddressFamily, SocketType.Stream, ProtocolType.Tcp);
      tcpClient.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, timeout);
      tcpClient.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout);
      tcpClient.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Debug, 1);

      var asyncResult = tcpClient.BeginConnect(IPAddress.Parse(ip), port, null, null);
      // The connect wait is fixed at 10000 ms, separate from the send/receive timeout.
      bool result = asyncResult.AsyncWaitHandle.WaitOne(10000, true);
      if (result)
      {
        tcpClient.EndConnect(asyncResult);
        ClientConnected = true;
        return ret;
      }
      else
      {
        ClientConnected = false;
        Console.WriteLine(Thread.CurrentThread.Name + " connection Error " + ip);
        ret = 100;
        return ret;
      }
    }
    catch
    {
      ClientConnected = false;
      Console.WriteLine(Thread.CurrentThread.Name + " connection Error " + ip);
      ret = 100;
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
  /// Shuts down both directions and closes only a connected socket, then drops the reference in
  /// every case so a later connect starts fresh.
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
        catch { }
        tcpClient.Close();
      }
      tcpClient = null;
    }
  }


  /// <summary>
  /// Sends the whole request and returns every byte received until the peer closes. It returns null
  /// when the socket is not connected or when a send or receive fails; with the receive timeout
  /// set, a reply slower than timeout ms counts as a failure, which Exec turns into 501.
  /// </summary>
  private byte[] WriteSyncData(byte[] write_data)
  {
    int bytesRead = 0;
    byte[] data = null;

    if (tcpClient.Connected)
    {
      try
      {
        bytesRead = 0;
        tcpClient.Send(write_data, 0, write_data.Length, SocketFlags.None);
        // The request asks for "Connection: close", so the reply is read until the controller
        // closes the connection, whatever the segments and however long.
        var rx = new System.IO.MemoryStream();
        while ((bytesRead = tcpClient.Receive(tcpBuffer,0, tcpBuffer.Length, SocketFlags.None)) > 0)
          rx.Write(tcpBuffer, 0, bytesRead);
        data = rx.ToArray();
      }
      catch (SystemException)
      {
        Console.WriteLine("Write Exeption");
        data = null;
      }
    }
    else
      Console.WriteLine("Client Disconected Exeption");

    return data;
  }


  /// <summary>
  /// One configured data tag: the tag name, its fixed index or the index tag that supplies it, and
  /// the controller attribute name (DATAADDRESS) that decides how the value is encoded or decoded.
  /// </summary>
  struct myTags
{
  private myTags( string Name, int Index, string IndexTag, string DataAddress, string TagType)
  {
    NAME = Name;
    INDEX = Index;
    INDEXTAG = IndexTag;
    DATAADDRESS = DataAddress;
    TAGTYPE = TagType;
  }

  public string NAME { get; set; }
  public int INDEX { get; set; }
  public string INDEXTAG { get; set; }
  public string DATAADDRESS { get; set; }
  public string TAGTYPE { get; set; }

}
  }
}
