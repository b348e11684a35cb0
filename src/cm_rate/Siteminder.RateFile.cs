// ------------------------------------------
// send updated rates to siteminder
// ------------------------------------------

using System;
using System.IO;
using System.Xml;
using System.Collections;

namespace cm_rate
{
    partial class Siteminder
    {
        public Siteminder()
        {
        }
        /// <summary>
        /// Reads a rate file of comma-separated name=value fields and builds a request of room
        /// types and dated rate periods. It then merges adjacent periods that share a rate, posts
        /// the request as SOAP and inspects the reply. Returns 1 if the file cannot be opened or
        /// the reply holds a faultstring, otherwise 0.
        /// </summary>
        public int send(string availabilityfile)
        {
            // The status is set to success first and is changed only when a faultstring comes
            // back, so a reply with warnings or an html reply leaves this text in place.
            Program.putstatus = "Success - sent to SiteMinder";
            StreamReader reader;
            // -- Open file
            try
            {
                reader = new StreamReader(availabilityfile);
            }
            catch
            {
                // On an open failure the error is logged and reported, and the file is deleted if
                // possible; send returns 1 whether or not the delete succeeds.
                webServices.g.WriteLog("RATE::Error opening file " + availabilityfile, -23, false);
                Program.writeInfile("error", "Error opening file " + availabilityfile);
                try
                {
                    File.Delete(availabilityfile);
                }
                catch
                {
                    webServices.g.WriteLog("Could not delete ratefile");
                    return 1;
                }
                return 1;

            }
            // This is global state on the web service layer, so it has to be set before the
            // request call further down.
            webServices.webService.Source = "SITEMINDER";     // Source recorded in the database
            // Index 0 is used as the user name and index 1 as the password, both in the SOAP
            // header and as arguments to the request call.
            string[] credentials = webServices.g.getCredentials();
            request sm_req = new request();
            sm_req.username = credentials[0];
            sm_req.password = credentials[1];
            sm_req.HotelCode = webServices.g.getConfigValue("hotel");

            // roomIndex and availIndex carry across lines: each field applies to the most recently
            // added room type and period, wherever the line breaks fall.
            int availIndex=0;
            int roomIndex=0;
            string line;
            string[] fields;
            string[] pair;
            DateTime RequestToDate = DateTime.Today;
            DateTime RequestFromDate = DateTime.Today;

            // The using block disposes the reader when the loop ends or when an exception from
            // parsing escapes send.
            using (reader)
            while (!reader.EndOfStream)
            {
                line = reader.ReadLine();
                fields = line.Split(',');
                int i1 = 0;
                for (int i = 0; i <= fields.GetUpperBound(0); i++)
                {
                    pair = fields[i].Split('=');
                    // Only a field that contains '=' has its value stripped of surrounding quotes
                    // and spaces. Keys are matched exactly, so unknown keys and the count fields
                    // are skipped.
                    if (pair.GetUpperBound(0) > 0) pair[1] = pair[1].Trim(new char[] { '"', ' ' });
                    switch (pair[0])
                    {
                        case "Hotel Id":
                            break;
                        case "Hotel Name":
                            sm_req.HotelName = pair[1];
                            break;
                        case "RoomTypeCount":
                            break;
                        case "RoomTypeID":
                            // roomCount is read before roomadd increments it, so roomIndex is the
                            // new room's slot; for example, the third RoomTypeID gives index 2.
                            roomIndex = sm_req.roomCount;
                            sm_req.roomadd(pair[1]);
                            break;
                        case "RateCount":
                            break;
                        case "MinStayCount":
                            break;
                        case "FromDate":
                            // FromDate opens a new period on the current room and ToDate closes
                            // it. Period fields rely on a RoomTypeID having been read first,
                            // because room slots start out null.
                            availIndex = sm_req.rooms[roomIndex].add();
                            sm_req.rooms[roomIndex].avail[availIndex].StartDate = Convert.ToDateTime(pair[1]);
                            break;
                        case "ToDate":
                            sm_req.rooms[roomIndex].avail[availIndex].FinishDate = Convert.ToDateTime(pair[1]);
                            break;
                        case "Date":
                            // A Date field makes a one-day period whose start and finish are the
                            // same day, so a Date followed by a Rate adds a single day at that
                            // rate.
                            availIndex = sm_req.rooms[roomIndex].add();
                            sm_req.rooms[roomIndex].avail[availIndex].StartDate = Convert.ToDateTime(pair[1]);
                            sm_req.rooms[roomIndex].avail[availIndex].FinishDate = Convert.ToDateTime(pair[1]);
                            break;
                        case "Rate":
                            double temp = Convert.ToDouble(pair[1]);
                             
                            
                            sm_req.rooms[roomIndex].avail[availIndex].Rate = temp;

                            break;
                    }
                }
            }
            // ------------------------------        
            // compress Dates where price the same       
            // ------------------------------        
            for (int room = 0; room < sm_req.roomCount; room++)
            {
                // Two neighbouring periods are joined when the rates are equal and the next
                // period's FinishDate is exactly one day after this one's. For example, one-day
                // periods on days 1, 2 and 3, all at 100, first become 1–2 and then 1–3, leaving
                // Count at 1. Periods with different rates stay separate, as does a next period
                // that ends more than a day later.
                for (int i = 0; i < sm_req.rooms[room].Count - 1; i++)
                {
                    if (sm_req.rooms[room].avail[i].Rate == sm_req.rooms[room].avail[i+1].Rate
                        && sm_req.rooms[room].avail[i].FinishDate.AddDays(1).CompareTo(sm_req.rooms[room].avail[i+1].FinishDate) == 0)
                    {
                        sm_req.rooms[room].avail[i].FinishDate = sm_req.rooms[room].avail[i+1].FinishDate;
                        // Each later period moves down one slot. The copy reads the slot at index
                        // Count, so Count has to stay below the 730-slot array length.
                        for (int j = i + 1; j < sm_req.rooms[room].Count; j++) sm_req.rooms[room].avail[j] = sm_req.rooms[room].avail[j + 1];
                        sm_req.rooms[room].Count--;
                        // Decrementing i makes the loop test the same index again against its new
                        // neighbour, so a run of any length collapses into one period.
                        i--;
                    }

                }

            }
            // The endpoint comes from the putep config value, and the credentials are passed along
            // with the serialised envelope.
            XmlDocument ret = webServices.webService.request(sm_req.toXML(), credentials[0], credentials[1], webServices.g.getConfigValue("putep"), "put");
            XmlNodeList elemList;
            // -- avail-pushd Errors
            elemList = ret.GetElementsByTagName("faultstring");
            // If a faultstring element is present, the first one is logged, written to the report
            // and copied into putstatus, and send returns 1.
            if (elemList.Count != 0) 
            {
                webServices.g.WriteLog("PUT::Server returned error: " + elemList[0].InnerText, -23, false);
                Program.writeInfile("error", "Server returned error: " + elemList[0].InnerText);
                Program.putstatus = "Error - "+elemList[0].InnerText;
                return 1;
            }
            // -- Warnings
            elemList = ret.GetElementsByTagName("Warning");
            if (elemList.Count != 0)
            {
                // Every warning is logged, but only the first is written to the report, and send
                // still returns 0.
                for (int i = 0; i < elemList.Count; i++)  webServices.g.WriteLog("PUT::Server returned warnings: " + elemList[i].InnerText, -21, false);
                Program.writeInfile("error", "warnings returned -" + elemList[0].InnerText);
 
            }
            else
            {
                // An html root element means a web page came back instead of a SOAP message. It is
                // logged as an error, but send still returns 0.
                if (ret.DocumentElement.Name == "html")
                {
                    webServices.g.WriteLog("PUT::Error uploading see tx file for error", -22, false);
                    Program.writeInfile("error", "fatal error");
                }
                else
                {
                 webServices.g.WriteLog("Availability successfully updated");
                 Program.writeInfile("report", "availability data send successfully");
                }
            }
            return 0;
        }
        // ------------------------------------------
        // objects to hold rate details
        // ------------------------------------------
        private class request
        {
            public string username;
            public string password;
            public string HotelCode;
            public string HotelName;
            public roomTypes[] rooms;
            public int roomCount;
            // ---------------------------------
            // initialise
            // ----------------------------------
            public request()
            {
                // The room array has a fixed 730 slots and roomCount counts the ones in use;
                // adding a 731st room throws IndexOutOfRangeException.
                rooms = new roomTypes[730];
                roomCount = 0;
            }
            // --------------------------
            // add a room 
            // ---------------------------
            public roomTypes roomadd(string invcode)
            {
                // The new room takes the next free slot and is returned. send ignores the returned
                // object and reaches the room through roomIndex.
                rooms[roomCount] = new roomTypes();
                rooms[roomCount].InvCode = invcode;

                roomCount++;
                return rooms[roomCount-1];
            }
            // ---------------------
            // serialise the request
            // ---------------------
            public string toXML()
            {
                // username and password are escaped; HotelCode and InvCode are concatenated into
                // the XML as they are, so they must not contain &, < or quotes. The TimeStamp
                // attribute is a fixed literal, not the send time.
                string ret = "";
                // -------------------------
                // add the standard header
                // -------------------------
                ret = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>"
                        +"<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">"
                        + " <soap:Header>"
                        + " <wsse:Security soap:mustUnderstand=\"1\" xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\">"
                        + " <wsse:UsernameToken>"
                        + " <wsse:Username>" + System.Security.SecurityElement.Escape(username) + "</wsse:Username> "
                        + " <wsse:Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText\">" + System.Security.SecurityElement.Escape(password) + "</wsse:Password>"
                        + " </wsse:UsernameToken>"
                        + " </wsse:Security>"
                        + " </soap:Header>"
                        + " <soap:Body> ";
                // -----------------
                // Rates
                // -----------------

                ret += "<OTA_HotelRateAmountNotifRQ xmlns=\"http://www.opentravel.org/OTA/2003/05\" Version=\"1.0\" TimeStamp=\"2005-08-01T09:30:47-05:00\">"
                    + "     <POS> \n"
                    + "       <Source> \n"
                    + "         <RequestorID Type=\"22\" ID=\"VALROVAN\" > \n"
                    + "          </RequestorID> \n"
                    + "       </Source> \n"
                    + "     </POS> \n";

                // Only the first roomCount rooms are written, and only the first Count periods of
                // each, so slots beyond Count after the merge step are never emitted.
                ret += "<RateAmountMessages HotelCode=\"" + HotelCode + "\">";
                for (int i = 0; i < roomCount; i++)
                {

                    ret += "<RateAmountMessage> \n"
                        + "<StatusApplicationControl  InvTypeCode=\"" + rooms[i].InvCode + "\" /> \n"
                        + "<Rates> \n";

                    for (int j = 0; j < rooms[i].Count; j++)
                    {

                        // Dates are written as yyyy-MM-dd, every weekday flag is 1 and the
                        // currency is always AUD. A period whose ToDate was never read still has
                        // FinishDate at DateTime.MinValue and goes out as 0001-01-01.
                        // Rate.ToString follows the current culture, so the decimal separator
                        // depends on the machine's locale.
                        ret += "<Rate Start=\"" + rooms[i].avail[j].StartDate.ToString("yyyy-MM-dd") + "\" "
                            + "End=\"" + rooms[i].avail[j].FinishDate.ToString("yyyy-MM-dd") + "\" "
                                + "Mon=\"1\" Tue=\"1\" Weds=\"1\" Thur=\"1\" Fri=\"1\" Sat=\"1\" Sun=\"1\" "
                                + "CurrencyCode=\"AUD\"> \n"
                            + "    <BaseByGuestAmts> \n"
                                + "        <BaseByGuestAmt AmountAfterTax=\"" + rooms[i].avail[j].Rate.ToString() + "\" > "
                                + "        </BaseByGuestAmt> \n"
                            + "    </BaseByGuestAmts> \n"
                        + " </Rate> \n";
                    }
                    ret += "</Rates> \n"
                        + "</RateAmountMessage> \n";
                }
                ret += "</RateAmountMessages>"
                    + "</OTA_HotelRateAmountNotifRQ>" ;

                // ------------------
                // page closure
                // ------------------
                ret += "</soap:Body></soap:Envelope>";
                
                // The whole envelope is returned as one string, with header, rate messages and
                // closing tags in document order.
                return ret;
            }

        }
        //  ---------------------------
        //  Object to hold roomtypes
        //  ---------------------------
        public class roomTypes
        {
            public availability[] avail;
            public int Count;
            public string InvCode;
            // --------------------
            // initialise
            // --------------------
            public roomTypes()
            {
                // The period array has a fixed 730 slots and Count counts the ones in use; a 731st
                // add throws IndexOutOfRangeException.
                avail = new availability[730];
                Count = 0;
            }
            // -----------------------------
            // add a period
            // -----------------------------
            public int add()
            {
                // Returns the index of the new period, which send keeps in availIndex so that
                // later ToDate and Rate fields reach it.
                avail[Count] = new availability();
                Count++;
                return Count - 1;
            }
        }
        //  ------------------------------------
        //  Object to hold rate details
        //  ---------------------------
        public class availability
        {
            /// <summary>
            /// StartDate and FinishDate stay at DateTime.MinValue until set, and Rate starts at
            /// 0.0, so a period with no Rate field is sent at zero.
            /// </summary>
            public DateTime StartDate;
            public DateTime FinishDate;
            public double Rate;

            public availability()
            {
                Rate = 0.0;
            }
        }

        // ------------

        public class dateItem
        {
            /// <summary>
            /// One calendar day paired with its rate.
            /// </summary>
            public DateTime dt;
            public double rate;

            public dateItem()
            {
                dt = new DateTime();
                rate = 0.00;
            }
        }

        /// <summary>
        /// Keeps dateItems in ascending date order with at most one item per date; StartDate and
        /// FinishDate track the earliest and latest dates held.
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
            public void AddRange(DateTime sd, DateTime fd, double rate)
            {
                // Adds every day from sd to fd inclusive, so days 1 to 3 add three items; if sd is
                // after fd, nothing is added.
                for (DateTime dt = sd; dt.CompareTo(fd) <= 0; dt = dt.AddDays(1))
                    Add(dt, rate);
            }
            public void Add(DateTime dt, double rate)
            {
                dateItem newitem = new dateItem();
                newitem.dt = dt;
                newitem.rate = rate;

                // The first item sets both bounds to its date.
                if (a.Count == 0)
                {
                    a.Add(newitem);
                    StartDate = dt;
                    FinishDate = dt;
                }
                else
                {
                    // A date earlier than the first item is inserted at the front and moves
                    // StartDate; a date later than the last is appended and moves FinishDate.
                    if (dt.CompareTo(((dateItem)a[0]).dt) < 0)
                    {
                        a.Insert(0, newitem);
                        StartDate = dt;
                    }
                    else
                    {
                        if (dt.CompareTo(((dateItem)a[a.Count - 1]).dt) > 0)
                        {
                            a.Insert(a.Count, newitem);
                            FinishDate = dt;
                        }
                        else
                        {
                            // Here dt lies within the current bounds, so the scan stops at the
                            // first item not earlier than dt without passing the end. A matching
                            // date has its rate replaced; otherwise the new item goes in before
                            // the stopping item. For example, adding day 4 to days 1, 3 and 5
                            // stops at index 2 and gives 1, 3, 4, 5.
                            int i = 0;
                            while (dt.CompareTo(((dateItem)a[i]).dt) > 0) i++;
                            if (dt.CompareTo(((dateItem)a[i]).dt) == 0)
                            {
                                ((dateItem)a[i]).dt = dt;
                                ((dateItem)a[i]).rate = rate;
                            }
                            else
                            {
                                a.Insert(i, newitem);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Returns the item with exactly this date or, when none matches, the first item; on an
            /// empty collection a[0] throws ArgumentOutOfRangeException.
            /// </summary>
            public dateItem Find(DateTime dt)
            {
                for (int i = 0; i < a.Count; i++)
                {
                    if (dt.CompareTo(((dateItem)a[i]).dt) == 0)
                        return (dateItem)a[i];
                }
                return (dateItem)a[0];
            }
            public int Count()
            {
                return a.Count;
            }
            /// <summary>
            /// The index is not checked here, so an index outside 0 to Count()-1 throws from the
            /// ArrayList.
            /// </summary>
            public dateItem Item(int i)
            {
                return (dateItem)a[i];
            }
            /// <summary>
            /// On an empty collection the index is -1, so this throws ArgumentOutOfRangeException.
            /// </summary>
            public dateItem Last()
            {
                return (dateItem)a[a.Count - 1];
            }
        }

    }

}
