using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Collections.Generic;
using System.Collections;
using webServices;
using WebServices;

namespace Update247
{
    public class Update247
    {
        private bool useReservationList = false;
        public string xmlFile;
        public string lastDate;
        private Dictionary<string, string> resv = new Dictionary<string, string>();
        public static ResvData resvData;
        private string XMLfilename;
        private Dictionary<int, roomDescription> d;

        private string getrooms =
            "<getroomtypes>                             \n" +
            "	<usertoken>                            \n" +
            "      <pmsid>YOUR_PMS_ID</pmsid> \n" +
            "      <pmspassword>YOUR_PMS_PASSWORD</pmspassword> \n" +
            "		<hotelid>HHHHHH</hotelid>               \n" +
            "	</usertoken>                           \n" +
            "</getroomtypes>                            \n";

        private string getbookings =
            "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n" +
            "<getbookings> \n" +
            "  <usertoken> \n" +
            "      <pmsid>YOUR_PMS_ID</pmsid> \n" +
            "      <pmspassword>YOUR_PMS_PASSWORD</pmspassword> \n" +
            "      <hotelid>HHHHHH</hotelid> \n" +
            "  </usertoken> \n" +
            "  <bookings> \n" +
            "      <starttime>SSSSSS</starttime> \n" +
            "      <endtime>FFFFFF</endtime> \n" +
            "      <siteid>0</siteid> \n" +
            "  </bookings> \n" +
            "</getbookings>";

        private string acknowledgeBooking =
            "<acknowledgebooking>                               \n" +
            " <usertoken>                                        \n" +
            " <pmsid>YOUR_PMS_ID</pmsid>                                   \n" +
            " <pmspassword>YOUR_PMS_PASSWORD</pmspassword>               \n" +
            " <hotelid>HHHHHH</hotelid>                          \n" +
            " </usertoken>                                       \n" +
            " <booking>                                          \n" +
            " <bookingid>BBBBBB</bookingid>                      \n" +
            " <modifiedid>MMMMMM</modifiedid>                    \n" +
            " <cancelledid>CCCCCC</cancelledid>                  \n" +
            " </booking>                                         \n" +
            " <acknowledge>                                      \n" +
            " <acknowledgeid>PPPPPP</acknowledgeid>              \n" +
            " <receivetime>TTTTTT</receivetime>                  \n" +
            " </acknowledge>                                     \n" +
            " </acknowledgebooking>                              \n" +
        " ";

        private string getChannels =
            "<getsites>                                \n" +
            "	<usertoken>                            \n" +
            "<pmsid>YOUR_PMS_ID</pmsid>                                   \n" +
            " <pmspassword>YOUR_PMS_PASSWORD</pmspassword>               \n" +
            " <hotelid>HHHHHH</hotelid>                          \n" +
            " 	</usertoken>                           \n" +
            "</getsites>                               \n";

        public Update247()
        {
            Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            resvData = new ResvData("ERROR", "ERROR", "", "", "");
        }

        public void getStatic()
        {
            webService.Source = "UPDATE247";
            string[] parameters = new string[7];
            parameters[3] = g.getConfigValue("hotel");
            XmlDocument reply = sendMessage(getChannels, parameters, "get_sites.php");
            if (reply == null)
            {
                g.WriteLog("UPDATE247 Error retrieving channels", -17, false);
                return;
            }
            XmlSerializer mySerializer = null;
            XmlReader reader = null;
            if (reply.DocumentElement.Name == "response")
            {
                mySerializer = new XmlSerializer(typeof(response));

                reader = XmlReader.Create(new StringReader(reply.OuterXml));
                response r = (response)mySerializer.Deserialize(reader);
                g.WriteLog("UPDATE247 remote server reports error: " + r.description[0].error, -18, false);
                return;
            }
            else
            {
                mySerializer = new XmlSerializer(typeof(sites));
                reader = XmlReader.Create(new StringReader(reply.OuterXml));
                sites siteList = (sites)mySerializer.Deserialize(reader);
                FileInfo fi = new FileInfo(webService.folder + "\\cm-get-codes.csv");
                TextWriter tw = fi.CreateText();
                StreamWriter swChannel = new StreamWriter(new FileStream(g.filepath + "channels.csv", FileMode.Create));
                foreach (var site in siteList.site)
                {
                    string id = site.siteid;
                    string name = site.sitename;
                    swChannel.WriteLine(id + ",\"" + name + "\",\"" + name + "\"");
                }
                swChannel.Close();
                tw.Close();
            }
        }

        public void getRoomCodes(string output)
        {
            webService.Source = "UPDATE247";
            string[] parameters = new string[7];
            parameters[3] = g.getConfigValue("hotel");
            XmlDocument reply = sendMessage(getrooms, parameters, "get_roomtypes.php");
            if (reply == null)
            {
                g.WriteLog("UPDATE247 Error retrieving rooms", -17, false);
                return;
            }
            XmlSerializer mySerializer = null;
            XmlReader reader = null;
            if (reply.DocumentElement.Name == "response")
            {
                mySerializer = new XmlSerializer(typeof(response));
                reader = XmlReader.Create(new StringReader(reply.OuterXml));
                response r = (response)mySerializer.Deserialize(reader);
                g.WriteLog("UPDATE247 remote server reports error: " + r.description[0].error, -18, false);
                return;
            }
            else
            {
                mySerializer = new XmlSerializer(typeof(roomtypes));
                reader = XmlReader.Create(new StringReader(reply.OuterXml));
                roomtypes rt = (roomtypes)mySerializer.Deserialize(reader);
                FileInfo fi = new FileInfo(output);
                TextWriter tw = fi.CreateText();
                if (rt.roomtype == null)
                {
                    g.WriteLog("Error no Rooms found", -19, false);
                    tw.Close();
                } else
                {
                    foreach (var room in rt.roomtype)
                    {
                        tw.WriteLine(room.id + "," + room.description);
                        g.WriteLog(room.id + "," + room.description);
                    }
                    tw.Close();
                }
            }

        }
        public void downloadBookings(string filename, bool doReply)
        {
            webService.Source = "UPDATE247";
            string[] cParams = new string[2];
            string[] parameters = new string[7];
            parameters[3] = g.getConfigValue("hotel");

            lastDate = g.getConfigValue("lastcheck");
            if (lastDate.StartsWith("*"))
                lastDate = DateTime.Now.AddDays(-4).ToString("yyyy-MM-dd HH:mm:ss");
            if ((string.Compare(lastDate, DateTime.Now.AddDays(-4).ToString("yyyy-MM-dd HH:mm:ss"))) < 0)
            {
                lastDate = DateTime.Now.AddDays(-4).ToString("yyyy-MM-dd HH:mm:ss");
            }
            parameters[4] = lastDate;
            parameters[5] = DateTime.Now.AddHours(12).ToString("yyyy-MM-dd HH:mm:ss");
            g.WriteLog("Checking " + lastDate + " to " + DateTime.Now.AddHours(12).ToString("yyyy-MM-dd HH:mm:ss"));

            XmlDocument reply = new XmlDocument();
            if (filename == null)
            {
                reply = sendMessage(getbookings, parameters, "get_bookings.php");
                if (reply == null)
                {
                    g.WriteLog("UPDATE247 Error retrieving reservation list", -17, false);
                    return;
                }
            } else
            {
                // from=<folder> hands over the folder: its saved reply is read.
                reply.Load(Directory.Exists(filename) ? Directory.GetFiles(filename, "*.xml")[0] : filename);
            }

            XmlSerializer mySerializer = null;
            XmlReader reader = null;
            if (reply.DocumentElement.Name == "response")
            {
                mySerializer = new XmlSerializer(typeof(response));
                reader = XmlReader.Create(new StringReader(reply.OuterXml));
                response r = (response)mySerializer.Deserialize(reader);
                g.WriteLog("UPDATE247 remote server reports error: " + r.description[0].error, -20, false);
                return;
            }
            else
            {
                mySerializer = new XmlSerializer(typeof(bookings));
                reader = XmlReader.Create(new StringReader(reply.OuterXml));
                bookings bl = (bookings)mySerializer.Deserialize(reader);
                XMLfilename = webService.xmlFile;
                bool doAck = false;
                if (bl.booking == null)
                {
                    g.WriteLog("UPDATE247 no new bookings");
                } else
                {
                    foreach (var booking in bl.booking)
                    {
                        resvData=outputReservation(booking, reply);
                        // A written booking gets the in-cm-get record, acknowledged or not.
                        if (resvData.bookingID != "ERROR") doAck = true;
                        if (resvData.bookingID != "ERROR" && doReply)
                        {
                            XmlDocument ackReply = sendMessage(acknowledgeBooking, parameters, "acknowledge_booking.php");
                            if (ackReply != null) {
                                if (ackReply.DocumentElement.InnerText != "successful")
                                    g.WriteLog("Update247 error sending ack: " + ackReply.DocumentElement.InnerText, -101, false);
                                else g.WriteLog("Update247 booking ackd: " + ackReply.DocumentElement.InnerText);
                            }
                        }
                    }
                    if (doAck)
                    {
                        string ID = g.GetID(false);
                        TextWriter tw2 = new StreamWriter(g.filepath + "interface\\tmp-in-cm-get-" + ID + ".txt");
                        tw2.Write((Convert.ToInt32(ID)).ToString("000000000") + " " + DateTime.Now.ToString("dd/MM/yy  HH:mm:ss  ") + "cm-get    file rx   ");
                        for (int i = 0; i < 250; i++) tw2.Write(" ");
                        tw2.WriteLine();
                        tw2.Close();
                        File.Move(g.filepath + "interface\\tmp-in-cm-get-" + ID + ".txt", g.filepath + "interface\\in-cm-get-" + ID + ".txt");
                    }
                    g.setConfigValue("lastcheck", lastDate);
                }
            }

        }

        public ResvData outputReservation(bookingsBooking x, XmlDocument xmlDoc)
        {
            Dictionary<string, string> logDictionary = new Dictionary<string, string>();
            BookingHistory bh = new BookingHistory();
            string ID = g.GetNextID();
            TextWriter tw = null;
            string reference = "";
            try
            {
                reference = x.sitereference;
            }
            catch
            {
                g.WriteLog("Get UPDATE247 Error extracting ID", -31, false);
                return new ResvData("ERROR", "ERROR", "", "", "");
            }
            if (string.IsNullOrEmpty(reference))
                try
                {
                    reference = x.bookingid;
                }
                catch
                {
                    g.WriteLog("Get UPDATE247 Error extracting ID", -31, false);
                    return new ResvData("ERROR", "ERROR", "", "", "");
                }
            logDictionary.Add("id", reference);
            string status = "Confirmed";
            try
            {
                status = x.bookingstatus;
            }
            catch
            {
            }
            string bookingID = "";
            try
            {
                bookingID = x.bookingid;
            }
            catch
            {
            }
            try
            {
                tw = new StreamWriter(webService.folder + "\\booking-" + ID + ".txt");
            }
            catch
            {
                g.WriteLog("cm-get::UPDATE247 Error opening booking file", -32, false);
                return new ResvData("ERROR", "ERROR", "", "", "");
            }

            tw.WriteLine("channel manager=UPDATE247");
            tw.WriteLine("file create date=" + DateTime.Now.ToString("yyyy-MM-dd"));
            tw.WriteLine("file create time=" + DateTime.Now.ToString("HH:mm:ss"));
            StreamWriter log = new StreamWriter(new FileStream(g.filepath + "log\\cm-resv.txt", FileMode.Append));
            log.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + bookingID + " " + status + " ");
            log.Write(" " + x.bookingtime);
            if (string.Compare(x.bookingtime, lastDate) > 0) lastDate = x.bookingtime;
            tw.WriteLine("id=" + singleLine(bookingID));
            tw.WriteLine("cm-get version=" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            tw.WriteLine("tx file name=" + XMLfilename);
            logDictionary.Add("XMLFileName", XMLfilename);
            tw.WriteLine("reference=" + singleLine(reference));
            tw.WriteLine("pms reference=valrovan" + ID);
            logDictionary.Add("valrovan", ID);
            logDictionary.Add("bookingid", bookingID);
            if (status == "Cancelled")
            {
                tw.WriteLine("action=cancel");
                logDictionary.Add("action", "cancel");
                g.WriteLog("Cancelled booking " + ID + " ID = " + reference);
                tw.Close();
                log.WriteLine();
                log.Close();
                g.UploadFile(webService.folder + "\\booking-" + ID + ".txt");
                bh.Write(logDictionary["id"] + " " + logDictionary["action"], logDictionary);
                return new ResvData(reference, x.bookingid, ID, "", x.cancelledid);
            }
            else
            {

                if ((status == "Modified") || (status == "Reinstated"))
                {
                    tw.WriteLine("action=modify");
                    logDictionary.Add("action", "modify");
                    g.WriteLog("Modified booking " + ID + " ID = " + reference);
                }
                else
                {
                    tw.WriteLine("action=new");
                    logDictionary.Add("action", "new");
                    g.WriteLog("New booking " + ID + " ID = " + reference);
                    if (bh.Exists(reference + " new"))
                    {
                        tw.Close();
                        log.Close();
                        File.Delete(webService.folder + "\\booking-" + ID + ".txt");
                        g.WriteLog("cm-get::UPDATE247 Error booking already downloaded", -32, false);
                        return new ResvData("ERROR", "ERROR", "", "", "");
                    }
                }
                try
                {
                    tw.WriteLine("booking source=" + singleLine(x.siteid));
                    tw.WriteLine("channel code=" + singleLine(x.siteid));
                }
                catch (Exception ex)
                {
                    g.WriteLog("cm-get::UPDATE247 Error extracting source", -35, false);
                }

                string value = null;
                log.Write(" " + reference);
                try
                {
                    tw.WriteLine("first name=" + singleLine(System.Web.HttpUtility.HtmlDecode(x.guestfirstname)));
                    tw.WriteLine("surname=" + singleLine(System.Web.HttpUtility.HtmlDecode(x.guestlastname)));
                    log.Write(" " + x.guestlastname);
                    logDictionary.Add("name", x.guestfirstname + " " + x.guestlastname);

                }
                catch (Exception ex)
                {
                    g.WriteLog("cm-get::UPDATE247 Error getting booking name", -31, false);
                }
                double total = 0;
                try
                {

                    tw.WriteLine("total=" + singleLine(x.totalcost));
                    total = Double.Parse(x.totalcost);
                }
                catch (Exception ex)
                {
                    g.WriteLog("cm-get::UPDATE247 Error extracting total", -33, false);
                    tw.Close();
                    log.Close();
                    return new ResvData("ERROR", "ERROR", "", "", "");
                }
                value = singleLine(x.arrivaltime);
                if (value != null) tw.WriteLine("arrival time=" + value);

                value = singleLine(x.guestphone);
                if (value != null) tw.WriteLine("home phone #=" + value);
                value = singleLine(x.guestemail);
                if (value != null) tw.WriteLine("email=" + value);
                if (x.guestaddress != null)
                    if (x.guestaddress.Length != 0)
                    {
                        bookingsBookingGuestaddress[] ga = x.guestaddress;
                        if (!string.IsNullOrEmpty(ga[0].address)) tw.WriteLine("address 1=" + singleLine(System.Web.HttpUtility.HtmlDecode(ga[0].address)));
                        if (!string.IsNullOrEmpty(ga[0].city)) tw.WriteLine("suburb=" + singleLine(ga[0].city));
                        if (!string.IsNullOrEmpty(ga[0].state)) tw.WriteLine("state=" + singleLine(ga[0].state));
                        if (!string.IsNullOrEmpty(ga[0].postcode)) tw.WriteLine("postcode=" + singleLine(ga[0].postcode));
                    }
                if (x.creditcard != null)
                    if (x.creditcard.Length != 0)
                    {
                        bookingsBookingCreditcard cc = x.creditcard[0];
                        if (cc.cardtype.Length > 0) tw.WriteLine("payment method=" + singleLine(cc.cardtype));
                        if (cc.cardnumber.Length > 0) tw.WriteLine("card #=" + g.encode(cc.cardnumber));
                        if (cc.expiredate.Length > 0)
                        {
                            try
                            {
                                tw.WriteLine("card expiry date=" + cc.expiredate.Substring(3, 4) + "/" + cc.expiredate.Substring(0, 2) + "/01");
                            }
                            catch
                            {
                            
                            }
                        }
                        if (cc.holdername.Length > 0) tw.WriteLine("cardholder name=" + singleLine(System.Web.HttpUtility.HtmlDecode(cc.holdername)));
                        if (cc.limitamount.Length > 0) tw.WriteLine("card limit=" + singleLine(cc.limitamount));
                    }
                List<Rooms> roomList = new List<Rooms>();
                foreach (var rb in x.rooms)
                {
                    int i = 0;
                    while (i < rb.roomstays.Length)
                    {
                        Rooms r = new Rooms();
						if (i==0)
						if (rb.roomaddons != null)
						{
							foreach (var addon in rb.roomaddons)
							{
								r.addons.Add(new Rooms.Addon(addon.addonname, addon.date, addon.addonquantity, addon.price, addon.totalcost));
							}
						}
                        int.TryParse(rb.roomid, out r.roomid);
                        DateTime.TryParse(rb.roomstays[i].date, out r.startDate);
                        r.finishDate = r.startDate.AddDays(1);
                        r.adults = rb.roomstays[i].adultcount;
                        r.children = rb.roomstays[i].childcount;
                        r.roomCount = rb.roomstays[i].roomquantity;
                        int c = 0;
                        double totalCost= 0;
                        double.TryParse(rb.roomstays[i].totalcost, out totalCost);
                        r.addDayRate(r.startDate, totalCost / double.Parse(r.roomCount));
                        i++;
                        while ((i < rb.roomstays.Length) &&
                            r.adults == rb.roomstays[i].adultcount &&
                            r.children == rb.roomstays[i].childcount &&
                            r.roomCount == rb.roomstays[i].roomquantity
                            )
                        {
                            DateTime.TryParse(rb.roomstays[i].date, out r.finishDate);
                            double.TryParse(rb.roomstays[i].totalcost, out totalCost);
                            r.addDayRate(r.finishDate, totalCost / double.Parse(r.roomCount));

                            r.finishDate = r.finishDate.AddDays(1);
                            i++;
                        }
                        roomList.Add(r);
                    }
                }
                for (int i = 0; i < roomList.Count; i++)
                {
                    for (int c = 0; c < int.Parse(roomList[i].roomCount); c++)
                    {
                        int cAdults = int.Parse(roomList[i].adults) / int.Parse(roomList[i].roomCount);
                        int cAdultsRemainder = int.Parse(roomList[i].adults) % int.Parse(roomList[i].roomCount);
                        int cChildren = int.Parse(roomList[i].children) / int.Parse(roomList[i].roomCount);
                        int cChildrenRemainder = int.Parse(roomList[i].children) % int.Parse(roomList[i].roomCount);
                        if (c == 0)
                        {
                            cAdults += cAdultsRemainder;
                            cChildren += cChildrenRemainder;
                        }
                        tw.WriteLine("[room type]");
                        tw.WriteLine("arrive=" + roomList[i].startDate.ToString("yyyy-MM-dd"));
                        log.Write(" " + roomList[i].startDate.ToString("yyyy-MM-dd"));
                        tw.WriteLine("depart=" + roomList[i].finishDate.ToString("yyyy-MM-dd"));
                        tw.WriteLine("room type=" + roomList[i].roomid.ToString());
                        tw.WriteLine("room count=1");
                        tw.WriteLine("adults=" + cAdults.ToString());
                        tw.WriteLine("children=" + cChildren.ToString());
                        if (roomList[i].addons.Count > 0)
                        {
                            foreach (Rooms.Addon addon in roomList[i].addons)
                            {
                                tw.WriteLine("extra=" + singleLine(addon.addonname) + "|" + singleLine(addon.addonquantity) + "|" + singleLine(addon.totalcost));
                            }
                        }
                        for (int rt = 0; rt < roomList[i].getDayRateLength(); rt++) tw.WriteLine(roomList[i].getDayRate(rt));
                    }
                }
				if (x.specialrequest!=null) {
					webService.writeNotes(tw, System.Web.HttpUtility.HtmlDecode(x.specialrequest));
				}
                log.WriteLine();
                log.Close();
                tw.WriteLine("[end]");
                tw.WriteLine();
                tw.WriteLine();
                tw.WriteLine();
                tw.WriteLine(g.encodeCreditCardInfo(xmlDoc.OuterXml));
                tw.Close();
                g.UploadFile(webService.folder + "\\booking-" + ID + ".txt");
                bh.Write(logDictionary["id"] + " " + logDictionary["action"], logDictionary);
                return new ResvData(reference, x.bookingid, ID, (status == "Modified" ? x.modifiedid : ""), "");
            }
        }
        private static string singleLine(string value)
        {
            if (value == null) return null;
            return value.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
        }

        public static XmlDocument sendMessage(string strXML, string[] parameters, string scriptName)
        {
            strXML = strXML.Replace("BBBBBB", resvData.bookingID);
            strXML = strXML.Replace("CCCCCC", resvData.cancelID);
            strXML = strXML.Replace("MMMMMM", resvData.modifyID);
            strXML = strXML.Replace("PPPPPP", resvData.PMSID);
            strXML = strXML.Replace("TTTTTT", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
            strXML = strXML.Replace("HHHHHH", parameters[3]);
            strXML = strXML.Replace("SSSSSS", parameters[4]);
            strXML = strXML.Replace("FFFFFF", parameters[5]);
            XmlDocument reply = webService.request(strXML, parameters[1], parameters[2], g.getConfigValue("getep") + scriptName, scriptName, 0);

            if (reply.DocumentElement.Name == "Errors") return null;
            return reply;
        }

        public int sendRate(string availabilityfile)
        {
            StreamReader r;
            try
            {
                r = new StreamReader(availabilityfile);
            }
            catch
            {
                g.WriteLog("Error opening file " + availabilityfile, -102, false);
                g.writeInfile("error", "Error opening file " + availabilityfile);
                try
                {
                    File.Delete(availabilityfile);
                }
                catch
                {
                    g.WriteLog("Could not delete availabilityfile", -104, false);
                    return 1;
                }
                return 1;
            }
            string[] credentials = g.getCredentials();
            requestRate req = new requestRate();
            req.username = credentials[0];
            req.password = credentials[1];
            int availIndex = 0;
            int roomIndex=0;
            string line;
            string[] fields;
            string[] pair;
            DateTime sDate=DateTime.Today;
            DateTime fDate=DateTime.Today;
            using (r)
            while (!r.EndOfStream)
            {
                line = r.ReadLine();
                fields = line.Split(',');
                for (int t = 0; t <= fields.GetUpperBound(0); t++)
                {
                    pair = fields[t].Split('=');
                    if (pair.GetUpperBound(0) > 0) pair[1] = pair[1].Trim('"', ' ');
                    switch (pair[0])
                    {
                        case "RoomTypeCount":
                            break;
                        case "RoomTypeID":
                            roomIndex = req.roomCount;
                            req.roomadd(pair[1]);
                            break;
                        case "AvailabilityCount":
                            break;
                        case "RateCount":
                            break;
                        case "MinStay":
                            int minstay = Convert.ToInt32(pair[1]);
                            req.rooms[roomIndex].avail[availIndex].MinStay = minstay;
                            break;
                        case "Date":
                            availIndex = req.rooms[roomIndex].add();
                            if (DateTime.TryParse(pair[1], out req.rooms[roomIndex].avail[availIndex].StartDate) == false)
                            {
                                g.WriteLog("PUT::Bad input Date: " + pair[1], -25, false);
                                g.writeInfile("error", "PUT::Bad input Date:: " + pair[1]);
                                return 1;
                            }
                            req.rooms[roomIndex].avail[availIndex].FinishDate = req.rooms[roomIndex].avail[availIndex].StartDate;
                            break;
                        case "FromDate":
                            availIndex = req.rooms[roomIndex].add();
                            if (DateTime.TryParse(pair[1], out req.rooms[roomIndex].avail[availIndex].StartDate) == false)
                            {
                                g.WriteLog("PUT::Bad input Date: " + pair[1], -25, false);
                                g.writeInfile("error", "PUT::Bad input Date:: " + pair[1]);
                                return 1;
                            }
                            break;
                        case "ToDate":

                            if (DateTime.TryParse(pair[1], out req.rooms[roomIndex].avail[availIndex].FinishDate) == false)
                            {
                                g.WriteLog("PUT::Bad input Date: " + pair[1], -25, false);
                                g.writeInfile("error", "PUT::Bad input Date:: " + pair[1]);
                                return 1;
                            }
                            break;
                        case "Rate":
                            int rate = Convert.ToInt32(pair[1]);
                            req.rooms[roomIndex].avail[availIndex].Count = rate;
                            break;
                    }
                }
            }
            r.Close();

            if (req.toXML()) g.writeInfile("report", "rate data send successfully");
            else
            {
                g.programStatus = false;
                g.writeInfile("report", "error sending availability");
            }
            return 0;
        }

        public int send(string availabilityfile)
        {
            StreamReader r;
            try
            {
                r = new StreamReader(availabilityfile);
            }
            catch
            {
                g.WriteLog("Error opening file " + availabilityfile, -105, false);
                g.writeInfile("error", "Error opening file " + availabilityfile);
                try
                {
                    File.Delete(availabilityfile);
                }
                catch
                {
                    g.WriteLog("Could not delete availabilityfile", -106, false);
                    return 1;
                }
                return 1;
            }
            string[] credentials = g.getCredentials();
            request req = new request();
            req.username = credentials[0];
            req.password = credentials[1];
            int availIndex = 0;
            int roomIndex=0;
            string line;
            string[] fields;
            string[] pair;
            DateTime sDate=DateTime.Today;
            DateTime fDate=DateTime.Today;
            using (r)
            while (!r.EndOfStream)
            {
                line = r.ReadLine();
                fields = line.Split(',');
                for (int t = 0; t <= fields.GetUpperBound(0); t++)
                {
                    pair = fields[t].Split('=');
                    if (pair.GetUpperBound(0) > 0) pair[1] = pair[1].Trim('"', ' ');
                    switch (pair[0])
                    {
                        case "RoomTypeCount":
                            break;
                        case "RoomTypeID":
                            roomIndex = req.roomCount;
                            req.roomadd(pair[1]);
                            break;
                        case "AvailabilityCount":
                            break;
                        case "RateCount":
                            break;
                        case "MinStayCount":
                            break;
                        case "FromDate":
                            availIndex = req.rooms[roomIndex].add();
                            if (DateTime.TryParse(pair[1], out req.rooms[roomIndex].avail[availIndex].StartDate) == false)
                            {
                                g.WriteLog("PUT::Bad input Date: " + pair[1], -25, false);
                                g.writeInfile("error", "PUT::Bad input Date:: " + pair[1]);
                                return 1;
                            }
                            break;
                        case "ToDate":
                            if (DateTime.TryParse(pair[1], out req.rooms[roomIndex].avail[availIndex].FinishDate) == false)
                            {
                                g.WriteLog("PUT::Bad input Date: " + pair[1], -25, false);
                                g.writeInfile("error", "PUT::Bad input Date:: " + pair[1]);
                                return 1;
                            }
                            break;
                        case "Date":
                            availIndex = req.rooms[roomIndex].add();
                            if (DateTime.TryParse(pair[1], out req.rooms[roomIndex].avail[availIndex].StartDate) == false)
                            {
                                g.WriteLog("PUT::Bad input Date: " + pair[1], -25, false);
                                g.writeInfile("error", "PUT::Bad input Date:: " + pair[1]);
                                return 1;
                            }
                            req.rooms[roomIndex].avail[availIndex].FinishDate = req.rooms[roomIndex].avail[availIndex].StartDate;
                            break;
                        case "Count":
                            int count = Convert.ToInt32(pair[1]);
                            req.rooms[roomIndex].avail[availIndex].Count = count;
                            break;
                    }
                }
            }
            r.Close();

            if (req.toXML()) g.writeInfile("report", "availability data send successfully");
            else
            {
                g.programStatus = false;
                g.writeInfile("report", "error sending availability");
            }
            return 0;
        }
        private class requestRate
        {
            public string username;
            public string password;
            public string HotelCode;
            public string HotelName;
            public roomTypes[] rooms;
            public int roomCount;
            public requestRate()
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

            public bool toXML()
            {
                webService.Source = "UPDATE247";
                string[] credentials = new string[2];
                string[] parameters = new string[7];
                credentials = g.getCredentials();
                XmlDocument xmldoc = null;
                bool sent = true;
                parameters[3] = g.getConfigValue("hotel");
                for (int i = 0; i < roomCount; i++)
                {
                    int c = 0;
                    if (rooms[i].Count > 1)
                        do
                        {
                            if ((rooms[i].avail[c].Count == rooms[i].avail[c + 1].Count) &&
                                (rooms[i].avail[c].FinishDate.AddDays(1) == rooms[i].avail[c + 1].StartDate))
                            {
                                rooms[i].avail[c].FinishDate = rooms[i].avail[c + 1].FinishDate;
                                for (int d = c + 1; d < rooms[i].Count - 1; d++)
                                {
                                    rooms[i].avail[d].Count = rooms[i].avail[d + 1].Count;
                                    rooms[i].avail[d].StartDate = rooms[i].avail[d + 1].StartDate;
                                    rooms[i].avail[d].FinishDate = rooms[i].avail[d + 1].FinishDate;
                                    rooms[i].avail[d].MinStay = rooms[i].avail[d + 1].MinStay;
                                }
                                rooms[i].Count--;
                            }
                            else c++;
                        } while (c < rooms[i].Count - 1);

                }
                for (int i = 0; i < roomCount; i++)
                {
                    string strXML = "<setrate> \n" +
                        "   <usertoken> \n" +
                        "      <pmsid>YOUR_PMS_ID</pmsid> \n" +
                        "      <pmspassword>YOUR_PMS_PASSWORD</pmspassword> \n" +
                        "		<hotelid>HHHHHH</hotelid>               \n" +
                        "   </usertoken>";
                    g.WriteLog("UPDATE247: sending roomid [" + rooms[i].InvCode + "], records=" + rooms[i].Count.ToString());
                    for (int c = 0; c < rooms[i].Count; c++)
                    {
                        strXML = strXML +
                            "<rate> \n" +
                            "<roomtypeid>" + rooms[i].InvCode + "</roomtypeid>" +
                            "                 \n";
                        strXML = strXML +
                            "<ratedate>" + rooms[i].avail[c].StartDate.ToString("yyyy-MM-dd") + "</ratedate>" +
                            "    \n";

                        if (rooms[i].avail[c].StartDate.ToString("yyyy-MM-dd").CompareTo(rooms[i].avail[c].FinishDate.ToString("yyyy-MM-dd")) != 0)
                            strXML = strXML +
                            "<rateenddate>" + rooms[i].avail[c].FinishDate.ToString("yyyy-MM-dd") + "</rateenddate>" +
                            "    \n";
                        strXML = strXML +
                            "<roomrate>" + rooms[i].avail[c].Count.ToString() + "</roomrate>  \n" +
                            "<minimumnightstay>" + rooms[i].avail[c].MinStay.ToString() + "</minimumnightstay>        \n" +
                            "</rate> \n";
                    }
                    strXML += "</setrate>";
                xmldoc = sendMessage(strXML, parameters, "set_rate.php");
                if (xmldoc == null)
                {
                    g.WriteLog("UPDATE247 Error setting rates "+rooms[i].InvCode, -17, false);
                    sent = false;
                    continue;
                }

                XmlSerializer mySerializer = null;
                XmlReader reader = null;
                mySerializer = new XmlSerializer(typeof(response));
                reader = XmlReader.Create(new StringReader(xmldoc.OuterXml));
                response r = (response)mySerializer.Deserialize(reader);
                if (r.status == "failed")
                {
                    g.WriteLog("UPDATE247 remote server reports error: " + r.description[0].error + " room " + rooms[i].InvCode, -19, false);
                    sent = false;
                }
                else g.WriteLog("UPDATE247 successfully uploaded availability "+rooms[i].InvCode);
                }

                return sent;
            }
    }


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

            public bool toXML()
            {
                webService.Source = "UPDATE247";
                string[] credentials = new string[2];
                string[] parameters = new string[7];
                credentials = g.getCredentials();
                XmlDocument xmldoc = null;
                parameters[3] = g.getConfigValue("hotel");
                string strXML = "<setallotment> \n" +
                    "   <usertoken> \n" +
                    "      <pmsid>YOUR_PMS_ID</pmsid> \n" +
                    "      <pmspassword>YOUR_PMS_PASSWORD</pmspassword> \n" +
                    "		<hotelid>HHHHHH</hotelid>               \n" +
                    "   </usertoken>";
                for (int i = 0; i < roomCount; i++)
                {
                    int c = 0;
                    if (rooms[i].Count > 5)
                        do
                        {
                            if ((rooms[i].avail[c].Count == rooms[i].avail[c + 1].Count) &&
                                (rooms[i].avail[c].FinishDate.AddDays(1) == rooms[i].avail[c + 1].StartDate))
                            {
                                rooms[i].avail[c].FinishDate = rooms[i].avail[c + 1].FinishDate;
                                for (int d = c + 1; d < rooms[i].Count - 1; d++)
                                {
                                    rooms[i].avail[d].Count = rooms[i].avail[d + 1].Count;
                                    rooms[i].avail[d].StartDate = rooms[i].avail[d + 1].StartDate;
                                    rooms[i].avail[d].FinishDate = rooms[i].avail[d + 1].FinishDate;
                                }
                                rooms[i].Count--;
                            }
                            else c++;
                        } while (c < rooms[i].Count - 1);

                }
                for (int i = 0; i < roomCount; i++)
                {
                    g.WriteLog("UPDATE247: sending roomid [" + rooms[i].InvCode + "], records=" + rooms[i].Count.ToString());
                    for (int c = 0; c < rooms[i].Count; c++)
                    {
                        strXML = strXML +
                            "<allotment> \n" +
                            "<roomtypeid>" + rooms[i].InvCode + "</roomtypeid>" +
                            "                 \n";
                        strXML = strXML +
                            "<allotmentdate>" + rooms[i].avail[c].StartDate.ToString("yyyy-MM-dd") + "</allotmentdate>" +
                            "    \n";

                        if (rooms[i].avail[c].StartDate.ToString("yyyy-MM-dd").CompareTo(rooms[i].avail[c].FinishDate.ToString("yyyy-MM-dd")) != 0)
                            strXML = strXML +
                            "<allotmentenddate>" + rooms[i].avail[c].FinishDate.ToString("yyyy-MM-dd") + "</allotmentenddate>" +
                            "    \n";
                        strXML = strXML +
                            "<availableallotment>" + rooms[i].avail[c].Count.ToString() + "</availableallotment>  \n" +
                            "<stopsell>false</stopsell>                   \n" +
                            "</allotment> \n";

                    }
                }
                strXML += "</setallotment>";

                xmldoc = sendMessage(strXML, parameters, "set_allotment.php");
                if (xmldoc == null)
                {
                    g.WriteLog("UPDATE247 Error retrieving allotments", -17, false);
                    return false;
                }

                XmlSerializer mySerializer = null;
                XmlReader reader = null;
                mySerializer = new XmlSerializer(typeof(response));
                reader = XmlReader.Create(new StringReader(xmldoc.OuterXml));
                response r = (response)mySerializer.Deserialize(reader);
                if (r.status == "failed")
                {
                    g.WriteLog("UPDATE247 remote server reports error: " + r.description[0].error, -108, false);
                    return false;
                }

                g.WriteLog("UPDATE247 successfully uploaded availability");
                return true;
            }
        }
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

        public class availability
        {
            public DateTime StartDate;
            public DateTime FinishDate;
            public int Count;
            public int MinStay = 1;
            public availability()
            {
                Count = 0;
            }

        }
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


        public class dateCollection
        {
            public DateTime StartDate;
            public DateTime FinishDate;
            private ArrayList a;
            public dateCollection()
            {
                a = new ArrayList();
            }

            public void AddRange(DateTime sd, DateTime fd, int count)
            {
                for (DateTime d = sd; d.CompareTo(fd) <= 0; d = d.AddDays(1))
                    Add(d, count);
            }
            
            public void Add(DateTime dt, int count)
            {
                dateItem i = new dateItem();
                i.dt = dt;
                i.iVal = count;
                if (a.Count == 0)
                {
                    a.Add(i);
                    StartDate = dt;
                    FinishDate = dt;
                    return;
                }
                if (dt.CompareTo(((dateItem)a[0]).dt) < 0)
                {
                    a.Insert(0, i);
                    StartDate = dt;
                    return;
                }
                if (dt.CompareTo(((dateItem)a[a.Count - 1]).dt) > 0)
                {
                    a.Insert(a.Count, i);
                    FinishDate = dt;
                    return;
                }
                for (int c = 0; c < a.Count; c++)
                {
                    if (dt.CompareTo(((dateItem)a[c]).dt) == 0)
                    {
                        ((dateItem)a[c]).dt = dt;
                        ((dateItem)a[c]).iVal = count;
                        return;
                    }
                    else if (dt.CompareTo(((dateItem)a[c]).dt) < 0)
                    {
                        a.Insert(c, i);
                        return;
                    }
                }
            }

            public dateItem Find(DateTime dt)
            {
                for (int c = 0; c < a.Count; c++)
                {
                    if (dt.CompareTo(((dateItem)a[c]).dt) == 0)
                        return (dateItem)a[c];
                }
                return (dateItem)a[0];
            }

            public int Count()
            {
                return a.Count;
            }
            public dateItem Item(int i)
            {
                return (dateItem)a[i];
            }
            public dateItem Last()
            {
                return (dateItem)a[a.Count - 1];
            }
        }
        public class Rooms
        {
            public DateTime startDate;
            public DateTime finishDate;
            public string roomCount;
            public string adults;
            public string children;
            public int roomid;
            private List<List<string>> dayRates;
            public List<Addon> addons;
            public Rooms()
            {
                dayRates = new List<List<string>>();
                addons = new List<Addon>();
            }
            public void addDayRate(DateTime day, double rate)
            {
                List<string> d = new List<string>();
                d.Add(day.ToString("yyyy-MM-dd"));
                d.Add(rate.ToString());
                dayRates.Add(d);
            }
            public string getDayRate(int i)
            {
                List<string> rate = dayRates[i];
                return "rate amount " + rate[0] + "=" + rate[1];
            }
            public int getDayRateLength()
            {
                return dayRates.Count;
            }
            public class Addon
            {
                public string addonname;
                public string date;
                public string addonquantity;
                public string price;
                public string totalcost;
                public double getTotalCost()
                {
                    return double.Parse(totalcost);
                }
                public Addon(string addonname, string date, string addonquantity, string price, string totalcost)
                {
                    this.addonname = addonname;
                    this.date = date;
                    this.addonquantity = addonquantity;
                    this.price = price;
                    this.totalcost = totalcost;
                }
            }
        }
        #region INTERFACE
        [System.Serializable()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
        [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
        public partial class response
        {

            private string statusField;

            private responseDescription[] descriptionField;

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string status
            {
                get
                {
                    return this.statusField;
                }
                set
                {
                    this.statusField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute("description", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public responseDescription[] description
            {
                get
                {
                    return this.descriptionField;
                }
                set
                {
                    this.descriptionField = value;
                }
            }
        }

        [System.Serializable()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
        public partial class responseDescription
        {

            private string errorField;

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string error
            {
                get
                {
                    return this.errorField;
                }
                set
                {
                    this.errorField = value;
                }
            }
        }

        [System.Serializable()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
        [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
        public partial class bookings
        {

            private bookingsBooking[] bookingField;

            [System.Xml.Serialization.XmlElementAttribute("booking", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public bookingsBooking[] booking
            {
                get
                {
                    return this.bookingField;
                }
                set
                {
                    this.bookingField = value;
                }
            }
        }

        [System.Serializable()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
        public partial class bookingsBooking
        {

            private string bookingtimeField;

            private string bookingidField;

            private string modifiedidField;

            private string cancelledidField;

            private string bookingstatusField;

            private string hotelnameField;

            private string hotelidField;

            private string siteidField;

            private string sitereferenceField;

            private string arrivaldateField;

            private string departuredateField;

            private string currencycodeField;

            private string totalcostField;

            private string arrivaltimeField;

            private string guestfirstnameField;

            private string guestlastnameField;

            private string guestphoneField;

            private string guestemailField;

            private string specialrequestField;

            private bookingsBookingCreditcard[] creditcardField;

            private bookingsBookingRoom[] roomsField;

            private bookingsBookingGuestaddress[] guestaddressField;

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string bookingtime
            {
                get
                {
                    return this.bookingtimeField;
                }
                set
                {
                    this.bookingtimeField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string bookingid
            {
                get
                {
                    return this.bookingidField;
                }
                set
                {
                    this.bookingidField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string modifiedid
            {
                get
                {
                    return this.modifiedidField;
                }
                set
                {
                    this.modifiedidField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string cancelledid
            {
                get
                {
                    return this.cancelledidField;
                }
                set
                {
                    this.cancelledidField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string bookingstatus
            {
                get
                {
                    return this.bookingstatusField;
                }
                set
                {
                    this.bookingstatusField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string hotelname
            {
                get
                {
                    return this.hotelnameField;
                }
                set
                {
                    this.hotelnameField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string hotelid
            {
                get
                {
                    return this.hotelidField;
                }
                set
                {
                    this.hotelidField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string siteid
            {
                get
                {
                    return this.siteidField;
                }
                set
                {
                    this.siteidField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string sitereference
            {
                get
                {
                    return this.sitereferenceField;
                }
                set
                {
                    this.sitereferenceField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string arrivaldate
            {
                get
                {
                    return this.arrivaldateField;
                }
                set
                {
                    this.arrivaldateField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string departuredate
            {
                get
                {
                    return this.departuredateField;
                }
                set
                {
                    this.departuredateField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string currencycode
            {
                get
                {
                    return this.currencycodeField;
                }
                set
                {
                    this.currencycodeField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string totalcost
            {
                get
                {
                    return this.totalcostField;
                }
                set
                {
                    this.totalcostField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string arrivaltime
            {
                get
                {
                    return this.arrivaltimeField;
                }
                set
                {
                    this.arrivaltimeField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string guestfirstname
            {
                get
                {
                    return this.guestfirstnameField;
                }
                set
                {
                    this.guestfirstnameField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string guestlastname
            {
                get
                {
                    return this.guestlastnameField;
                }
                set
                {
                    this.guestlastnameField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string guestphone
            {
                get
                {
                    return this.guestphoneField;
                }
                set
                {
                    this.guestphoneField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string guestemail
            {
                get
                {
                    return this.guestemailField;
                }
                set
                {
                    this.guestemailField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string specialrequest
            {
                get
                {
                    return this.specialrequestField;
                }
                set
                {
                    this.specialrequestField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute("creditcard", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public bookingsBookingCreditcard[] creditcard
            {
                get
                {
                    return this.creditcardField;
                }
                set
                {
                    this.creditcardField = value;
                }
            }

            [System.Xml.Serialization.XmlArrayAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            [System.Xml.Serialization.XmlArrayItemAttribute("room", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
            public bookingsBookingRoom[] rooms
            {
                get
                {
                    return this.roomsField;
                }
                set
                {
                    this.roomsField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute("guestaddress", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public bookingsBookingGuestaddress[] guestaddress
            {
                get
                {
                    return this.guestaddressField;
                }
                set
                {
                    this.guestaddressField = value;
                }
            }
        }

        [System.Serializable()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
        public partial class bookingsBookingCreditcard
        {

            private string cardtypeField;

            private string cardnumberField;

            private string holdernameField;

            private string expiredateField;

            private string limitamountField;

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string cardtype
            {
                get
                {
                    return this.cardtypeField;
                }
                set
                {
                    this.cardtypeField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string cardnumber
            {
                get
                {
                    return this.cardnumberField;
                }
                set
                {
                    this.cardnumberField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string holdername
            {
                get
                {
                    return this.holdernameField;
                }
                set
                {
                    this.holdernameField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string expiredate
            {
                get
                {
                    return this.expiredateField;
                }
                set
                {
                    this.expiredateField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string limitamount
            {
                get
                {
                    return this.limitamountField;
                }
                set
                {
                    this.limitamountField = value;
                }
            }
        }

        [System.Serializable()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
        public partial class bookingsBookingRoom
        {

            private string roomidField;

            private string totalcostField;

            private bookingsBookingRoomRoomaddons[] roomaddonsField;

            private bookingsBookingRoomRoomstay[] roomstaysField;

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string roomid
            {
                get
                {
                    return this.roomidField;
                }
                set
                {
                    this.roomidField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string totalcost
            {
                get
                {
                    return this.totalcostField;
                }
                set
                {
                    this.totalcostField = value;
                }
            }

            [System.Xml.Serialization.XmlArrayAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            [System.Xml.Serialization.XmlArrayItemAttribute("roomstay", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
            public bookingsBookingRoomRoomstay[] roomstays
            {
                get
                {
                    return this.roomstaysField;
                }
                set
                {
                    this.roomstaysField = value;
                }
            }

            [System.Xml.Serialization.XmlArrayAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            [System.Xml.Serialization.XmlArrayItemAttribute("roomaddon", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
            public bookingsBookingRoomRoomaddons[] roomaddons
            {
                get
                {
                    return this.roomaddonsField;
                }
                set
                {
                    this.roomaddonsField = value;
                }
            }
        }

        [System.Serializable()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
        public partial class bookingsBookingRoomRoomaddons
        {

            private string addonnameField;

            private string dateField;

            private string addonquantityField;

            private string priceField;

            private string totalcostField;

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string addonname
            {
                get
                {
                    return this.addonnameField;
                }
                set
                {
                    this.addonnameField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string date
            {
                get
                {
                    return this.dateField;
                }
                set
                {
                    this.dateField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string addonquantity
            {
                get
                {
                    return this.addonquantityField;
                }
                set
                {
                    this.addonquantityField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string price
            {
                get
                {
                    return this.priceField;
                }
                set
                {
                    this.priceField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string totalcost
            {
                get
                {
                    return this.totalcostField;
                }
                set
                {
                    this.totalcostField = value;
                }
            }
        }

        [System.Serializable()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
        public partial class bookingsBookingRoomRoomstay
        {

            private string dateField;

            private string roomquantityField;

            private string adultcountField;

            private string childcountField;

            private string totalcostField;

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string date
            {
                get
                {
                    return this.dateField;
                }
                set
                {
                    this.dateField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string roomquantity
            {
                get
                {
                    return this.roomquantityField;
                }
                set
                {
                    this.roomquantityField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string adultcount
            {
                get
                {
                    return this.adultcountField;
                }
                set
                {
                    string[] w = value.Split(' ');
                    this.adultcountField = w[0];
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string childcount
            {
                get
                {
                    return this.childcountField;
                }
                set
                {
                    string[] w = value.Split(' ');
                    this.childcountField = w[0];
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string totalcost
            {
                get
                {
                    return this.totalcostField;
                }
                set
                {
                    this.totalcostField = value;
                }
            }
        }

        [System.Serializable()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
        [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
        public partial class roomtypes
        {

            private roomtypesRoomtype[] roomtypeField;

            [System.Xml.Serialization.XmlElementAttribute("roomtype", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public roomtypesRoomtype[] roomtype
            {
                get
                {
                    return this.roomtypeField;
                }
                set
                {
                    this.roomtypeField = value;
                }
            }
        }

        [System.Serializable()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
        public partial class roomtypesRoomtype
        {

            private string idField;

            private string descriptionField;

            private string groupidField;

            private string groupnameField;

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string id
            {
                get
                {
                    return this.idField;
                }
                set
                {
                    this.idField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string description
            {
                get
                {
                    return this.descriptionField;
                }
                set
                {
                    this.descriptionField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string groupid
            {
                get
                {
                    return this.groupidField;
                }
                set
                {
                    this.groupidField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string groupname
            {
                get
                {
                    return this.groupnameField;
                }
                set
                {
                    this.groupnameField = value;
                }
            }
        }
        [System.Serializable()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
        [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
        public partial class sites
        {

            private sitesSite[] siteField;

            [System.Xml.Serialization.XmlElementAttribute("site", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public sitesSite[] site
            {
                get
                {
                    return this.siteField;
                }
                set
                {
                    this.siteField = value;
                }
            }
        }

        [System.Serializable()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
        public partial class sitesSite
        {

            private string siteidField;

            private string sitenameField;

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string siteid
            {
                get
                {
                    return this.siteidField;
                }
                set
                {
                    this.siteidField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string sitename
            {
                get
                {
                    return this.sitenameField;
                }
                set
                {
                    this.sitenameField = value;
                }
            }
        }
        [System.Serializable()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
        public partial class bookingsBookingGuestaddress
        {

            private string addressField;

            private string cityField;

            private string stateField;

            private string countryField;

            private string postcodeField;

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string address
            {
                get
                {
                    return this.addressField;
                }
                set
                {
                    this.addressField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string city
            {
                get
                {
                    return this.cityField;
                }
                set
                {
                    this.cityField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string state
            {
                get
                {
                    return this.stateField;
                }
                set
                {
                    this.stateField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string country
            {
                get
                {
                    return this.countryField;
                }
                set
                {
                    this.countryField = value;
                }
            }

            [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string postcode
            {
                get
                {
                    return this.postcodeField;
                }
                set
                {
                    this.postcodeField = value;
                }
            }
        }
#endregion
    }
}
