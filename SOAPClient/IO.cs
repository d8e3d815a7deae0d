/*
 * Runs a SOAP client task that is set up from an XML settings document and driven through a shared
 * tag buffer. Init finds the task's control tags and parses each setting, either as a literal or
 * as a tag reference. It builds the list of reply-to-tag mappings and, when no required setting is
 * missing, hands control to Exec, which never returns. Exec polls the exec tag every 100 ms. Each
 * change of that tag reads the current URL, credentials, request and action, posts the request
 * through SendSOAPRequest and copies chosen reply elements into tags. It then writes the error
 * code and a raised completion counter. The errorCode field is shared by all these steps, so it
 * holds the status of whichever buffer call or request ran last.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Collections.Generic;
using DataCollector;

namespace SOAPClient
{
    /// <summary>
    /// Exec is reached only through Init, so every settings field below is filled in before the
    /// polling loop first reads it.
    /// </summary>
    public class IO
    {
        /// <summary>
        /// Holds one entry per data element of the settings, in document order; Exec walks it after
        /// each reply that is not an error.
        /// </summary>
        private List<myTags> TagList = new List<myTags>();
        /// <summary>
        /// execTagi, complTagi and errTagi are the positions ReadTag reports for the control tags;
        /// the position-based ReadValueI and WriteValueI calls in Exec use them. exec is the last
        /// exec tag value seen and compl is the completion counter.
        /// </summary>
        private int execTagi = 0, complTagi = 0, errTagi = 0, errorCode = 0, exec = 0, compl = 0;
        private string TaskName = "";
        /// <summary>
        /// Each missing setting in Init sets a nonzero code here, and the last missing one wins;
        /// any nonzero value keeps Exec from starting.
        /// </summary>
        private int TaskError = 0;
        /// <summary>
        /// Each of url, username and userpass is either a literal from the settings or, when the
        /// setting holds a $ reference, filled from the named tag on every run.
        /// </summary>
        private string urlTag = "", urlTagIndexTag = "", url = null, username = "", usernameTag = "", userpass = "", userpassTag = "";
        /// <summary>
        /// A nonzero tls makes SendSOAPRequest force TLS 1.2. urlTagIndex is the fixed element
        /// index taken from a numeric bracket in the url setting, and it also indexes the username
        /// and password tags.
        /// </summary>
        private int urlTagIndex = 0, tls = 0;
        /// <summary>
        /// Uses the same literal, tag and index scheme as the url fields, but the request text is
        /// resolved through its own index.
        /// </summary>
        private string xmlrequest = "", xmlrequestTag = "", xmlrequestTagIndexTag = "";
        private int xmlrequestTagIndex = 0;
        /// <summary>
        /// xmlresponse has no literal form; it holds the last reply that was not an error, and each
        /// run writes it to xmlresponseTag.
        /// </summary>
        private string xmlresponse = "", xmlresponseTag = "", xmlresponseTagIndexTag = "";
        private int xmlresponseTagIndex = 0;
        /// <summary>
        /// Resolved like the request. An empty value means no SOAPAction header is sent.
        /// </summary>
        private string soapaction = "", soapactionTag = "", soapactionTagIndexTag = "";
        private int soapactionTagIndex = 0;
        /// <summary>
        /// Takes the first character of the current culture's currency decimal separator. Init and
        /// Exec swap both '.' and ',' for it before parsing, so 0.5 and 0,5 both read as one half.
        /// </summary>
        private char decSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator[0];
        /// <summary>
        /// Every tag read and write goes through this buffer, either by tag name and element index
        /// or by the position ReadTag reported.
        /// </summary>
        private DataCollector.Buffer TagBuffer = new DataCollector.Buffer();
        /// <summary>
        /// Reads the control tags, parses Parameters and, on a clean configuration, enters the
        /// endless loop in Exec, so a successful call never returns. exec and compl are seeded from
        /// the current tag values, so the first run starts only once the exec tag changes after
        /// this point.
        /// </summary>
        public void Init(string ComplTagName, string ExecTagName, string ErrorTagName, XmlDocument Parameters)
        {
            object value = null;
            string type = null;
            int size = 0, quality = 0, alrStatus = 0;
            DateTime time = default(DateTime);


            // The value is cast to int only when the read succeeded; a value that is not a boxed
            // int makes the cast throw.
            TagBuffer.ReadTag(out errorCode, ExecTagName, 0, out value, out type, out execTagi, out size, out quality, out alrStatus, out time);
            if (errorCode == 0) exec = (int)value;

            TagBuffer.ReadTag(out errorCode, ComplTagName, 0, out value, out type, out complTagi, out size, out quality, out alrStatus, out time);
            if (errorCode == 0) compl = (int)value;

            // Only the position errTagi is kept from this read, because the error tag is written
            // later by position.
            TagBuffer.ReadTag(out errorCode, ErrorTagName, 0, out value, out type, out errTagi, out size, out quality, out alrStatus, out time);
            Console.WriteLine("Init SOAP client");

            XmlElement settings = Parameters.DocumentElement;
            if (settings != null)
            {
                XmlNode p = settings.SelectSingleNode("name");
                if (p != null)
                {
                    TaskName = p.InnerText;
                }
                else
                {
                    TaskError = 100;
                }
                p = settings.SelectSingleNode("url");
                if (p != null)
                {
                    string param = p.InnerText;
                    // A $ marks a tag reference with an optional bracketed index. For example
                    // $Url[$Row] gives urlTag Url and urlTagIndexTag Row, so the index is read
                    // from tag Row on each run, while $Url[2] gives urlTagIndex 2. Text without $
                    // is used as the URL itself.
                    if (param.Contains("$"))
                    {
                        string[] par = param.Split('[');
                        urlTag = par[0].Replace("$", "");
                        if (par.Length > 1)
                        {
                            if (par[1].Contains("$"))
                            {
                                urlTagIndexTag = par[1].Replace("]", "");
                                urlTagIndexTag = urlTagIndexTag.Replace("$", "");
                            }
                            else
                            {
                                // Convert.ToInt32 throws on a bracket that is neither a number nor
                                // a $ reference, such as [x], and Init does not catch it.
                                urlTagIndex = Convert.ToInt32(par[1].Replace("]", ""));
                            }
                        }
                    }
                    else
                    {
                        url = param;
                    }
                }
                else
                {
                    TaskError = 102;
                }
                p = settings.SelectSingleNode("username");
                if (p != null)
                {
                    string param = p.InnerText;
                    if (param.Contains("$"))
                    {
                        // Only the tag name is kept and any bracketed part is dropped; Exec reads
                        // this tag at the index resolved for the URL.
                        string[] par = param.Split('[');
                        usernameTag = par[0].Replace("$", "");
                    }
                    else
                    {
                        username = param;
                    }
                }
                else
                {
                    TaskError = 103;
                }
                p = settings.SelectSingleNode("userpass");
                if (p != null)
                {
                    string param = p.InnerText;
                    if (param.Contains("$"))
                    {
                        // Same as the user name: the password tag is read at the URL's index.
                        string[] par = param.Split('[');
                        userpassTag = par[0].Replace("$", "");
                    }
                    else
                    {
                        userpass = param;
                    }
                }
                else
                {
                    TaskError = 104;
                }
                p = settings.SelectSingleNode("tls");
                if (p != null)
                {
                    int tmp = 0;
                    // A non-numeric value leaves tls at 0, yet the setting still counts as
                    // present, so no error code is set.
                    if (int.TryParse(p.InnerText, out tmp))
                    {
                        tls = Convert.ToInt32(p.InnerText);
                    }
                }
                else
                {
                    TaskError = 105;
                }
                p = settings.SelectSingleNode("xmlrequest");
                if (p != null)
                {
                    string param = p.InnerText;
                    if (param.Contains("$"))
                    {
                        string[] par = param.Split('[');
                        xmlrequestTag = par[0].Replace("$", "");
                        if (par.Length > 1)
                        {
                            if (par[1].Contains("$"))
                            {
                                xmlrequestTagIndexTag = par[1].Replace("]", "");
                                xmlrequestTagIndexTag = xmlrequestTagIndexTag.Replace("$", "");
                            }
                            else
                            {
                                xmlrequestTagIndex = Convert.ToInt32(par[1].Replace("]", ""));
                            }
                        }
                    }
                    else
                    {
                        xmlrequest = param;
                    }
                }
                else
                {
                    TaskError = 106;
                }
                p = settings.SelectSingleNode("xmlresponse");
                if (p != null)
                {
                    string param = p.InnerText;
                    // Only the tag form is stored; a literal response setting is accepted but kept
                    // nowhere.
                    if (param.Contains("$"))
                    {
                        string[] par = param.Split('[');
                        xmlresponseTag = par[0].Replace("$", "");
                        if (par.Length > 1)
                        {
                            if (par[1].Contains("$"))
                            {
                                xmlresponseTagIndexTag = par[1].Replace("]", "");
                                xmlresponseTagIndexTag = xmlresponseTagIndexTag.Replace("$", "");
                            }
                            else
                            {
                                xmlresponseTagIndex = Convert.ToInt32(par[1].Replace("]", ""));
                            }
                        }
                    }
                }
                else
                {
                    TaskError = 107;
                }
                p = settings.SelectSingleNode("action");
                if (p != null)
                {
                    string param = p.InnerText;
                    // A literal action is used as given; an empty literal leaves soapaction empty,
                    // and CreateWebRequest then adds no header.
                    if (param.Contains("$"))
                    {
                        string[] par = param.Split('[');
                        soapactionTag = par[0].Replace("$", "");
                        if (par.Length > 1)
                        {
                            if (par[1].Contains("$"))
                            {
                                soapactionTagIndexTag = par[1].Replace("]", "");
                                soapactionTagIndexTag = soapactionTagIndexTag.Replace("$", "");
                            }
                            else
                            {
                                soapactionTagIndex = Convert.ToInt32(par[1].Replace("]", ""));
                            }
                        }
                    }
                    else
                    {
                        soapaction = param;
                    }
                }
                else
                {
                    TaskError = 108;
                }
                // Each data element maps one reply element to one tag. The locals live outside the
                // loop, so a tag name, address, div or add missing from an entry keeps the
                // previous entry's value; the index pair is reset only when a tag child is
                // present.
                XmlNodeList datanl = settings?.SelectNodes("data");
                string tagName = "";
                int tagIndex = 0;
                string tagIndexTag = "";
                string dataNode = "";
                double myAdd = 0;
                double myDiv = 1;
                foreach (XmlNode xmlData in datanl)
                {
                    p = xmlData.SelectSingleNode("tag");
                    if (p != null)
                    {
                        // Every $ is stripped, so $Temp[$Row] and Temp[$Row] both name tag Temp
                        // with index tag Row, and Temp[3] names index 3.
                        string[] param = p.InnerText.Split('[');
                        tagName = param[0].Replace("$", "");
                        tagIndex = 0;
                        tagIndexTag = "";
                        if (param.Length > 1)
                        {
                            if (param[1].Contains("$"))
                            {
                                tagIndexTag = param[1].Replace("]", "");
                                tagIndexTag = tagIndexTag.Replace("$", "");
                            }
                            else
                            {
                                tagIndex = Convert.ToInt32(param[1].Replace("]", ""));
                            }
                        }
                    }
                    p = xmlData.SelectSingleNode("address");
                    if (p != null)
                    {
                        // This element name is searched for in the reply with GetElementsByTagName
                        // in Exec.
                        dataNode = p.InnerText;
                    }
                    p = xmlData.SelectSingleNode("div");
                    if (p != null)
                    {
                        // For example, under a culture whose separator is ',', the text 0.5
                        // becomes 0,5 and parses to one half. Text that does not parse falls back
                        // to 1, which does no scaling.
                        if (!Double.TryParse(p.InnerText.Replace('.', decSeparator).Replace(',', decSeparator), out myDiv)) myDiv = 1;
                    }
                    p = xmlData.SelectSingleNode("add");
                    if (p != null)
                    {
                        // An add value that does not parse falls back to 0. With div 1 and add 0,
                        // Exec writes the reply text unchanged.
                        if (!Double.TryParse(p.InnerText.Replace('.', decSeparator).Replace(',', decSeparator), out myAdd)) myAdd = 0;
                    }

                    myTags MyTag = new myTags
                    {
                        NAME = tagName,
                        INDEX = tagIndex,
                        INDEXTAG = tagIndexTag,
                        DATANODE = dataNode,
                        DIV = myDiv,
                        ADD = myAdd,
                        TAGTYPE = type
                    };
                    // myTags is a struct, so the list stores its own copy of each entry built from
                    // the shared locals.
                    TagList.Add(MyTag);
                }
            }
            else
            {
                errorCode = 101;
            }

            int errTagCode = 0;
            if (TaskError == 0)
            {
                // Exec loops forever, so nothing after this call runs on the success path.
                Console.WriteLine(TaskName + " готов");
                this.Exec();
            }
            else
            {
                // A configuration error is reported only through the error tag and the console,
                // and polling never starts.
                TagBuffer.WriteValue(out errTagCode, ErrorTagName, TaskError, 0);
                Console.WriteLine(TaskName + " ОШИБКА" + TaskError.ToString());
            }
        }
        /// <summary>
        /// Polling loop that turns each change of the exec tag into one SOAP call. Settings are
        /// resolved from their tags again on every run, so URLs, requests and actions can change
        /// between calls. Each run ends by writing the error tag and then the completion counter.
        /// </summary>
        private void Exec()
        {
            object run = null;
            int index;
            object indexValue = null;
            object urlValue = null;
            object usernameValue = null;
            object userpassValue = null;
            object xmlrequestIndexValue = null;
            object xmlrequestValue = null;
            object soapactionIndexValue = null;
            object soapactionValue = null;
            string resp;
            while (true)
            {
                // The sleep sets the poll rate. If the exec tag changes and changes back within
                // one sleep, the change goes unseen.
                System.Threading.Thread.Sleep(100);
                TagBuffer.ReadValueI(out errorCode, execTagi, out run);
                // Any change starts a run, not only an increase. With exec at 0, a new value of 1
                // runs once, and a return to 0 runs again.
                if (exec != (int)run)
                {
                    // The URL index also selects the username and password elements, so all three
                    // tags must be laid out at the same index.
                    index = urlTagIndex;
                    if (urlTagIndexTag != "")
                    {
                        TagBuffer.ReadValue(out errorCode, urlTagIndexTag, 0, out indexValue);
                        if (errorCode == 0) index = (int)indexValue;
                    }
                    if (urlTag != "")
                    {
                        TagBuffer.ReadValue(out errorCode, urlTag, index, out urlValue);
                        // After a failed read, the URL from the previous run or from the settings
                        // stays in use.
                        if (errorCode == 0) url = urlValue.ToString();
                    }
                    if (usernameTag != "")
                    {
                        TagBuffer.ReadValue(out errorCode, usernameTag, index, out usernameValue);
                        if (errorCode == 0) username = usernameValue.ToString();
                    }
                    if (userpassTag != "")
                    {
                        TagBuffer.ReadValue(out errorCode, userpassTag, index, out userpassValue);
                        if (errorCode == 0) userpass = userpassValue.ToString();
                    }

                    // The request has its own index, taken from its index tag or from the fixed
                    // number in the settings.
                    index = xmlrequestTagIndex;
                    if (xmlrequestTagIndexTag != "")
                    {
                        TagBuffer.ReadValue(out errorCode, xmlrequestTagIndexTag, 0, out xmlrequestIndexValue);
                        if (errorCode == 0) index = (int)xmlrequestIndexValue;
                    }
                    if (xmlrequestTag != "")
                    {
                        TagBuffer.ReadValue(out errorCode, xmlrequestTag, index, out xmlrequestValue);
                        if (errorCode == 0) xmlrequest = xmlrequestValue.ToString();
                    }

                    // The action also has its own index, independent of the URL's and the
                    // request's.
                    index = soapactionTagIndex;
                    if (soapactionTagIndexTag != "")
                    {
                        TagBuffer.ReadValue(out errorCode, soapactionTagIndexTag, 0, out soapactionIndexValue);
                        if (errorCode == 0) index = (int)soapactionIndexValue;
                    }
                    if (soapactionTag != "")
                    {
                        TagBuffer.ReadValue(out errorCode, soapactionTag, index, out soapactionValue);
                        if (errorCode == 0) soapaction = soapactionValue.ToString();
                    }

                    // A call is made only when there is a URL and a request. Otherwise the run
                    // goes straight on to write the response, error and completion tags.
                    if ((url != "") && (xmlrequest != ""))
                    {
                        resp = SendSOAPRequest(url, soapaction, xmlrequest, username, userpass, tls);
                        // A reply counts as failed when it starts with the "Error:" prefix that
                        // SendSOAPRequest adds on an exception. A SOAP Fault comes with an error
                        // status, which makes GetResponse throw, so it is one of these.
                        if (resp.StartsWith("Error:"))
                        {
                            errorCode = 1001;
                            Console.WriteLine(TaskName + "Ошибка " + resp);
                        }
                        else
                        {
                            // Kept in the field so that the response tag below still gets the last
                            // good reply on later failed runs.
                            xmlresponse = resp;
                            // Without data entries the reply is stored but not parsed.
                            if (TagList.Count > 0)
                            {
                                XmlDocument xmlResponse = new XmlDocument();
                                // Any reply that is not an error is parsed here. Non-XML text
                                // is reported as a failed call, and no data tag is written.
                                try
                                {
                                    xmlResponse.LoadXml(xmlresponse);
                                }
                                catch (XmlException e)
                                {
                                    errorCode = 1001;
                                    Console.WriteLine(TaskName + "Ошибка " + e.Message);
                                }
                                // After a failed LoadXml the document has no root, so the null
                                // check stops the loop before its first pass.
                                XmlElement resElement = xmlResponse.DocumentElement;
                                // index carries across entries. When an index tag read fails, the
                                // entry reuses the index left by the entry before it, or 0 for the
                                // first entry.
                                index = 0;
                                for (int i = 0; resElement != null && i < TagList.Count; i++)
                                {
                                    // GetElementsByTagName searches all descendants by qualified
                                    // name, so an address must carry any prefix the reply uses,
                                    // such as m:Temp. Only the first match is read.
                                    XmlNodeList myNodeList = resElement.GetElementsByTagName(TagList[i].DATANODE);
                                    if (myNodeList != null && myNodeList.Count > 0)
                                    {
                                        if (TagList[i].INDEXTAG != "")
                                        {
                                            TagBuffer.ReadValue(out errorCode, TagList[i].INDEXTAG, 0, out indexValue);
                                            if (errorCode == 0) index = (int)indexValue;
                                        }
                                        else
                                        {
                                            index = TagList[i].INDEX;
                                        }
                                        // An entry with div or add gets a numeric reply as value / div + add;
                                        // any other reply text is written as it is.
                                        object val = myNodeList[0].InnerText;
                                        double num;
                                        // For example, a reply of 250 with div 10 and add -5 gives
                                        // 250 / 10 + -5 = 20. A div of 0 from the settings gives
                                        // an infinite or NaN double rather than an exception.
                                        if ((TagList[i].DIV != 1 || TagList[i].ADD != 0) && Double.TryParse(myNodeList[0].InnerText.Replace('.', decSeparator).Replace(',', decSeparator), out num))
                                            val = num / TagList[i].DIV + TagList[i].ADD;
                                        // Each write replaces errorCode, so among these writes
                                        // only the last one's status can reach the error tag.
                                        TagBuffer.WriteValue(out errorCode, TagList[i].NAME, val, index);
                                    }
                                }
                            }
                            // Printed for any reply that is not an error, even when parsing or tag
                            // writes failed.
                            Console.WriteLine(TaskName + " выполнен");
                        }
                    }
                    // The response tag is written on every run, even after a failed call. In that
                    // case it receives the last successful reply, or "" before any call has
                    // succeeded. Its index read and write keep their own status, so they do not
                    // overwrite the call's error code.
                    index = xmlresponseTagIndex;
                    if (xmlresponseTagIndexTag != "")
                    {
                        TagBuffer.ReadValue(out int indexError, xmlresponseTagIndexTag, 0, out indexValue);
                        if (indexError == 0) index = (int)indexValue;
                    }
                    if (xmlresponseTag != "")
                    {
                        TagBuffer.WriteValue(out int writeError, xmlresponseTag, xmlresponse, index);
                        if (errorCode == 0) errorCode = writeError;
                    }
                    // exec is updated only after the call. If the exec tag changed during the call
                    // to something other than run, the next poll starts another run.
                    exec = (int)run;
                    // The error tag receives the call's error code, or else whatever errorCode
                    // was left by the last read or write in this run.
                    TagBuffer.WriteValueI(out errorCode, errTagi, errorCode);
                    // compl starts from the tag value read in Init and grows by one per run. This
                    // write comes last, after the error tag, and its status replaces errorCode.
                    compl++;
                    TagBuffer.WriteValueI(out errorCode, complTagi, compl);
                }
            }
        }
        /// <summary>
        /// Posts xmlrequest to SoapURL and returns the reply body. If any step throws, it returns
        /// "Error:" followed by the start of the exception text. TLSen defaults to 0, which leaves
        /// the protocol setting as it is.
        /// </summary>
        public string SendSOAPRequest(string SoapURL, string SoapAction, string xmlrequest, string UserName, string UserPassword, int TLSen = 0)
        {
            string result = "";
            string url = SoapURL;
            if (TLSen != 0)
            {
                // SecurityProtocol is process-wide and is not restored, so after one TLS-enabled
                // call, later calls in the process also use only TLS 1.2 whatever their TLSen.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            try
            {
                // Parsing comes first, so malformed request text fails before any connection is
                // opened.
                XmlDocument soapEnvelopeXml = CreateSoapEnvelope(xmlrequest);
                result = "Create Web Request " + url;
                HttpWebRequest webRequest = CreateWebRequest(url, SoapAction);
                // An empty user name sends no credentials, whatever the password holds.
                if (UserName != "")
                {

                    NetworkCredential myNetworkCredential = new NetworkCredential(UserName, UserPassword);


                    CredentialCache myCredentialCache = new CredentialCache();
                    Uri myUri = new Uri(SoapURL);
                    // The credentials are registered for the Basic scheme and for this exact URI
                    // only.
                    myCredentialCache.Add(myUri, "Basic", myNetworkCredential);
                    webRequest.PreAuthenticate = true;
                    webRequest.Credentials = myCredentialCache;
                }
                // The body is written only after all headers and credentials are set, because
                // opening the request stream starts the request, and later header changes are
                // rejected.
                InsertSoapEnvelopeIntoWebRequest(soapEnvelopeXml, webRequest);
                result = "Call Web Request..";
                WebResponse responce = webRequest.GetResponse();
                result = "Wait answear from server...";
                // The body is read to its end as text by StreamReader, which by default detects a
                // byte order mark and otherwise decodes UTF-8.
                using (StreamReader responseStream = new StreamReader(responce.GetResponseStream()))
                {

                    result = responseStream.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                // Exception.ToString begins with the exception type and message, so the 70
                // characters kept start with those.
                result = "Error:" + e.ToString().Substring(0, 70) + "...";
            }
            return result;

        }
        /// <summary>
        /// Turns the request text into an XmlDocument so that it can be saved onto the request
        /// stream.
        /// </summary>
        private static XmlDocument CreateSoapEnvelope(string xmlt)
        {
            XmlDocument soapEnvelop = new XmlDocument();
            // The request text must be a complete SOAP envelope, because it is posted exactly as
            // loaded. LoadXml throws on malformed text, and the try block in SendSOAPRequest turns
            // that into an "Error:" result.
            soapEnvelop.LoadXml(xmlt);
            return soapEnvelop;
        }

        /// <summary>
        /// Builds a POST request with a text/xml UTF-8 content type and, when an action is given, a
        /// SOAPAction header. A URL with a scheme other than http or https makes the cast throw,
        /// and a null URL makes Create throw; SendSOAPRequest turns both into an Error: result.
        /// </summary>
        private static HttpWebRequest CreateWebRequest(string url, string action)
        {

            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            if (action != "")
                webRequest.Headers.Add("SOAPAction", action);
            webRequest.ContentType = "text/xml;charset=\"utf-8\"";
            webRequest.Accept = "text/xml";
            webRequest.Method = "POST";
            return webRequest;
        }

        /// <summary>
        /// Writes the envelope as the request body; disposing the stream completes the body before
        /// GetResponse is called.
        /// </summary>
        private static void InsertSoapEnvelopeIntoWebRequest(XmlDocument soapEnvelopeXml, HttpWebRequest webRequest)
        {
            using (Stream stream = webRequest.GetRequestStream())
            {
                soapEnvelopeXml.Save(stream);
            }
        }
        /// <summary>
        /// One mapping from a reply element to a tag. DATANODE is the element to find and NAME the
        /// tag to write. The element index is INDEX, or the value of the INDEXTAG tag when that
        /// name is set. DIV and ADD scale numeric replies.
        /// </summary>
        private struct myTags
        {
            private myTags(string Name, int Index, string IndexTag, string DataNode, double Add, double Div, string TagType)
            {
                NAME = Name;
                INDEX = Index;
                INDEXTAG = IndexTag;
                DATANODE = DataNode;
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
            public string DATANODE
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
    }
}
