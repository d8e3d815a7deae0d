/*
 * Handles one HTTP connection per instance, from reading the request to closing the socket. The
 * request path first passes a session check, then goes to the handler for its kind: a static file,
 * an HTML page whose $name tag references are filled from DataCollector.Buffer, JSON built from
 * tag, alarm, message or trend data, or one of the logon, logoff and user-account pages. The logon
 * page adds an entry to the shared Server.sessions list. Later paths carry that entry as
 * "systemuid<id>/", and logoff removes it. User accounts are read from and saved back to
 * project.xml, with passwords stored as salted PBKDF2 hashes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Encodings.Web;
using System.Xml;
using System.Security.Cryptography;
using DataStorage;
using DataCollector;

namespace WebPublisher
{
    /// <summary>
    /// The constructor does all the work. TagList is per instance, so tag lookups never carry over
    /// between requests.
    /// </summary>
    class Client
    {

        //массив данных при обработке запросов таблиц тегов
        List<myTags> TagList;
        /// <summary>
        /// The culture's decimal separator is used when converting posted numbers. In a culture
        /// whose separator is ',', the posted text "1.5" becomes "1,5" before it is written to the
        /// tag.
        /// </summary>
        char decSeparator;
        /// <summary>
        /// Holds one entry for each distinct tag name found on an HTML page. INDEX is the buffer
        /// position returned by ReadTag, or -1 for the user-name pseudo tag. A SIZE above 1 marks
        /// an array, and a TAGTYPE of "string" switches the value to quoted text with no decimal
        /// conversion.
        /// </summary>
        struct myTags
        {
            public string NAME { get; set; }
            public int INDEX { get; set; }
            public int SIZE { get; set; }
            public string TAGTYPE { get; set; }
            private myTags(string Name, int Index, int Size, string TagType)
            {
                NAME = Name;
                INDEX = Index;
                SIZE = Size;
                TAGTYPE = TagType;
            }
        }
        /// <summary>
        /// Reads the request, resolves the session and dispatches on the file extension and then on
        /// exact page paths. The ".html" and ".json" checks come before the named account pages, so
        /// those pages are reached only as ".htm". Responses use "\n" line endings and an explicit
        /// Content-Length.
        /// </summary>
        public Client(TcpClient Client)
        {
            //собираем данные из запроса в переменную -----------------------------------
            TagList = new List<myTags>();
            // Takes the first character of CurrencyDecimalSeparator, for example ',' or '.',
            // depending on the process culture.
            decSeparator = CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator[0];

            object tagvalue = null;
            object[] tagvaluearray = null;
            string tagtype = null;
            int tagindex = 0;
            int tagsize = 0;
            int tagquality = 0;
            int tagalrstatus = 0;
            DateTime tagtimestamp = default;
            int err = 0;

            string[] myalarmid = null;
            string[] myalarmtagname = null;
            string[] myalarmvaluestring = null;
            int[] myalarmstatus = null;
            string[] myalarmtimestamp = null;
            string[] myalarmdatetime = null;
            string[] mymsgid = null;
            string[] mymsguser = null;
            string[] mymsgrecipient = null;
            string[] mymsgtimestamp = null;
            string[] mymsgprefix = null;
            string[] mymsgtext = null;
            string[] mymsgssuffix1 = null;
            string[] mymsgsuffix2 = null;
            string getdatetime = null;
            string[] getdatafields = null;

            string HttpRequest = "";
            // The 64 KiB buffer serves both for reading the request and later for streaming static
            // files in chunks of the same size.
            Byte[] Buffer = new Byte[65536];

            try
            {
                int bytesread;
                // Reading stops when Read returns 0 or when the check below finds the whole
                // request. Each chunk is decoded as ASCII, so any non-ASCII bytes in a body arrive
                // as '?' rather than as percent-escapes.
                while ((bytesread = Client.GetStream().Read(Buffer, 0, Buffer.Length)) > 0)
                {
                    HttpRequest += Encoding.ASCII.GetString(Buffer, 0, bytesread);
                    int headend = HttpRequest.IndexOf("\r\n\r\n");
                    Match lenMatch = Regex.Match(HttpRequest.Substring(0, Math.Max(headend, 0)), @"\nContent-Length:\s*(\d+)", RegexOptions.IgnoreCase);
                    // There are two ways out of the loop. The first needs the blank line ending
                    // the headers and at least Content-Length body characters after it, with 0
                    // assumed when that header is absent. For example, with the head ending at
                    // index 100 and a Content-Length of 20, the loop stops once the text is 124
                    // characters long. The second is a size cap of Buffer.Length >> 3, which is
                    // 8192 characters.
                    if (((headend >= 0) && (HttpRequest.Length - headend - 4 >= (lenMatch.Success ? Convert.ToInt32(lenMatch.Groups[1].Value) : 0))) || (HttpRequest.Length > (Buffer.Length >> 3)))
                    {
                        break;
                    }
                }

                //Pars request head
                Match reqMatch = Regex.Match(HttpRequest, @"^\w+\s+([^\s\?]+)([^\s]*)\s+HTTP/.*|");
                if (reqMatch == Match.Empty)
                {
                    SendError(Client, 400);
                    return;
                }
                
                // Group 1 holds the path up to any '?', and group 2 holds the rest, including the
                // '?'. When the request line does not fit the pattern, the empty alternative at
                // the end still matches, group 1 is empty, and the empty-path check below answers
                // 400.
                string RequestString = reqMatch.Groups[1].Value;

                // The method is the text before the first '/'. For "POST /x HTTP/1.1" this gives
                // "POST " with a trailing space, so every comparison trims it first.
                string httpmsgtype = HttpRequest.Split("/")[0];

                // Unescaping happens before the ".." test, so an encoded "%2E%2E" is rejected as
                // well.
                RequestString = Uri.UnescapeDataString(RequestString);
                if (RequestString.IndexOf("..") >= 0)
                {
                    SendError(Client, 400);
                    return;
                }

                // This test is also what catches a malformed request line, because group 1 is
                // empty then.
                if (RequestString == "")
                {
                    SendError(Client, 400);
                    return;
                }



                // A directory path such as "/" or "/systemuid123/" is served as its default.htm.
                if (RequestString.EndsWith("/"))
                {
                    RequestString += "default.htm";
                }

                //проверка авторизации
                int sessionindex = -1;
                // The extension is everything from the last '.', for example ".json" for
                // "/a-b.json". It decides the MIME type, whether a session is needed and which
                // handler runs.
                string fileext = RequestString.Substring(RequestString.LastIndexOf('.'));
                if (fileext == null) return;
                // Session handling runs only while security is enabled. Otherwise sessionindex
                // stays -1 and the path keeps its leading slash.
                if (Publisher.secenabled != 0)
                {
                    string cursession = " ";

                    string[] urlrequest;
                    urlrequest = RequestString.Split("/");
                    // The path needs at least two '/' characters for its first segment to count as
                    // a session. In "/systemuid123/page.html" the split gives "", "systemuid123"
                    // and "page.html", so cursession becomes "systemuid123". In "/page.html" the
                    // split gives only two parts, and cursession stays a single space.
                    if (urlrequest.Length > 2)
                    {
                        if (RequestString.Contains("systemuid"))
                        {
                            cursession = urlrequest[1];
                        }
                    }
                    else
                    {
                        cursession = " ";
                    }


                    // These pages need a session: every ".html" and ".json", and any ".htm" whose
                    // last segment does not contain default, logon or logoff. Those three stay
                    // open so a client without a session can reach the start page, log on and log
                    // off.
                    if (fileext == ".html" | fileext == ".json" | ((fileext == ".htm") && !urlrequest[urlrequest.Length - 1].Contains("default") && !urlrequest[urlrequest.Length - 1].Contains("logon") && !urlrequest[urlrequest.Length - 1].Contains("logoff")))
                    {

                        // The session id is the segment with "systemuid" removed, "123" in the
                        // example. Ids created by the logon branch are 16 digits, so the
                        // single-space default never matches one and the request gets 403.
                        sessionindex = Server.sessions.FindIndex(x => x.CLIENTID == cursession.Replace("systemuid", ""));
                        if (sessionindex < 0)
                        {
                            SendError(Client, 403);
                            return;
                        }
                    
                        // The entry is read, changed and stored back at the same index. This keeps
                        // the new activity time in the list even when ClientSession is a value
                        // type.
                        Server.ClientSession cursess = Server.sessions[sessionindex];
                        cursess.LASTACTIONTIME = DateTime.Now;
                        Server.sessions[sessionindex] = cursess;
                    }

                    // Removes the session segment along with both of its slashes, so
                    // "/systemuid123/page.html" becomes "page.html" without a leading slash. The
                    // exact-path comparisons further down, such as "system/useraccounts.htm", rely
                    // on this form.
                    RequestString = RequestString.Replace("/" + cursession + "/", "");
                }
                //--------------------------------

                //обработка запроса файла
                string FilePath = Publisher.wwwpath + RequestString;

                // Joining wwwpath and a path can give a doubled slash, which is collapsed here.
                if (FilePath.Contains("//")) FilePath = FilePath.Replace("//", "/");

                // JSON answers are generated rather than read from disk, so ".json" is exempt from
                // the file-existence check.
                if (!(File.Exists(FilePath) || (fileext == ".json")))
                {
                    SendError(Client, 404);
                    return;
                }
                //---------------------------

                //заголовок и Content type -------------------------------------
                string mime;
                // Any extension not listed here falls to the default branch.
                switch (fileext)
                {
                    case ".json": mime = "application/json"; break;
                    case ".html": mime = "text/html"; break;
                    case ".htm": mime = "text/html"; break;
                    case ".css": mime = "text/css"; break;
                    case ".js": mime = "text/javascript"; break;
                    case ".jpg": mime = "image/jpeg"; break;
                    case ".jpeg": mime = "image/jpeg"; break;
                    case ".png": mime = "image/png"; break;
                    case ".gif": mime = "image/gif"; break;
                    default:
                        // An extension with text after the dot maps to "application/<ext>", so
                        // ".pdf" gives "application/pdf". A bare "." gives "application/unknown".
                        if (fileext.Length > 1)
                        {
                            mime = "application/" + fileext.Substring(1);
                        }
                        else
                        {
                            mime = "application/unknown";
                        }
                        break;
                }
                //--------------------------------



                if (fileext == ".html")
                {

                    string content;
                    try
                    {
                        content = File.ReadAllText(FilePath);

                        //проверка доступа по тегу
                        if (((content.Contains("<!accesspattern=")) || (content.Contains("<!--accesspattern="))) && (Publisher.secenabled != 0))
                        {
                            // The access mask is the eight characters after the first '=' in the
                            // page, with dashes removed and the text cut at '>'. This works only
                            // when the pattern's '=' is the first one in the page. For
                            // "<!--accesspattern=4-->" followed by a line break and "<h", the
                            // eight characters are "4-->\r\n<h". Without dashes that is
                            // "4>\r\n<h", and cutting at '>' leaves "4".
                            string acc = content.Substring(content.IndexOf('=') + 1, 8);
                            acc = acc.Replace("-", "");
                            acc = acc.Substring(0, acc.IndexOf('>'));

                            // The group's access level is tested as a bit mask. A level of 6,
                            // binary 110, passes a mask of 4 because 6 & 4 = 4, and fails a mask
                            // of 1 with 401. Under security every ".html" request has already
                            // passed the session check, so sessionindex points at a valid entry
                            // here.
                            if ((Server.sessions[sessionindex].ACCESSLEVEL & Convert.ToInt32(acc)) == 0)
                            {
                                SendError(Client, 401);
                                return;
                            }
                        }
                        //----------------------

                    }
                    catch (Exception)
                    {
                        SendError(Client, 500);
                        return;
                    }


                    // Any '$' in the page starts tag processing. Tag names are collected first,
                    // then posted values are written, and the current values are injected last as
                    // JavaScript variables.
                    if (content.Contains("$"))
                    {
                        DataCollector.Buffer databuffer = new DataCollector.Buffer();

                        // отрезается все после тегов
                        int blockindex = 0;
                        // Splitting on '$' makes each block after the first begin with a tag name.
                        // The block at index 0 is the text before the first '$' and is skipped.
                        // For "a $temp1; b $arr[2]" the blocks are "a ", "temp1; b " and "arr[2]".
                        string[] blocks = content.Split(new char[] { '$' }, StringSplitOptions.RemoveEmptyEntries);

                        // Any of these characters ends a tag name. '[' is among them, so "arr[2]"
                        // yields "arr", and the array is later handled as a whole.
                        string sep = " ~./\\+- <>=!*&?:;\"'(),[]\r\n\t";
                        char[] seppointer = sep.ToCharArray();

                        int ind;
                        foreach (string block in blocks)
                        {
                            // The cut position starts at 200. A block without any separator keeps
                            // its full length when it is shorter than that.
                            int pos = 200;

                            if (blockindex > 0)
                            {
                                string tagname = block.TrimEnd(' ');

                                for (int sepindex = 0; sepindex < seppointer.Length; sepindex++)
                                {
                                    // Only positions above 0 count, so a separator as the very
                                    // first character does not produce an empty name. In "temp1;
                                    // b", ';' sits at 5 and ' ' at 6, so pos becomes 5.
                                    ind = tagname.IndexOf(seppointer[sepindex]);
                                    if ((ind < pos) && (ind > 0))
                                        pos = ind;
                                }

                                // Cutting at pos 5 turns "temp1; b" into "temp1".
                                if (pos < tagname.Length)
                                    tagname = tagname.Substring(0, pos);

                                // Names of 128 characters or more are ignored, as are empty ones.
                                if ((tagname.Length > 0) && (tagname.Length < 128))
                                {
                                    // Each name is looked up once, however often the page repeats
                                    // it.
                                    if (TagList.FindIndex(x => x.NAME == tagname) == -1)
                                    {
                                        err = 0;

                                        // The name system_username is matched in any letter case
                                        // and never goes to the collector. It is answered from the
                                        // session instead.
                                        if (tagname.ToLower() != "system_username")
                                        {
                                            //проверка типа тега и его размера
                                            //качаем информацию о теге из коллектора
                                            databuffer.ReadTag(out err, tagname, 0, out tagvalue, out tagtype, out tagindex,
                                                out tagsize, out tagquality, out tagalrstatus, out tagtimestamp);

                                            // Only names the collector knows are added. Unknown
                                            // names are left out of the script and keep their text
                                            // in the page.
                                            if (err == 0)
                                            {
                                                myTags temp = new myTags
                                                {
                                                    NAME = tagname,
                                                    SIZE = tagsize,
                                                    INDEX = tagindex,
                                                    TAGTYPE = tagtype
                                                };

                                                TagList.Add(temp);
                                            }
                                        }
                                        else
                                        {
                                            // The pseudo tag uses INDEX -1 and SIZE 1, so it is
                                            // treated as a single string. Both the write loop and
                                            // the script builder test its name before touching the
                                            // buffer.
                                            myTags temp = new myTags
                                            {
                                                NAME = "system_username",
                                                SIZE = 1,
                                                INDEX = -1,
                                                TAGTYPE = "string"
                                            };
                                            TagList.Add(temp);
                                        }
                                        //---------------------
                                    }
                                }


                            }
                            blockindex++;
                        }
                        //--------------

                        //если есть теги в выборке
                        if (TagList.Count > 0)
                        {

                            //если есть входные параметры, то обрабатываем и пишем значения тегов
                            if (httpmsgtype.Trim() == "POST")
                            {

                                // The form body is taken as everything after the last '\n' in the
                                // request, which assumes the url-encoded body is a single line.
                                string body = HttpRequest.Substring(HttpRequest.LastIndexOf('\n') + 1);

                                // Decoding happens before the splits on '&' and '='. "%26" is not
                                // decoded, so an encoded '&' stays literal and does not split
                                // fields.
                                body = url2srting(body);

                                // Bodies of two characters or fewer are treated as empty.
                                if (body.Length > 2)
                                {
                                    string[] procvar = body.Split('&');


                                    foreach (string pv in procvar)
                                    {

                                        string[] pvno;
                                        pvno = pv.Split('=');
                                        string PVNAMECLRD = "";

                                        // Extra '=' signs are folded back into the value, so
                                        // "note=a=b" is written as "a=b".
                                        if (pvno.Length > 2)
                                        {
                                            for (int c = 2; c < pvno.Length; c++)
                                            {
                                                pvno[1] += ("=" + pvno[c]);
                                            }
                                        }

                                        if (pvno.Length >= 2)
                                        {
                                            for (int i = 0; i < TagList.Count; i++)
                                            {
                                                // A field name such as "arr[3]" is compared by its
                                                // base name "arr". The index is parsed separately
                                                // below.
                                                if (pvno[0].Contains('['))
                                                {
                                                    PVNAMECLRD = pvno[0].Substring(0, pvno[0].IndexOf('['));
                                                }
                                                else
                                                {
                                                    PVNAMECLRD = pvno[0];
                                                }

                                                // Names are compared case-sensitively. The user-name
                                                // pseudo tag cannot be written from a form.
                                                if ((PVNAMECLRD == TagList[i].NAME) && (PVNAMECLRD.ToLower() != "system_username"))
                                                {

                                                    object newtagvalue = "";

                                                    try
                                                    {
                                                        int newtagvalueindex = 0;

                                                        // For an array tag the index is the text between the
                                                        // first '[' and the last character. For "arr[3]",
                                                        // indstart is 4 and indcount is 6 - 4 - 1 = 1, which
                                                        // gives "3". A field without brackets yields
                                                        // unparsable text, and the empty catch skips that
                                                        // field.
                                                        if (TagList[i].SIZE > 1)
                                                        {
                                                            int indstart = pvno[0].IndexOf('[') + 1;
                                                            int indcount = pvno[0].Length - indstart - 1;
                                                            string indstring = pvno[0].Substring(indstart, indcount);
                                                            newtagvalueindex = System.Convert.ToInt32(indstring);
                                                        }

                                                        // Non-string values get both ',' and '.' replaced by
                                                        // the culture separator, so "21.5" and "21,5" are
                                                        // written the same way.
                                                        if (TagList[i].TAGTYPE != "string")
                                                        {
                                                            newtagvalue = pvno[1].Replace(',', decSeparator).Replace('.', decSeparator);
                                                        }
                                                        else
                                                        {
                                                            newtagvalue = pvno[1];
                                                        }

                                                        // A failed write, or a conversion error thrown here,
                                                        // affects only this field. The loop goes on with the
                                                        // other fields and tags.
                                                        databuffer.WriteValue(out err, TagList[i].NAME, newtagvalue, newtagvalueindex);

                                                    }
                                                    catch
                                                    {
                                                    }
                                                }
                                            }

                                        }

                                    }

                                }

                            }

                            //вставляем после открывающего тега head скрипт

                            int ptag = content.IndexOf("<head");
                            // The insertion point is just after the '>' that closes the first
                            // "<head" tag. For "<html><head>", ptag moves from 6 to 12.
                            string htmp = content.Substring(ptag);
                            ptag = ptag + htmp.IndexOf(">") + 1;

                            // The opening script tag is inserted first, and the data follows it.
                            content = content.Insert(ptag, "<script type=\"text/javascript\">");


                            //формируем скрипт с данными


                            string datascr = "";

                            // The inserted tag is 31 characters long, so this moves ptag past it
                            // and the data lands inside the script element.
                            ptag += 31;

                            for (int i = 0; i < TagList.Count; i++)
                            {

                                // Arrays are read in one call from their buffer position and
                                // emitted as "let name=[...];".
                                if (TagList[i].SIZE > 1)
                                {
                                    databuffer.ReadValueArrayI(out err, TagList[i].INDEX, TagList[i].SIZE, out tagvaluearray);
                                    if (err == 0)
                                    {
                                        datascr += ("let " + TagList[i].NAME + "=[");
                                        foreach (object iter in tagvaluearray)
                                        {
                                            // Non-string values written with a decimal comma are
                                            // changed to JavaScript notation, so "21,5" becomes
                                            // 21.5.
                                            if ((iter.ToString().Contains(",")) && TagList[i].TAGTYPE != "string")
                                            {
                                                datascr += (iter.ToString().Replace(",", ".") + ",");
                                            }
                                            else
                                            {
                                                if (TagList[i].TAGTYPE == "string")
                                                {
                                                    // String elements are JavaScript-encoded and quoted,
                                                    // so quotes and line breaks in tag text do not end
                                                    // the literal.
                                                    datascr += ("\"" + JavaScriptEncoder.Default.Encode(iter.ToString()) + "\",");
                                                }
                                                else
                                                {
                                                    datascr += (iter.ToString() + ",");
                                                }
                                            }
                                        }
                                        // Drops the trailing comma left by the loop, so "[1,2,"
                                        // becomes "[1,2" before "];" is added.
                                        datascr = datascr.Remove(datascr.Length - 1, 1);
                                        datascr += "];";
                                    }
                                }
                                else
                                {

                                    // The pseudo tag is filled from the session's CLIENTNAME.
                                    // Without a session, or with a null name, it becomes an empty
                                    // string.
                                    if (TagList[i].NAME.ToLower() == "system_username")
                                    {
                                        if ((sessionindex >= 0) && (Server.sessions[sessionindex].CLIENTNAME != null))
                                        {
                                            datascr += "let system_username=\"" + JavaScriptEncoder.Default.Encode(Server.sessions[sessionindex].CLIENTNAME) + "\";";
                                        }
                                        else
                                        {
                                            datascr += "let system_username=\"\";";
                                        }
                                    }
                                    else
                                    {
                                        // A scalar whose read fails is left out of the script, so
                                        // the page sees no declaration for it.
                                        databuffer.ReadValueI(out err, TagList[i].INDEX, out tagvalue);
                                        if (err == 0)
                                        {

                                            if ((tagvalue.ToString().Contains(",")) && TagList[i].TAGTYPE != "string")
                                            {
                                                datascr += "let " + TagList[i].NAME + "=" + tagvalue.ToString().Replace(",", ".") + ";";
                                            }
                                            else
                                            {
                                                if (TagList[i].TAGTYPE == "string")
                                                {
                                                    datascr += "let " + TagList[i].NAME + "=\"" + JavaScriptEncoder.Default.Encode(tagvalue.ToString()) + "\";";
                                                }
                                                else
                                                {
                                                    datascr += "let " + TagList[i].NAME + "=" + tagvalue.ToString() + ";";
                                                }
                                            }
                                        }
                                    }

                                }

                            }

                            datascr += "</script>";

                            // The script is inserted in one piece at the saved position, after the
                            // opening tag added above.
                            content = content.Insert(ptag, datascr);

                            // Removing every '$' turns the page's "$temp1" references into plain
                            // "temp1", the variable just declared. A '$' anywhere else on the page
                            // is removed too. This happens only when at least one tag was found.
                            content = content.Replace("$", "");
                        }

                    }

                    // Content-Length is the byte count of the encoded body, so a Cyrillic letter
                    // that takes two bytes counts as two.
                    Byte[] bytecontent = Encoding.Default.GetBytes(content);
                    String thead = "HTTP/1.1 200 OK\n" +
                                "Content-Type: " + mime + "\n" +
                                "Content-Length: " + bytecontent.Length.ToString() + "\n\n";

                    Byte[] buf = Encoding.ASCII.GetBytes(thead);

                    Client.GetStream().Write(buf, 0, buf.Length);
                    Client.GetStream().Write(bytecontent, 0, bytecontent.Length);

                }
                else if (fileext == ".json")
                {


                    // JSON answers are chosen by a substring of the path. The listed system names
                    // are tested first, and anything else is taken as a list of tag names.
                    DataCollector.Buffer databuffer = new DataCollector.Buffer();
                    string outjson = "{";

                    //парсим запрос

                    if (RequestString.Contains("system.alarm.online.json"))
                    {
                        // The alarm rows come back as parallel arrays, so row n is position n in
                        // each of them.
                        databuffer.GetAlarmOnline(out myalarmid, out myalarmtagname, out myalarmvaluestring, out myalarmstatus, out myalarmtimestamp,
                            out mymsgprefix, out mymsgtext, out mymsgssuffix1, out mymsgsuffix2);

                        string msa_id = "\"id\":[";
                        string msa_tagname = "\"tagname\":[";
                        string msa_timestamp = "\"timestamp\":[";
                        string msa_text = "\"text\":[";
                        string msa_value = "\"value\":[";
                        string msa_alrstatus = "\"alrstatus\":[";
                        string msa_prefix = "\"prefix\":[";
                        string msa_suffix1 = "\"suffix1\":[";
                        string msa_suffix2 = "\"suffix2\":[";

                        // Each field becomes a column array of quoted strings. Two alarms with ids
                        // 1 and 2 give "id":["1","2",".
                        for (int acti = 0; acti < myalarmid.Length; acti++)
                        {
                            msa_id += ("\"" + myalarmid[acti] + "\",");
                            msa_tagname += ("\"" + myalarmtagname[acti] + "\",");
                            msa_value += ("\"" + myalarmvaluestring[acti] + "\",");
                            msa_alrstatus += ("\"" + myalarmstatus[acti].ToString() + "\",");
                            msa_timestamp += ("\"" + myalarmtimestamp[acti] + "\",");
                            msa_prefix += ("\"" + mymsgprefix[acti] + "\",");
                            msa_text += ("\"" + mymsgtext[acti] + "\",");
                            msa_suffix1 += ("\"" + mymsgssuffix1[acti] + "\",");
                            msa_suffix2 += ("\"" + mymsgsuffix2[acti] + "\",");
                        }

                        // The trailing commas are removed only when there is at least one row.
                        // With no rows every column stays "[", and closing it below gives "id":[].
                        if (myalarmid.Length > 0)
                        {
                            msa_id = msa_id.Remove(msa_id.Length - 1, 1);
                            msa_tagname = msa_tagname.Remove(msa_tagname.Length - 1, 1);
                            msa_value = msa_value.Remove(msa_value.Length - 1, 1);
                            msa_alrstatus = msa_alrstatus.Remove(msa_alrstatus.Length - 1, 1);
                            msa_timestamp = msa_timestamp.Remove(msa_timestamp.Length - 1, 1);
                            msa_prefix = msa_prefix.Remove(msa_prefix.Length - 1, 1);
                            msa_text = msa_text.Remove(msa_text.Length - 1, 1);
                            msa_suffix1 = msa_suffix1.Remove(msa_suffix1.Length - 1, 1);
                            msa_suffix2 = msa_suffix2.Remove(msa_suffix2.Length - 1, 1);
                        }

                        // Each column is closed with "]," and the last with "]}", which gives
                        // {"id":[...],"tagname":[...],...} after the opening brace.
                        outjson += (msa_id + "]," + msa_tagname + "]," + msa_value + "]," + msa_alrstatus + "]," + msa_timestamp + "]," + msa_prefix + "]," + msa_text + "]," + msa_suffix1 + "]," + msa_suffix2 + "]}");

                    }
                    else if (RequestString.Contains("system.messages.online.json"))
                    {

                        // Messages are built the same way as online alarms, with user and
                        // recipient columns instead of tag, value and status.
                        databuffer.GetMessagesOnline(out mymsgid, out mymsguser, out mymsgrecipient, out mymsgtimestamp,
                            out mymsgprefix, out mymsgtext, out mymsgssuffix1, out mymsgsuffix2);

                        string mso_id = "\"id\":[";
                        string mso_user = "\"user\":[";
                        string mso_recipient = "\"recipient\":[";
                        string mso_timestamp = "\"timestamp\":[";
                        string mso_text = "\"text\":[";
                        string mso_prefix = "\"prefix\":[";
                        string mso_suffix1 = "\"suffix1\":[";
                        string mso_suffix2 = "\"suffix2\":[";

                        for (int acti = 0; acti < mymsgid.Length; acti++)
                        {
                            mso_id += ("\"" + mymsgid[acti] + "\",");
                            mso_user += ("\"" + mymsguser[acti] + "\",");
                            mso_recipient += ("\"" + mymsgrecipient[acti] + "\",");
                            mso_timestamp += ("\"" + mymsgtimestamp[acti] + "\",");
                            mso_prefix += ("\"" + mymsgprefix[acti] + "\",");
                            mso_text += ("\"" + mymsgtext[acti] + "\",");
                            mso_suffix1 += ("\"" + mymsgssuffix1[acti] + "\",");
                            mso_suffix2 += ("\"" + mymsgsuffix2[acti] + "\",");
                        }

                        if (mymsgid.Length > 0)
                        {
                            mso_id = mso_id.Remove(mso_id.Length - 1, 1);
                            mso_user = mso_user.Remove(mso_user.Length - 1, 1);
                            mso_recipient = mso_recipient.Remove(mso_recipient.Length - 1, 1);
                            mso_timestamp = mso_timestamp.Remove(mso_timestamp.Length - 1, 1);
                            mso_prefix = mso_prefix.Remove(mso_prefix.Length - 1, 1);
                            mso_text = mso_text.Remove(mso_text.Length - 1, 1);
                            mso_suffix1 = mso_suffix1.Remove(mso_suffix1.Length - 1, 1);
                            mso_suffix2 = mso_suffix2.Remove(mso_suffix2.Length - 1, 1);
                        }

                        outjson += (mso_id + "]," + mso_user + "]," + mso_recipient + "]," + mso_timestamp + "]," + mso_prefix + "]," + mso_text + "]," + mso_suffix1 + "]," + mso_suffix2 + "]}");

                    }
                    else if (RequestString.Contains("system.alarm.hst"))
                    {

                        // The date range is encoded in the path as dash-separated year, month and
                        // day twice, ending in ".json".
                        Storage datastor = new Storage();

                        //expecting: /system.alarm.hst-2022-11-22-2022-11-23.json
                        string[] filtermask = RequestString.Split('-');
                        // If parsing or the query throws, this plain text is sent as the
                        // application/json body.
                        outjson = "wrong request format";

                        try
                        {
                            // After splitting on '-', segments 1 to 3 form the first date and 4 to
                            // 6 the second. The ".json" suffix is stripped from segment 6.
                            DateOnly firstday = new DateOnly(Convert.ToInt32(filtermask[1]), Convert.ToInt32(filtermask[2]), Convert.ToInt32(filtermask[3]));
                            DateOnly secondday = new DateOnly(Convert.ToInt32(filtermask[4]), Convert.ToInt32(filtermask[5]), Convert.ToInt32(filtermask[6].Replace(".json", "")));

                            // GetAlarms fills the ref arrays. The row count is taken from
                            // myalarmid.
                            datastor.GetAlarms(firstday, secondday, ref myalarmid, ref myalarmdatetime, ref myalarmtagname,
                                ref myalarmvaluestring, ref myalarmstatus, ref mymsgprefix, ref mymsgtext, ref mymsgssuffix1, ref mymsgsuffix2);

                            string msh_id = "\"id\":[";
                            string msh_tagname = "\"tagname\":[";
                            string msh_timestamp = "\"timestamp\":[";
                            string msh_text = "\"text\":[";
                            string msh_value = "\"value\":[";
                            string msh_alrstatus = "\"alrstatus\":[";
                            string msh_prefix = "\"prefix\":[";
                            string msh_suffix1 = "\"suffix1\":[";
                            string msh_suffix2 = "\"suffix2\":[";

                            for (int acti = 0; acti < myalarmid.Length; acti++)
                            {
                                msh_id += ("\"" + myalarmid[acti] + "\",");
                                msh_tagname += ("\"" + myalarmtagname[acti] + "\",");
                                msh_value += ("\"" + myalarmvaluestring[acti] + "\",");
                                msh_alrstatus += ("\"" + myalarmstatus[acti].ToString() + "\",");
                                // History rows take their timestamp column from the datetime
                                // array, while the online list uses the timestamp array.
                                msh_timestamp += ("\"" + myalarmdatetime[acti] + "\",");
                                msh_prefix += ("\"" + mymsgprefix[acti] + "\",");
                                msh_text += ("\"" + mymsgtext[acti] + "\",");
                                msh_suffix1 += ("\"" + mymsgssuffix1[acti] + "\",");
                                msh_suffix2 += ("\"" + mymsgsuffix2[acti] + "\",");
                            }

                            if (myalarmid.Length > 0)
                            {
                                msh_id = msh_id.Remove(msh_id.Length - 1, 1);
                                msh_tagname = msh_tagname.Remove(msh_tagname.Length - 1, 1);
                                msh_value = msh_value.Remove(msh_value.Length - 1, 1);
                                msh_alrstatus = msh_alrstatus.Remove(msh_alrstatus.Length - 1, 1);
                                msh_timestamp = msh_timestamp.Remove(msh_timestamp.Length - 1, 1);
                                msh_prefix = msh_prefix.Remove(msh_prefix.Length - 1, 1);
                                msh_text = msh_text.Remove(msh_text.Length - 1, 1);
                                msh_suffix1 = msh_suffix1.Remove(msh_suffix1.Length - 1, 1);
                                msh_suffix2 = msh_suffix2.Remove(msh_suffix2.Length - 1, 1);
                            }

                            // The whole object is assigned anew here, replacing the error text
                            // only when every step above succeeded.
                            outjson = "{" + msh_id + "]," + msh_tagname + "]," + msh_value + "]," + msh_alrstatus + "]," + msh_timestamp + "]," + msh_prefix + "]," + msh_text + "]," + msh_suffix1 + "]," + msh_suffix2 + "]}";

                        }
                        catch
                        {
                        }

                    }
                    else if (RequestString.Contains("system.messages.hst"))
                    {

                        // Parses the path like the alarm history and builds the same columns as
                        // the online messages.
                        Storage datastor = new Storage();

                        //expecting: /system.messages.hst-2022-11-22-2022-11-23.json
                        string[] filtermask = RequestString.Split('-');
                        outjson = "wrong request format";

                        try
                        {
                            DateOnly firstday = new DateOnly(Convert.ToInt32(filtermask[1]), Convert.ToInt32(filtermask[2]), Convert.ToInt32(filtermask[3]));
                            DateOnly secondday = new DateOnly(Convert.ToInt32(filtermask[4]), Convert.ToInt32(filtermask[5]), Convert.ToInt32(filtermask[6].Replace(".json", "")));

                            datastor.GetMessages(firstday, secondday, ref mymsgid, ref mymsgtimestamp, ref mymsguser,
                            ref mymsgrecipient, ref mymsgprefix, ref mymsgtext, ref mymsgssuffix1, ref mymsgsuffix2);

                            string mso_id = "\"id\":[";
                            string mso_user = "\"user\":[";
                            string mso_recipient = "\"recipient\":[";
                            string mso_timestamp = "\"timestamp\":[";
                            string mso_text = "\"text\":[";
                            string mso_prefix = "\"prefix\":[";
                            string mso_suffix1 = "\"suffix1\":[";
                            string mso_suffix2 = "\"suffix2\":[";

                            for (int acti = 0; acti < mymsgid.Length; acti++)
                            {
                                mso_id += ("\"" + mymsgid[acti] + "\",");
                                mso_user += ("\"" + mymsguser[acti] + "\",");
                                mso_recipient += ("\"" + mymsgrecipient[acti] + "\",");
                                mso_timestamp += ("\"" + mymsgtimestamp[acti] + "\",");
                                mso_prefix += ("\"" + mymsgprefix[acti] + "\",");
                                mso_text += ("\"" + mymsgtext[acti] + "\",");
                                mso_suffix1 += ("\"" + mymsgssuffix1[acti] + "\",");
                                mso_suffix2 += ("\"" + mymsgsuffix2[acti] + "\",");
                            }

                            if (mymsgid.Length > 0)
                            {
                                mso_id = mso_id.Remove(mso_id.Length - 1, 1);
                                mso_user = mso_user.Remove(mso_user.Length - 1, 1);
                                mso_recipient = mso_recipient.Remove(mso_recipient.Length - 1, 1);
                                mso_timestamp = mso_timestamp.Remove(mso_timestamp.Length - 1, 1);
                                mso_prefix = mso_prefix.Remove(mso_prefix.Length - 1, 1);
                                mso_text = mso_text.Remove(mso_text.Length - 1, 1);
                                mso_suffix1 = mso_suffix1.Remove(mso_suffix1.Length - 1, 1);
                                mso_suffix2 = mso_suffix2.Remove(mso_suffix2.Length - 1, 1);
                            }

                            outjson = "{" + mso_id + "]," + mso_user + "]," + mso_recipient + "]," + mso_timestamp + "]," + mso_prefix + "]," + mso_text + "]," + mso_suffix1 + "]," + mso_suffix2 + "]}";

                        }
                        catch
                        {
                        }

                    }
                    else if (RequestString.Contains("system.trend.hst"))
                    {

                        // The path has this form: the two dates, an id, then the tag names, each
                        // followed by '-' so that the last segment is ".json". With tags a and b,
                        // the split gives 11 segments.
                        Storage datastor = new Storage();

                        //expecting: /system.trend.hst-2022-11-22-2022-11-23-id-tag1-...-tagN-.json
                        string[] filtermask = RequestString.Split('-');

                        // If the path is too short or anything throws, this text stays as the
                        // response body.
                        outjson = "wrong request";

                        try
                        {
                            // More than nine segments means at least one tag name is present.
                            if (filtermask.Length > 9)
                            {
                                DateOnly firstday = new DateOnly(Convert.ToInt32(filtermask[1]), Convert.ToInt32(filtermask[2]), Convert.ToInt32(filtermask[3]));
                                DateOnly secondday = new DateOnly(Convert.ToInt32(filtermask[4]), Convert.ToInt32(filtermask[5]), Convert.ToInt32(filtermask[6]));

                                string idname = filtermask[7];

                                // With 11 segments there are 11 - 9 = 2 tag names, at positions 8
                                // and 9. The final ".json" segment is excluded.
                                string[] tagslist = new string[filtermask.Length - 9];

                                for (int tagind = 8; tagind < filtermask.Length - 1; tagind++)
                                {
                                    tagslist[tagind - 8] = filtermask[tagind];
                                }

                                // The result is built as "{" followed by getdatetime, then each
                                // returned field after a comma, then "}".
                                datastor.GetTrend(firstday, secondday, idname, tagslist, ref getdatetime, ref getdatafields);
                                outjson = "{" + getdatetime;
                                for (int thi = 0; thi < getdatafields.Length; thi++)
                                {
                                    outjson += "," + getdatafields[thi];
                                }
                                outjson += "}";
                            }
                        }
                        catch
                        {

                        }
                    }
                    else
                    {
                        // The text between the first '/' and the final five characters (".json")
                        // is split into tag names. "/temp1-temp2.json" has length 17, so the
                        // substring taken is (1, 11), which gives "temp1-temp2". Without a '/',
                        // IndexOf returns -1, and "temp1.json" gives "temp1".
                        string[] readtags = RequestString.Substring(RequestString.IndexOf('/') + 1, RequestString.Length - RequestString.IndexOf('/') - 6).Split('-');

                        foreach (string readtag in readtags)
                        {
                            databuffer.ReadTag(out err, readtag, 0, out tagvalue, out tagtype, out tagindex,
                                out tagsize, out tagquality, out tagalrstatus, out tagtimestamp);

                            // One unknown name fails the whole request with 500, and nothing
                            // partial is sent.
                            if (err != 0)
                            {
                                SendError(Client, 500);
                                return;
                            }

                            // Sizes below 2 give a scalar member such as "temp1":21.5. Strings are
                            // encoded and quoted.
                            if (tagsize < 2)
                            {
                                if ((tagvalue.ToString().Contains(",")) && tagtype != "string")
                                {
                                    outjson += ("\"" + readtag + "\":" + tagvalue.ToString().Replace(",", ".") + ",");
                                }
                                else
                                {
                                    if (tagtype == "string")
                                    {
                                        outjson += ("\"" + readtag + "\":\"" + JavaScriptEncoder.Default.Encode(tagvalue.ToString()) + "\",");
                                    }
                                    else
                                    {
                                        outjson += ("\"" + readtag + "\":" + tagvalue.ToString() + ",");
                                    }
                                }
                            }
                            else
                            {
                                // Larger sizes give an array member such as "arr":[1,2,3].
                                databuffer.ReadValueArrayI(out err, tagindex, tagsize, out tagvaluearray);
                                outjson += ("\"" + readtag + "\":[");

                                foreach (object iter in tagvaluearray)
                                {
                                    if ((iter.ToString().Contains(",")) && tagtype != "string")
                                    {
                                        outjson += (iter.ToString().Replace(",", ".") + ",");
                                    }
                                    else
                                    {
                                        if (tagtype == "string")
                                        {
                                            outjson += ("\"" + JavaScriptEncoder.Default.Encode(iter.ToString()) + "\",");
                                        }
                                        else
                                        {
                                            outjson += (iter.ToString() + ",");
                                        }
                                    }
                                }

                                // Drops the element comma after the last array item before the
                                // array is closed.
                                outjson = outjson.Remove(outjson.Length - 1, 1);

                                outjson += "],";

                            }
                        }

                        // Drops the member comma after the last tag and closes the object.
                        outjson = outjson.Remove(outjson.Length - 1, 1);
                        outjson += "}";

                    }





                    // JSON is sent with the same header layout as HTML, using the MIME type chosen
                    // for ".json".
                    Byte[] bytecontent = Encoding.Default.GetBytes(outjson);
                    String thead = "HTTP/1.1 200 OK\n" +
                                "Content-Type: " + mime + "\n" +
                                "Content-Length: " + bytecontent.Length.ToString() + "\n\n";

                    Byte[] buf = Encoding.ASCII.GetBytes(thead);

                    Client.GetStream().Write(buf, 0, buf.Length);
                    Client.GetStream().Write(bytecontent, 0, bytecontent.Length);
                }
                else if (RequestString == "/logon.htm")
                {


                    // This branch matches only "/logon.htm" with its leading slash. That form
                    // remains when the page is requested without a session segment, or when
                    // security is off.
                    string content;
                    try
                    {
                        content = File.ReadAllText(FilePath);
                    }
                    catch (Exception)
                    {
                        SendError(Client, 500);
                        return;
                    }

                    // Without a POST, or with security off, the page is sent with its placeholders
                    // emptied.
                    if ((httpmsgtype.Trim() == "POST") && (Publisher.secenabled != 0))
                    {
                        // The form body is the last line of the request, decoded like the tag
                        // forms.
                        string body = HttpRequest.Substring(HttpRequest.LastIndexOf('\n') + 1);
                        body = url2srting(body);

                        string fusername = "";
                        string fuserpass = "";

                        string[] procvar = body.Split('&');
                        // With fewer than two '&'-separated fields, both credentials stay empty
                        // and the lookup below runs with an empty name.
                        if (procvar.Length >= 2)
                        {
                            foreach (string pv in procvar)
                            {
                                string[] pvno;
                                pvno = pv.Split('=');

                                // A later field with the same name overwrites an earlier one.
                                if (pvno[0] == "username") fusername = pvno[1];
                                if (pvno[0] == "userpass") fuserpass = pvno[1];
                            }
                        }

                        XmlDocument xDoc = new XmlDocument();

                        // The configuration file sits one level above the web folder. A path of
                        // "<root>/www/logon.htm" gives "<root>/project.xml".
                        xDoc.Load(FilePath.Replace("www/logon.htm", "") + "project.xml");

                        XmlElement? xRoot = xDoc.DocumentElement;
                        if (xRoot != null)
                        {
                            XmlNode runtimenode = xRoot.SelectSingleNode("runtime");
                            // The user is looked up by its name attribute under the runtime
                            // element. If none matches, the page reports a wrong user name.
                            XmlNode oneuser = SelectNodeByName(runtimenode, "user", fusername);

                            if (oneuser != null)
                            {
                                // Compares the posted password with the stored hash. A match leads
                                // on through the user's group to its access level.
                                if (VerifyHashedPassword(oneuser.SelectSingleNode("pass").InnerText, fuserpass))
                                {

                                    XmlNode mygroupnode = oneuser.SelectSingleNode("mygroup");
                                    if (mygroupnode != null)
                                    {
                                        string mygroup = mygroupnode.InnerText;
                                        XmlNode mygroupnodepath = SelectNodeByName(runtimenode, "group", mygroup);
                                        if (mygroupnodepath != null)
                                        {
                                            // The group's accesslevel is stored in the session and
                                            // later ANDed with the masks in the pages.
                                            int mygroupaccesslevel = Convert.ToInt32(mygroupnodepath.SelectSingleNode("accesslevel").InnerText);

                                            //вычисляем id сессии
                                            string newsessionid = "";
                                            // Builds a 16-digit decimal id one digit at a time
                                            // with RandomNumberGenerator. If the id is already in
                                            // use, it is cleared and a new one is generated.
                                            while (newsessionid == "")
                                            {
                                                for (int z = 0; z < 16; z++)
                                                {
                                                    newsessionid = newsessionid + RandomNumberGenerator.GetInt32(0, 10);
                                                }
                                                //проверка уникальности
                                                if (Server.sessions.FindIndex(x => x.CLIENTID == newsessionid) >= 0)
                                                {
                                                    newsessionid = "";
                                                }
                                            }

                                            // The new session carries the name, the access level,
                                            // the id and the current time as its last activity.
                                            Server.ClientSession cursess = new Server.ClientSession();
                                            cursess.CLIENTNAME = fusername;
                                            cursess.ACCESSLEVEL = mygroupaccesslevel;
                                            cursess.CLIENTID = newsessionid;
                                            cursess.LASTACTIONTIME = DateTime.Now;
                                            Server.sessions.Add(cursess);

                                            // The group's defpage becomes the link after logon.
                                            string incpage = mygroupnodepath.SelectSingleNode("defpage").InnerText;
                                            content = content.Replace("<INCRESULT>", "OK : " + incpage);
                                            content = content.Replace("<!--incresult-->", "OK : " + incpage);
                                            // The link is relative: "systemuid<id>/" followed by
                                            // the default page, for example
                                            // "systemuid<id>/main.html". The session check at the
                                            // top later reads this back as the second path
                                            // segment.
                                            content = content.Replace("<INCPAGE>", "systemuid" + newsessionid + "/" + incpage);
                                            content = content.Replace("<!--incpage-->", "systemuid" + newsessionid + "/" + incpage);
                                        }
                                    }
                                }
                                else
                                {
                                    // A known user with a wrong password empties the link
                                    // placeholders and shows the message in the result
                                    // placeholder.
                                    content = content.Replace("<INCRESULT>", "Неверный пароль");
                                    content = content.Replace("<!--incresult-->", "Неверный пароль");
                                    content = content.Replace("<INCPAGE>", "");
                                    content = content.Replace("<!--incpage-->", "");
                                }
                            }
                            else
                            {
                                // An unknown user name gets the same treatment with its own
                                // message.
                                content = content.Replace("<INCRESULT>", "Неверное имя пользователя");
                                content = content.Replace("<!--incresult-->", "Неверное имя пользователя");
                                content = content.Replace("<INCPAGE>", "");
                                content = content.Replace("<!--incpage-->", "");
                            }
                        }
                        else
                        {
                            // A configuration with no root element shows a general authorization
                            // error.
                            content = content.Replace("<INCRESULT>", "Ошибка авторизации");
                            content = content.Replace("<!--incresult-->", "Ошибка авторизации");
                            content = content.Replace("<INCPAGE>", "");
                            content = content.Replace("<!--incpage-->", "");
                        }

                    }
                    else content = content.Replace("<INCPAGE>", "");
                    // This line runs in every case, because the else above covers only the line
                    // before it. After a successful logon the comment form was already replaced,
                    // so nothing is left to remove.
                    content = content.Replace("<!--incpage-->", "");



                    Byte[] bytecontent = Encoding.Default.GetBytes(content);
                    String thead = "HTTP/1.1 200 OK\n" +
                                "Content-Type: " + mime + "\n" +
                                "Content-Length: " + bytecontent.Length.ToString() + "\n\n";

                    Byte[] buf = Encoding.ASCII.GetBytes(thead);

                    Client.GetStream().Write(buf, 0, buf.Length);
                    Client.GetStream().Write(bytecontent, 0, bytecontent.Length);

                }
                else if (RequestString.TrimStart('/') == "logoff.htm")
                {


                    string content;
                    try
                    {
                        content = File.ReadAllText(FilePath);
                        // Removes every session whose "systemuid<id>/" occurs in the original
                        // path, before the session segment was removed. The trailing '/' keeps id
                        // 12 from matching a path that carries id 123. Logoff is exempt from the
                        // session check, so it also works for an expired session.
                        Server.sessions.RemoveAll(x => reqMatch.Groups[1].Value.Contains("systemuid" + x.CLIENTID + "/"));
                    }
                    catch (Exception)
                    {
                        SendError(Client, 500);
                        return;
                    }
                    // The header and body are encoded into one buffer. Content-Length comes from
                    // GetByteCount on the body, which uses the same encoding.
                    Byte[] bytecontent = Encoding.Default.GetBytes("HTTP/1.1 200 OK\nContent-Type: " + mime + "\nContent-Length: " + Encoding.Default.GetByteCount(content) + "\n\n" + content);
                    Client.GetStream().Write(bytecontent, 0, bytecontent.Length);

                }
                else if (RequestString == "system/useraccounts.htm")
                {

                    // The account list page is built from project.xml, and a POST can delete one
                    // user.
                    string content = "";
                    string tablecontent = "";

                    string outmessage;

                    try
                    {
                        content = File.ReadAllText(FilePath);

                        //проверка доступа
                        if ((content.Contains("<!accesspattern=") || (content.Contains("<!--accesspattern="))))
                        {
                            // Here the text is cut at '>' before the dashes are removed. For
                            // "4-->" the cut gives "4--", and removing the dashes gives "4", the
                            // same result as the HTML branch.
                            string acc = content.Substring(content.IndexOf('=') + 1, 8);
                            acc = acc.Substring(0, acc.IndexOf('>'));
                            acc = acc.Replace("-", "");

                            if ((Server.sessions[sessionindex].ACCESSLEVEL & Convert.ToInt32(acc)) == 0)
                            {
                                SendError(Client, 401);
                                return;
                            }
                        }
                        //----------------------

                        //считываем пользователей из конфигурации
                        XmlDocument xDoc = new XmlDocument();
                        // The configuration path is derived by removing "www/" from wwwpath.
                        xDoc.Load(Publisher.wwwpath.Replace("www/", "") + "project.xml");

                        XmlElement? xRoot = xDoc.DocumentElement;
                        if (xRoot != null)
                        {

                            //обработка запроса, удаление пользователя
                            if (httpmsgtype.Trim() == "POST")
                            {

                                outmessage = "OK";

                                string body = HttpRequest.Substring(HttpRequest.LastIndexOf('\n') + 1);
                                body = url2srting(body);

                                if (body.Length > 2)
                                {
                                    // The body "deluser=<name>" names the user to delete.
                                    // Everything after the first '=' is ignored beyond the second
                                    // split part.
                                    if (body.Contains("deluser="))
                                    {
                                        // The name is the second part of the split on '='.
                                        string[] procvar = body.Split('=');
                                        if (procvar.Length > 1)
                                        {
                                            string reqdel = procvar[1];
                                            XmlNode? runtimenode = xRoot.SelectSingleNode("runtime");
                                            XmlNode? accesstableentrynode;
                                            accesstableentrynode = SelectNodeByName(runtimenode, "user", reqdel);
                                            if (accesstableentrynode != null) runtimenode.RemoveChild(accesstableentrynode);
                                            // The file is saved even when no user of that name was
                                            // found.
                                            xDoc.Save(Publisher.wwwpath.Replace("www/", "") + "project.xml");
                                        }
                                    }

                                }
                                else
                                {
                                    outmessage = "Неверный запрос";
                                }


                            }

                            XmlNode? runtime = xRoot.SelectSingleNode("runtime");
                            XmlNode? secenablednode = runtime?.SelectSingleNode("secenabled");
                            string secenabled = secenablednode.InnerText;

                            XmlNodeList? useraccsnodelist = runtime?.SelectNodes("user");


                            if (useraccsnodelist != null)
                            {
                                //пишем информацию по пользователям в таблицу
                                int useri = 0;
                                // Each user becomes one table row. Name, group, contact and full
                                // name are HTML-encoded, and missing contact or full-name elements
                                // appear as empty cells.
                                foreach (XmlNode useraccnode in useraccsnodelist)
                                {

                                    XmlNode? userattrname = useraccnode.SelectSingleNode("@name");
                                    XmlNode? usermygroup = useraccnode.SelectSingleNode("mygroup");
                                    XmlNode? usercontact = useraccnode.SelectSingleNode("contact");
                                    XmlNode? userfullname = useraccnode.SelectSingleNode("fullname");

                                    string usercontactname = "";
                                    string userfullnamename = "";
                                    if (usercontact != null) usercontactname = usercontact.InnerText;
                                    if (userfullname != null) userfullnamename = userfullname.InnerText;

                                    // The row's position in the XML order is passed to selectuser
                                    // in the page.
                                    tablecontent += "<tr onclick =\"selectuser(this," + useri + ")\">" +
                                        "<td>" + WebUtility.HtmlEncode(userattrname.InnerText) + "</td>" +
                                        "<td>" + WebUtility.HtmlEncode(usermygroup.InnerText) + "</td>" +
                                        "<td>" + WebUtility.HtmlEncode(usercontactname) + "</td>" +
                                        "<td>" + WebUtility.HtmlEncode(userfullnamename) + "</td></tr>";

                                    useri++;
                                }
                            }

                        }

                    }
                    catch
                    {
                    }


                    // An exception anywhere above is swallowed. The page is then sent with
                    // whatever rows were built, possibly none.
                    content = content.Replace("<INCCONTENT2>", tablecontent);

                    Byte[] bytecontent = Encoding.Default.GetBytes(content);
                    String thead = "HTTP/1.1 200 OK\n" +
                                "Content-Type: " + mime + "\n" +
                                "Content-Length: " + bytecontent.Length.ToString() + "\n\n";

                    Byte[] buf = Encoding.ASCII.GetBytes(thead);

                    Client.GetStream().Write(buf, 0, buf.Length);
                    Client.GetStream().Write(bytecontent, 0, bytecontent.Length);

                }
                else if (RequestString == "system/useraccountedit.htm")
                {

                    // Creates or replaces a user from the posted form and fills the page with the
                    // group list and the selected user's details.
                    string content = "";
                    string selgroups = "";
                    string result = "";

                    try
                    {
                        content = File.ReadAllText(FilePath);

                        //проверка доступа
                        if ((content.Contains("<!accesspattern=") || (content.Contains("<!--accesspattern="))))
                        {
                            string acc = content.Substring(content.IndexOf('=') + 1, 8);
                            acc = acc.Substring(0, acc.IndexOf('>'));
                            acc = acc.Replace("-", "");

                            if ((Server.sessions[sessionindex].ACCESSLEVEL & Convert.ToInt32(acc)) == 0)
                            {
                                SendError(Client, 401);
                                return;
                            }
                        }
                        //----------------------

                        //считываем пользователей из конфигурации
                        XmlDocument xDoc = new XmlDocument();
                        xDoc.Load(Publisher.wwwpath.Replace("www/", "") + "project.xml");

                        XmlElement? xRoot = xDoc.DocumentElement;
                        if (xRoot != null)
                        {

                            XmlNode runtime = xRoot.SelectSingleNode("runtime");
                            XmlNodeList usernodes = runtime.SelectNodes("user");

                            //обработка запроса, создание или изменение пользователя
                            if (httpmsgtype.Trim() == "POST")
                            {

                                result = "OK";

                                string body = HttpRequest.Substring(HttpRequest.LastIndexOf('\n') + 1);
                                body = url2srting(body);

                                if (body.Length > 2)
                                {
                                    string user = "";
                                    string mygroup = "";
                                    string plainpass = "";
                                    string passhash = "";
                                    string contact = "";
                                    string fullname = "";

                                    string[] procvar = body.Split('&');
                                    // At least three form fields are required. The recognized
                                    // names are name, mygroup, pass, contact and fullname, and a
                                    // missing field leaves its value empty.
                                    if (procvar.Length >= 3)
                                    {
                                        foreach (string pv in procvar)
                                        {
                                            string[] pvno;
                                            pvno = pv.Split('=');

                                            if (pvno[0] == "name") user = pvno[1];
                                            if (pvno[0] == "mygroup") mygroup = pvno[1];
                                            if (pvno[0] == "pass") plainpass = pvno[1];
                                            if (pvno[0] == "contact") contact = pvno[1];
                                            if (pvno[0] == "fullname") fullname = pvno[1];
                                        }

                                        // запись
                                        XmlNode? accesstableentrynode;

                                        // An existing user is deleted and rebuilt rather than
                                        // edited in place, so the entry moves to the end of
                                        // runtime. Its stored hash is kept first so that an empty
                                        // password field does not erase it.
                                        accesstableentrynode = SelectNodeByName(runtime, "user", user);
                                        if (accesstableentrynode != null)
                                        {
                                            XmlNode? passtonode;
                                            passtonode = accesstableentrynode.SelectSingleNode("pass");
                                            if (passtonode != null)
                                            {
                                                if (passtonode.InnerText != "")
                                                {
                                                    passhash = passtonode.InnerText;
                                                }
                                            }
                                            // Removing the node before appending the new one
                                            // leaves one entry per name.
                                            runtime.RemoveChild(accesstableentrynode);
                                        }



                                        // The new element carries the name as an attribute,
                                        // followed by mygroup, pass, contact and fullname in that
                                        // order.
                                        XmlElement useraccnode = xDoc.CreateElement("user");

                                        XmlAttribute useraccattrname = xDoc.CreateAttribute("name");
                                        XmlText useraccattrnametext = xDoc.CreateTextNode(user);
                                        useraccattrname.AppendChild(useraccattrnametext);

                                        XmlElement usernodemygroup = xDoc.CreateElement("mygroup");
                                        XmlText usernodemygrouptext = xDoc.CreateTextNode(mygroup);
                                        usernodemygroup.AppendChild(usernodemygrouptext);

                                        XmlElement usernodecontact = xDoc.CreateElement("contact");
                                        XmlText usernodecontacttext = xDoc.CreateTextNode(contact);
                                        usernodecontact.AppendChild(usernodecontacttext);

                                        XmlElement usernodefullname = xDoc.CreateElement("fullname");
                                        XmlText usernodefullnametext = xDoc.CreateTextNode(fullname);
                                        usernodefullname.AppendChild(usernodefullnametext);

                                        XmlElement usernodepass = xDoc.CreateElement("pass");
                                        string passresult = "";
                                        // A non-empty password is hashed anew with a fresh salt.
                                        // An empty one keeps the old hash, or an empty string for
                                        // a new user.
                                        if (plainpass != "")
                                        {
                                            passresult = HashPassword(plainpass);
                                        }
                                        else
                                        {
                                            passresult = passhash;
                                        }
                                        XmlText usernodepasstext = xDoc.CreateTextNode(passresult);
                                        usernodepass.AppendChild(usernodepasstext);

                                        useraccnode.Attributes.Append(useraccattrname);
                                        useraccnode.AppendChild(usernodemygroup);
                                        useraccnode.AppendChild(usernodepass);
                                        useraccnode.AppendChild(usernodecontact);
                                        useraccnode.AppendChild(usernodefullname);

                                        if (runtime == null) return;

                                        // Appended as the last child of runtime, and the file is
                                        // saved at once.
                                        runtime.AppendChild(useraccnode);

                                        xDoc.Save(Publisher.wwwpath.Replace("www/", "") + "project.xml");

                                    }

                                }
                                else
                                {
                                    result = "Неверный запрос";
                                }
                            }

                            //формируем список доступных групп
                            XmlNodeList? accgroupnodes = runtime?.SelectNodes("group");
                            // Only groups with a name attribute become options, each using the
                            // encoded name as both value and text.
                            if (accgroupnodes != null)
                            {
                                int groupnodesi = 0;
                                foreach (XmlNode accgroupnode in accgroupnodes)
                                {

                                    XmlNode? usergroupnodename = accgroupnode.SelectSingleNode("@name");

                                    if (usergroupnodename != null)
                                    {
                                        selgroups += "<option value=\"" + WebUtility.HtmlEncode(usergroupnodename.InnerText) +
                                            "\">" + WebUtility.HtmlEncode(usergroupnodename.InnerText) + "</option>";

                                        groupnodesi++;
                                    }
                                }
                            }
                            //-------------------

                            //оформляем source если есть
                            string pcontact = "";
                            string pfullname = "";
                            string pmygroup = "";

                            // The user to show comes from the query part after '&'. For
                            // "?x&operator" the split gives "?x" and "operator", and the second is
                            // looked up.
                            string[] sourcevar = Uri.UnescapeDataString(reqMatch.Groups[2].Value).Split("&");
                            if (sourcevar.Length > 1)
                            {
                                XmlNode? userattr = SelectNodeByName(runtime, "user", sourcevar[1]);
                                if (userattr != null)
                                {
                                    XmlNode? useraccntodecontact = userattr.SelectSingleNode("contact");
                                    if (useraccntodecontact != null) pcontact = useraccntodecontact.InnerText;
                                    XmlNode? useraccntodefullname = userattr.SelectSingleNode("fullname");
                                    if (useraccntodefullname != null) pfullname = useraccntodefullname.InnerText;
                                }
                            }

                            // Only contact and full name are placed into the form. Both are
                            // HTML-encoded.
                            content = content.Replace("$INCCONTACT", WebUtility.HtmlEncode(pcontact));
                            content = content.Replace("$INCFULLNAME", WebUtility.HtmlEncode(pfullname));

                            content = content.Replace("<INCCONTENT>", selgroups);
                            content = content.Replace("<INCRESULT>", result);

                        }

                        // The response is sent inside the try. If anything above throws, nothing
                        // is written, and the connection is closed at the end of the constructor.
                        Byte[] bytecontent = Encoding.Default.GetBytes(content);
                        String thead = "HTTP/1.1 200 OK\n" +
                                    "Content-Type: " + mime + "\n" +
                                    "Content-Length: " + bytecontent.Length.ToString() + "\n\n";

                        Byte[] buf = Encoding.ASCII.GetBytes(thead);

                        Client.GetStream().Write(buf, 0, buf.Length);
                        Client.GetStream().Write(bytecontent, 0, bytecontent.Length);

                    }
                    catch
                    {
                    }
                }
                else if (RequestString == "system/useraccounteditpass.htm")
                {

                    // Lets the logged-on user change their own password, contact and full name.
                    // The name and group come from the session and the stored entry, not from the
                    // form.
                    string content = "";
                    string selgroup = "";
                    string result = "";

                    try
                    {
                        content = File.ReadAllText(FilePath);

                        //проверка доступа
                        if ((content.Contains("<!accesspattern=") || (content.Contains("<!--accesspattern="))))
                        {
                            string acc = content.Substring(content.IndexOf('=') + 1, 8);
                            acc = acc.Substring(0, acc.IndexOf('>'));
                            acc = acc.Replace("-", "");

                            if ((Server.sessions[sessionindex].ACCESSLEVEL & Convert.ToInt32(acc)) == 0)
                            {
                                SendError(Client, 401);
                                return;
                            }
                        }
                        //----------------------

                        //считываем пользователей из конфигурации
                        XmlDocument xDoc = new XmlDocument();
                        xDoc.Load(Publisher.wwwpath.Replace("www/", "") + "project.xml");

                        XmlElement? xRoot = xDoc.DocumentElement;
                        if (xRoot != null)
                        {

                            XmlNode runtime = xRoot.SelectSingleNode("runtime");
                            XmlNodeList usernodes = runtime.SelectNodes("user");

                            //обработка запроса, изменение данных текущего пользователя
                            if (httpmsgtype.Trim() == "POST")
                            {

                                result = "OK";

                                string body = HttpRequest.Substring(HttpRequest.LastIndexOf('\n') + 1);
                                body = url2srting(body);

                                if (body.Length > 2)
                                {
                                    string user = "";
                                    string mygroup = "";
                                    string plainpass = "";
                                    string passhash = "";
                                    string contact = "";
                                    string fullname = "";

                                    string[] procvar = body.Split('&');
                                    // Requires at least three fields and a session with a user
                                    // name. Only pass, contact and fullname are read, and a
                                    // missing one leaves its value empty.
                                    if ((procvar.Length >= 3) && (Server.sessions[sessionindex].CLIENTNAME != null))
                                    {
                                        foreach (string pv in procvar)
                                        {
                                            string[] pvno;
                                            pvno = pv.Split('=');

                                            if (pvno[0] == "pass") plainpass = pvno[1];
                                            if (pvno[0] == "contact") contact = pvno[1];
                                            if (pvno[0] == "fullname") fullname = pvno[1];
                                        }

                                        // запись
                                        XmlNode? accesstableentrynode;

                                        // The entry is found by the session's CLIENTNAME. Without
                                        // a match, nothing is written and the result still reads
                                        // OK.
                                        accesstableentrynode = SelectNodeByName(runtime, "user", Server.sessions[sessionindex].CLIENTNAME);
                                        if (accesstableentrynode != null)
                                        {
                                            XmlNode? passtonode;
                                            passtonode = accesstableentrynode.SelectSingleNode("pass");
                                            if (passtonode != null)
                                            {
                                                if (passtonode.InnerText != "")
                                                {
                                                    passhash = passtonode.InnerText;
                                                }
                                            }

                                            // The stored group is carried over, so the form cannot
                                            // change it.
                                            XmlNode? mygroupnode;
                                            mygroupnode = accesstableentrynode.SelectSingleNode("mygroup");
                                            if (mygroupnode != null)
                                            {
                                                if (mygroupnode.InnerText != "")
                                                {
                                                    mygroup = mygroupnode.InnerText;
                                                }
                                            }
                                            // The entry is rebuilt like the admin edit, so it also
                                            // moves to the end of runtime.
                                            runtime.RemoveChild(accesstableentrynode);

                                            XmlElement useraccnode = xDoc.CreateElement("user");

                                            XmlAttribute useraccattrname = xDoc.CreateAttribute("name");
                                            // The name attribute is taken from the session, not
                                            // from the form.
                                            XmlText useraccattrnametext = xDoc.CreateTextNode(Server.sessions[sessionindex].CLIENTNAME);
                                            useraccattrname.AppendChild(useraccattrnametext);

                                            XmlElement usernodemygroup = xDoc.CreateElement("mygroup");
                                            XmlText usernodemygrouptext = xDoc.CreateTextNode(mygroup);
                                            usernodemygroup.AppendChild(usernodemygrouptext);

                                            XmlElement usernodecontact = xDoc.CreateElement("contact");
                                            XmlText usernodecontacttext = xDoc.CreateTextNode(contact);
                                            usernodecontact.AppendChild(usernodecontacttext);

                                            XmlElement usernodefullname = xDoc.CreateElement("fullname");
                                            XmlText usernodefullnametext = xDoc.CreateTextNode(fullname);
                                            usernodefullname.AppendChild(usernodefullnametext);

                                            XmlElement usernodepass = xDoc.CreateElement("pass");
                                            string passresult = "";
                                            if (plainpass != "")
                                            {
                                                passresult = HashPassword(plainpass);
                                            }
                                            else
                                            {
                                                passresult = passhash;
                                            }
                                            XmlText usernodepasstext = xDoc.CreateTextNode(passresult);
                                            usernodepass.AppendChild(usernodepasstext);

                                            useraccnode.Attributes.Append(useraccattrname);
                                            useraccnode.AppendChild(usernodemygroup);
                                            useraccnode.AppendChild(usernodepass);
                                            useraccnode.AppendChild(usernodecontact);
                                            useraccnode.AppendChild(usernodefullname);

                                            if (runtime == null) return;

                                            runtime.AppendChild(useraccnode);

                                            xDoc.Save(Publisher.wwwpath.Replace("www/", "") + "project.xml");

                                        }
                                    }
                                }
                                else
                                {
                                    result = "Неверный запрос";
                                }
                            }


                            //оформляем source если есть
                            string pmyname = "";
                            string pcontact = "";
                            string pfullname = "";
                            string pmygroup = "";

                            // Reads the current contact, full name and group back from the file
                            // after any change, so the page shows the saved values.
                            if (Server.sessions[sessionindex].CLIENTNAME != null)
                            {
                                XmlNode? userattr = SelectNodeByName(runtime, "user", Server.sessions[sessionindex].CLIENTNAME);
                                if (userattr != null)
                                {
                                    XmlNode? useraccntodecontact = userattr.SelectSingleNode("contact");
                                    if (useraccntodecontact != null) pcontact = useraccntodecontact.InnerText;
                                    XmlNode? useraccntodefullname = userattr.SelectSingleNode("fullname");
                                    if (useraccntodefullname != null) pfullname = useraccntodefullname.InnerText;
                                    XmlNode? useraccntodemygroup = userattr.SelectSingleNode("mygroup");
                                    if (useraccntodemygroup != null) pmygroup = useraccntodemygroup.InnerText;
                                }
                            }

                            // All four values are HTML-encoded before replacing the placeholders.
                            content = content.Replace("$INCNAME", WebUtility.HtmlEncode(Server.sessions[sessionindex].CLIENTNAME));
                            content = content.Replace("$INCCONTACT", WebUtility.HtmlEncode(pcontact));
                            content = content.Replace("$INCFULLNAME", WebUtility.HtmlEncode(pfullname));
                            content = content.Replace("$INCGROUP", WebUtility.HtmlEncode(pmygroup));

                            content = content.Replace("<INCCONTENT>", selgroup);
                            content = content.Replace("<INCRESULT>", result);

                        }

                        Byte[] bytecontent = Encoding.Default.GetBytes(content);
                        String thead = "HTTP/1.1 200 OK\n" +
                                    "Content-Type: " + mime + "\n" +
                                    "Content-Length: " + bytecontent.Length.ToString() + "\n\n";

                        Byte[] buf = Encoding.ASCII.GetBytes(thead);

                        Client.GetStream().Write(buf, 0, buf.Length);
                        Client.GetStream().Write(bytecontent, 0, bytecontent.Length);

                    }
                    catch
                    {
                    }
                }
                else
                {
                    // Anything not handled above is streamed from disk. FileShare.Read lets other
                    // readers open the same file at the same time.
                    FileStream fs;

                    try
                    {
                        fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    }
                    catch (Exception)
                    {
                        SendError(Client, 500);
                        return;
                    }

                    // Content-Length is the file length in bytes, known before streaming starts.
                    String MyHeader = "HTTP/1.1 200 OK\n" +
                            "Content-Type: " + mime + "\n" +
                            "Content-Length: " + fs.Length + "\n\n";

                    Byte[] b = Encoding.ASCII.GetBytes(MyHeader);

                    Client.GetStream().Write(b, 0, b.Length);

                    // The file is copied in chunks of up to 64 KiB through the request buffer,
                    // which is no longer needed at this point.
                    while (fs.Position < fs.Length)
                    {
                        bytesread = fs.Read(Buffer, 0, Buffer.Length);
                        Client.GetStream().Write(Buffer, 0, bytesread);
                    }


                    fs.Close();
                }


            }
            catch
            {
                // Any exception outside the inner handlers ends here. It is logged, and the
                // connection is closed without a response.
                Console.WriteLine("WebServer Internal Error");
                Client.Close();
                return;
            }
            // Reached after a successful response, or after an inner handler swallowed its error.
            // Branches that called SendError have already returned.
            Client.Close();
        }

        /// <summary>
        /// Sends a minimal HTML error page and closes the connection itself, which is why every
        /// caller returns right after it.
        /// </summary>
        private void SendError(TcpClient Client, int Code)
        {

            // The reason text is the HttpStatusCode enum name, so 404 gives "404 NotFound" and 500
            // gives "500 InternalServerError".
            string CodeStr = Code.ToString() + " " + ((HttpStatusCode)Code).ToString();
            string Html = "<html><body><h1>" + CodeStr + "</h1></body></html>";
            // The page is pure ASCII, so its character count equals its byte count and fits
            // Content-Length.
            string Str = "HTTP/1.1 " + CodeStr + "\nContent-type: text/html\nContent-Length:" + Html.Length.ToString() + "\n\n" + Html;
            Byte[] Buffer = Encoding.ASCII.GetBytes(Str);

            Client.GetStream().Write(Buffer, 0, Buffer.Length);
            Client.Close();

        }

        //поиск элемента по атрибуту name без подстановки значения в XPath
        private static XmlNode? SelectNodeByName(XmlNode parent, string element, string name)
        {
            // Returns the first child element with the requested tag name whose name attribute
            // equals the given value, or null if none does.
            foreach (XmlNode node in parent.SelectNodes(element))
            {
                // A null name matches the first element that has no name attribute, because both
                // sides are then null.
                if (node.Attributes?["name"]?.Value == name)
                {
                    return node;
                }
            }
            return null;
        }

        /// <summary>
        /// Decodes a form body by plain text replacement, one sequence at a time. Hex digits must
        /// be uppercase, so "%2a" stays as it is. Sequences not listed, such as "%26", are left
        /// literal.
        /// </summary>
        private static string url2srting(string urlquery)
        {

            urlquery = urlquery.Replace("%20", " ");
            // '+' becomes a space before "%2B" becomes '+', so an encoded plus survives as '+'
            // instead of turning into a space.
            urlquery = urlquery.Replace("+", " ");
            urlquery = urlquery.Replace("%21", "!");
            urlquery = urlquery.Replace("%22", "\"");
            urlquery = urlquery.Replace("%23", "#");
            urlquery = urlquery.Replace("%24", "$");
            urlquery = urlquery.Replace("%27", "'");
            urlquery = urlquery.Replace("%2A", "*");
            urlquery = urlquery.Replace("%2B", "+");
            urlquery = urlquery.Replace("%2C", ",");
            urlquery = urlquery.Replace("%2F", "/");
            urlquery = urlquery.Replace("%3A", ":");
            urlquery = urlquery.Replace("%3B", ";");
            urlquery = urlquery.Replace("%3C", "<");
            urlquery = urlquery.Replace("%3D", "=");
            urlquery = urlquery.Replace("%3E", ">");
            urlquery = urlquery.Replace("%3F", "?");
            urlquery = urlquery.Replace("%40", "@");
            urlquery = urlquery.Replace("%5B", "[");
            urlquery = urlquery.Replace("%5D", "]");
            urlquery = urlquery.Replace("%5E", "^");
            urlquery = urlquery.Replace("%60", "`");
            urlquery = urlquery.Replace("%7B", "{");
            urlquery = urlquery.Replace("%7C", "|");
            urlquery = urlquery.Replace("%7D", "}");
            // The two-byte sequence for a no-break space is folded into a plain space.
            urlquery = urlquery.Replace("%C2%A0", " ");
            // Cyrillic letters arrive as their two-byte UTF-8 escapes. Each lowercase and
            // uppercase letter of the Russian alphabet is mapped explicitly.
            urlquery = urlquery.Replace("%D0%B0", "а");
            urlquery = urlquery.Replace("%D0%B1", "б");
            urlquery = urlquery.Replace("%D0%B2", "в");
            urlquery = urlquery.Replace("%D0%B3", "г");
            urlquery = urlquery.Replace("%D0%B4", "д");
            urlquery = urlquery.Replace("%D0%B5", "е");
            urlquery = urlquery.Replace("%D1%91", "ё");
            urlquery = urlquery.Replace("%D0%B6", "ж");
            urlquery = urlquery.Replace("%D0%B7", "з");
            urlquery = urlquery.Replace("%D0%B8", "и");
            urlquery = urlquery.Replace("%D0%B9", "й");
            urlquery = urlquery.Replace("%D0%BA", "к");
            urlquery = urlquery.Replace("%D0%BB", "л");
            urlquery = urlquery.Replace("%D0%BC", "м");
            urlquery = urlquery.Replace("%D0%BD", "н");
            urlquery = urlquery.Replace("%D0%BE", "о");
            urlquery = urlquery.Replace("%D0%BF", "п");
            urlquery = urlquery.Replace("%D1%80", "р");
            urlquery = urlquery.Replace("%D1%81", "с");
            urlquery = urlquery.Replace("%D1%82", "т");
            urlquery = urlquery.Replace("%D1%83", "у");
            urlquery = urlquery.Replace("%D1%84", "ф");
            urlquery = urlquery.Replace("%D1%85", "х");
            urlquery = urlquery.Replace("%D1%86", "ц");
            urlquery = urlquery.Replace("%D1%87", "ч");
            urlquery = urlquery.Replace("%D1%88", "ш");
            urlquery = urlquery.Replace("%D1%89", "щ");
            urlquery = urlquery.Replace("%D1%8A", "ъ");
            urlquery = urlquery.Replace("%D1%8B", "ы");
            urlquery = urlquery.Replace("%D1%8C", "ь");
            urlquery = urlquery.Replace("%D1%8D", "э");
            urlquery = urlquery.Replace("%D1%8E", "ю");
            urlquery = urlquery.Replace("%D1%8F", "я");
            urlquery = urlquery.Replace("%D0%90", "А");
            urlquery = urlquery.Replace("%D0%91", "Б");
            urlquery = urlquery.Replace("%D0%92", "В");
            urlquery = urlquery.Replace("%D0%93", "Г");
            urlquery = urlquery.Replace("%D0%94", "Д");
            urlquery = urlquery.Replace("%D0%95", "Е");
            urlquery = urlquery.Replace("%D0%81", "Ё");
            urlquery = urlquery.Replace("%D0%96", "Ж");
            urlquery = urlquery.Replace("%D0%97", "З");
            urlquery = urlquery.Replace("%D0%98", "И");
            urlquery = urlquery.Replace("%D0%99", "Й");
            urlquery = urlquery.Replace("%D0%9A", "К");
            urlquery = urlquery.Replace("%D0%9B", "Л");
            urlquery = urlquery.Replace("%D0%9C", "М");
            urlquery = urlquery.Replace("%D0%9D", "Н");
            urlquery = urlquery.Replace("%D0%9E", "О");
            urlquery = urlquery.Replace("%D0%9F", "П");
            urlquery = urlquery.Replace("%D0%A0", "Р");
            urlquery = urlquery.Replace("%D0%A1", "С");
            urlquery = urlquery.Replace("%D0%A2", "Т");
            urlquery = urlquery.Replace("%D0%A3", "У");
            urlquery = urlquery.Replace("%D0%A4", "Ф");
            urlquery = urlquery.Replace("%D0%A5", "Х");
            urlquery = urlquery.Replace("%D0%A6", "Ц");
            urlquery = urlquery.Replace("%D0%A7", "Ч");
            urlquery = urlquery.Replace("%D0%A8", "Ш");
            urlquery = urlquery.Replace("%D0%A9", "Щ");
            urlquery = urlquery.Replace("%D0%AA", "Ъ");
            urlquery = urlquery.Replace("%D0%AB", "Ы");
            urlquery = urlquery.Replace("%D0%AC", "Ь");
            urlquery = urlquery.Replace("%D0%AD", "Э");
            urlquery = urlquery.Replace("%D0%AE", "Ю");
            urlquery = urlquery.Replace("%D0%AF", "Я");


            // "%25" is decoded last, so it cannot create new escapes that an earlier step would
            // decode. "%2520" becomes the literal "%20", not a space.
            return urlquery.Replace("%25", "%");
            
        }

        



        //--------------- Основные функции для PBKDF2 -------------------
        public static string HashPassword(string password)
        {
            // A null password is rejected at once, before any salt is made.
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }
            byte[] salt;
            byte[] subkey;
            // This constructor generates a random 16-byte salt and derives the key with 1000
            // iterations of PBKDF2 using its default HMAC-SHA1.
            using (var bytes = new Rfc2898DeriveBytes(password, 16, 1000))
            {
                salt = bytes.Salt;
                subkey = bytes.GetBytes(32);
            }
            // The layout is 49 bytes: byte 0 stays zero as a format marker, bytes 1 to 16 hold the
            // salt, and bytes 17 to 48 hold the 32-byte key. VerifyHashedPassword expects this
            // layout.
            var dst = new byte[49];
            System.Buffer.BlockCopy(salt, 0, dst, 1, 16);
            System.Buffer.BlockCopy(subkey, 0, dst, 17, 32);
            // Forty-nine bytes encode to 68 Base64 characters, and that string is what goes into
            // the pass element.
            return Convert.ToBase64String(dst);
        }


        /// <summary>
        /// Checks a password against a string made by HashPassword. The stored salt is used to
        /// derive the key again, and the result is compared with the stored key.
        /// </summary>
        public static bool VerifyHashedPassword(string hashedPassword, string password)
        {
            // A missing hash gives false rather than an exception.
            if (hashedPassword == null)
            {
                return false;
            }

            if (password == null)
            {
                throw new ArgumentNullException("password");
            }

            byte[] generatedSubkey;
            // Text that is not valid Base64 makes FromBase64String throw a FormatException, which
            // reaches the caller.
            byte[] src = Convert.FromBase64String(hashedPassword);

            // Any length other than 49, or a first byte other than zero, means the value was not
            // made by HashPassword and is rejected.
            if ((src.Length != 49) || (src[0] != 0x00))
            {
                return false;
            }
            byte[] salt = new byte[16];
            System.Buffer.BlockCopy(src, 1, salt, 0, 0x10);
            byte[] storedSubkey = new byte[32];
            System.Buffer.BlockCopy(src, 0x11, storedSubkey, 0, 0x20);
            // Derives the key with the stored salt and the same 1000 iterations, so the same
            // password gives the same 32 bytes.
            using (var bytes = new Rfc2898DeriveBytes(password, salt, 1000))
            {
                generatedSubkey = bytes.GetBytes(0x20);
            }
            // The password matches only if all 32 derived bytes equal the stored ones.
            return storedSubkey.SequenceEqual(generatedSubkey);
        }

    }
}
