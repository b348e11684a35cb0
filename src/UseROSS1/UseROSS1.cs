/*
 * Exchanges SOAP messages with a remote reservation service to fetch channels, room types,
 * bookings and cancellations, and to push daily room availability. Every call goes through
 * sendROSSMessage, which wraps a body template in an envelope, fills its placeholder tokens from a
 * parameters array, and returns the inner reply as its own XmlDocument, or null when the reply
 * reports an error. downloadBookings first fills roomDetails through getRoomDetails and loads
 * known reservation ids into resv. It then hands each new booking and each unseen cancellation to
 * outputReservation, which writes a key=value booking file and, for grouped bookings, fetches card
 * data through getCreditCardDetails, PostCardRequest and Decrypt. send parses an availability file
 * into a request object whose toXML batches consecutive days into setAllotments calls.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Net;
using System.Xml;
using System.Reflection;
using System.Web;
using System.Text;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Encodings;

namespace UseROSS1
{
    public class UseROSS1
    {
        /// <summary>
        /// Body template for the motel id call; sendROSSMessage swaps UUUUUU and PPPPPP for the
        /// XML-escaped login and password, while the VENDOR_ID text is sent as written.
        /// </summary>
        private string getmotelid = "<SOAP-ENV:getMotelId> \n" +
     "    <vendor_id xsi:type=\"xsd:string\">VENDOR_ID</vendor_id> \n" +
     "    <login xsi:type=\"xsd:string\">UUUUUU</login> \n" +
     "    <password xsi:type=\"xsd:string\">PPPPPP</password> \n" +
     " </SOAP-ENV:getMotelId> ";

        /// <summary>
        /// Room list request; getRoomDetails and getRoomCodes send it right after getmotelid with
        /// the same parameters array.
        /// </summary>
        private string getrooms = "<SOAP-ENV:getRooms> \n" +
    "    <vendor_id xsi:type=\"xsd:string\">VENDOR_ID</vendor_id> \n" +
    "    <login xsi:type=\"xsd:string\">UUUUUU</login> \n" +
    "    <password xsi:type=\"xsd:string\">PPPPPP</password> \n" +
    "</SOAP-ENV:getRooms> ";

        /// <summary>
        /// Cancellation list request; each item in the reply is a booking id that downloadBookings
        /// compares with the saved cancellations snapshot.
        /// </summary>
        private string getcancellations = "<SOAP-ENV:getCancellations> <vendor_id xsi:type=\"xsd:string\">VENDOR_ID</vendor_id>" +
"<login xsi:type=\"xsd:string\">UUUUUU</login>" +
"<password xsi:type=\"xsd:string\">PPPPPP</password>" +
"</SOAP-ENV:getCancellations> ";

        /// <summary>
        /// Booking list request; each item in the reply is a booking id that downloadBookings sorts
        /// and filters before fetching details.
        /// </summary>
        private string getbookings = "<SOAP-ENV:getBookings> <vendor_id xsi:type=\"xsd:string\">VENDOR_ID</vendor_id>" +
"<login xsi:type=\"xsd:string\">UUUUUU</login>" +
"<password xsi:type=\"xsd:string\">PPPPPP</password>" +
 "</SOAP-ENV:getBookings> ";

        /// <summary>
        /// BBBBBB is replaced with parameters[3] without escaping, so callers must put the booking
        /// id there before each send.
        /// </summary>
        private string getbookingdetails = "<SOAP-ENV:getBookingDetails> <vendor_id xsi:type=\"xsd:string\">VENDOR_ID</vendor_id> " +
            "<login xsi:type=\"xsd:string\">UUUUUU</login> " +
            "<password xsi:type=\"xsd:string\">PPPPPP</password> " +
            "<booking_id xsi:type=\"xsd:int\">BBBBBB</booking_id> " +
            "</SOAP-ENV:getBookingDetails> ";

        /// <summary>
        /// Carries only vendor and login, so the password replacement in sendROSSMessage finds no
        /// token here.
        /// </summary>
        private string getChannels = " <SOAP-ENV:getChannels>  <vendor_id xsi:type=\"xsd:string\">VENDOR_ID</vendor_id>   <login xsi:type=\"xsd:string\">UUUUUU</login>   </SOAP-ENV:getChannels> ";

        /// <summary>
        /// Path of the raw booking-details dump, relative to webServices.g.filepath;
        /// downloadBookings reassigns it before each outputReservation call.
        /// </summary>
        public string xmlFile;

        /// <summary>
        /// Maps room_id to its description; downloadBookings fills it before any outputReservation
        /// call, which reads it to write the base type line.
        /// </summary>
        private Dictionary<int, roomDescription> roomDetails;

        /// <summary>
        /// Set true once the local reservation file yields a first record, and set false before the
        /// first cancellation download; while true, outputReservation returns "FUDGE" for ids found
        /// in resv.
        /// </summary>
        private bool useReservationList = false;

        /// <summary>
        /// Used as a set of reservation ids: keys come from the local reservation file and from no
        /// other source, and every value is "x".
        /// </summary>
        private Dictionary<string, string> resv = new Dictionary<string, string>();

        public UseROSS1()
        {
            Version ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        }

        /// <summary>
        /// Writes channels.csv under webServices.g.filepath, replacing any earlier file, with one
        /// line per channel: id,"name","name". A null reply logs the error and leaves the file
        /// untouched.
        /// </summary>
        public void getStatic()
        {
            webServices.webService.Source = "USEROSS1";

            string[] credentials = new string[2];
            // Only indexes 0 to 2 are filled, so 3 and 4 stay null; String.Replace with a null new
            // value removes the token, and none of these templates holds BBBBBB or RRRRRR anyway.
            string[] parameters = new string[7];
            // The returned array replaces the one allocated above; index 0 is used as the login
            // and index 1 as the password.
            credentials = webServices.g.getCredentials();
            parameters[0] = webServices.g.getConfigValue("hotel");
            parameters[1] = credentials[0];
            parameters[2] = credentials[1];
            XmlDocument r = sendROSSMessage(getChannels, parameters, "getChannelsReturn");
            if (r == null)
            {
                webServices.g.WriteLog("USEROSS Error retrieving channels", -17);
                return;
            }

            // "//item" matches item elements at any depth of the reply, so every channel entry is
            // read no matter how it is nested.
            XmlNodeList list = r.SelectNodes("//item");
            StreamWriter sw;
            sw = new StreamWriter(File.Open(webServices.g.filepath+"channels.csv", FileMode.Create));
            for (int i = 0; i < list.Count; i++)
            {

                string id = list[i].SelectSingleNode("channel_id").InnerText;
                string name = list[i].SelectSingleNode("name").InnerText;

                sw.WriteLine(id + ",\"" + name + "\",\"" + name + "\"");
            }
            sw.Close ();
        }

        /// <summary>
        /// Returns a map from room_id to roomDescription, with an empty map when either call fails.
        /// A derived room takes its base id from the first derived_rooms/item/room_id; any other
        /// room uses its own id. For example, room 12 marked derived with a derived room 10 gives
        /// baseID 10, and room 10 gives baseID 10. A repeated room_id makes Dictionary.Add throw,
        /// and non-numeric ids make int.Parse throw.
        /// </summary>
        public Dictionary<int, roomDescription> getRoomDetails()
        {
            Dictionary<int, roomDescription> rooms = new Dictionary<int, roomDescription>();
            webServices.webService.Source = "USEROSS";

            string[] credentials = new string[2];
            string[] parameters = new string[7];
            credentials = webServices.g.getCredentials();
            parameters[0] = webServices.g.getConfigValue("hotel");
            parameters[1] = credentials[0];
            parameters[2] = credentials[1];

            // The motel id call runs first and its reply is only tested for null; a failed call
            // ends the method before the room list is asked for.
            XmlDocument r = sendROSSMessage(getmotelid, parameters, "getMotelIdReturn");
            if (r == null)
            {
                webServices.g.WriteLog("USEROSS Error retrieving motelid", -17);
                return rooms;
            }
            XmlNode motel = r.SelectSingleNode("//data");

            r = sendROSSMessage(getrooms, parameters, "getRoomsReturn");
            if (r == null)
            {
                webServices.g.WriteLog("USEROSS Error retrieving room types", -17);
                return rooms;
            }

            // A path without a leading slash is read from the document node, so this only matches
            // when the reply's root element is named result.
            XmlNodeList list = r.SelectNodes("result/data/item");
            for (int i = 0; i < list.Count; i++)
            {
                XmlNode n = list[i];
                int id = int.Parse(n.SelectSingleNode("room_id").InnerText);
                string name = n.SelectSingleNode("name").InnerText;
                int baseNumber = id;
                // Only the exact text "1" marks a room as derived; any other value keeps
                // baseNumber equal to the room's own id.
                if ((n.SelectSingleNode("is_derived").InnerText == "1"))
                {
                    baseNumber = int.Parse(n.SelectSingleNode("derived_rooms/item/room_id").InnerText);
                }
                rooms.Add(id, new roomDescription(id, name, baseNumber));
            }

            return rooms;
        }

        /// <summary>
        /// Writes the output file, replacing any earlier one, with a header line "#-hotel-id," plus
        /// the motel id text, then one "room_id,name" line for each room whose is_derived is not
        /// "1".
        /// </summary>
        public void getRoomCodes(string output)
        {
            webServices.webService.Source = "USEROSS";

            string[] credentials = new string[2];
            string[] parameters = new string[7];
            credentials = webServices.g.getCredentials();
            parameters[0] = webServices.g.getConfigValue("hotel");
            parameters[1] = credentials[0];
            parameters[2] = credentials[1];

            XmlDocument r = sendROSSMessage(getmotelid, parameters, "getMotelIdReturn");

            if (r == null)
            {
                webServices.g.WriteLog("USEROSS Error retrieving motelid", -17);
                return;
            }
            XmlNode motel = r.SelectSingleNode("//data");

            r = sendROSSMessage(getrooms, parameters, "getRoomsReturn");


            if (r == null)
            {
                webServices.g.WriteLog("USEROSS Error retrieving room types", -17);
                return;
            }
            // Unlike getRoomDetails, "//data/item" matches data/item at any depth, whatever the
            // root element is called.
            XmlNodeList list = r.SelectNodes("//data/item");

            FileInfo file = new FileInfo(output);
            TextWriter stream = file.CreateText();
            stream.WriteLine("#-hotel-id," + motel.InnerText);

            for (int i = 0; i < list.Count; i++)
            {
                // The motel variable is reused for each room's is_derived node; the header line
                // that needed the motel id has already been written.
                motel = list[i].SelectSingleNode("is_derived");
                if (motel.InnerXml != "1")
                    stream.WriteLine(list[i].SelectSingleNode("room_id").InnerText + "," + list[i].SelectSingleNode("name").InnerText);
            }
            stream.Close();
        }

        /// <summary>
        /// Downloads new bookings, then cancellations, writing one booking file per reservation and
        /// an in-cm-get trigger file after each phase that wrote at least one booking. An "ERROR"
        /// from outputReservation ends the whole run at once.
        /// </summary>
        public void downloadBookings()
        {
            webServices.g.WriteLog("Retrieving Rooms");
            // roomDetails must be filled before outputReservation runs; an empty result stops the
            // run before bookings or cancellations are fetched.
            roomDetails = getRoomDetails();

            if (roomDetails.Count == 0 ) {
                webServices.g.WriteLog("Error Retrieving Rooms,-17");
                return;
            }

            BTR.BTR remoteBTR = new BTR.BTR(1024);
                try
                {
                    // Each record read from FOFIL080.dat adds a key to resv, so bookings already
                    // held locally are skipped below.
                    if (remoteBTR.OpenBTRFile(webServices.g.filepath + "data\\FOFIL080.dat"))
                    {
                        string btrData = "";
                        if (remoteBTR.GetBTRFirstRec(ref btrData))
                        { 
                            int btrStatus = 0;
                                // Set as soon as a first record is read, before any key is stored.
                                useReservationList = true;
                            // GetBTRNextRec returns 0 while records remain; any other status ends
                            // the loop.
                            while (btrStatus == 0)
                            {
                                    try
                                    {
                                        // The key is the 30 characters from offset 30, trimmed; a
                                        // record shorter than 60 characters makes Substring throw,
                                        // which ends the loop and keeps the keys gathered so far.
                                        // Indexer assignment lets a repeated key overwrite instead
                                        // of throwing.
                                        resv[btrData.Substring(30, 30).Trim()] = "x";
                                    }
                                    catch (Exception e)
                                    {
                                        break;
                                    }
                            btrStatus=remoteBTR.GetBTRNextRec(ref btrData);
                            }
                        }
                    }

            }
                catch (Exception e)
                {
                    // A failure to open or read the file is logged and the download goes on with
                    // whatever resv already holds.
                    webServices.g.WriteLog("Error getting reservation list from Valrovan");
                }

            webServices.webService.Source = "USEROSS";

            String[] credentials = new String[2];
            String[] parameters = new String[7];
            credentials = webServices.g.getCredentials();
            parameters[0] = webServices.g.getConfigValue("hotel");
            parameters[1] = credentials[0];
            parameters[2] = credentials[1];
            webServices.g.WriteLog("USEROSS Retrieving reservation list");


            XmlDocument r = sendROSSMessage(getbookings, parameters, "getBookingsReturn");
            if (r == null)
            {
                webServices.g.WriteLog("USEROSS Error retrieving reservation list", -17);
                return;
            }

            int LastReservation = 0;
            try
            {
                // URLastReservation is the highest booking id already written; a missing or
                // non-numeric value falls back to 0, so every listed id becomes a candidate.
                LastReservation = Convert.ToInt32(webServices.g.getConfigValue("URLastReservation"));
            }
            catch
            {
                LastReservation = 0;
            }

            bool fileWritten = false;
            int iNewLastReservation = LastReservation;

            XmlNodeList list = r.SelectNodes("//item");
            
            // SortedList orders ids ascending, so bookings are fetched oldest id first and
            // URLastReservation only ever moves upward. Add throws on a repeated id, and
            // Convert.ToInt32 throws on non-numeric text.
            SortedList<int,string> bookingIds=new SortedList <int,string>(); 
                      
            for (int i = 0; i < list.Count; i++)
            {
                bookingIds.Add(Convert.ToInt32(list[i].InnerText), list[i].InnerText);
            }
            webServices.g.WriteLog("USEROSS " + list.Count.ToString() + " reservations at USEROSS");
            foreach (KeyValuePair<int, string> kvp in bookingIds)
            {
                // The match is on the id text, so "0123" in the reply does not match a key of
                // "123".
                if (resv.ContainsKey(kvp.Value))
                {
                    continue;
                }
                // Only ids above the stored mark are fetched; with a mark of 500 and listed ids
                // 498, 501 and 503, only 501 and 503 are requested.
                if (kvp.Key > LastReservation)
                {
                    // Feeds the BBBBBB token of getbookingdetails.
                    parameters[3] = kvp.Value;
                    webServices.g.WriteLog("Downloading Reservation ID " + kvp.Value);
                    int i1 = Convert.ToInt32(kvp.Value);
                    // Tracks the highest id tried in this run, including ids whose detail call
                    // returns null.
                    if (i1 > iNewLastReservation)
                        iNewLastReservation = i1;

                    XmlDocument r2 = sendROSSMessage(getbookingdetails, parameters, "getBookingDetailsReturn");
                    if (r2 != null)
                    {
                        // The file name carries a timestamp down to five fractional second digits,
                        // so each dump in the tx folder gets its own name.
                        xmlFile = "tx\\tx" + DateTime.Now.ToString("yyMMdd-HHmmss-fffff") + "-getDetailsInner.xml";
                        // The raw reply is stored only after passing through encodeCreditCardInfo.
                        File.WriteAllText(webServices.g.filepath + xmlFile, webServices.g.encodeCreditCardInfo(r2.InnerXml));

                        XmlNode x = r2.SelectSingleNode("//result");
                        string uniqueID = outputReservation(x);
                        // Returning here skips the trigger file and the whole cancellation phase;
                        // bookings already written keep the URLastReservation values saved for
                        // them.
                        if (uniqueID == "ERROR")
                        {
                            webServices.g.WriteLog("USEROSS Error decoding reservation", -30);
                            return;
                        }
                        else
                        if (uniqueID != "FUDGE")
                        {
                            fileWritten = true;
                            // The mark is saved after every written booking, so a later abort in
                            // this loop resumes after the last booking written.
                            webServices.g.setConfigValue("URLastReservation", kvp.Value);
                        }
                    }
                }
            }
            if (fileWritten)
            {
                // The trigger is written under a tmp- name and then renamed to in-cm-get-, so
                // anything looking for in-cm-get- files only ever sees a complete file.
                string newfilename = webServices.g.GetID(false);
                LastReservation = iNewLastReservation;
                TextWriter tw = new StreamWriter(webServices.g.filepath + "interface\\tmp-in-cm-get-" + newfilename + ".txt");

                // The id is zero-padded to nine digits ("42" gives "000000042"), followed by date,
                // time and a fixed label, then 250 spaces; Convert.ToInt32 throws if GetID returns
                // non-numeric text.
                tw.Write(Convert.ToInt32(newfilename).ToString("000000000") + " " + DateTime.Now.ToString("dd/MM/yy  HH:mm:ss  ") + "cm-get    file rx   ");
                for (int spaces = 0; spaces < 250; spaces++)
                    tw.Write(" ");
                tw.WriteLine();
                tw.Close();
                File.Move(webServices.g.filepath + "interface\\tmp-in-cm-get-" + newfilename + ".txt", webServices.g.filepath + "interface\\in-cm-get-" + newfilename + ".txt");
            }
            // parameters[3] still holds the last booking id here, but getcancellations has no
            // BBBBBB token, so it has no effect.
            r = sendROSSMessage(getcancellations, parameters, "getCancellationsReturn");
            if (r == null)
            {
                webServices.g.WriteLog("USEROSS Error retrieving reservation list", -17);
                return;
            }

            fileWritten = false;

            list = r.SelectNodes("//item");
            bookingIds = new SortedList<int, string>();

            for (int i = 0; i < list.Count; i++)
            {
                bookingIds.Add(Convert.ToInt32(list[i].InnerText), list[i].InnerText);
            }

            XmlDocument cancellations = new XmlDocument();
            Dictionary<int, string> savedCancellationIds = new Dictionary<int, string>();
            try
            {
                // The snapshot is loaded from the current working directory rather than filepath.
                // A missing or malformed file is swallowed and leaves the set empty, so every
                // listed cancellation is fetched.
                cancellations.Load("cancellations_" + webServices.g.currentCM.ToString() + ".xml");
                foreach (XmlNode n in cancellations.SelectNodes("//id"))
                {
                    // A repeated id in the snapshot throws inside the try and leaves the set
                    // holding only the ids read before it.
                    savedCancellationIds.Add(Convert.ToInt32(n.InnerText), n.InnerText);
                }
            }
            catch
            { }

            foreach (KeyValuePair<int, string> kvp in bookingIds)
            {
                // Only ids absent from the previous snapshot are fetched, so each cancellation is
                // downloaded once while it stays on the list.
                if (!savedCancellationIds.ContainsKey(kvp.Key))
                {
                    // Cleared so outputReservation writes cancellations even for ids held in resv;
                    // it stays false for the rest of this object's life.
                    useReservationList = false;
                    parameters[3] = kvp.Value;
                    webServices.g.WriteLog("Downloading Cancellation ID " + kvp.Value);
                    XmlDocument r2 = sendROSSMessage(getbookingdetails, parameters, "getBookingDetailsReturn");
                    if (r2 != null)
                    {
                        xmlFile = "tx\\tx" + DateTime.Now.ToString("yyMMdd-HHmmss-fffff") + "-getDetailsInner.xml";
                        File.WriteAllText(webServices.g.filepath + xmlFile, webServices.g.encodeCreditCardInfo(r2.InnerXml));

                        XmlNode x = r2.SelectSingleNode("//result");
                        string uniqueID = outputReservation(x);
                        if (uniqueID == "ERROR")
                        {
                            webServices.g.WriteLog("USEROSS Error decoding reservation", -30);
                            return;
                        }
                        else
                        if (uniqueID != "FUDGE")
                        {
                            fileWritten = true;
                            // Unlike bookings, cancellations do not move URLastReservation; the
                            // snapshot written below is what stops them from being fetched again.
                            webServices.g.WriteLog("UniqueID " + uniqueID);
                        }
                    }
                    else
                        webServices.g.WriteLog("Null returned");
                }
            }
            if (fileWritten)
            {
                // Same trigger file as the booking phase, written only when at least one
                // cancellation produced a booking file.
                string newfilename = webServices.g.GetID(false);
                LastReservation = iNewLastReservation;
                TextWriter tw = new StreamWriter(webServices.g.filepath + "interface\\tmp-in-cm-get-" + newfilename + ".txt");

                tw.Write(Convert.ToInt32(newfilename).ToString("000000000") + " " + DateTime.Now.ToString("dd/MM/yy  HH:mm:ss  ") + "cm-get    file rx   ");
                for (int spaces = 0; spaces < 250; spaces++)
                    tw.Write(" ");
                tw.WriteLine();
                tw.Close();
                File.Move(webServices.g.filepath + "interface\\tmp-in-cm-get-" + newfilename + ".txt", webServices.g.filepath + "interface\\in-cm-get-" + newfilename + ".txt");

            }

            // The snapshot is replaced by exactly the ids in this reply, so an id that drops off
            // the list is forgotten, and ids whose detail call returned null are still recorded.
            // It is not written when the run returned early.
            TextWriter cancellationsWriter = new StreamWriter("cancellations_" + webServices.g.currentCM.ToString() + ".xml");
            cancellationsWriter.WriteLine("<ids>");
            foreach (KeyValuePair<int, string> kvp in bookingIds)
            {
                cancellationsWriter.WriteLine("<id>" + kvp.Value + "</id>");
            }
            cancellationsWriter.WriteLine("</ids>");
            cancellationsWriter.Close();

            webServices.g.WriteLog("USEROSS Completed");
        }

        /// <summary>
        /// Writes booking-&lt;fnam&gt;.txt in webServices.webService.folder, appends a line to
        /// log\cm-resv.txt and uploads the booking file. Returns extbook_id, or group_id when
        /// extbook_id is empty, as the unique id. Returns "ERROR" when a required value is missing
        /// and "FUDGE" when the id is already in resv.
        /// </summary>
        private string outputReservation(XmlNode x)
        {
            // The next file id is taken before any check, so bookings that are skipped or fail
            // still use up an id.
            string fnam = webServices.g.GetNextID();
            TextWriter tw = null;

            string uniqueID = "";

            try
            {
                // XPath starting with "//" searches the whole document that owns x, not only x's
                // subtree, so every lookup here reads the first match in the reply.
                uniqueID = x.SelectSingleNode("//extbook_id").InnerText;
            }
            catch
            {
                webServices.g.WriteLog("Get USEROSS Error extracting ID", -31);
                return "ERROR";
            }

            // An empty extbook_id falls back to group_id; a missing extbook_id element throws and
            // returns "ERROR" instead.
            if (uniqueID == "")
            {
                try
                {
                    uniqueID = x.SelectSingleNode("//group_id").InnerText;
                }
                catch
                {
                    webServices.g.WriteLog("Get USEROSS Error extracting ID", -31);
                    return "ERROR";
                }

            }

            int modify = 0;
            // This id element is what is checked against resv and written as id=, separate from
            // the reference value.
            string uid = x.SelectSingleNode("//id").InnerText;
            if (useReservationList)
                if (resv.ContainsKey(uid))
                    return "FUDGE";
            try
            {
                // modified must parse as an integer; 1 selects action=modify unless the status is
                // cancelled.
                modify = Convert.ToInt32(x.SelectSingleNode("//modified").InnerText);
            }
            catch
            {
                webServices.g.WriteLog("Get USEROSS Error getting modify flag", -40);
                return "ERROR";
            }
            string status = x.SelectSingleNode("//status").InnerText;

            try
            {
                // The booking file cannot be opened until the checks above pass, so "FUDGE" and
                // earlier "ERROR" returns leave no file behind.
                tw = new StreamWriter(webServices.webService.folder + "\\booking-" + fnam + ".txt");
            }
            catch
            {
                webServices.g.WriteLog("cm-get::USEROSS Error opening booking file", -32);
                return "ERROR";
            }

            tw.WriteLine("channel manager=USEROSS");
            tw.WriteLine("file create date=" + DateTime.Now.ToString("yyyy-MM-dd"));
            tw.WriteLine("file create time=" + DateTime.Now.ToString("HH:mm:ss"));

            // One space-separated line per booking is appended here and ended with WriteLine after
            // the room loop.
            StreamWriter resvLog = new StreamWriter(File.Open(webServices.g.filepath + "log\\cm-resv.txt", FileMode.Append));
            resvLog.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + uid + " " + status + " " + modify.ToString());
            webServices.g.WriteLog("booking: " + uid + " " + status + " " + modify.ToString() + " " + x.SelectSingleNode("//created").InnerText , 0, true);
            resvLog.Write(" " + x.SelectSingleNode("//created").InnerText);

            tw.WriteLine("id=" + uid);
            // A cancelled status wins over the modified flag: status cancelled with modified 1
            // still writes action=cancel.
            if (status == "cancelled")
            {
                tw.WriteLine("action=cancel");
                webServices.g.WriteLog("Cancelled booking " + fnam + " ID = " + uniqueID);
            }
            else if (modify == 1)
            {
                tw.WriteLine("action=modify");
                webServices.g.WriteLog("Modified booking " + fnam + " ID = " + uniqueID);
            }
            else
            {
                tw.WriteLine("action=new");
                webServices.g.WriteLog("New booking " + fnam + " ID = " + uniqueID);
            }

            tw.WriteLine("cm-get version=" + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            // Writes webServices.webService.xmlFile, which is a separate value from this class's
            // xmlFile field.
            tw.WriteLine("tx file name=" + webServices.webService.xmlFile);

            XmlNode node = null;

            resvLog.Write(" " + uniqueID);

            // A missing name is logged but not fatal; only the surname is added to the resv log
            // line.
            try
            {
                node = x.SelectSingleNode("//first_name");
                tw.WriteLine("first name=" + node.InnerText);
                node = x.SelectSingleNode("//last_name");
                tw.WriteLine("surname=" + node.InnerText);
                resvLog.Write(" " + node.InnerText);
            }
            catch (Exception e)
            {
                webServices.g.WriteLog("cm-get::USEROSS Error getting booking name", -31);
            }
            tw.WriteLine("reference=" + uniqueID);
            // The PMS reference is a fixed text prefix followed by fnam, so it matches this
            // booking file's id.
            string pmsreference = "valrovan" + fnam;
            tw.WriteLine("pms reference=" + pmsreference);

            double dTot = 0;
            // The total is required: a missing or unparsable price_total closes both writers and
            // returns "ERROR", leaving a partial booking file that is never uploaded. Double.Parse
            // uses the current culture.
            try
            {
                tw.WriteLine("total=" + x.SelectSingleNode("//price_total").InnerText);
                dTot = Double.Parse(x.SelectSingleNode("//price_total").InnerText);
            }
            catch (Exception e)
            {
                webServices.g.WriteLog("cm-get::USEROSS Error extracting total", -33);
                tw.Close();
                resvLog.Close();
                return "ERROR";
            }

            string strAddr = "";
            try
            {
                strAddr = x.SelectSingleNode("//address").InnerText;
                resvLog.Write(" " + strAddr + " ");
            }
            catch (Exception e)
            {
                webServices.g.WriteLog("cm-get::USEROSS Error extracting address", -34);
            }
            if (strAddr.Length != 0)
            {
                // sendROSSMessage turns each & left after decoding into "and", so a slash entity
                // that survived decoding arrives as and#47; and is turned back into / here.
                strAddr = strAddr.Replace("and#47;", "/");
                string[] arrAddr = strAddr.Split(new char[] { ',' });
                // Six parts give two address lines, suburb, state, postcode and country; five
                // parts drop the second address line; four also drop state. Any other count puts
                // the whole text in address 1. For example, "1 Main St,Town,NSW,2000,AU" has five
                // parts.
                if (arrAddr.Length == 6)
                {
                    tw.WriteLine("address 1=" + arrAddr[0]);
                    tw.WriteLine("address 2=" + arrAddr[1]);
                    tw.WriteLine("suburb=" + arrAddr[2]);
                    tw.WriteLine("state=" + arrAddr[3]);
                    tw.WriteLine("postcode=" + arrAddr[4]);
                    tw.WriteLine("country=" + arrAddr[5]);
                }
                else if (arrAddr.Length == 5)
                {
                    tw.WriteLine("address 1=" + arrAddr[0]);
                    tw.WriteLine("suburb=" + arrAddr[1]);
                    tw.WriteLine("state=" + arrAddr[2]);
                    tw.WriteLine("postcode=" + arrAddr[3]);
                    tw.WriteLine("country=" + arrAddr[4]);
                }
                else if (arrAddr.Length == 4)
                {
                    tw.WriteLine("address 1=" + arrAddr[0]);
                    tw.WriteLine("suburb=" + arrAddr[1]);
                    tw.WriteLine("postcode=" + arrAddr[2]);
                    tw.WriteLine("country=" + arrAddr[3]);
                }
                else
                    tw.WriteLine("address 1=" + strAddr);
            }

            // Arrival time, phone and email are optional and are written only when their element
            // exists.
            node = x.SelectSingleNode("//arrival_time");
            if (node != null)
                tw.WriteLine("arrival time=" + node.InnerText);
            node = x.SelectSingleNode("//phone");
            if (node != null)
                tw.WriteLine("home phone #=" + node.InnerText);
            node = x.SelectSingleNode("//email");
            if (node != null)
                tw.WriteLine("email=" + node.InnerText);

            string[] sRates = null;
            List<double> rates = new List<double>();
            try
            {
                // price_per_night is a comma list of nightly prices. Text that does not parse
                // becomes 0, an empty value writes calculated_daily_rates=yes and leaves rates
                // empty, and a missing element writes neither line.
                sRates = x.SelectSingleNode("//price_per_night").InnerText.Split(new char[] { ',' });
                if (sRates[0] != "")
                {
                    tw.WriteLine("calculated_daily_rates=no");
                    foreach (string s in sRates)
                    {
                        double rate = 0;
                        if (!Double.TryParse(s, out rate))
                            rate = 0;
                        rates.Add(rate);
                    }
                }
                else
                    tw.WriteLine("calculated_daily_rates=yes");
            }
            catch (Exception e)
            {
                webServices.g.WriteLog("cm-get::USEROSS Error extracting source", -35);
            }

            try
            {
                // channel_id is written under two keys with the same value.
                tw.WriteLine("booking source=" + x.SelectSingleNode("//channel_id").InnerText);
                tw.WriteLine("channel code=" + x.SelectSingleNode("//channel_id").InnerText);
            }
            catch (Exception e)
            {
                webServices.g.WriteLog("cm-get::USEROSS Error extracting source", -35);
            }

            // A missing or unparsable rooms_count keeps the default of one room.
            int roomCount = 1;
            try
            {
                roomCount = Convert.ToInt32(x.SelectSingleNode("//rooms_count").InnerText);

            }
            catch (Exception e)
            {
                webServices.g.WriteLog("cm-get::USEROSS Error extracting room count", -39);
            }
            XmlNode item;
            // Adults and children come from the first item element in the whole reply only.
            item = x.SelectSingleNode("//item");
            var adults = 0;
            var children = 0;
            try
            {
                node = item.SelectSingleNode("adults");
                if (node != null)
                    adults += Convert.ToInt32(node.InnerText);

                node = item.SelectSingleNode("children");
                if (node != null)
                    children += Convert.ToInt32(node.InnerText);

            }
            catch (Exception e)
            {
                webServices.g.WriteLog("cm:get::USEROSS No person count");
            }
            int[] pRoomAdults = new int[roomCount];
            int[] pRoomChildren = new int[roomCount];
            // Guests are dealt round-robin across rooms: 5 adults over 2 rooms gives 3 in the
            // first and 2 in the second. The do loop runs at least once, which does nothing when
            // the count is zero.
            do
            {
                for (int i = 0; i < roomCount; i++)
                    if (adults > 0)
                    {
                        pRoomAdults[i]++;
                        adults--;
                    }
            } while (adults > 0);
            do
            {
                for (int i = 0; i < roomCount; i++)
                    if (children > 0)
                    {
                        pRoomChildren[i]++;
                        children--;
                    }
            } while (children > 0);
            // Every room section repeats the same dates, room type and nightly rates; only the
            // adult and child counts differ between sections.
            for (int i = 0; i < roomCount; i++)
            {
                tw.WriteLine("[room type]");
                // If start_date is missing, sd stays at now; fd then defaults to sd, giving zero
                // nights.
                DateTime sd = DateTime.Now;


                try
                {
                    sd = DateTime.Parse(x.SelectSingleNode("//start_date").InnerText);
                    tw.WriteLine("arrive=" + sd.ToString("yyyy-MM-dd")); //2012-05-23
                    resvLog.Write(" " + sd.ToString("yyyy-MM-dd"));
                }
                catch (Exception e)
                {
                    webServices.g.WriteLog("cm-get::USEROSS Error extracting arrive date", -36);
                }
                DateTime osd = sd;

                DateTime fd = sd;

                try
                {
                    fd = DateTime.Parse(x.SelectSingleNode("//end_date").InnerText);
                    tw.WriteLine("depart=" + fd.ToString("yyyy-MM-dd"));
                }
                catch (Exception e)
                {
                    webServices.g.WriteLog("cm-get::USEROSS Error extracting depature date", -37);
                }
                // Only whole days count, so a stay from the 1st to the 4th gives 3 nights.
                TimeSpan Difference = fd.Subtract(osd);
                Double days = Difference.Days;
                // Total split per night and per room: 600 over 3 nights and 2 rooms gives 100.
                // With zero nights the result is not finite, but the rate loop below then writes
                // no lines.
                Double nightlyRate = dTot / days / roomCount;

                try
                {
                    tw.WriteLine("room type=" + x.SelectSingleNode("//room_id").InnerText);
                    // An unknown room_id throws KeyNotFoundException, which is caught and logged
                    // after the room type line has been written.
                    tw.WriteLine("base type=" + roomDetails[int.Parse(x.SelectSingleNode("//room_id").InnerText)].baseID.ToString());
                }
                catch (Exception ex)
                {
                    webServices.g.WriteLog("cm-get::USEROSS Error extracting room type " + ex.Message, -38);
                }

                int irateindex = 0;
                // One rate line per night from arrival up to but not including departure. The
                // index stops at the last given rate, so 3 rates over 4 nights repeats the third
                // for the fourth night; with no rates, the averaged nightly rate is used.
                while (sd < fd)
                {
                    if (rates.Count > 0)
                        tw.WriteLine("rate amount " + sd.ToString("yyyy-MM-dd") + "=" + rates[irateindex].ToString());
                    else
                        tw.WriteLine("rate amount " + sd.ToString("yyyy-MM-dd") + "=" + nightlyRate.ToString());
                    sd = sd.AddDays(1);
                    if (irateindex + 1 < rates.Count)
                        irateindex++;
                }
                tw.WriteLine("adults=" + pRoomAdults[i].ToString());
                tw.WriteLine("children=" + pRoomChildren[i].ToString());
            }
            resvLog.WriteLine();
            resvLog.Close();

            // The comments element must exist, since its InnerText is read without a null check.
            webServices.webService.writeNotes(tw, x.SelectSingleNode("//comments").InnerText);

            if (x.SelectSingleNode("//payment_details/title") != null)
                tw.WriteLine("payment method=" + x.SelectSingleNode("//payment_details/title").InnerText);

            // A non-empty group_id fetches card data from the card service; otherwise any card
            // fields present in the reply are copied through XMLgetValue.
            string groupId = x.SelectSingleNode("//group_id").InnerText;
            if (groupId != "")
                getCreditCardDetails(groupId, tw);
            else
            {
                webServices.g.XMLgetValue(x, "//cc_number", tw, "card #");
                webServices.g.XMLgetValue(x, "//cc_exp_date", tw, "card expiry date");
                webServices.g.XMLgetValue(x, "//card_name", tw, "cardholder name");
                webServices.g.XMLgetValue(x, "//cc_cvv", tw, "cvv");
            }

            // The [end] marker closes the key=value block; a copy of the reply, passed through
            // encodeCreditCardInfo, follows after three blank lines.
            tw.WriteLine("[end]");
            tw.WriteLine();
            tw.WriteLine();
            tw.WriteLine();
            tw.WriteLine(webServices.g.encodeCreditCardInfo(x.InnerXml));
            tw.Close();

            // The upload happens only after the writer is closed, so the uploaded file is
            // complete.
            webServices.g.UploadFile(webServices.webService.folder + "\\booking-" + fnam + ".txt");
            return uniqueID;

        }

        /// <summary>
        /// Wraps strXML in a SOAP envelope, fills placeholders from parameters, posts through
        /// webServices.webService.request to the endpoint in config key getep, and returns the
        /// inner XML of the returnName element. Returns null when the inner XML has an error code
        /// other than "0", or when the envelope holds an Error or faultstring element.
        /// </summary>
        public XmlDocument sendROSSMessage(string strXML, string[] parameters, string returnName)
        {

            strXML = "<SOAP-ENV:Envelope" +
            " xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\"" +
            " xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"" +
            " xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"" +
            " xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\"" +
            " SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"> " +
            "<SOAP-ENV:Body> " + strXML;

            strXML += "</SOAP-ENV:Body> " +
            "</SOAP-ENV:Envelope> ";

            // Only the setAllotments template uses VVVVVV; this gives it the same vendor text the
            // other templates carry.
            strXML = strXML.Replace("VVVVVV", "VENDOR_ID");
            // Login and password are XML-escaped, while BBBBBB and RRRRRR are inserted raw; a null
            // parameter removes its token.
            strXML = strXML.Replace("UUUUUU", System.Security.SecurityElement.Escape(parameters[1]));
            strXML = strXML.Replace("PPPPPP", System.Security.SecurityElement.Escape(parameters[2]));
            strXML = strXML.Replace("BBBBBB", parameters[3]);
            strXML = strXML.Replace("RRRRRR", parameters[4]);

            XmlDocument pDoc = webServices.webService.request(strXML, parameters[1], parameters[2], webServices.g.getConfigValue("getep"), returnName);

            // The return element is looked up by name at any depth; its text holds the real reply
            // as escaped XML.
            XmlNode returnNode = pDoc.SelectSingleNode("//" + returnName);
            XmlDocument rd = new XmlDocument();
            if (returnNode != null)
            {
                string returnText = returnNode.InnerText;
                if (returnText.Contains("&#"))
                {
                    string encCode = returnText.Substring(returnText.IndexOf("&#") + 2, returnText.IndexOf(';', returnText.IndexOf("&#") + 2) - returnText.IndexOf("&#") + 2);
                    int semi = returnText.IndexOf(';');
                }
                // HtmlDecode turns the escaped text back into markup; every & still left becomes
                // "and" so LoadXml accepts it, which also changes data such as "Smith & Co" into
                // "Smith and Co".
                returnText = HttpUtility.HtmlDecode(returnText);
                returnText = returnText.Replace("&", "and");
                rd.LoadXml(returnText);
                // Error elements whose code is "0" are ignored; the first one with any other code
                // is logged and makes the call return null.
                XmlNodeList dList1 = rd.GetElementsByTagName("error");
                if (dList1.Count != 0)
                {
                    for (int i = 0; i < dList1.Count; i++)
                        if (dList1[i].SelectSingleNode("code").InnerText != "0")
                        {
                            webServices.g.WriteLog(webServices.webService.Source + ":: USEROSS : USEROSS returned: " + dList1[i].SelectSingleNode("description").InnerText, -1800);
                            return null;
                        }
                }
            }
            else
            {
                //if there is an error send the error to the event log
                XmlNodeList dList1 = pDoc.GetElementsByTagName("Error");

                // The loop returns on its first pass, so only the first Error's ShortText
                // attribute is logged.
                if (dList1.Count != 0)
                {
                    int ii = 0;
                    while (ii < dList1.Count)
                    {
                        webServices.g.WriteLog(webServices.webService.Source + ":: Error sending availability: USEROSS returned: " + dList1[ii].Attributes["ShortText"].Value, -1800);

                        return null;
                    }
                }
                else
                {
                    // SOAP faults are reported through faultstring and handled the same way: the
                    // first one is logged and null is returned.
                    dList1 = pDoc.GetElementsByTagName("faultstring");
                    if (dList1.Count != 0)
                    {

                        int iii = 0;
                        while (iii < dList1.Count)
                        {
                            webServices.g.WriteLog(webServices.webService.Source + ":: Error sending availability: USEROSS returned: " + dList1[iii].InnerText, -1800);

                            return null;
                        }
                    }
                }
            }

            // With no return element and no Error or faultstring, this is an empty document rather
            // than null; callers then find no nodes, so getStatic, for example, writes an empty
            // channels.csv.
            return rd;
        }

        /// <summary>
        /// Holds the room types parsed by send; rooms is a fixed array of 730 slots filled in order
        /// by roomadd, and a 731st room makes roomadd throw.
        /// </summary>
        private class request
        {
            public string username;
            public string password;
            public string HotelCode;
            public string HotelName;
            public roomTypes[] rooms;
            public int roomCount;

            public request()
            {
                rooms = new roomTypes[730];
                roomCount = 0;
            }

            public roomTypes roomadd(string invcode)
            {
                rooms[roomCount] = new roomTypes();
                rooms[roomCount].InvCode = invcode;
                roomCount++;
                return rooms[roomCount - 1];
            }

            /// <summary>
            /// For each room, groups availability entries into runs of consecutive days and sends
            /// one setAllotments call per run. Returns null when a call fails, the reply at once
            /// when its code is not "0", and otherwise the last reply; r stays null when there is
            /// nothing to send.
            /// </summary>
            public XmlDocument toXML()
            {
                webServices.webService.Source = "USEROSS";

                string[] credentials = new string[2];
                string[] parameters = new string[7];
                credentials = webServices.g.getCredentials();
                XmlDocument r = null;
                parameters[0] = webServices.g.getConfigValue("hotel");
                parameters[1] = credentials[0];
                parameters[2] = credentials[1];
                // A space keeps the BBBBBB replacement non-null; the setAllotments template has no
                // such token.
                parameters[3] = " ";


                string setrooms = "<SOAP-ENV:setAllotments> <vendor_id xsi:type=\"xsd:string\">VVVVVV</vendor_id>" +
                "<login xsi:type=\"xsd:string\">UUUUUU</login>" +
                "<password xsi:type=\"xsd:string\">PPPPPP</password> ";

                for (int i = 0; i < roomCount; i++)
                {
                    webServices.g.WriteLog("USEROSS: sending roomid [" + rooms[i].InvCode + "], records=" + rooms[i].Count.ToString());
                    int st = 0;
                    int ed = 0;
                    // Each pass of this loop sends one run, starting at entry st.
                    while (st < rooms[i].Count)
                    {
                        DateTime startdt = rooms[i].avail[st].StartDate;
                        ed = st;
                        TimeSpan diff;
                        DateTime end;
                        do
                        {
                            // A run grows while avail[ed].FinishDate minus the run's start is
                            // exactly ed - st days. With single-day entries on the 1st, 2nd, 3rd
                            // and 5th, the gaps are 1, 2 and then 4 days against 3, so the first
                            // run covers entries 0 to 2.
                            ed = ed + 1;
                            try
                            {
                                end = rooms[i].avail[ed].FinishDate;
                                diff = end - startdt;
                            }
                            catch
                            {
                                // Reading past the filled entries meets a null slot or the array
                                // end; the exception gives a zero gap, which can never equal ed -
                                // st here, so the run ends.
                                diff = TimeSpan.Zero;
                            }
                        } while (diff.TotalDays == (ed - st));
                        // ed stepped one past the run, so it is moved back to the last matching
                        // entry.
                        ed = ed - 1;
                        string setroomstmp = setrooms;

                        setroomstmp = setroomstmp + "<room_id xsi:type=\"xsd:int\">" + rooms[i].InvCode + "</room_id> \n";
                        setroomstmp = setroomstmp + "<start_date xsi:type=\"xsd:string\">" + rooms[i].avail[st].StartDate.ToString("yyyy-MM-dd") + "</start_date> \n" +
                        "<end_date xsi:type=\"xsd:string\">" + rooms[i].avail[ed].FinishDate.ToString("yyyy-MM-dd") + "</end_date> \n ";

                        // The array length must match the number of item elements below, one per
                        // day from st to ed.
                        setroomstmp = setroomstmp + "<values SOAP-ENC:arrayType=\"ns1:int[" + (ed - st + 1).ToString() + "]\" xsi:type=\"ns1:intArray\"> \n";

                        for (int x = st; x < ed + 1; x++)
                        {
                            setroomstmp = setroomstmp + "<item xsi:type=\"xsd:string\">" + rooms[i].avail[x].Count.ToString() + "</item> \n";

                        }



                        setroomstmp = setroomstmp + "</values> \n";
                        setroomstmp = setroomstmp + " </SOAP-ENV:setAllotments>";



                        // A new UseROSS1 is created because this nested class has no instance of
                        // its own to send through.
                        r = new UseROSS1().sendROSSMessage(setroomstmp, parameters, "setAllotmentsReturn");

                        if (r == null)
                            return null;
                        // A code other than "0" stops sending the remaining runs and rooms and
                        // returns that reply for send to report.
                        XmlNode n = r.SelectSingleNode("//code");
                        if (n != null)
                            if (n.InnerText != "0")
                                return r;



                        // The next run starts right after this one, so every entry is sent exactly
                        // once.
                        st = ed + 1;

                    }
                }
                return r;
            }
        }

        /// <summary>
        /// One room's availability entries; avail has 730 fixed slots, and add returns the index of
        /// the new slot, which callers use to fill its dates and count.
        /// </summary>
        public class roomTypes
        {
            public availability[] avail;
            public int Count;
            public string InvCode;
            public roomTypes()
            {
                avail = new availability[730];
                Count = 0;
            }
            public int add()
            {
                avail[Count] = new availability();
                Count++;
                return (Count - 1);
            }
        }

        /// <summary>
        /// One availability entry: a date span and the count sent for it; Count starts at 0 until a
        /// Count field sets it.
        /// </summary>
        public class availability
        {
            public DateTime StartDate;
            public DateTime FinishDate;
            public int Count;

            public availability()
            {
                Count = 0;
            }
        }

        /// <summary>
        /// Reads an availability file of comma-separated key=value fields, builds a request and
        /// sends it through toXML. Returns 0 on success or when the server only sends warnings, and
        /// 1 on any failure, reporting the result through writeInfile.
        /// </summary>
        public int send(string availabilityfile)
        {
            StreamReader sr;
            try
            {
                sr = new StreamReader(availabilityfile);
            }
            catch
            {
                webServices.g.WriteLog("Error opening file " + availabilityfile);
                webServices.g.writeInfile("error", "Error opening file " + availabilityfile);
                // The unreadable file is deleted so it is not picked up again; 1 is returned
                // whether or not the delete works.
                try
                {
                    File.Delete(availabilityfile);
                }
                catch
                {
                    webServices.g.WriteLog("Could not delete availabilityfile");
                    return 1;
                }
                return 1;
            }

            // These credentials are stored on req, but toXML reads its own credentials before
            // sending.
            string[] credentials = webServices.g.getCredentials();

            request req = new request();
            req.username = credentials[0];
            req.password = credentials[1];

            int roomIndex = 0;
            int availIndex = 0;
            string line;
            string[] fields;
            string[] pair;

            DateTime sat = System.DateTime.Today;
            DateTime sud = System.DateTime.Today;

            // The using block disposes the reader even when a bad date makes the method return 1
            // part way through.
            using (sr)
            while (!(sr.EndOfStream))
            {
                line = sr.ReadLine();
                fields = line.Split(new char[] { ',' });

                for (int i = 0; i <= fields.GetUpperBound(0); i++)
                {
                    // Values are trimmed of quotes and spaces but keys are not, so a key with a
                    // leading space matches no case and is ignored.
                    pair = fields[i].Split(new char[] { '=' });
                    if (pair.GetUpperBound(0) > 0)
                        pair[1] = pair[1].Trim(new char[] { '"', ' ' });
                    switch (pair[0])
                    {

                        case "RoomTypeCount":
                            {//can be ignored because it was correct in OTA202 format and now it is redundant - the RoomTypes are already terminated with a new RoomTypeID

                                break;
                            }

                        case "RoomTypeID":
                            {
                                // The index is taken before roomadd increments roomCount, so it
                                // points at the new room: the first RoomTypeID gives index 0 and a
                                // count of 1.
                                roomIndex = req.roomCount;
                                req.roomadd(pair[1]);
                                break;
                            }

                        case "AvailabilityCount":
                            {//again, this can be ignored because it should now be redundant
                                break;
                            }

                        case "RateCount":
                            {
                                break;
                            }

                        case "MinStayCount":
                            {
                                break;
                            }

                        // Adds a new entry to the current room; ToDate and Count that follow fill
                        // in this same entry, so they must come after it.
                        case "FromDate":
                            {
                                availIndex = req.rooms[roomIndex].add();

                                // A bad date returns 1 before anything is sent, so a file is
                                // pushed whole or not at all.
                                if (!System.DateTime.TryParse(pair[1], out req.rooms[roomIndex].avail[availIndex].StartDate))
                                {
                                    webServices.g.WriteLog("PUT::Bad input Date: " + pair[1], -25);
                                    webServices.g.writeInfile("error", "PUT::Bad input Date:: " + pair[1]);
                                    return 1;
                                }
                                break;
                            }

                        case "ToDate":
                            {
                                if (!System.DateTime.TryParse(pair[1], out req.rooms[roomIndex].avail[availIndex].FinishDate))
                                {
                                    webServices.g.WriteLog("PUT::Bad input Date: " + pair[1], -25);
                                    webServices.g.writeInfile("error", "PUT::Bad input Date:: " + pair[1]);
                                    return 1;
                                }
                                break;
                            }

                        // A single-day entry: its finish date is set equal to its start date.
                        case "Date":
                            {
                                availIndex = req.rooms[roomIndex].add();

                                if (!System.DateTime.TryParse(pair[1], out req.rooms[roomIndex].avail[availIndex].StartDate))
                                {
                                    webServices.g.WriteLog("PUT::Bad input Date: " + pair[1], -25);
                                    webServices.g.writeInfile("error", "PUT::Bad input Date:: " + pair[1]);
                                    return 1;
                                }

                                req.rooms[roomIndex].avail[availIndex].FinishDate = req.rooms[roomIndex].avail[availIndex].StartDate;

                                break;
                            }

                        case "Count":
                            {
                                // Convert.ToInt32 throws on non-numeric text, and that exception
                                // is not caught inside send.
                                int Avail = Convert.ToInt32(pair[1]);
                                req.rooms[roomIndex].avail[availIndex].Count = Avail;
                                break;
                            }

                    }
                }
            }
            sr.Close();

            // Nothing is sent until the whole file has been parsed.
            XmlDocument pDoc = req.toXML();

            if (pDoc == null)
                return 1;

            XmlNode responseCode = pDoc.SelectSingleNode("//code");

            // A non-zero code logs the description and returns 1.
            if (responseCode != null)
                if (responseCode.InnerText != "0")
                {
                    XmlNode err = pDoc.SelectSingleNode("//description");
                    webServices.g.WriteLog("PUT::Server returned error: " + err.InnerText, -25);
                    webServices.g.writeInfile("error", "Server returned error: " + err.InnerText);
                    return 1;
                }

            // Errors in this older format carry their text in an ErrorMessage attribute.
            XmlNodeList dList1 = pDoc.GetElementsByTagName("OTA_ErrorRS");
            if (dList1.Count != 0)
            {

                webServices.g.WriteLog("PUT::Server returned error: " + dList1[0].Attributes["ErrorMessage"].Value, -26);

                webServices.g.writeInfile("error", "Server returned error: " + dList1[0].Attributes["ErrorMessage"].Value);

                return 1;
            }
            else
            {
                // Warnings are all logged and the first goes to the error infile, but the send
                // still counts as a success and returns 0.
                dList1 = pDoc.GetElementsByTagName("Warning");
                if (dList1.Count != 0)
                {
                    for (int i = 0; i < dList1.Count; i++)
                        webServices.g.WriteLog("Server returned warnings: " + dList1[i].InnerText);
                    webServices.g.writeInfile("error", "warnings returned -" + dList1[0].InnerText);
                }
                else
                {
                    webServices.g.WriteLog("Availability successfully updated");

                    webServices.g.writeInfile("report", "availability data send successfully");
                }
                return 0;
            }
        }

        /// <summary>
        /// One room type: its own id, name and the id it is derived from, or its own id when not
        /// derived.
        /// </summary>
        public class roomDescription
        {
            public int ID;
            public string name;
            public int baseID;
            public roomDescription(int _id, string _name, int _baseID)
            {
                ID = _id;
                name = _name;
                baseID = _baseID;
            }
        }

        /// <summary>
        /// One dated count; the constructor gives the default DateTime and 0.
        /// </summary>
        public class dateItem
        {
            public DateTime dt;
            public int iVal;
            public dateItem()
            {
                dt = new DateTime();
                iVal = 0;                        
            }
        }

		/// <summary>
		/// Keeps one dateItem per date in ascending order, with StartDate and FinishDate tracking
		/// the earliest and latest dates added.
		/// </summary>
		public class dateCollection
        {
            public DateTime StartDate;
            public DateTime FinishDate;
            private ArrayList a;
            public dateCollection()
            {
                a = new ArrayList();
            }

            /// <summary>
            /// Both ends are included: from the 1st to the 3rd adds three items.
            /// </summary>
            public void AddRange(DateTime sd, DateTime fd, int count)
            {
                for (DateTime d = sd; d.CompareTo(fd) <= 0; d = d.AddDays(1))
                    Add(d, count);
            }

            /// <summary>
            /// A date before the first item is put at the front, one after the last is appended,
            /// and any other date either replaces the count of an equal date or is inserted before
            /// the first later date. Only the two end cases move StartDate and FinishDate.
            /// </summary>
            public void Add(DateTime dt, int count)
            {
                dateItem di = new dateItem();
                di.dt = dt;
                di.iVal= count;
                if (a.Count == 0)
                {
                    a.Add(di);
                    StartDate = dt;
                    FinishDate = dt;
                }
                else
                {
                    if (dt.CompareTo(((dateItem)a[0]).dt) < 0)
                    {
                        a.Insert(0, di);
                        StartDate = dt;
                    }
                    else
                    if (dt.CompareTo(((dateItem)a[a.Count - 1]).dt) > 0)
                    {
                        a.Insert(a.Count, di);
                        FinishDate = dt;
                    }
                    else
                    {
                        for (int i = 0; i < a.Count; i++)
                        {
                            if (dt.CompareTo(((dateItem)a[i]).dt) == 0)
                            {
                                ((dateItem)a[i]).dt = dt;
                                ((dateItem)a[i]).iVal = count;
                                break;
                            }
                            else
                            if (dt.CompareTo(((dateItem)a[i]).dt) < 0)
                            {
                                a.Insert(i, di);
                                break;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Returns the first item when the date is not found, and throws when the collection is
            /// empty.
            /// </summary>
            public dateItem Find(DateTime dt)
            {
                for (int i = 0; i < a.Count; i++)
                {
                    if (dt.CompareTo(((dateItem)a[i]).dt) == 0)
                        return ((dateItem)a[i]);
                }
                return ((dateItem)a[0]);
            }
            public int Count()
            {
                return a.Count;
            }

            public dateItem Item(int i)
            {
                return ((dateItem)a[i]);
            }

            public dateItem Last()
            {
                return ((dateItem)a[a.Count - 1]);
            }
        }
		
		/// <summary>
		/// Asks the card service for the booking's card data, decrypts it with the local private
		/// key and writes the encoded number, expiry and cardholder name to stream. Any failed step
		/// returns without writing card lines.
		/// </summary>
		private void getCreditCardDetails(string groupId, TextWriter stream)
        {
            if (groupId == "") return;
            SHA1Managed sha1 = new SHA1Managed();

            string username = "CARD_USER_ID";
            string txnid = NextMessageId().ToString();
            // Whole seconds since the Unix epoch in UTC.
            string timestamp = Convert.ToString((int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);

            string toHash = username + "|VENDOR_ID|" + txnid + "|" + timestamp;

            // The fingerprint is a SHA-1 over user id, vendor text, message id and timestamp
            // joined with "|", the same values sent in the request.
            byte[] hashed = sha1.ComputeHash(Encoding.ASCII.GetBytes(username + "|VENDOR_ID|" + txnid + "|" + timestamp));
            // BitConverter gives hyphenated uppercase pairs such as "AB-CD"; removing hyphens and
            // lowering case leaves 40 lowercase hex characters.
            string hashString = BitConverter.ToString(hashed).Replace("-", "").ToLower();

            //Build the Booking Request XML
            string postData = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";

            postData += "<CardRequest><Authentication>";
            postData += "<UserID>" + username + "</UserID>";
            postData += "<Fingerprint>" + hashString + "</Fingerprint>";
            postData += "</Authentication>";

            postData += "<MessageInfo><MessageID>" + txnid + "</MessageID>";
            postData += "<MessageTimestamp>" + timestamp + "</MessageTimestamp>";
            postData += "<TimeoutValue>60</TimeoutValue>";
            postData += "<ApiVersion>1.0</ApiVersion>";
            postData += "</MessageInfo>";

            postData += "<BookingId>";
            postData += "<id>" + groupId + "</id>";
            postData += "</BookingId></CardRequest>";

            string strResp = "";
            bool isSuccess = PostCardRequest("", postData, ref strResp);
            if (!isSuccess) return;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(strResp);
            // Any occurrence of "error" anywhere in the reply skips the card lines.
            if (strResp.IndexOf("error") == -1)
            {
                XmlNodeList lib = doc.GetElementsByTagName("Card");
                // Without a leading slash the path is read from the document node, so Card must be
                // the reply's root element.
                string encryptedCardDetails = doc.SelectSingleNode("Card/Details").InnerText;

                // keyFolder ".\\" plus "\\private_key.pem" reads the key from the current working
                // directory.
                string card = Decrypt(encryptedCardDetails, ".\\", "KEY_PASSWORD");
                if (card == null) return;

                XmlDocument cardDoc = new XmlDocument();
                // Ampersands are escaped so the decrypted text loads as XML.
                card = card.Replace("&", "&amp;");
                cardDoc.LoadXml(card);

                stream.WriteLine("card #=" + webServices.g.encode(cardDoc.SelectSingleNode("//Number").InnerText));
                stream.WriteLine("card expiry date=" + webServices.g.encode(cardDoc.SelectSingleNode("//ExpiryDate").InnerText));
                stream.WriteLine("cardholder name=" + webServices.g.encode(cardDoc.SelectSingleNode("//Name").InnerText));
            }
        }

        /// <summary>
        /// Four random bytes as an int, masked with int.MaxValue to clear the sign bit, giving 0 to
        /// 2147483647.
        /// </summary>
        private static int NextMessageId()
        {
            byte[] buffer = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(buffer);
            }
            return BitConverter.ToInt32(buffer, 0) & int.MaxValue;
        }

        /// <summary>
        /// Base64-decodes the ciphertext, reads the RSA key pair from private_key.pem and decrypts
        /// block by block with OAEP. Any failure logs the message and returns null.
        /// </summary>
        private static string Decrypt(string cipherText, string keyFolder, string password)
        {
            try
            {
                byte[] cipherbytes = Convert.FromBase64String(cipherText);
                StreamReader reader = File.OpenText(keyFolder + "\\private_key.pem");
                PemReader pemReader;
                // An empty password reads the PEM without a password finder; any other value is
                // used to open an encrypted key.
                if (password == "")
                {
                    //The PemReader class handles all the decoding for us!
                    pemReader = new PemReader(reader);
                }
                else
                {
                    pemReader = new PemReader(reader, new PasswordFinder(password));
                }
                AsymmetricCipherKeyPair keyPair = (AsymmetricCipherKeyPair)pemReader.ReadObject();
                reader.Close();

                OaepEncoding engine = new OaepEncoding(new RsaEngine());

                engine.Init(false, keyPair.Private);

                int length = cipherbytes.Length;
                // In decrypt mode the input block is the key size in bytes, so with a 2048-bit key
                // 512 cipher bytes are decrypted as two 256-byte blocks whose plaintexts are
                // joined.
                int blockSize = engine.GetInputBlockSize();
                List<byte> plaintext = new List<byte>();
                for (int chunkPosition = 0;
                    chunkPosition < length;
                    chunkPosition += blockSize)
                {
                    int chunkSize = Math.Min(blockSize, length - chunkPosition);
                    plaintext.AddRange(engine.ProcessBlock(
                        cipherbytes, chunkPosition, chunkSize));
                }

                return Encoding.UTF8.GetString(plaintext.ToArray());
            }
            catch (Exception ex)
            {
                webServices.g.WriteLog("Error decrypting card details " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Supplies the PEM password to PemReader as a char array when it opens an encrypted key.
        /// </summary>
        public class PasswordFinder : IPasswordFinder
        {
            private string password;

            public PasswordFinder(string password)
            {
                this.password = password;
            }

            public char[] GetPassword()
            {
                return password.ToCharArray();
            }
        }

        /// <summary>
        /// Posts postData as XML to the card service and puts the reply in xmlResponse. Returns
        /// false when the reply contains "&lt;error message=" or the request throws; only thrown
        /// errors are logged.
        /// </summary>
        public bool PostCardRequest(string postScript, string postData, ref string xmlResponse)
        {
            string errorMsg = "";
            try
            {
                string url = "https://payment.useross.com/payments/xml/cards/";
                // This sets the protocol for the whole process, so every later request in it uses
                // TLS 1.2.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;


                HttpWebRequest wb = (HttpWebRequest)WebRequest.Create(url);
                wb.ContentType = "text/xml";
                wb.UserAgent = "UseRoss/1.0";
                wb.Credentials = CredentialCache.DefaultCredentials;
                wb.Method = "POST";
                wb.KeepAlive = false;

                byte[] data = Encoding.UTF8.GetBytes(postData);
                wb.ContentLength = data.Length;
                // With a null proxy the request goes straight to the host, bypassing any system
                // proxy setting.
                wb.Proxy = null;

                Stream requestStream = wb.GetRequestStream();
                requestStream.Write(data, 0, data.Length);
                requestStream.Close();

                //Get the response
                WebResponse response = wb.GetResponse();
                requestStream = response.GetResponseStream();
                StreamReader reader = new StreamReader(requestStream);
                xmlResponse = reader.ReadToEnd();


                reader.Close();
                requestStream.Close();
                response.Close();


                if (xmlResponse.Contains("<error message="))
                {
                    errorMsg = xmlResponse;
                    return false;
                }
                else
                {
                    return true;
                }
                
            }
            catch (WebException wEx)
            {
                errorMsg = "Description: " + wEx.Message;
                webServices.g.WriteLog(errorMsg);
                return false;
            }
            catch (Exception ex)
            {
                errorMsg = "Description: " + ex.Message;
                webServices.g.WriteLog(errorMsg);
                return false;
            }
        }
    }
}
