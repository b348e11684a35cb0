/*
 * Exchanges SOAP messages with a remote reservation service to pull channel lists, room codes and
 * bookings into local files, and to push room availability counts. Each request starts as a string
 * template whose six-letter marker tokens sendROSSMessage fills from an eight-slot parameters
 * array; it then posts the message and vets the reply, returning the document only on success.
 * downloadBookings first loads already-known reservation IDs from a local data file.
 * getReservationDetails then lists new and modified bookings in a date window and hands each
 * detail reply to outputReservation, which writes a key=value booking file, appends the
 * reservation XML and uploads it. send parses an availability file into request, roomTypes and
 * availability objects, and request.toXML splits each room's entries into runs of consecutive
 * days, sending one allotment message per run. Card details referenced by a group id are fetched
 * separately over HTTPS and decrypted with an RSA private key.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;
using System.Net;
using System.Windows.Forms;

using System.Collections;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.OpenSsl;
using System.Security.Cryptography;
using System.Text;


namespace UseROSS
{
    /// <summary>
    /// Holds the request templates and the set of known reservation IDs. One instance serves a
    /// download run, and request.toXML creates a fresh instance for each message it sends.
    /// </summary>
    public class UseROSS
    {
        /// <summary>
        /// Namespace bound to the prefix a in every XPath lookup here; reply elements outside it
        /// are not matched by the a: paths.
        /// </summary>
        public const string nameSpace = "https://apidev.useross.com.au/";
        private Dictionary<int,roomDescription> d;
        /// <summary>
        /// Relative path, under the base file path, of the last raw detail reply written by
        /// getReservationDetails.
        /// </summary>
        public string xmlFile;
        private bool useReservationList = false;
        /// <summary>
        /// Reservation IDs read from the local data file in downloadBookings; only the keys are
        /// checked, to skip new bookings that are already known.
        /// </summary>
        private Dictionary<string, string> resv = new Dictionary<string, string>();

        private string getmotelid = "<SOAP-ENV:getMotelId> \n    " +
            "<vendor_id xsi:type=\"xsd:string\">YOUR_VENDOR_ID</vendor_id> \n    " +
"<login xsi:type=\"xsd:string\">UUUUUU</login> \n    " +
            "<password xsi:type=\"xsd:string\">PPPPPP</password> \n " +
            "</SOAP-ENV:getMotelId> ";

        /// <summary>
        /// Header-only envelope for the room list; sendROSSMessage replaces HHHHHH with the
        /// property value from parameters[0].
        /// </summary>
        private string getrooms = "<soap-env:Envelope xmlns:soap-env=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"> " +
            "\n   <soap-env:Header> \n      <Interface xmlns=\"https://apidev.useross.com.au/\"> " +
            "\n         " +
            "<Authentication PropertyID=\"HHHHHH\" APIKey=\"YOUR_API_KEY\" /> " +
            "\n     </Interface> \n   </soap-env:Header> \n</soap-env:Envelope> ";

        /// <summary>
        /// SSSSSS and FFFFFF become the window start and end from parameters[5] and [6]; OOOOOO
        /// becomes parameters[7], which getReservationDetails sets to "1" for new and "0" for
        /// modified bookings.
        /// </summary>
        private string getbookings = "<soap-env:Envelope xmlns:soap-env=\"http://schemas.xmlsoap.org/soap/envelope/\"  xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"> " +
            "<soap-env:Header>" +
            "    <Interface xmlns=\"https://apidev.useross.com.au/\">" +
            "        <Authentication PropertyID=\"HHHHHH\" APIKey=\"YOUR_API_KEY\" />" +
            "    </Interface>" +
            "  </soap-env:Header>" +
            "  <soap-env:Body>" +
            "    <GetHotelReservationListRQ xmlns=\"https://apidev.useross.com.au/\">" +
            "        <Request StartDate=\"SSSSSS\" EndDate=\"FFFFFF\" Picked=\"\" New=\"OOOOOO\" />" +
            "    </GetHotelReservationListRQ>" +
            "  </soap-env:Body>" +
            "  </soap-env:Envelope>";


        /// <summary>
        /// BBBBBB becomes the single reservation ID placed in parameters[3]; the Picked and date
        /// attributes are sent empty.
        /// </summary>
        private string getbookingdetails = "<soap-env:Envelope xmlns:soap-env=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
            "  <soap-env:Header>" +
            "   <Interface xmlns=\"https://apidev.useross.com.au/\">" +
            "        <Authentication PropertyID=\"HHHHHH\" APIKey=\"YOUR_API_KEY\" />" +
            "   </Interface>" +
            " </soap-env:Header>" +
            " <soap-env:Body>" +
            "    <GetHotelReservationDetailsRQ xmlns=\"https://apidev.useross.com.au/\">" +
            "        <HotelReservation BookingID=\"BBBBBB\" Picked=\"\" StartDate=\"\" EndDate=\"\">" +
            "         </HotelReservation>" +
            "    </GetHotelReservationDetailsRQ>" +
            " </soap-env:Body>" +
            "</soap-env:Envelope> ";


        /// <summary>
        /// Header-only envelope for the channel list, filled the same way as getrooms.
        /// </summary>
        private string getChannels = "<soap-env:Envelope xmlns:soap-env=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"> \n" +
            "   <soap-env:Header> \n" +
            "      <Interface xmlns=\"https://apidev.useross.com.au/\"> \n" +
            "         <Authentication PropertyID=\"HHHHHH\" APIKey=\"YOUR_API_KEY\" /> \n" +
            "      </Interface> \n" +
            "   </soap-env:Header> \n" +
            "</soap-env:Envelope>";

#region valrovan communication

        public UseROSS()
        {
            Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        }


#endregion

#region ROSS Send and Receive
        /// <summary>
        /// Rebuilds channels.csv under the base file path from the channel list reply. It writes
        /// one line per ChannelName element: the ChannelID attribute, then the ChannelName
        /// attribute quoted twice, e.g. 7,"Name","Name". FileMode.Create replaces any earlier file,
        /// while a failed request only logs and leaves the old file as it was.
        /// </summary>
        public void getStatic()
        {
            // creates the channel list file
            string[] pms_credentials = new string[2];
            // Only slots 0 to 2 are filled; replacing a marker with a null slot deletes the
            // marker, and this template holds only HHHHHH anyway.
            string[] parameters = new string[8];

            webServices.webService.Source = "USEROSS";

            pms_credentials = webServices.g.getCredentials();
            parameters[0] = webServices.g.getConfigValue("hotel");
            parameters[1] = pms_credentials[0];
            parameters[2] = pms_credentials[1];


            // With this returnName the message goes to the getep value plus getChannelList, and
            // the reply is accepted only if it holds a getChannelListRS element.
            XmlDocument xReply = sendROSSMessage(getChannels, parameters, "getChannelList");
            if (xReply == null)
            {
                webServices.g.WriteLog("USEROSS Error retrieving channels", -17, false);
                return;
            }

            XmlNamespaceManager xnm = new XmlNamespaceManager(xReply.NameTable);
            xnm.AddNamespace("a", nameSpace);

            // The //a: path searches the whole reply, so every ChannelName element in the
            // namespace is listed regardless of nesting depth.
            XmlNodeList xn = xReply.SelectNodes("//a:ChannelName", xnm);

            StreamWriter w = new StreamWriter(new FileStream(webServices.g.filepath + "channels.csv", FileMode.Create));

            foreach (XmlNode x in xn)
            {
                string channelId = x.Attributes["ChannelID"].Value;
                string name = x.Attributes["ChannelName"].Value;
                w.WriteLine(channelId + ",\"" + name+"\",\"" + name+ "\"");
            }
            w.Close();
        }

        /// <summary>
        /// Writes the room codes file at the given path. The first line is "#-hotel-id," plus the
        /// PropertyId text, followed by RoomID,RoomName for each RoomName element whose
        /// IsDerivedRoom attribute is exactly "False". Derived rooms, and any other attribute
        /// value, are left out.
        /// </summary>
        public void getRoomCodes(string output)
        {
            // creates the static data for room codes

            string[] pms_credentials = new string[2];
            string[] parameters = new string[8];

            webServices.webService.Source = "USEROSS";

            pms_credentials = webServices.g.getCredentials();
            parameters[0] = webServices.g.getConfigValue("hotel");
            parameters[1] = pms_credentials[0];
            parameters[2] = pms_credentials[1];

            

            XmlDocument xReply = sendROSSMessage(getrooms, parameters, "GetRoomList");
            if (xReply == null)
            {
                webServices.g.WriteLog("USEROSS Error retrieving room types", -17, false);
                return;
            }

            
            XmlNamespaceManager xnm = new XmlNamespaceManager(xReply.NameTable);
            xnm.AddNamespace("a", nameSpace);

            XmlNodeList xn = xReply.SelectNodes("//a:RoomName", xnm);

            // write output file
            FileInfo outputFile = new FileInfo(output);
            // CreateText overwrites an existing file at this path.
            TextWriter w = outputFile.CreateText();
            w.WriteLine("#-hotel-id," + xReply.SelectSingleNode("//a:PropertyId", xnm).InnerText);

            foreach (XmlNode x in xn)
            {
                if (x.Attributes["IsDerivedRoom"].Value == "False")
                    w.WriteLine(x.Attributes["RoomID"].Value+","+x.Attributes["RoomName"].Value);
            }
            w.Close();
        }

        /// <summary>
        /// Runs one booking download. It loads known IDs, then requests new and then modified
        /// bookings over a window from last_booking (or 40 days back) to one day ahead. If either
        /// pass wrote a booking file, it drops a trigger file and moves last_booking to now. An
        /// exception outside the inner try is logged and ends the run without touching
        /// last_booking.
        /// </summary>
        public void downloadBookings()
        {
            try
            {
                BTR.BTR btr = new BTR.BTR(1024);

                try
                {
                    // The file is read through OpenBTRFile, GetBTRFirstRec and GetBTRNextRec,
                    // taking characters 30 to 59 of each returned key, trimmed, as a reservation
                    // ID.
                    if (btr.OpenBTRFile(webServices.g.filepath + "data\\FOFIL080.dat"))
                    {
                        string key = "";
                        if (btr.GetBTRFirstRec(ref key))
                        {
                            int status = 0;
                            this.useReservationList = true;
                            // GetBTRNextRec returns 0 while it keeps supplying keys; any other
                            // status ends the scan.
                            while (status == 0)
                            {
                                try
                                {
                                    // A repeated ID makes Add throw, and a key shorter than 60
                                    // characters makes Substring throw; both are swallowed so the
                                    // scan continues.
                                    resv.Add(key.Substring(30, 30).Trim(), "x");
                                }
                                catch (Exception) { }
                                status = btr.GetBTRNextRec(ref key);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // A failure here is only logged. The download goes on with whatever IDs were
                    // loaded, so any new booking missing from resv is fetched.
                    webServices.g.WriteLog("Error getting reservation list from Valrovan");
                }




                webServices.webService.Source = "USEROSS";

                string[] pms_credentials = new string[2];
                string[] parameters = new string[8];

                pms_credentials = webServices.g.getCredentials();
                parameters[0] = webServices.g.getConfigValue("hotel");
                parameters[1] = pms_credentials[0];
                parameters[2] = pms_credentials[1];

                string last_booking = webServices.g.getConfigValue("last_booking");

                // default to 40 days
                DateTime dtLast;
                // An empty or unparseable last_booking falls back to now minus 40 days, in the
                // same yyyy-MM-dd HH:mm:ss form.
                if (!DateTime.TryParse(last_booking, out dtLast))
                {
                    last_booking = DateTime.Now.AddDays(-40).ToString("yyyy-MM-dd HH:mm:ss");
                }
                // Slots 5 and 6 fill SSSSSS and FFFFFF in getbookings; the window ends one day
                // after now.
                parameters[5] = last_booking;
                parameters[6] = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss");

                // Both passes run even when the first fails, and either one writing a booking file
                // is enough to set this flag.
                bool rx_reservations = false;

                //get new bookings
                if (getReservationDetails(parameters, "1"))
                    rx_reservations = true;

                //get modified bookings
                if (getReservationDetails(parameters, "0"))
                    rx_reservations = true;

                if (rx_reservations)
                {
                    // The trigger file is written under a tmp- name and moved to its in- name only
                    // after it is closed, so it never appears under the in- name half written. Its
                    // single line holds the ID padded to nine digits (ID 42 gives 000000042), the
                    // current date and time, the cm-get file rx text and 250 spaces.
                    string ID = webServices.g.GetID(false);
                    TextWriter w = new StreamWriter(webServices.g.filepath + "interface\\tmp-in-cm-get-" + ID + ".txt");
                    // Convert.ToInt32 throws on a non-numeric ID, and the outer catch logs that.
                    w.Write(Convert.ToInt32(ID).ToString("000000000") + " " + DateTime.Now.ToString("dd/MM/yy  HH:mm:ss  ") + "cm-get    file rx   ");
                    for (int i = 0; i < 250; i++)
                        w.Write(" ");
                    w.WriteLine();
                    w.Close();
                    File.Move(webServices.g.filepath + "interface\\tmp-in-cm-get-" + ID + ".txt", webServices.g.filepath + "interface\\in-cm-get-" + ID + ".txt");

                    // last_booking moves to now only after a booking was written; a run that finds
                    // nothing keeps the old start, so the next run asks from the same point.
                    webServices.g.setConfigValue("last_booking", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }
            }
            catch (Exception e)
            {
                webServices.g.WriteLog("output reservation error "+e.Message);
            }
        }

        /// <summary>
        /// Lists reservations for the window with the given New flag, fetches details for each one
        /// that needs it in ascending numeric ID order, and returns true if at least one booking
        /// file was written. It mutates the caller's parameters array: slot 7 holds the flag and
        /// slot 3 each reservation ID in turn.
        /// </summary>
        private bool getReservationDetails(string[] parameters, string New)
        {
            bool bGotReservations = false;

            parameters[7] = New;

            XmlDocument xReply = sendROSSMessage(getbookings, parameters, "GetHotelReservationList");
            if (xReply == null)
            {
                return false;
            }

            XmlNamespaceManager xnm = new XmlNamespaceManager(xReply.NameTable);
            xnm.AddNamespace("a", nameSpace);
            XmlNodeList xnl = xReply.SelectNodes("//a:ReservationID", xnm);

            // Keying by the parsed number sorts IDs numerically, so "9" comes before "10". A
            // non-numeric ID throws FormatException and a repeated one throws ArgumentException;
            // either leaves this method and is logged by downloadBookings.
            SortedList<int, string> reservations = new SortedList<int, string>();
            for (int i = 0; i < xnl.Count; i++)
            {
                reservations.Add(Convert.ToInt32(xnl[i].InnerText), xnl[i].InnerText);
            }

            foreach (KeyValuePair<int, string> pair in reservations)
            {
                // In the new pass an ID already present in resv is skipped; in the modified pass
                // (New not "1") every listed ID is fetched.
                if (!resv.ContainsKey(pair.Value) || New != "1")
                {                                                                   
                   // this is a modification or this does not exist
                    webServices.g.WriteLog("Downloading Reservation ID " + pair.Value);
                    parameters[3] = pair.Value;

                    XmlDocument xReply2 = sendROSSMessage(getbookingdetails, parameters, "GetHotelReservationDetails");
                    if (xReply2 != null)
                    {
                        // The name comes from the current time down to five fractional-second
                        // digits, so successive dumps get distinct names.
                        xmlFile = "tx\\tx" + DateTime.Now.ToString("yyMMdd-HHmmss-fffff") + "-getDetailsInner.xml";
                        // the inner string contains the original payload, its card data encoded
                        string xml = xReply2.InnerXml;
                        // The whole detail reply is saved after encodeCreditCardInfo processes it.
                        System.IO.File.WriteAllText(webServices.g.filepath + xmlFile, webServices.g.encodeCreditCardInfo(xml));

                        XmlNamespaceManager xnm2 = new XmlNamespaceManager(xReply2.NameTable);
                        xnm2.AddNamespace("a", nameSpace);
                        // If no HotelReservation element exists, xn is null and outputReservation
                        // returns ERROR when it reads URID.
                        XmlNode xn = xReply2.SelectSingleNode("//a:HotelReservation", xnm2);
                        


                        string response = outputReservation(xn);
                        if (response == "ERROR")
                        {
                            webServices.g.WriteLog("USEROSS Error decoding reservation", -30, false);
                        }
                        else
                        {
                            bGotReservations = true;
                            // URLastReservation holds the last ID whose booking file was written;
                            // because IDs are processed in ascending order, that is the highest
                            // successful ID of this pass.
                            webServices.g.setConfigValue("URLastReservation", pair.Value);
                        }
                    }                    
                }
            }
            return bGotReservations;
        }

        /// <summary>
        /// Turns one HotelReservation element into booking-&lt;ID&gt;.txt in webService.folder. The
        /// file holds header lines, guest and channel fields, one [room type] section per room,
        /// notes, payment and card lines, [end], and then the element's indented content. The file
        /// is uploaded and the URID returned. ERROR is returned, with no upload, when URID is
        /// missing, the file cannot be opened or Price does not parse; a summary line also goes to
        /// log\cm-resv.txt.
        /// </summary>
        private string outputReservation(XmlNode x)
        {


            // we need an ID
            string ID = webServices.g.GetNextID();
            TextWriter w = null;

            // The ID from GetNextID is taken before any check, so it is used up even when this
            // reservation ends in ERROR.
            string urid = "";

            try
            {
                // A missing URID attribute, or a null x, throws here and becomes ERROR.
                urid = x.Attributes["URID"].Value;
            }
            catch
            {
                webServices.g.WriteLog("Get USEROSS Error extracting ID", -31, false);
                return ("ERROR");
            }

            XmlNamespaceManager xnm = new XmlNamespaceManager(x.OwnerDocument.NameTable);
            xnm.AddNamespace("a", nameSpace);
            // XPath paths starting with // are evaluated from the root of x's document, not from
            // x. So this lookup and every later GetNode call take the first match in the whole
            // reply, and a missing element yields an empty string.
            string statusText = GetNode(x, "//a:HotelReservation/a:Status", xnm);


            try
            {
                w = new StreamWriter(webServices.webService.folder + @"\booking-" + ID + ".txt");
            }
            catch
            {
                webServices.g.WriteLog("cm-get::USEROSS Error opening booking file", -32, false);
                return ("ERROR");
            }

            w.WriteLine("channel manager=USEROSS");
            w.WriteLine("file create date=" + DateTime.Now.ToString("yyyy-MM-dd"));
            w.WriteLine("file create time=" + DateTime.Now.ToString("HH:mm:ss"));


            // cm-resv.txt is opened for append and gets one line per reservation; the line is
            // ended by the WriteLine after the room loop.
            StreamWriter resvLog = new StreamWriter(new FileStream(webServices.g.filepath + @"log\cm-resv.txt", FileMode.Append));
            resvLog.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + urid + " " + statusText);
            webServices.g.WriteLog("booking: " + urid + " " + statusText + " " + GetNode(x, "//a:BookingCreatedDate", xnm), 0, true); 
            resvLog.Write(" "+GetNode(x, "//a:BookingCreatedDate", xnm));


            w.WriteLine("id=" + urid);
            // Only the exact texts Cancel and Modify map to cancel and modify; any other status,
            // including an empty one, is written as a new booking.
            if (statusText == "Cancel")
            {
                w.WriteLine("action=cancel");
                webServices.g.WriteLog("Cancelled booking " + ID + " ID = " + urid);
            }
            else if (statusText == "Modify")
            {
                w.WriteLine("action=modify");
                webServices.g.WriteLog("Modified booking " + ID + " ID = " + urid);
            }
            else
            {
                w.WriteLine("action=new");
                webServices.g.WriteLog("New booking " + ID + " ID = " + urid);
            }
            w.WriteLine("cm-get version=" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            w.WriteLine("tx file name="+webServices.webService.xmlFile);

            resvLog.Write(" "+urid);

            /*
            BOOKING INFORMATION: CONTACT
            user_id (Mandatory)
            Property ID (Mandatory)
            Reservation ID (Mandatory)
            First Name (Optional)
            Last Name (Mandatory)
            Email (Mandatory)
            Phone (Optional)
            Address (Mandatory)
            City (Mandatory)
            Postal code (Optional)
            Country (Mandatory)
            Reservation Total (Mandatory)
            Checkin, Checkout (Mandatory)
            Arrival Time (Optional)
            Comments by customer (Optional)
            Booking Date (Mandatory)
            Booking Status: New, confirmed, Modified, canceled  (Mandatory)
            Room Codes: For user reference (Mandatory)
            Adults Count (Mandatory)
            Children Count (Mandatory)
            Total Rooms booked (Mandatory)
            */

            try {
                w.WriteLine("first name=" + GetNode(x, "//a:FirstName", xnm));
                w.WriteLine("surname=" + GetNode(x, "//a:LastName", xnm));
                resvLog.Write(" "+GetNode(x,"//a:LastName", xnm));
            } 
            catch(Exception)
            {
                webServices.g.WriteLog("cm-get::USEROSS Error getting booking name", -31, false);
            }

            w.WriteLine("reference=" + urid);
            // The pms reference joins a fixed prefix to the ID from GetNextID.
            w.WriteLine("pms reference=valrovan" + ID);

            w.WriteLine("booking source=" + GetNode(x, "//a:ChannelName", xnm));
            w.WriteLine("channel code=" + GetNode(x, "//a:ChannelID", xnm));
            w.WriteLine("channel reference=" + GetNode(x, "//a:EXID", xnm));
            

            double total =0;
            try {
                // Price is written before it is parsed, so on a parse failure the total line is
                // already in the file; both writers are then closed and ERROR is returned without
                // an upload.
                w.WriteLine("total=" + GetNode(x, "//a:Price", xnm));
                total = double.Parse(GetNode(x, "//a:Price", xnm));
            } 
            catch(Exception)
            {
                webServices.g.WriteLog("cm-get::USEROSS Error extracting total", -33, false);
                w.Close();
                resvLog.Close();
                return ("ERROR");
            }
            string address = "";
            try
            {
                address = GetNode(x, "//a:Address", xnm);
                resvLog.Write(" " + address+" ");
            }
            catch (Exception)
            {
                webServices.g.WriteLog("cm-get::USEROSS Error extracting address", -34, false);
                
            }

            w.WriteLine("address 1=" + GetNode(x, "//a:Address", xnm));
            w.WriteLine("suburb=" + GetNode(x, "//a:City", xnm));
            w.WriteLine("state=" + GetNode(x, "//a:State", xnm));
            w.WriteLine("postcode=" + GetNode(x, "//a:PostalCode", xnm));
            w.WriteLine("country=" + GetNode(x, "//a:Country", xnm));

            w.WriteLine("arrival time=" + GetNode(x, "//a:ArrivalTime", xnm));

            w.WriteLine("home phone #=" + GetNode(x, "//a:Phone", xnm));
            w.WriteLine("email=" + GetNode(x, "//a:Email", xnm));

            // RoomCount defaults to 1 when it is missing, unparseable or below 1, so the arrays
            // below always have at least one slot.
            string cRooms = GetNode(x, "//a:RoomCount", xnm);
            int rooms = 1;
            if (cRooms != "") if (!int.TryParse(cRooms, out rooms)) rooms = 1;
            if (rooms < 1) rooms = 1;
            int adults = 0, children = 0;
            // Convert.ToInt32 throws on the empty string GetNode returns for a missing element. A
            // missing Adult leaves both counts at 0; a missing Child after a valid Adult keeps the
            // adults.
            try
            {
                adults += Convert.ToInt32(GetNode(x, "//a:Adult", xnm));
                children += Convert.ToInt32(GetNode(x, "//a:Child", xnm));
            }
            catch (Exception)
            {
                webServices.g.WriteLog("cm:get::USEROSS No person count", 0, false);
            }
            int[] rAdults = new int[rooms];
            int[] rChildren = new int[rooms];

            // Deals adults round robin across the rooms, so 5 adults in 2 rooms gives 3 and 2. The
            // body runs once even with no adults, and then adds nothing.
            do
            {
                for (int i = 0; i < rooms; i++)
                    if (adults > 0)
                    {
                        rAdults[i] += 1; adults--;
                    }
            }while (adults > 0) ;

            // Children are dealt the same way, starting again from the first room, so 1 child in 2
            // rooms goes to the first room.
            do
            {
                for (int i = 0; i < rooms; i++)
                    if (children > 0)
                    {
                        rChildren[i] += 1; children--;
                    }
            } while (children > 0) ;

            // Each room section repeats the same checkin, checkout, RoomID and rate plan, because
            // each lookup takes the first match in the reply; only the person counts differ per
            // room.
            for (int j = 0; j < rooms; j++)
            {

                w.WriteLine("[room type]");

                // If Checkin does not parse, tStart stays at the current date and time and no
                // arrive line is written.
                DateTime tStart = DateTime.Now, tNow, tEnd;
                try
                {
                    tStart = DateTime.Parse(GetNode(x, "//a:Checkin", xnm));
                    w.WriteLine("arrive=" + tStart.ToString("yyyy-MM-dd"));
                    resvLog.Write(" " + tStart.ToString("yyyy-MM-dd"));
                }
                catch (Exception)
                {
                    webServices.g.WriteLog("cm-get::USEROSS Error extracting arrive date", -36, false);
                }

                tNow = tStart;

                tEnd = tStart;
                try
                {
                    tEnd = DateTime.Parse(GetNode(x, "//a:Checkout", xnm));
                    w.WriteLine("depart=" + tEnd.ToString("yyyy-MM-dd"));
                }
                catch (Exception)
                {
                    webServices.g.WriteLog("cm-get::USEROSS Error extracting depature date", -37, false);
                }

                tNow = tStart;

                // nights counts whole days between checkin and checkout, and the total is split
                // evenly per room and per night: a total of 600 over 3 nights and 2 rooms gives
                // 100 on each rate line.
                TimeSpan duration = tEnd.Subtract(tStart);
                double nights = duration.Days;
                double avg = total / nights / rooms;

                w.WriteLine("room type=" + GetNode(x, "//a:RoomID", xnm));
                w.WriteLine("room count=" + rooms.ToString());
                w.WriteLine("rate code=" + GetNode(x, "//a:RatePlanName", xnm));

                // One rate line per night, from the arrival date up to but not including the
                // departure date.
                while (tNow < tEnd)
                {
                    w.WriteLine("rate amount " + tNow.ToString("yyyy-MM-dd") + "=" + avg.ToString());
                    tNow = tNow.AddDays(1);
                }
                w.WriteLine("adults=" + rAdults[j].ToString());
                w.WriteLine("children=" + rChildren[j].ToString());

            }
            resvLog.WriteLine();
            resvLog.Close();


            // Notes are written from the Comments text through writeNotes after the room sections.
            webServices.webService.writeNotes(w, GetNode(x, "//a:Comments", xnm));

            w.WriteLine("payment method=" + GetNode(x, "//a:PaymentType", xnm));

            // See if there is more data
            string groupId = GetNode(x, "//a:group_id", xnm);

            // A non-empty group_id sends the card lookup to the card service; otherwise the card
            // fields are copied from the reservation element through XMLgetValue.
            if (groupId != "")
                getCreditCardDetails(groupId, w);
            else
            {
                webServices.g.XMLgetValue(x, "//a:CardNumber", w, "card #", xnm, true);
                webServices.g.XMLgetValue(x, "//a:ExpireDate", w, "card expiry date", xnm, true);
                webServices.g.XMLgetValue(x, "//a:Title", w, "cardholder name", xnm, false);

                webServices.g.XMLgetValue(x, "//a:CVV", w, "cvv", xnm, true);
            }

            w.WriteLine("[end]");

            w.WriteLine();
            w.WriteLine();
            w.WriteLine();

            // the unmodified xml needs to be appended to the file
            string reservationXml = "";
            // WriteContentTo writes x's children, not x's own tags, indented four spaces. The text
            // is passed through encodeCreditCardInfo and appended after three blank lines.
            using (StringWriter stringWriter = new StringWriter())
            {
                using (XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter))
                {
                    xmlTextWriter.Formatting = Formatting.Indented;
                    xmlTextWriter.Indentation = 4;
                    x.WriteContentTo(xmlTextWriter);
                }
                reservationXml = webServices.g.encodeCreditCardInfo(stringWriter.ToString());
            }

            w.WriteLine(reservationXml);
            
            w.Close();
            // The upload happens only after the file is closed, so it covers the complete booking
            // file.
            webServices.g.UploadFile(webServices.webService.folder + @"\booking-" + ID + ".txt");
            return (urid);
        }

        /// <summary>
        /// Fills a template, posts it and returns the reply only when the reply contains an element
        /// named returnName plus RS in the namespace and reports no error; every failure is logged
        /// and yields null. The message goes to the getep config value with returnName appended,
        /// and returnName is also passed as the action.
        /// </summary>
        public XmlDocument sendROSSMessage(string strXML, string[] parameters, string returnName)
        {
            // Marker map: HHHHHH takes slot 0, UUUUUU slot 1 and PPPPPP slot 2 (both XML-escaped),
            // BBBBBB slot 3, RRRRRR slot 4, SSSSSS slot 5, FFFFFF slot 6 and OOOOOO slot 7; VVVVVV
            // takes a fixed vendor value. Replacing with a null slot deletes the marker.
            strXML = strXML.Replace("HHHHHH", parameters[0]);
            strXML = strXML.Replace("VVVVVV", "YOUR_VENDOR_ID");
            strXML = strXML.Replace("UUUUUU", System.Security.SecurityElement.Escape(parameters[1]));
            strXML = strXML.Replace("PPPPPP", System.Security.SecurityElement.Escape(parameters[2]));
            strXML = strXML.Replace("BBBBBB", parameters[3]);
            strXML = strXML.Replace("RRRRRR", parameters[4]);
            strXML = strXML.Replace("SSSSSS", parameters[5]);
            strXML = strXML.Replace("FFFFFF", parameters[6]);
            strXML = strXML.Replace("OOOOOO", parameters[7]);

            XmlDocument xReply = webServices.webService.request(strXML, parameters[1], parameters[2], webServices.g.getConfigValue("getep")+returnName, returnName, 0);



            XmlNode responseNode = null;
            XmlNamespaceManager xnm = null;

            // Lookup failures are swallowed and leave responseNode null, which routes the reply to
            // the else branch.
            try
            {
                xnm = new XmlNamespaceManager(xReply.NameTable);
                xnm.AddNamespace("a", nameSpace);
                responseNode = xReply.SelectSingleNode("//a:" + returnName + "RS", xnm);
            }
            catch (Exception) { }


            if (responseNode != null)
            {

                
                // Any element named exactly error whose code child is not 0 rejects the reply;
                // because of the return inside the loop, only the first such element is logged.
                XmlNodeList xn1 = xReply.GetElementsByTagName("error");
                if (xn1.Count != 0)
                {
                    for (int i = 0; i < xn1.Count; i++)
                        if (xn1[i].SelectSingleNode("code").InnerText != "0")
                        {
                            webServices.g.WriteLog(webServices.webService.Source + ":: USEROSS : USEROSS returned: " + xn1[i].SelectSingleNode("description").InnerText, -1800, false);
                            return null;
                        }
                }
                // An empty or missing Status passes. A Status other than Success rejects the
                // reply, and code 2008 is logged as meaning no reservation changes were found.
                string sStatus = GetNode(xReply, "//a:ResponseCode/a:Status", xnm);
                if (sStatus != "")
                {
                    if (sStatus != "Success")
                    {

                        string resp = GetNode(xReply, "//a:ResponseCode/a:Code", xnm);
                        if (resp == "2008")
                        {
                            webServices.g.WriteLog("USEROSS no reservation changes found");
                            return null;
                        }
                        webServices.g.WriteLog("USEROSS Returned Error (" + GetNode(xReply, "//a:ResponseCode/a:Status", xnm) + ") " + GetNode(xReply, "//a:ResponseCode/a:Description", xnm));

                        return null;
                    }
                }
            }
            else
            {
                // Without the RS element the reply is never returned. The first Error element, or
                // else the first faultstring, is logged; otherwise a failing Status is logged;
                // otherwise an unexpected-response message is logged.
                XmlNodeList xn1 = xReply.GetElementsByTagName("Error");
                if (xn1.Count != 0)
                {
                    for (int i = 0; i < xn1.Count; i++)
                    {
                        webServices.g.WriteLog(webServices.webService.Source + ":: Error sending availability: USEROSS returned: " + xn1[i].FirstChild.InnerText, -1800, false);
                        return null;
                    }
                }
                else
                {
                    xn1 = xReply.GetElementsByTagName("faultstring");
                    if (xn1.Count != 0)
                    {
                        for (int i = 0; i < xn1.Count; i++)
                        {
                            webServices.g.WriteLog(webServices.webService.Source + ":: Error sending availability: USEROSS returned: " + xn1[i].InnerText, -1800, false);
                            return null;
                        }
                    }
                }
                string sStatus = GetNode(xReply, "//a:ResponseCode/a:Status", xnm);
                if (sStatus != "")
                {
                    if (sStatus != "Success")
                    {

                        string resp = GetNode(xReply, "//a:ResponseCode/a:Code", xnm);
                        if (resp == "2008")
                        {
                            webServices.g.WriteLog("USEROSS no reservation changes found");
                            return null;
                        }
                        webServices.g.WriteLog("USEROSS Returned Error (" + GetNode(xReply, "//a:ResponseCode/a:Status", xnm) + ") " + GetNode(xReply, "//a:ResponseCode/a:Description", xnm));

                        return null;
                    }
                }
                webServices.g.WriteLog("USEROSS unexpected response");
                return null;
            }
            return xReply;
        }


        /// <summary>
        /// Collects the room types and availability entries parsed by send and turns them into
        /// allotment messages. rooms has a fixed 730 slots and roomCount counts the filled ones.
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

            /// <summary>
            /// Fills the next free slot and returns it; adding more than 730 room types makes the
            /// array index throw.
            /// </summary>
            public roomTypes roomadd(string invcode)
            {
                rooms[roomCount] = new roomTypes();
                rooms[roomCount].InvCode = invcode;
                roomCount++;
                return rooms[roomCount - 1];
            }

            /// <summary>
            /// Sends one setAllotments message per run of consecutive days for each room type and
            /// returns the last reply. It stops early with null when a send fails, or with the
            /// reply whose code element is not 0. With no room types it returns null, which send
            /// treats as a failure.
            /// </summary>
            public XmlDocument toXML()
            {

                webServices.webService.Source = "USEROSS";

                string[] pms_credentials = new string[2];
                string[] parameters = new string[8];

                pms_credentials = webServices.g.getCredentials();
                XmlDocument xReply = null;

                parameters[0] = webServices.g.getConfigValue("hotel");
                parameters[1] = pms_credentials[0];
                parameters[2] = pms_credentials[1];
                parameters[3] = " ";

                // Shared head of every message; sendROSSMessage fills VVVVVV, UUUUUU and PPPPPP,
                // and the room, dates and values are appended for each run.
                string setrooms = "<SOAP-ENV:setAllotments> "+
                "<vendor_id xsi:type=\"xsd:string\">VVVVVV</vendor_id>"+
                "<login xsi:type=\"xsd:string\">UUUUUU</login>"+
                "<password xsi:type=\"xsd:string\">PPPPPP</password> ";


                for (int room = 0; room < roomCount; room++)
                {
                    webServices.g.WriteLog("USEROSS: sending roomid [" + rooms[room].InvCode + "], records=" + rooms[room].Count);
                    int end = 0;
                    // current jumps to just past each run's last entry, so runs never overlap and
                    // every entry is sent once.
                    for (int current = 0; current < rooms[room].Count; current = end+1)
                    {
                        // find a date block with no rows missing
                        DateTime dt1 = rooms[room].avail[current].StartDate;
                        end = current;
                        TimeSpan d;
                        // Grows the run while the entry k places after current finishes exactly k
                        // days after the run's start. With single-day entries on days 1, 2, 3 and
                        // 5, end 1 gives 1 day, end 2 gives 2, and end 3 gives 4 and stops; after
                        // end-- the run is entries 0 to 2, and the next run starts at 3. Times of
                        // day must match, since a fractional day never equals the count. Reading
                        // past the filled entries throws and the catch ends the run.
                        do
                        {
                            end++;
                            try
                            {
                                DateTime dt2 = rooms[room].avail[end].FinishDate;
                                d = dt2 - dt1;
                            }
                            catch
                            {
                                d = TimeSpan.Zero;
                            }
                        } while (d.TotalDays == end - current);
                        end--;

                        string roomsToSend = setrooms;

                       roomsToSend += "<room_id xsi:type=\"xsd:int\">" + rooms[room].InvCode + "</room_id> \n";
                       roomsToSend += "<start_date xsi:type=\"xsd:string\">" + rooms[room].avail[current].StartDate.ToString("yyyy-MM-dd") + "</start_date> \n" +
                           "<end_date xsi:type=\"xsd:string\">" + rooms[room].avail[end].FinishDate.ToString("yyyy-MM-dd") + "</end_date> \n ";
                        // The array size is the number of entries in the run, and each item
                        // carries that entry's Count in entry order.
                        roomsToSend += "<values SOAP-ENC:arrayType=\"ns1:int[" + (end - current + 1).ToString() + "]\" xsi:type=\"ns1:intArray\"> \n";

                        for (int i = current; i < end + 1; i++)
                        {
                            roomsToSend += "<item xsi:type=\"xsd:string\">" + rooms[room].avail[i].Count.ToString() + "</item> \n";
                        }

                        roomsToSend += "</values> \n";
                        roomsToSend += " </SOAP-ENV:setAllotments>";


                        // The new UseROSS instance is used only to reach sendROSSMessage. With
                        // returnName setAllotmentsReturn, the reply comes back non-null only if it
                        // contains a setAllotmentsReturnRS element.
                        UseROSS u = new UseROSS();
                        xReply = u.sendROSSMessage(roomsToSend, parameters, "setAllotmentsReturn");
                        if (xReply == null) return null;

                        // The //code path is matched without a namespace; a code other than 0
                        // stops all remaining runs and room types.
                        XmlNode xn = xReply.SelectSingleNode("//code");
                        if (xn != null)
                            if (xn.InnerText != "0")
                                return xReply;
                    }
                }
                return xReply;
            }
        }

        /// <summary>
        /// One room type's InvCode and up to 730 availability entries. add appends a blank entry
        /// and returns its index; Count is both the number of filled entries and the next free
        /// slot.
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
                return Count - 1;
            }
        }

        /// <summary>
        /// A date range and its room count; single-day entries have equal StartDate and FinishDate.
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
        /// Reads an availability file, sends it through request.toXML and returns 0 on success,
        /// including when the server reports only warnings, or 1 on failure. Each failure is logged
        /// and written through writeInfile; a file that cannot be opened is also deleted if
        /// possible.
        /// </summary>
        public int send(string availabilityfile)
        {
            StreamReader fIn;

            try
            {
                fIn = new StreamReader(availabilityfile);
            }
            catch
            {
                webServices.g.WriteLog("Error opening file " + availabilityfile);
                webServices.g.writeInfile("error", "Error opening file " + availabilityfile);
                try
                {
                    // Whether or not the delete succeeds, the result is 1.
                    System.IO.File.Delete(availabilityfile);
                }
                catch
                {
                    webServices.g.WriteLog("Could not delete availabilityfile");
                    return 1;
                }
                return 1;
            }

            string[] pms_credentials= webServices.g.getCredentials();
            request r = new request();
            r.username = pms_credentials[0];
            r.password = pms_credentials[1];

            // room and availIndex point at the entry that later keys fill, on the same line or on
            // later lines, so each key applies to the most recent RoomTypeID and date entry.
            int room = 0, availIndex = 0;

            using (fIn)
            while (!fIn.EndOfStream)
            {
                string line = fIn.ReadLine();
                // Each line is a comma-separated list of key=value pairs, and each value is
                // stripped of surrounding quotes and spaces.
                string[] p = line.Split(',');
                for (int i = 0; i <= p.GetUpperBound(0); i++)
                {
                    string[] q = p[i].Split('=');
                    if (q.GetUpperBound(0) > 0)
                        q[1] = q[1].Trim(new char[] { '\"', ' ' });
                    switch (q[0])
                    {
                        // The count keys are accepted and ignored; the arrays grow one entry at a
                        // time instead.
                        case "RoomTypeCount":
                            break;
                            
                        case "RoomTypeID":
                            // room is set before roomadd, so it indexes the room type just added.
                            room = r.roomCount;
                            r.roomadd(q[1]);
                            break;

                        case "AvailabilityCount":
                            break;

                        case "RateCount":
                            break;

                        case "MinStayCount":
                            break;

                        // FromDate opens a new entry, and a ToDate that follows closes that same
                        // entry's range.
                        case "FromDate":
                            availIndex = r.rooms[room].add();
                            if (!DateTime.TryParse(q[1], out r.rooms[room].avail[availIndex].StartDate))
                            {
                                webServices.g.WriteLog("PUT::Bad input Date: " + q[1], -25, false);
                                webServices.g.writeInfile("error", "PUT::Bad input Date:: " + q[1]);
                                // Returning inside the using block still disposes the reader.
                                return 1;
                            }
                            break;


                        case "ToDate":
                            if (!DateTime.TryParse(q[1], out r.rooms[room].avail[availIndex].FinishDate))
                            {
                                webServices.g.WriteLog("PUT::Bad input Date: " + q[1], -25, false);
                                webServices.g.writeInfile("error", "PUT::Bad input Date:: " + q[1]);
                                return 1;
                            }
                            break;

                        // Date opens a single-day entry whose finish equals its start.
                        case "Date":
                             availIndex = r.rooms[room].add();
                            if (!DateTime.TryParse(q[1], out r.rooms[room].avail[availIndex].StartDate))
                            {
                                webServices.g.WriteLog("PUT::Bad input Date: " + q[1], -25, false);
                                webServices.g.writeInfile("error", "PUT::Bad input Date:: " + q[1]);
                                return 1;
                            }
                            r.rooms[room].avail[availIndex].FinishDate = r.rooms[room].avail[availIndex].StartDate;
                            break;

                        case "Count":
                            // A non-numeric Count throws FormatException out of send.
                            int rooms = Convert.ToInt32(q[1]);
                            r.rooms[room].avail[availIndex].Count = rooms;
                            break;
                    }
                }
            }
            fIn.Close();
            // toXML does all the sending; its null return covers both a failed request and a file
            // that defined no room types.
            XmlDocument xDoc=r.toXML();
            if (xDoc == null) return 1;

            // A code element other than 0 marks failure, and its description text is logged.
            XmlNode xErr = xDoc.SelectSingleNode("//code");
            if (xErr != null)
                if (xErr.InnerText != "0")
                {

                    xErr = xDoc.SelectSingleNode("//description");
                    webServices.g.WriteLog("PUT::Server returned error: " + xErr.InnerText, -25, false);
                    webServices.g.writeInfile("error", "Server returned error: " + xErr.InnerText);
                    return 1;
                }

            // OTA_ErrorRS elements report failure through their ErrorMessage attribute; only the
            // first one is reported.
            XmlNodeList xl = xDoc.GetElementsByTagName("OTA_ErrorRS");
            if ( xl.Count != 0)
            {
                webServices.g.WriteLog("PUT::Server returned error: " +xl[0].Attributes["ErrorMessage"].Value, -26, false);
                webServices.g.writeInfile("error", "Server returned error: " +xl[0].Attributes["ErrorMessage"].Value);
                return 1;
            }

            // All warnings are logged, but only the first is written to the error info file, and
            // the result is still 0.
            xl = xDoc.GetElementsByTagName("Warning");
            if (xl.Count != 0)
            {
                for (int i = 0; i < xl.Count; i++)
                    webServices.g.WriteLog("Server returned warnings: " + xl[i].InnerText);
                webServices.g.writeInfile("error", "warnings returned -" + xl[0].InnerText);
            }
            else
            {
                webServices.g.WriteLog("Availability successfully updated");
                webServices.g.writeInfile("report", "availability data send successfully");
            }
            return 0;
        }
#endregion

#region misc

        /// <summary>
        /// Returns the inner text of the first node matching path. It returns an empty string when
        /// nothing matches or the lookup throws, so callers cannot tell a missing element from an
        /// empty one.
        /// </summary>
        public static string GetNode(XmlNode x, string path, XmlNamespaceManager n)
        {
            string s = "";
            try
            {
                s = x.SelectSingleNode(path, n).InnerText;
            }
            catch
            {
                // ignore null node
            }
            return s;
        }


        /// <summary>
        /// Asks the card service for the card behind groupId, decrypts the Details payload and
        /// writes the card number (through encode), expiry and cardholder name to w. A failed post,
        /// a response containing error, or a failed decryption returns without writing card lines.
        /// </summary>
        private void getCreditCardDetails(string groupId, TextWriter w)
        {
            if (groupId == "")
                return;

            SHA1Managed sha1 = new SHA1Managed();
            Random r = new Random();
            string shared_key = "YOUR_USER_ID";

            // messageId is a random non-negative int and timestamp is the whole seconds since the
            // Unix epoch in UTC; both go into the message and into the fingerprint.
            string messageId = r.Next().ToString();
            
            string timestamp = Convert.ToString((int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);

            // The fingerprint is the SHA-1 of user id, vendor id, message id and timestamp joined
            // by |, written as 40 lowercase hex characters once BitConverter's dashes are removed.
            var sig = sha1.ComputeHash(Encoding.ASCII.GetBytes(shared_key + "|" + "YOUR_VENDOR_ID" + "|" + messageId + "|" + timestamp));
            string fingerprint = BitConverter.ToString(sig).Replace("-", "").ToLower();


            string requestXml =
            @"<?xml version=""1.0"" encoding=""UTF-8""?>";

            requestXml += "<CardRequest><Authentication>";
            requestXml += "<UserID>" + shared_key + "</UserID>";
            requestXml += "<Fingerprint>" + fingerprint + "</Fingerprint>";
            requestXml += "</Authentication>";
            requestXml += "<MessageInfo><MessageID>" + messageId + "</MessageID>";
            requestXml += "<MessageTimestamp>" + timestamp + "</MessageTimestamp>";
            requestXml += "<TimeoutValue>60</TimeoutValue>";
            requestXml += "<ApiVersion>1.0</ApiVersion>";
            requestXml += "</MessageInfo>";


            requestXml += "<BookingId>";
            requestXml += "<id>" + groupId + "</id>";
            requestXml += "</BookingId></CardRequest>";


            string result = "";
            if (!PostCardRequest("", requestXml, ref result)) return;

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(result);

            // The test is on the raw text, so any occurrence of error anywhere in the response
            // skips the card lines.
            if (result.IndexOf("error") == -1)
            {
                // Card/Details is a relative path from the document node, so the root element must
                // be Card.
                string Details = xmlDoc.SelectSingleNode("Card/Details").InnerText;

                // Details is base64 RSA ciphertext decrypted with private_key.pem from the current
                // folder; the plaintext must itself be XML with Number, ExpiryDate and Name
                // elements.
                string decoded = Decrypt(Details, @".\", "YOUR_KEY_PASSWORD");
                if (decoded == null) return;

                // decript
                XmlDocument decdoc = new XmlDocument();
                decdoc.LoadXml(decoded);

                w.WriteLine("card #=" + webServices.g.encode(decdoc.SelectSingleNode("//Number").InnerText));
                w.WriteLine("card expiry date=" + decdoc.SelectSingleNode("//ExpiryDate").InnerText);
                w.WriteLine("cardholder name=" +decdoc.SelectSingleNode("//Name").InnerText);
            }

        }

        /// <summary>
        /// Posts postData as UTF-8 text/xml to the card endpoint. It returns true with the body in
        /// xmlResponse, or false when the body contains &lt;error message= or the request throws.
        /// Exceptions are logged; an error body is left in xmlResponse.
        /// </summary>
        public bool PostCardRequest(string postScript, string postData, ref string xmlResponse)
        {
            string exString = "";

            try
            {

                  string strUrl = "https://payment.useross.com/payments/xml/cards/";


                // Setting ServicePointManager.SecurityProtocol applies to every later request in
                // the process, not only this one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(strUrl);

                wr.ContentType = "text/xml";
                wr.UserAgent = "UseRoss/1.0";
                wr.Credentials = CredentialCache.DefaultCredentials;
                wr.Method = "POST";
                // KeepAlive off and a null proxy mean the connection is made directly and closed
                // after the response.
                wr.KeepAlive = false;

                byte[] postBytes = Encoding.UTF8.GetBytes(postData);
                wr.ContentLength = postBytes.Length;
                wr.Proxy = null;

                System.IO.Stream sw = wr.GetRequestStream();
                sw.Write(postBytes, 0, postBytes.Length);
                sw.Close();

                WebResponse wrsp = wr.GetResponse();
                sw = wrsp.GetResponseStream();
                System.IO.StreamReader sr = new System.IO.StreamReader(sw);
                xmlResponse = sr.ReadToEnd();
                sr.Close();
                sw.Close();
                wrsp.Close();

                // validation of the expected response
                if (xmlResponse.Contains("<error message="))
                {
                    exString = xmlResponse;
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (WebException ex)
            {
                exString = "Description: " + ex.Message;
                webServices.g.WriteLog(exString);
                return false;
            }
            catch (Exception ex)
            {
                exString = "Description: " + ex.Message;
                webServices.g.WriteLog(exString);
                return false;
            }
        }

        /// <summary>
        /// Base64-decodes cipherText, loads an RSA key pair from private_key.pem in keyFolder
        /// (through a PasswordFinder when password is non-empty) and decrypts it with OAEP. It
        /// returns UTF-8 text, or null after logging any error.
        /// </summary>
        static string Decrypt(string cipherText, string keyFolder, string password)
        {

            try
            {
                var cipherBytes = System.Convert.FromBase64String(cipherText);

                var sr = System.IO.File.OpenText(keyFolder + "\\private_key.pem");
                PemReader pem;

                if (password == "")
                {
                    pem = new PemReader(sr);
                }
                else
                {
                    pem = new PemReader(sr, new PasswordFinder(password));
                }



                // The cast requires the PEM to hold a key pair; any other object type throws and
                // yields null.
                AsymmetricCipherKeyPair keys = (AsymmetricCipherKeyPair)pem.ReadObject();
                sr.Close();
                OaepEncoding eng = new OaepEncoding(new RsaEngine());
                eng.Init(false, keys.Private);

                int length = cipherBytes.Length;
                // For decryption the input block size equals the key size in bytes, so the
                // ciphertext is read as consecutive OAEP blocks, each decrypted on its own and the
                // plaintexts joined. A 512-byte input with a 2048-bit key is two 256-byte blocks.
                int blockSize = eng.GetInputBlockSize();
                List<byte> plainTextBytes = new List<byte>();
                for (int chunkPosition = 0; chunkPosition < length; chunkPosition += blockSize)
                {
                    int chunkSize = Math.Min(blockSize, length - chunkPosition);
                    plainTextBytes.AddRange(eng.ProcessBlock(cipherBytes, chunkPosition, chunkSize));
                }

                string text = Encoding.UTF8.GetString(plainTextBytes.ToArray());

                return text;

            }
            catch (Exception ex)
            {
                webServices.g.WriteLog("Error decrypting card details " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Hands the stored password to PemReader when it reads an encrypted PEM.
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
        /// A date paired with an integer value; it is the element type kept by dateCollection.
        /// </summary>
        public class dateItem
        {
            public DateTime dt;
            public int iVal;
            public dateItem() { dt = new DateTime(); iVal = 0; }
        }


/// <summary>
/// Room id, name and base id; it is the value type of the d dictionary.
/// </summary>
public class roomDescription
{
    public int ID;
    public string name;
    public int baseID;

    public roomDescription(int _id, string _name, int _baseID)
    {
        this.ID = _id;
        this.name = _name;
        this.baseID = _baseID;
    }
}


/// <summary>
/// Keeps dateItems in ascending date order, with at most one item per date; StartDate and
/// FinishDate track the first and last dates as items are added.
/// </summary>
public class dateCollection
{
    public DateTime StartDate;
    public DateTime FinishDate;

    private ArrayList a;

    public dateCollection() { a = new ArrayList(); }

    /// <summary>
    /// Adds one item per day from sd through fd inclusive, each with count: a three-day range adds
    /// three items, and fd before sd adds none.
    /// </summary>
    public void AddRange(DateTime sd, DateTime fd, int count)
    {
        for (DateTime dt = sd; dt.CompareTo(fd) <= 0; dt = dt.AddDays(1))
            this.Add(dt, count);
    }

    /// <summary>
    /// Inserts or updates one date while keeping the list sorted and the bounds current.
    /// </summary>
    public void Add(DateTime dt, int count)
    {
        dateItem di = new dateItem();

        di.dt = dt;
        di.iVal = count;

        // The first item sets both bounds.
        if (this.a.Count == 0)
        {
            this.a.Add(di);
            this.StartDate = dt;
            this.FinishDate = dt;
        }
        else
        {
            // A date earlier than the first item goes to the front and moves StartDate.
            if (dt.CompareTo(((dateItem)this.a[0]).dt) < 0)
            {
                this.a.Insert(0, di);
                this.StartDate = dt;
            }
            else
            {
                // A date later than the last item is appended and moves FinishDate.
                if (dt.CompareTo(((dateItem)this.a[a.Count - 1]).dt) > 0)
                {
                    this.a.Insert(this.a.Count, di);
                    this.FinishDate = dt;
                }
                else
                {
                    // Otherwise the date lies within the bounds, so the scan reaches either an
                    // equal date, whose value is replaced, or the first later one, before which
                    // the item is inserted; the bounds stay unchanged.
                    for (int i = 0; i < this.a.Count; i++)
                    {
                        if (dt.CompareTo(((dateItem)this.a[i]).dt) == 0)
                        {
                            ((dateItem)this.a[i]).dt = dt;
                            ((dateItem)this.a[i]).iVal = count;
                            break;
                        }
                        else
                        {
                            if (dt.CompareTo(((dateItem)this.a[i]).dt) < 0)
                            {
                                this.a.Insert(i, di);
                                break;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the item with exactly this date, time included, or the first item when none matches;
    /// on an empty collection the index access throws.
    /// </summary>
    public dateItem Find(DateTime dt)
    {
        for (int i = 0; i < this.a.Count; i++)
        {
            if (dt.CompareTo(((dateItem)this.a[i]).dt) == 0)
                return (dateItem)this.a[i];
        }
        return (dateItem)a[0];
    }

    public int Count() { return this.a.Count; }

    public dateItem Item(int i) { return (dateItem)this.a[i]; }

    /// <summary>
    /// Returns the latest-dated item; on an empty collection the index is -1 and the access throws.
    /// </summary>
    public dateItem Last() { return ((dateItem)this.a[this.a.Count - 1]); }

}

#endregion
    }
}
