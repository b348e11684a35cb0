/*
 * Shared state and calls of the channel classes: the work folder set up from cm.ini, the log and
 * source names, and the XML exchange with a channel manager. request posts one message and returns
 * the reply as it came, error elements included, or an Errors document saying why there was none.
 * OTA_ReadRQ asks an OTA channel for its undelivered reservations, and OTA_ResRetrieveRS turns the
 * reply into booking files, the in-cm-get record and, when asked, a notif report confirming them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;

namespace webServices
{
    /// <summary>
    /// All members are static, so the work folder, Source and the last tx file names are shared by
    /// every caller in the process. new_init must run before init and before any call that builds a
    /// path from g.filepath.
    /// </summary>
    public static class webService
    {
        public static string process = "";
        public static string logFileName = "";
        /// <summary>
        /// Compared in upper case by request and wrap, so a lower-case value behaves the same; it
        /// is also written into log lines and into the head of each booking file.
        /// </summary>
        public static string Source = "";
        public static string availabilityfile = "";
        /// <summary>
        /// The last reply saved under tx, relative to the work folder.
        /// </summary>
        public static string xmlFile = "";
        /// <summary>
        /// Used once: OTA_ResRetrieveRS takes it in place of xmlFile when it is not empty, then
        /// clears it.
        /// </summary>
        public static string xmlMainFile = "";
        /// <summary>
        /// Set by new_init; true only when cm.ini existed in the path it was given.
        /// </summary>
        public static bool iniExists = false;

        /// <summary>
        /// Where booking files are written, without a trailing backslash.
        /// </summary>
        public static string folder
        {
            // g.filepath is joined with no separator, so it must already end in one; a work folder
            // ending in a backslash gives ...\output.
            get { return g.filepath + "output"; }
        }

        /// <summary>
        /// Reads cm.ini in path: each [section] becomes one dictionary of its key=value lines in
        /// g.cmIni; ; starts a comment. With no section, or no file, g.cmIni is null.
        /// </summary>
        public static void new_init(string path)
        {
            // The path is joined straight onto file names here and in every other method, so it
            // has to end with a directory separator.
            g.filepath = path;
            iniExists = File.Exists(path + "cm.ini");
            // Cleared before the existence check, so a missing file never leaves sections read by
            // an earlier call in place.
            g.cmIni = null;
            if (!iniExists) return;

            List<Dictionary<string, string>> sections = new List<Dictionary<string, string>>();
            foreach (string raw in File.ReadAllLines(path + "cm.ini"))
            {
                string line = raw.Trim();
                // The check runs after trimming, so an indented ; line is a comment too.
                if (line == "" || line.StartsWith(";")) continue;
                // The bracketed name is dropped; sections are known only by their order in the
                // list.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    sections.Add(new Dictionary<string, string>());
                    continue;
                }
                int eq = line.IndexOf('=');
                // Lines with no = are ignored, and so are key lines that come before the first
                // section header.
                if (eq < 0 || sections.Count == 0) continue;
                // Splits at the first =, so getep=a=b gives key getep and value a=b. A key
                // repeated in one section keeps its last value.
                sections[sections.Count - 1][line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            // A file with only comments, or only keys outside sections, still leaves null, just as
            // a missing file does.
            if (sections.Count > 0) g.cmIni = sections;
        }

        /// <summary>
        /// Names the log file and the config file, creates the work folders that are missing, and
        /// points the support portal at config portal and portalfile when they are set.
        /// </summary>
        public static void init(string logFile, string version, string config)
        {
            logFileName = logFile;
            g.cm_config = config;
            // Relies on g.filepath from new_init; folders that already exist are left as they are.
            foreach (string dir in new[] { "log", "tmp", "interface", "stash", "output", "tx", "data" })
                if (!Directory.Exists(g.filepath + dir)) Directory.CreateDirectory(g.filepath + dir);

            string portal = g.getConfigValue("portal");
            // The portal URL changes only when the config value is neither "***" nor empty;
            // otherwise the library keeps its own value.
            if (portal != "***" && portal != "") Library.valrovanPost.URL = portal;
            string portalfile = g.getConfigValue("portalfile");
            if (portalfile != "***" && portalfile != "") Library.valrovanPost.file_URL = portalfile;
        }

        /// <summary>
        /// Posts strXML to url and returns the parsed reply, even when it carries error elements.
        /// The body and the reply, its card data encoded, are kept under tx; a failed first try is
        /// retried once. With no usable reply the result is
        /// &lt;Errors&gt;&lt;Error ShortText="why"/&gt;&lt;/Errors&gt;.
        /// </summary>
        public static XmlDocument request(string strXML, string username, string password, string url, string action, int retry = 0)
        {
            if (!Directory.Exists(g.filepath + "tx")) Directory.CreateDirectory(g.filepath + "tx");
            // The body is saved before any attempt, so a retry writes a second send file. The
            // fffff fraction keeps two saves made in the same second apart.
            File.WriteAllText(g.filepath + "tx\\tx" + DateTime.Now.ToString("yyMMdd-HHmmss-fffff") + "-send.xml", strXML);

            if (retry == 1)
            {
                g.WriteLog("retrying after error");
                // Random.Next(5, 20) excludes 20, so the wait is 5 to 19 whole seconds.
                Thread.Sleep(new Random().Next(5, 20) * 1000);
            }

            string reply;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "text/xml";
                req.KeepAlive = false;
                // 1200 * 1000 ms is twenty minutes.
                req.Timeout = 1200 * 1000;
                string source = Source.ToUpper();
                // Only these three Source values get credentials; every other source posts without
                // them.
                if (source == "LEVART" || source == "SITEMINDER" || source == "USEROSS")
                {
                    req.Credentials = new NetworkCredential(username, password);
                    req.PreAuthenticate = true;
                    // The header is also added by hand, so the first request already carries it.
                    // For example, user:pw becomes Basic dXNlcjpwdw==.
                    req.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(new UTF8Encoding().GetBytes(username + ":" + password)));
                }
                byte[] data = UTF8Encoding.UTF8.GetBytes(strXML);
                using (Stream reqStream = req.GetRequestStream())
                    reqStream.Write(data, 0, data.Length);

                HttpWebResponse resp;
                try
                {
                    resp = (HttpWebResponse)req.GetResponse();
                }
                catch (WebException ex)
                {
                    // An error status still carries the channel's own error reply.
                    if (ex.Response == null) throw;
                    resp = (HttpWebResponse)ex.Response;
                }
                // The reply is read as UTF-8. The four HTML named entities are not defined in XML,
                // so they are turned into numeric references; without this, LoadXml would reject
                // the reply.
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    reply = sr.ReadToEnd().Replace("&acirc;", "&#226;").Replace("&eacute;", "&#233;").Replace("&atilde;", "&#227;").Replace("&ordm;", "&#186;");
            }
            catch (Exception ex)
            {
                // Any failure to connect, send or read gets exactly one recursive retry with
                // retry=1. A failure on that retry returns an Errors document instead of throwing.
                if (retry == 0)
                {
                    g.WriteLog("First try error " + ex.Message);
                    return request(strXML, username, password, url, action, 1);
                }
                g.WriteLog("webService.request error: " + ex.Message, -1, false);
                return errorDocument(ex.Message);
            }

            XmlDocument x = new XmlDocument();
            try
            {
                // A reply that is not XML is not retried.
                x.LoadXml(reply);
            }
            catch (Exception ex)
            {
                g.WriteLog("webService.request error parsing reply: " + ex.Message, -1, false);
                return errorDocument("reply is not XML: " + ex.Message);
            }

            // xmlFile changes only for a reply that parsed, so after an error it still names the
            // previous reply.
            xmlFile = "tx\\tx" + DateTime.Now.ToString("yyMMdd-HHmmss-fffff") + "-" + action + ".xml";
            // Only the saved copy has its card data encoded; the returned document is left as it
            // was parsed.
            File.WriteAllText(g.filepath + xmlFile, g.encodeCreditCardInfo(Source, x.OuterXml));
            return x;
        }

        /// <summary>
        /// OTA_ResRetrieveRS and the notif check look for an Error element with ShortText, so a
        /// failed request reads to them like a refusal from the channel.
        /// </summary>
        private static XmlDocument errorDocument(string why)
        {
            XmlDocument x = new XmlDocument();
            XmlElement errors = x.CreateElement("Errors");
            XmlElement error = x.CreateElement("Error");
            error.SetAttribute("ShortText", why);
            errors.AppendChild(error);
            x.AppendChild(errors);
            return x;
        }

        /// <summary>
        /// An OTA message as the current Source sends it: inside SiteMinder's WS-Security
        /// envelope, or bare for Levart.
        /// </summary>
        public static string wrap(string body, string username, string password)
        {
            string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
            // Every Source other than SITEMINDER gets the XML declaration followed directly by the
            // body.
            if (Source.ToUpper() != "SITEMINDER") return xml + body;
            // Escape turns &, <, > and quotes into entities, so the credentials cannot break the
            // envelope.
            return xml + "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"> <soap:Header> <wsse:Security soap:mustUnderstand=\"1\" xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\"> <wsse:UsernameToken> <wsse:Username>" + System.Security.SecurityElement.Escape(username) + "</wsse:Username>  <wsse:Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText\">" + System.Security.SecurityElement.Escape(password) + "</wsse:Password> </wsse:UsernameToken> </wsse:Security> </soap:Header> <soap:Body> "
                + body + "</soap:Body></soap:Envelope>";
        }

        /// <summary>
        /// Asks the channel at url for the hotel's undelivered reservations.
        /// </summary>
        public static XmlDocument OTA_ReadRQ(string hotel, string username, string password, string url)
        {
            // TimeStamp is local time with no offset; the hotel code is escaped because it goes
            // into an attribute value.
            string body = "<OTA_ReadRQ xmlns=\"http://www.opentravel.org/OTA/2003/05\" Version=\"1.0\" TimeStamp=\"" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\">"
                + "<POS><Source><RequestorID Type=\"22\" ID=\"VALROVAN\"/></Source></POS>"
                + "<ReadRequests><HotelReadRequest HotelCode=\"" + System.Security.SecurityElement.Escape(hotel) + "\">"
                + "<SelectionCriteria SelectionType=\"Undelivered\"/>"
                + "</HotelReadRequest></ReadRequests></OTA_ReadRQ>";
            // The action "get" makes the saved reply file name end in -get.xml.
            return request(wrap(body, username, password), username, password, url, "get");
        }

        /// <summary>
        /// Writes one booking file per HotelReservation of an OTA_ResRetrieveRS reply and the
        /// in-cm-get record; with reply it then confirms them with an OTA_NotifReportRQ. An error
        /// reply is logged and gives false.
        /// </summary>
        public static bool OTA_ResRetrieveRS(XmlDocument doc, bool reply)
        {
            if (doc == null) return false;
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("a", "http://www.opentravel.org/OTA/2003/05");
            // xmlMainFile, set by a SITEMINDER pass, names this pass's reply only.
            string txFile = xmlMainFile != "" ? xmlMainFile : xmlFile;
            // Cleared at once, so a later pass that sets no xmlMainFile falls back to xmlFile.
            xmlMainFile = "";

            // Tags are checked in this order. The first tag with any match logs all of its
            // elements and ends the call with false, so no booking in an error reply is written.
            foreach (string tag in new[] { "faultstring", "OTA_ErrorRS", "Error" })
            {
                XmlNodeList errors = doc.GetElementsByTagName(tag);
                if (errors.Count == 0) continue;
                foreach (XmlNode e in errors)
                {
                    string text = e.InnerText;
                    if (e.Attributes != null && e.Attributes["ShortText"] != null) text = e.Attributes["ShortText"].Value;
                    // ErrorMessage wins over ShortText, which in turn wins over the element's
                    // text.
                    if (e.Attributes != null && e.Attributes["ErrorMessage"] != null) text = e.Attributes["ErrorMessage"].Value;
                    g.WriteLog("cm-get::" + Source + " returned error: " + text, -21, false);
                }
                return false;
            }

            // The descendant search finds reservations at any depth, whether inside a SOAP
            // envelope or not.
            XmlNodeList reservations = doc.SelectNodes("//a:HotelReservation", ns);
            List<string[]> written = new List<string[]>();
            foreach (XmlNode x in reservations)
            {
                string[] ids = outputReservation(x, ns, txFile);
                // A reservation that returns null (no UniqueID, or no file could be opened) is
                // left out of both the get record and the notif report.
                if (ids != null) written.Add(ids);
            }
            if (written.Count == 0)
            {
                g.WriteLog("cm-get::" + Source + " no new bookings");
                // No get record is written when nothing was written, yet the call still counts as
                // success.
                return true;
            }

            writeGetRecord();

            if (reply)
            {
                // Credentials come from g.getCredentials as [0] user and [1] password. The report
                // goes to the getep value, not to a URL passed in.
                string[] cred = g.getCredentials();
                string body = "<OTA_NotifReportRQ xmlns=\"http://www.opentravel.org/OTA/2003/05\" Version=\"1.0\" TimeStamp=\"" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\"><Success/><NotifDetails><HotelNotifReport><HotelReservations>";
                // Each ids holds channel id, status and pms number. For example,
                // {"R77","Book","42"} gives ResStatus Book, UniqueID R77 and ResID_Value 42.
                foreach (string[] ids in written)
                    body += "<HotelReservation ResStatus=\"" + ids[1] + "\"><UniqueID Type=\"14\" ID=\"" + System.Security.SecurityElement.Escape(ids[0]) + "\"/><ResGlobalInfo><HotelReservationIDs><HotelReservationID ResID_Type=\"10\" ResID_Value=\"" + ids[2] + "\"/></HotelReservationIDs></ResGlobalInfo></HotelReservation>";
                body += "</HotelReservations></HotelNotifReport></NotifDetails></OTA_NotifReportRQ>";
                XmlDocument ack = request(wrap(body, cred[0], cred[1]), cred[0], cred[1], g.getConfigValue("getep"), "notif");
                // An Errors document from request shows up here as an Error element, so a failed
                // post is logged as refused.
                XmlNodeList bad = ack.GetElementsByTagName("Error");
                XmlNodeList otaErrors = ack.GetElementsByTagName("OTA_ErrorRS");
                // OTA_ErrorRS is reported first, with its ErrorMessage attribute or an empty text.
                if (otaErrors.Count != 0)
                    g.WriteLog("cm-get::" + Source + " notif report refused: " + (otaErrors[0].Attributes["ErrorMessage"] != null ? otaErrors[0].Attributes["ErrorMessage"].Value : ""), -22, false);
                else if (bad.Count != 0 || ack.GetElementsByTagName("faultstring").Count != 0)
                    g.WriteLog("cm-get::" + Source + " notif report refused: " + ack.DocumentElement.InnerText + (bad.Count != 0 && bad[0].Attributes["ShortText"] != null ? bad[0].Attributes["ShortText"].Value : ""), -22, false);
                else
                    g.WriteLog("cm-get::" + Source + " notif report sent for " + written.Count.ToString() + " bookings");
            }
            // Returns true even when the notif report was refused; the outcome of the report only
            // reaches the log.
            return true;
        }

        /// <summary>
        /// Tells the hotel system that booking files are waiting, as the other channels do.
        /// </summary>
        public static void writeGetRecord()
        {
            // The id must be numeric, because Convert.ToInt32 throws otherwise; 42 is written as
            // 000000042.
            string ID = g.GetID(false);
            TextWriter tw = new StreamWriter(g.filepath + "interface\\tmp-in-cm-get-" + ID + ".txt");
            tw.Write(Convert.ToInt32(ID).ToString("000000000") + " " + DateTime.Now.ToString("dd/MM/yy  HH:mm:ss  ") + "cm-get    file rx   ");
            // Pads the record with 250 spaces after the fixed fields.
            for (int i = 0; i < 250; i++) tw.Write(" ");
            tw.WriteLine();
            tw.Close();
            // The record is written under a tmp- name and renamed afterwards, so an in-cm-get file
            // appears only once it is complete.
            File.Move(g.filepath + "interface\\tmp-in-cm-get-" + ID + ".txt", g.filepath + "interface\\in-cm-get-" + ID + ".txt");
        }

        private static string attr(XmlNode x, string path, XmlNamespaceManager ns)
        {
            XmlNode n = x.SelectSingleNode(path, ns);
            // Attribute nodes have a Value and elements do not. So @ID yields the attribute text,
            // a:Email yields the element's InnerText, and no match gives "".
            return n == null ? "" : n.Value ?? n.InnerText;
        }

        /// <summary>
        /// One booking file for one HotelReservation; returns its channel id, status and pms number,
        /// or null when it could not be written.
        /// </summary>
        private static string[] outputReservation(XmlNode x, XmlNamespaceManager ns, string txFile)
        {
            string id = attr(x, "a:UniqueID/@ID", ns);
            if (id == "")
            {
                g.WriteLog("cm-get::" + Source + " Error extracting ID", -31, false);
                return null;
            }
            string status = x.Attributes["ResStatus"] == null ? "" : x.Attributes["ResStatus"].Value;
            string action = "new";
            // Cancel or Cancelled map to cancel, and Modify or Modified to modify. Any other
            // status, including none, is new.
            if (status == "Cancel" || status == "Cancelled") action = "cancel";
            else if (status == "Modify" || status == "Modified") action = "modify";
            string ID = g.GetNextID();
            // Must match the path that openBooking builds from the same ID, since this name is
            // uploaded after the file is closed.
            string fileName = folder + "\\booking-" + ID + ".txt";
            TextWriter tw = openBooking(ID, id, txFile, action);
            if (tw == null) return null;

            DateTime created;
            // The creation date and time lines appear only when CreateDateTime parses.
            if (DateTime.TryParse(attr(x, "@CreateDateTime", ns), out created))
            {
                tw.WriteLine("booking create date=" + created.ToString("yyyy-MM-dd"));
                tw.WriteLine("booking create time=" + created.ToString("HH:mm:ss"));
            }
            tw.WriteLine("booking source=" + attr(x, "a:POS/a:Source/a:BookingChannel/a:CompanyName", ns));
            tw.WriteLine("channel code=" + attr(x, "a:POS/a:Source/a:BookingChannel/a:CompanyName/@Code", ns));

            // Prefers the customer under ResGuest and falls back to the first Customer anywhere in
            // the reservation. With neither, the name and address lines are left out.
            XmlNode guest = x.SelectSingleNode(".//a:ResGuest//a:Customer", ns) ?? x.SelectSingleNode(".//a:Customer", ns);
            if (guest != null)
            {
                tw.WriteLine("first name=" + attr(guest, "a:PersonName/a:GivenName", ns));
                tw.WriteLine("surname=" + attr(guest, "a:PersonName/a:Surname", ns));
            }
            tw.WriteLine("total=" + attr(x, "a:ResGlobalInfo/a:Total/@AmountAfterTax", ns));
            if (guest != null)
            {
                tw.WriteLine("address 1=" + attr(guest, "a:Address/a:AddressLine", ns));
                tw.WriteLine("suburb=" + attr(guest, "a:Address/a:CityName", ns));
                tw.WriteLine("state=" + attr(guest, "a:Address/a:StateProv", ns));
                tw.WriteLine("postcode=" + attr(guest, "a:Address/a:PostalCode", ns));
                tw.WriteLine("country=" + attr(guest, "a:Address/a:CountryName", ns));
                tw.WriteLine("home phone #=" + attr(guest, "a:Telephone/@PhoneNumber", ns));
                tw.WriteLine("email=" + attr(guest, "a:Email", ns));
            }

            foreach (XmlNode stay in x.SelectNodes("a:RoomStays/a:RoomStay", ns))
            {
                DateTime start, end;
                // A missing or bad date leaves DateTime.MinValue, which is written as 0001-01-01.
                DateTime.TryParse(attr(stay, "a:TimeSpan/@Start", ns), out start);
                DateTime.TryParse(attr(stay, "a:TimeSpan/@End", ns), out end);
                int adults = 0, children = 0;
                foreach (XmlNode count in stay.SelectNodes("a:GuestCounts/a:GuestCount", ns))
                {
                    int n;
                    int.TryParse(count.Attributes["Count"] == null ? "0" : count.Attributes["Count"].Value, out n);
                    // Only AgeQualifyingCode 8 counts as children; any other code, or none, adds
                    // to adults. A missing or non-numeric Count adds 0.
                    if (count.Attributes["AgeQualifyingCode"] != null && count.Attributes["AgeQualifyingCode"].Value == "8") children += n;
                    else adults += n;
                }
                string roomCount = attr(stay, "a:RoomTypes/a:RoomType/@NumberOfUnits", ns);
                tw.WriteLine("[room type]");
                tw.WriteLine("arrive=" + start.ToString("yyyy-MM-dd"));
                tw.WriteLine("depart=" + end.ToString("yyyy-MM-dd"));
                tw.WriteLine("room type=" + attr(stay, "a:RoomTypes/a:RoomType/@RoomTypeCode", ns));
                // A missing NumberOfUnits is written as 1 room.
                tw.WriteLine("room count=" + (roomCount == "" ? "1" : roomCount));
                tw.WriteLine("adults=" + adults.ToString());
                tw.WriteLine("children=" + children.ToString());
                tw.WriteLine("rate code=" + attr(stay, "a:RatePlans/a:RatePlan/@RatePlanCode", ns));
                // Each Rate covers its nights from EffectiveDate up to, not including, ExpireDate.
                foreach (XmlNode rate in stay.SelectNodes("a:RoomRates/a:RoomRate/a:Rates/a:Rate", ns))
                {
                    DateTime from, to;
                    // A Rate without a usable EffectiveDate is skipped.
                    if (!DateTime.TryParse(attr(rate, "@EffectiveDate", ns), out from)) continue;
                    // A missing, bad or not-later ExpireDate covers one night. EffectiveDate on
                    // day 1 with ExpireDate on day 4 writes lines for days 1, 2 and 3, each with
                    // the same AmountAfterTax.
                    if (!DateTime.TryParse(attr(rate, "@ExpireDate", ns), out to) || to <= from) to = from.AddDays(1);
                    for (DateTime night = from; night < to; night = night.AddDays(1))
                        tw.WriteLine("rate amount " + night.ToString("yyyy-MM-dd") + "=" + attr(rate, "a:Base/@AmountAfterTax", ns));
                }
            }

            // Every Comment text anywhere in the reservation is added as notes lines, in document
            // order.
            foreach (XmlNode comment in x.SelectNodes(".//a:Comment/a:Text", ns))
                writeNotes(tw, comment.InnerText);

            g.XMLgetValue(x, ".//a:PaymentCard/@CardCode", tw, "payment method", ns);
            string card = attr(x, ".//a:PaymentCard/@CardNumber", ns);
            // The card number is written only through g.encode, never as it came in.
            if (card != "") tw.WriteLine("card #=" + g.encode(card));
            g.XMLgetValue(x, ".//a:PaymentCard/@ExpireDate", tw, "card expiry date", ns);
            g.XMLgetValue(x, ".//a:PaymentCard/a:CardHolderName", tw, "cardholder name", ns);

            // After [end] and three blank lines, the reservation's own XML follows with its card
            // data encoded.
            tw.WriteLine("[end]");
            tw.WriteLine();
            tw.WriteLine();
            tw.WriteLine();
            tw.WriteLine(g.encodeCreditCardInfo(Source + " " + x.OuterXml));
            tw.Close();
            // Uploaded only after Close, so the file that is uploaded is complete.
            g.UploadFile(fileName);
            // A missing status is sent back as Book in the notif report.
            return new[] { id, status == "" ? "Book" : status, ID };
        }

        /// <summary>
        /// Opens output\booking-ID.txt and writes the head that every channel's booking file starts
        /// with, up to its action (new, modify or cancel); null, logged, when it cannot be opened.
        /// </summary>
        public static TextWriter openBooking(string ID, string id, string txFile, string action)
        {
            TextWriter tw;
            try
            {
                // Only the open is guarded. Any failure here, such as a missing output folder,
                // gives null and a -32 log line.
                tw = new StreamWriter(folder + "\\booking-" + ID + ".txt");
            }
            catch
            {
                g.WriteLog("cm-get::" + Source + " Error opening booking file", -32, false);
                return null;
            }
            tw.WriteLine("channel manager=" + Source);
            tw.WriteLine("file create date=" + DateTime.Now.ToString("yyyy-MM-dd"));
            tw.WriteLine("file create time=" + DateTime.Now.ToString("HH:mm:ss"));
            tw.WriteLine("id=" + id);
            // The version of the running assembly.
            tw.WriteLine("cm-get version=" + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            tw.WriteLine("tx file name=" + txFile);
            tw.WriteLine("reference=" + id);
            // Pairs the fixed valrovan prefix with the pms number, so 42 gives valrovan42.
            tw.WriteLine("pms reference=valrovan" + ID);
            tw.WriteLine("action=" + action);
            // The log wording follows the action: cancel gives Cancelled, modify gives Modified,
            // and anything else gives New.
            g.WriteLog((action == "cancel" ? "Cancelled" : action == "modify" ? "Modified" : "New") + " booking " + ID + " ID = " + id);
            return tw;
        }

        /// <summary>
        /// Writes the guest's notes as notes-comments= lines, one per line of text.
        /// </summary>
        public static void writeNotes(TextWriter w, string text)
        {
            // Null or empty text writes nothing.
            if (string.IsNullOrEmpty(text)) return;
            // CRLF and lone CR both become LF before the split. "a\r\n\r\n b" gives
            // notes-comments=a and notes-comments=b, and the blank line is dropped.
            foreach (string line in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
                if (line.Trim() != "") w.WriteLine("notes-comments=" + line.Trim());
        }
    }
}
