/*
 * Queues e-mail messages and sends them one at a time over SMTP from a polling loop, with server
 * settings taken either from literal values or from tags in a DataCollector.Buffer. Init parses an
 * error-tag spec and a tab-separated parameter string and records which settings come from tags.
 * It then calls start to read those tags and configure the SmtpClient, and finally enters Exec,
 * which never returns. sendmessage adds to a static list that every instance shares, and Exec
 * takes its head roughly every ten seconds, writing a status code to the error tag after each
 * attempt. A nonzero value read from the reset tag makes Exec clear that tag and run start again
 * to reload the settings.
 */
using System;
using System.Net.Mail;
using DataCollector;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace EMailClient {
  public class Client {

    /// <summary>
    /// SMTP timeout in milliseconds; Init overwrites it with the eighth parameter field.
    /// </summary>
    private int timeout = 1000;

    // Server
    private string ResetTagName = "";
    /// <summary>
    /// Reset tag element polled by Exec on every pass.
    /// </summary>
    private int ResetTagIndex = 0;
    /// <summary>
    /// Each TagName/TagIndex pair names a buffer tag and element that start reads a setting from;
    /// an empty name means the setting keeps the literal value parsed by Init.
    /// </summary>
    private string ServerTagName = "";
    private int ServerTagIndex = 0;
    private string PortTagName = "";
    private int PortTagIndex = 0;
    private string UsernameTagName = "";
    private int UsernameTagIndex = 0;
    private string PasswordTagName = "";
    private int PasswordTagIndex = 0;
    private string SSLenTagName = "";
    private int SSLenTagIndex = 0;
    private string FromTagName = "";
    private int FromTagIndex = 0;

    /// <summary>
    /// Static, so the queue and the resolved settings are shared by every Client instance; the list
    /// is locked for Add and RemoveAt.
    /// </summary>
    private static List<EMsg> EMsgList = new List<EMsg>();
    private static String Server = "";
    private static int Port = 0;
    private static String UserName = "";
    private static String Password = "";
    private static int SSLen = 0;
    private static String ErrorTagName = "";
    private static int ErrorTagIndex = 0;
    private static String ErrorTagIndexTag = "";
    /// <summary>
    /// Nonzero makes start attach username and password credentials; Init sets it from the third
    /// field.
    /// </summary>
    private static int Authen = 1;
    private static String From = "";

    private int ResetEnabled = 0;

    private DataCollector.Buffer TagBuffer = new DataCollector.Buffer();

    private SmtpClient MailClient = new SmtpClient();

    /// <summary>
    /// Status written to the error tag: 0 after a successful send, 1 for null parameters, 2 for a
    /// wrong field count or a null client, 1404 for a failed tag read, 1405 for an SmtpClient setup
    /// exception, 6 for a Send failure, 7 for a failure building the message.
    /// </summary>
    private int EMError = 0;

    private struct EMsg {
      private EMsg(string address, string subj, string message) {
        this.ADDRESS = address;
        this.SUBJ = subj;
        this.MESSAGE = message;
      }
      public string ADDRESS { get; set; }
      public string SUBJ { get; set; }
      public string MESSAGE { get; set; }
    }

    /// <summary>
    /// Messages are discarded while Server is empty, so calls made before Init or start has set a
    /// server name queue nothing.
    /// </summary>
    public void sendmessage(string address, string subj, string message)
    {
      if (Server != "") {
        EMsg tmpEMsg = new EMsg {
          ADDRESS = address,
          SUBJ = subj,
          MESSAGE = message
        };
        lock (EMsgList) EMsgList.Add(tmpEMsg);
      }
    }
    /// <summary>
    /// ErrTagName has the form $Name, $Name[n] or $Name[$IndexTag]; for example "$Err[3]" gives
    /// ErrorTagName "Err" and ErrorTagIndex 3, while "$Err[$Idx]" stores "Idx" as the tag whose
    /// value start and Exec later read as the index.
    /// </summary>
    public void Init(string ErrTagName, string Parameters) {
      string serverParam = "";
      string portParam = "";
      string userNameParam = "";
      string passwordParam = "";
      string sslParam = "";
      string fromParam = "";
      string resetParam = "";

      // Error Tag($) parsing.
      if (ErrTagName != "") {
        string[] sp = ErrTagName.Split('[');
        ErrorTagName = sp[0].Replace("$", "");
        if (sp.Length > 1) {
          if (sp[1].Contains('$')) {
            ErrorTagIndexTag = sp[1].Replace("]", "");
            ErrorTagIndexTag = ErrorTagIndexTag.Replace("$", "");
          } else {
            ErrorTagIndex = Convert.ToInt32(sp[1].Replace("]", ""));
          }
        }
      }
      // パラメータの分解
      if (Parameters != null) {
        string[] sp = Parameters.Split('\t');
        // Exactly nine tab-separated fields are required; any other count sets error 2 and leaves
        // every field empty, which sets Server, UserName, Password and From to empty strings
        // below. A non-numeric authentication or timeout field throws FormatException out of Init.
        if (sp.Length == 9) {
          // Server[DataTag+Index]/Port[DataTag+Index]/UserName[DataTag+Index]/Password[DataTag+Index]/...
          // 1        2        3                 4               5           6           7       8       9
          serverParam = sp[0];
          portParam = sp[1];
          Authen = Convert.ToInt32(sp[2]);
          userNameParam = sp[3];
          passwordParam = sp[4];
          sslParam = sp[5];
          fromParam = sp[6];
          timeout = Convert.ToInt32(sp[7]);
          resetParam = sp[8];
        } else {
          EMError = 2;
        }
      } else {
        EMError = 1;
      }

      // Server TagIndex parsing.
      if (serverParam.Contains('$')) {
        string[] sp = serverParam.Split('[');
        ServerTagName = sp[0].Replace("$", "");
        if (sp.Length > 1) {
          if (sp[1].Contains('$')) {
            string fp = sp[1].Replace("]", "");
            fp = fp.Replace("$", "");
            int error;
            object val;
            TagBuffer.ReadValue(out error, fp, 0, out val);
            if (error == 0)
              ServerTagIndex = (Int32)val;
            else
              EMError = 1404;
          } else {
            ServerTagIndex = Convert.ToInt32(sp[1].Replace("]", ""));
          }
        }
      } else
        Server = serverParam;
      // Port TagIndex parsing.
      if (portParam.Contains('$')) {
        // Same pattern as the server field; a literal port must parse as an integer, and an empty
        // field leaves Port unchanged.
        string[] sp = portParam.Split('[');
        PortTagName = sp[0].Replace("$", "");
        if (sp.Length > 1) {
          if (sp[1].Contains('$')) {
            string fp = sp[1].Replace("]", "");
            fp = fp.Replace("$", "");
            int error;
            object val;
            TagBuffer.ReadValue(out error, fp, 0, out val);
            if (error == 0)
              PortTagIndex = (Int32)val;
            else
              EMError = 1404;
          } else {
            PortTagIndex = Convert.ToInt32(sp[1].Replace("]", ""));
          }
        }
      } else if (portParam != "")
        Port = Convert.ToInt32(portParam);
      // UserName TagIndex parsing.
      if (userNameParam.Contains('$')) {
        string[] sp = userNameParam.Split('[');
        UsernameTagName = sp[0].Replace("$", "");
        if (sp.Length > 1) {
          if (sp[1].Contains('$')) {
            string fp = sp[1].Replace("]", "");
            fp = fp.Replace("$", "");
            int error;
            object val;
            TagBuffer.ReadValue(out error, fp, 0, out val);
            if (error == 0)
              UsernameTagIndex = (Int32)val;
            else
              EMError = 1404;
          } else {
            UsernameTagIndex = Convert.ToInt32(sp[1].Replace("]", ""));
          }
        }
      } else
        UserName = userNameParam;
      // Password TagIndex parsing.
      if (passwordParam.Contains('$')) {
        string[] sp = passwordParam.Split('[');
        PasswordTagName = sp[0].Replace("$", "");
        if (sp.Length > 1) {
          if (sp[1].Contains('$')) {
            string fp = sp[1].Replace("]", "");
            fp = fp.Replace("$", "");
            int error;
            object val;
            TagBuffer.ReadValue(out error, fp, 0, out val);
            if (error == 0)
              PasswordTagIndex = (Int32)val;
            else
              EMError = 1404;
          } else {
            PasswordTagIndex = Convert.ToInt32(sp[1].Replace("]", ""));
          }
        }
      } else
        Password = passwordParam;
      // SSLen TagIndex parsing.
      if (sslParam.Contains('$')) {
        // A literal SSL flag enables SSL in start when it is any nonzero integer; an empty field
        // leaves it unchanged.
        string[] sp = sslParam.Split('[');
        SSLenTagName = sp[0].Replace("$", "");
        if (sp.Length > 1) {
          if (sp[1].Contains('$')) {
            string fp = sp[1].Replace("]", "");
            fp = fp.Replace("$", "");
            int error;
            object val;
            TagBuffer.ReadValue(out error, fp, 0, out val);
            if (error == 0)
              SSLenTagIndex = (Int32)val;
            else
              EMError = 1404;
          } else {
            SSLenTagIndex = Convert.ToInt32(sp[1].Replace("]", ""));
          }
        }
      } else if (sslParam != "")
        SSLen = Convert.ToInt32(sslParam);
      // From TagIndex parsing.
      if (fromParam.Contains('$')) {
        string[] sp = fromParam.Split('[');
        FromTagName = sp[0].Replace("$", "");
        if (sp.Length > 1) {
          if (sp[1].Contains('$')) {
            string fp = sp[1].Replace("]", "");
            fp = fp.Replace("$", "");
            int error;
            object val;
            TagBuffer.ReadValue(out error, fp, 0, out val);
            if (error == 0)
              FromTagIndex = (Int32)val;
            else
              EMError = 1404;
          } else {
            FromTagIndex = Convert.ToInt32(sp[1].Replace("]", ""));
          }
        }
      } else
        From = fromParam;
      // Reset TagIndex prasing.
      if (resetParam.Contains('$')) {
        // Unlike the other fields, the reset index must be a literal number, and a reset field
        // without $ is ignored.
        string[] sp = resetParam.Split('[');
        ResetTagName = sp[0].Replace("$", "");
        if (sp.Length > 1) {
          ResetTagIndex = Convert.ToInt32(sp[1].Replace("]", ""));
        }
      }
      // start must run first so that the SmtpClient is configured before sending; Exec loops
      // forever, so Init does not return.
      start();
      Exec();
    }

    /// <summary>
    /// Reads each tag-backed setting from the buffer, applies the settings to the shared
    /// SmtpClient, then writes EMError to the error tag. Exec reruns it on reset, so values are
    /// replaced with the current tag contents.
    /// </summary>
    private void start() {

      {
        int error;
        object val;

        if (ServerTagName != "") {
          TagBuffer.ReadValue(out error, ServerTagName, ServerTagIndex, out val);
          if (error == 0)
            Server = Convert.ToString(val);
          else
            EMError = 1404;
        }
        // A failed port read leaves Port unchanged without setting an error, unlike the other
        // settings.
        if (PortTagName != "") {
          TagBuffer.ReadValue(out error, PortTagName, PortTagIndex, out val);
          if (error == 0)
            Port = (Int32)val;
        }
        if (UsernameTagName != "") {
          TagBuffer.ReadValue(out error, UsernameTagName, UsernameTagIndex, out val);
          if (error == 0)
            UserName = Convert.ToString(val);
          else
            EMError = 1404;
        }
        if (PasswordTagName != "") {
          TagBuffer.ReadValue(out error, PasswordTagName, PasswordTagIndex, out val);
          if (error == 0)
            Password = Convert.ToString(val);
          else
            EMError = 1404;
        }
        if (SSLenTagName != "") {
          TagBuffer.ReadValue(out error, SSLenTagName, SSLenTagIndex, out val);
          if (error == 0)
            SSLen = (Int32)val;
          else
            EMError = 1404;
        }
        if (FromTagName != "") {
          TagBuffer.ReadValue(out error, FromTagName, FromTagIndex, out val);
          if (error == 0)
            From = Convert.ToString(val);
          else
            EMError = 1404;
        }
      }

      // Any exception while assigning the client properties sets 1405; for instance, SmtpClient
      // rejects port 0, the value kept when no port was given. SSL is only ever switched on here,
      // so rerunning with SSLen 0 leaves an earlier EnableSsl of true in place.
      try {
        MailClient.Host = Server;
        MailClient.Port = Port;
        MailClient.Timeout = timeout;
        MailClient.UseDefaultCredentials = false;
        if (Authen != 0)
          MailClient.Credentials = new NetworkCredential(UserName, Password);

        if (SSLen != 0) {
          MailClient.EnableSsl = true;
        }
      } catch {
        EMError = 1405;
      }

      {
        int error;
        object val;
        // The index tag from the error spec is read at element 0 on each report, so the error slot
        // follows that tag's current value.
        if (ErrorTagIndexTag != "") {
          TagBuffer.ReadValue(out error, ErrorTagIndexTag, 0, out val);
          ErrorTagIndex = (Int32)val;
        }

        int notused = new int();
        if (ErrorTagName != "") {
          // Publishes the setup status; the write result is discarded.
          TagBuffer.WriteValue(out notused, ErrorTagName, EMError, ErrorTagIndex);
        }
      }
    }

    /// <summary>
    /// Sleeps ten seconds per pass and sends at most one queued message, then sleeps another ten
    /// seconds after an attempt, so messages go out at most once every twenty seconds.
    /// </summary>
    private void Exec() {
      string addr, subj, msg;

      while (true) {
        Thread.Sleep(10000);
        // The head is copied out before sending and removed afterwards whatever the outcome, so a
        // failed message is not retried.
        if (EMsgList.Count > 0) {
          addr = EMsgList[0].ADDRESS;
          subj = EMsgList[0].SUBJ;
          msg = EMsgList[0].MESSAGE;
          if (MailClient != null) {
            try {
              using MailMessage mail = new MailMessage();
              // An invalid From or To address throws while the message is built and is reported as
              // 7, while an SMTP failure inside Send gives 6.
              mail.From = new MailAddress(From);
              mail.To.Add(addr);
              mail.Subject = subj;
              mail.Body = msg;

              try {
                MailClient.Send(mail);
                EMError = 0;
              } catch (Exception) {
                EMError = 6;
              }

              Thread.Sleep(10000);

            } catch {
              EMError = 7;
            }
          } else {
            EMError = 2;
          }
          lock (EMsgList) EMsgList.RemoveAt(0);
          // As in start, the error index is re-read before each status write.
          if (ErrorTagIndexTag != "") {
            int result;
            object val;
            TagBuffer.ReadValue(out result, ErrorTagIndexTag, 0, out val);
            ErrorTagIndex = (Int32)val;
          }

          int notused = new int();
          if (ErrorTagName != "") {
            TagBuffer.WriteValue(out notused, ErrorTagName, EMError, ErrorTagIndex);
          }
        }

        // A nonzero value in the reset tag is written back as 0 before start reloads the settings,
        // so one request triggers one reload.
        if (ResetTagName != "") {
          int result;
          object val;
          TagBuffer.ReadValue(out result, ResetTagName, ResetTagIndex, out val);
          if (result == 0) {
            ResetEnabled = (Int32)val;
          }
        }

        if (ResetEnabled != 0) {
          ResetEnabled = 0;
          int result = new int();
          TagBuffer.WriteValue(out result, ResetTagName, ResetEnabled, ResetTagIndex);
          start();
        }
      }
    }
  }
}
