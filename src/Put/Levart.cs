/*
 * Reads a room availability export line by line, where each line is a comma-separated list of
 * key=value pairs, and builds an in-memory request of room types and date ranges. It sends that
 * request as one OTA_HotelInvCountNotifRQ document through webService.request and turns the reply
 * into an outcome. While parsing, it merges consecutive days for one room that have the same count
 * into a single range, so the document carries fewer Inventory elements. The outcome is passed to
 * Program.putstatus and to Program.writeInfile. send returns 1 when the file cannot be opened or
 * the reply holds OTA_ErrorRS, and 0 otherwise. The date helper classes at the end keep a
 * date-ordered list of per-day values.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml;
using System.Xml.Serialization;
using webServices;


namespace Put
{
    class Levart
    {
        /// <summary>
        /// Pairs are read in file order and act on state carried across lines. roomindex is the
        /// room type opened by the latest RoomTypeID, and availindex is that room's latest range. A
        /// FromDate, Date or Count that comes before any RoomTypeID therefore finds a null room and
        /// throws. Dates or counts that cannot be converted also throw out of send to the caller.
        /// </summary>
        public int send(string availabilityfile)
        {
            StreamReader infile;
            request wsrequest = new request();
            int roomindex = 0;
            int availindex = 0;

            // The status is set before any work is done, so every return path except the
            // OTA_ErrorRS branch leaves this value in place.
            Program.putstatus = "Success - sent to Levart";

            try
            {
                infile = new StreamReader(availabilityfile);
            }
            catch
            {
                g.WriteLog("PUT::Error opening file " + availabilityfile, -19, false);
                Program.writeInfile("error", "Error opening file " + availabilityfile, "000");
                return (1);
            }

            // webService.Source is set before the credentials are fetched. cred[0] serves as both
            // the user name and the hotel code, and cred[1] as the password.
            webService.Source = "LEVART";
            string[] cred = g.getCredentials();


            wsrequest.username = cred[0];
            wsrequest.password = cred[1];
            wsrequest.HotelCode = cred[0];
            wsrequest.HotelName = "";

            string data;
            string[] items;
            string[] values;

            using (infile)
            while (!infile.EndOfStream)
            {
                data = infile.ReadLine();
                // Each pair splits on '='. A pair such as Count=" 5" gives the key Count and the
                // value 5 after quotes and spaces are trimmed. A piece with no '=' keeps a single
                // element, so only keys whose case never reads values[1] can appear bare.
                items = data.Split(',');

                for (int i = 0; i <= items.GetUpperBound(0); i++)
                {

                    values = items[i].Split('=');
                    if (values.GetUpperBound(0) > 0) values[1] = values[1].Trim('\"', ' ');
                    switch (values[0])
                    {
                        // The file's own hotel id and name are not read; both fields take cred[0].
                        // HotelName stays empty unless a Hotel Name pair appears.
                        case "Hotel Id":
                            wsrequest.HotelCode = cred[0];
                            break;
                        case "Hotel Name":
                            wsrequest.HotelName = cred[0];
                            break;
                        // roomCount is read before roomadd increments it, so roomindex is the
                        // index of the room type just added.
                        case "RoomTypeID":
                            roomindex = wsrequest.roomCount;
                            wsrequest.roomadd(values[1]);
                            break;
                        // These count keys carry nothing the request needs, because room and range
                        // arrays are filled one entry at a time as pairs arrive.
                        case "RoomTypeCount":
                            break;
                        case "AvailabilityCount":
                            break;
                        case "RateCount":
                            break;
                        case "MinStayCount":
                            break;
                        // Opens a new range whose FinishDate stays at DateTime.MinValue until a
                        // later ToDate pair fills it.
                        case "FromDate":
                            availindex = wsrequest.rooms[roomindex].add();
                            wsrequest.rooms[roomindex].avail[availindex].StartDate = Convert.ToDateTime(values[1]);
                            break;
                        case "ToDate":
                            wsrequest.rooms[roomindex].avail[availindex].FinishDate = Convert.ToDateTime(values[1]);
                            break;
                        // A single Date is a one-day range: start and finish are the same day.
                        case "Date":
                            availindex = wsrequest.rooms[roomindex].add();
                            wsrequest.rooms[roomindex].avail[availindex].StartDate = Convert.ToDateTime(values[1]);
                            wsrequest.rooms[roomindex].avail[availindex].FinishDate  = Convert.ToDateTime(values[1]);
                            break;
                        // After the count is stored, the new range is folded into the previous one
                        // when two conditions hold. The counts must be equal, and the previous
                        // finish plus one day must equal the new start. For example, ranges 1–3
                        // with count 5 and 4–4 with count 5 become one range 1–4.
                        case "Count":
                            int cnt = Convert.ToInt32(values[1]);
                            wsrequest.rooms[roomindex].avail[availindex].Count = cnt;
                            if (availindex > 0)
                                if (cnt == wsrequest.rooms[roomindex].avail[availindex - 1].Count)
                                    if (wsrequest.rooms[roomindex].avail[availindex - 1].FinishDate.AddDays(1).CompareTo(wsrequest.rooms[roomindex].avail[availindex].StartDate) == 0)
                                    {
                                        wsrequest.rooms[roomindex].avail[availindex - 1].FinishDate = wsrequest.rooms[roomindex].avail[availindex].FinishDate;
                                        // sub lowers the room's Count and returns the new last
                                        // index. This makes availindex point back at the extended
                                        // range, and the next add reuses the dropped slot.
                                        availindex = wsrequest.rooms[roomindex].sub();
                                    }
                            break;
                        default: break;


                    }
                }
            }

            infile.Close();


            // The whole request goes out as one document, using the credentials and the putep
            // endpoint taken from configuration.
            XmlDocument doc = webService.request(wsrequest.toXML(), cred[0], cred[1],g.getConfigValue("putep") , "put", 0);


            // The reply is checked in a fixed order: first OTA_ErrorRS, then Warning, then Error
            // elements. The first kind found ends the method.
            XmlNodeList errors;
            errors = doc.GetElementsByTagName("OTA_ErrorRS");
            if (errors.Count != 0)
            {
                // Only the first OTA_ErrorRS is used, and its ErrorMessage attribute feeds the
                // log, the interface file and putstatus.
                g.WriteLog("PUT::Server returned error: " + errors[0].Attributes["ErrorMessage"].Value, -20, false);
                Program.writeInfile("error", "Server returned error returned: " + errors[0].Attributes["ErrorMessage"].Value, "000");
                Program.putstatus = "Error - " + errors[0].Attributes["ErrorMessage"].Value;
                return (1);
            }

            errors = doc.GetElementsByTagName("Warning");
            if (errors.Count != 0)
            {
                // Every warning is logged, but only the first goes into the interface file. The
                // method still returns 0 and leaves the success status unchanged.
                for (int i = 0; i < errors.Count; i++)
                    g.WriteLog("PUT::Server returned warnings returned: " + errors[i].Attributes["Text"].Value, -19, false);
                Program.writeInfile("error", "warnings returned -" + errors[0].Attributes["Text"].Value, "000");
                return (0);
            }

            errors = doc.GetElementsByTagName("Error");
            if (errors.Count != 0)
            {
                for (int i = 0; i < errors.Count; i++)
                {
                    // An Error element may lack a Text attribute. Reading Value then throws a
                    // NullReferenceException, and the catch falls back to the element's inner
                    // text.
                    try
                    {
                        g.WriteLog("PUT::Server returned warnings returned: " + errors[i].Attributes["Text"].Value, -19, false);
                    }
                    catch (Exception)
                    {
                        g.WriteLog("PUT::Server returned warnings returned: " + errors[i].InnerText, -19, false);
                    }
                }
                Program.writeInfile("error", "warnings returned -" + errors[0].InnerText, "000");
                return (0);
            }

         

            // Reached only when the reply contains none of the three element names.
            g.WriteLog("Availability successfully updated");
            Program.writeInfile("report", "availability data send success", "000");

            return (0);

        }

          /// <summary>
          /// Holds the parsed request. rooms is a fixed array of 730 slots, and only the first
          /// roomCount slots are filled, so adding a 731st room type throws
          /// IndexOutOfRangeException.
          /// </summary>
          class request
        {
            public string username;
            public string password;
            public string HotelCode;
            public string HotelName;
            public roomTypes[] rooms;
            public int roomCount;

            public request()
            {
                rooms = new roomTypes[365 * 2];
                roomCount = 0;
            }

            public roomTypes roomadd(string invcode)
            {

                rooms[roomCount] = new roomTypes();
                rooms[roomCount].InvCode = invcode;
                roomCount++;
                return (rooms[roomCount - 1]);
            }


            /// <summary>
            /// Builds the message by string concatenation, with one Inventory element for every
            /// stored range of every room type. Start and End are formatted as yyyy-MM-dd, and the
            /// range's count goes into InvCount. A room type with two ranges yields two Inventory
            /// elements that share its InvTypeCode.
            /// </summary>
            public string toXML()
            {
                string data = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
                data += "<OTA_HotelInvCountNotifRQ xmlns=\"http://www.opentravel.org/OTA/2003/05\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.opentravel.org/OTA/2003/05/OTA_HotelInvCountNotifRQ.xsd\" Version=\"3.000\" > ";
                data += "<Inventories HotelCode=\"" + System.Security.SecurityElement.Escape(HotelCode) + "\" HotelName= \"" + System.Security.SecurityElement.Escape(HotelName) + "\" > ";

                for (int i = 0; i < roomCount; i++)
                {
                    for (int j = 0; j < rooms[i].Count; j++)
                    {
                        data += "<Inventory>" +
                                     "<StatusApplicationControl  InvTypeCode=\"" + System.Security.SecurityElement.Escape(rooms[i].InvCode) + "\" Start=\"" + rooms[i].avail[j].StartDate.ToString("yyyy-MM-dd") + "\" End=\"" + rooms[i].avail[j].FinishDate.ToString("yyyy-MM-dd") + "\">  ";
                        data += "</StatusApplicationControl>" + "  " + "<InvCounts>" + " ";
                        data += "<InvCount CountType=\"1\" Count=\"" + rooms[i].avail[j].Count.ToString() + "\" />  ";
                        data += "</InvCounts>" + "  " + "</Inventory>" + " ";

                    }

                }

                data += "</Inventories></OTA_HotelInvCountNotifRQ>";

                return (data);
            }
        }

        /// <summary>
        /// One room type's ranges. Only the first Count entries of the fixed 730-slot avail array
        /// are valid.
        /// </summary>
        public class roomTypes
        {
            public availability[] avail;
            public int Count;
            public string InvCode;

            public roomTypes()
            {
                avail = new availability[365 * 2];
                Count = 0;
            }
            /// <summary>
            /// Returns Count - 1 after the decrement, which is the index of the new last entry.
            /// Starting from 2 entries, it leaves Count at 1 and returns 0.
            /// </summary>
            public int sub()
            {
                Count--;
                return (Count - 1);
            }
            /// <summary>
            /// Returns the index of the new entry. The 731st call throws IndexOutOfRangeException.
            /// </summary>
            public int add()
            {
                avail[Count] = new availability();
                Count++;
                return (Count-1);
            }

        }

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
        /// Keeps dateItem values ordered by date. StartDate and FinishDate track the earliest and
        /// latest dates added.
        /// </summary>
        public class dateCollection
        {
            private ArrayList dateArray;
            public DateTime StartDate;
            public DateTime FinishDate;

            public dateCollection()
            {
                dateArray = new ArrayList();
            }

            /// <summary>
            /// Both ends are included: equal dates add one day, and a start after the finish adds
            /// none.
            /// </summary>
            public void AddRange(DateTime sd, DateTime fd, int count)
            {
                for (DateTime dt = sd; dt.CompareTo(fd) <= 0; dt = dt.AddDays(1)) Add(dt, count);
            }


            /// <summary>
            /// An empty list takes the item as both start and finish. A date before the first item
            /// is prepended and moves StartDate, and a date after the last item is appended and
            /// moves FinishDate.
            /// </summary>
            public void Add(DateTime dt, int count)
            {
                dateItem d = new dateItem();
                d.dt = dt;
                d.iVal = count;
                if (dateArray.Count == 0)
                {
                    dateArray.Add(d);
                    StartDate = dt;
                    FinishDate = dt;
                    return;
                }
                if (dt.CompareTo(((dateItem)dateArray[0]).dt) < 0)
                {
                    dateArray.Insert(0, d);
                    StartDate = dt;
                    return;
                }
                if (dt.CompareTo(((dateItem)dateArray[dateArray.Count - 1]).dt) > 0)
                {
                    dateArray.Insert(dateArray.Count, d);
                    FinishDate = dt;
                    return;
                }
                for (int i = 0; i < dateArray.Count; i++)
                {
                    if (dt.CompareTo(((dateItem)dateArray[i]).dt) == 0)
                    {
                        ((dateItem)dateArray[i]).dt = dt;
                        ((dateItem)dateArray[i]).iVal = count;
                        return;
                    }
                    if (dt.CompareTo(((dateItem)dateArray[i]).dt) < 0)
                    {
                        dateArray.Insert(i, d);
                        return;
                    }
                }

            }



            /// <summary>
            /// A linear scan for an exact DateTime match, including time of day. When nothing
            /// matches, it returns the first item rather than null, and an empty list throws on
            /// index 0.
            /// </summary>
            public dateItem Find(DateTime dt)
            {
                for (int i = 0; i < this.dateArray.Count; i++)
                {
                    if (dt.CompareTo(((dateItem)dateArray[i]).dt) == 0) return ((dateItem)dateArray[i]);
                }
                return ((dateItem)dateArray[0]);
            }
            public int Count()
            {
                return (dateArray.Count);
            }
            public dateItem Item(int i)
            {
                return ((dateItem)dateArray[i]);
            }
            /// <summary>
            /// Throws ArgumentOutOfRangeException on an empty list.
            /// </summary>
            public dateItem Last()
            {
                return ((dateItem)dateArray[dateArray.Count - 1]);
            }

        }
    }
}
