/*
 * Pulls reservations from the channel manager's REST API and turns each one into a key=value
 * booking file for import. It also pushes per-room availability back to the API and keeps the
 * access tokens in a JSON file in the working directory. AuthSetup exchanges an invite code for a
 * refresh token once. AuthToken then trades that refresh token for an access token, reusing a
 * cached one until its stored expiry. DownloadBookings drives the inbound path through
 * GetReservations and OutputReservation, while Put_Send builds the calendar JSON that
 * PutAvailability posts.
 */
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Web;
using System.Xml;
using System.Reflection;
using System.Xml.Serialization;
using System.Security.Policy;
using Newtonsoft.Json;
using Common;
using System.Data.SQLite;
using SU;

namespace valrovan24
{
    /// <summary>
    /// Instance fields carry state between calls: GetReservations sets lastDate and JSONfilename,
    /// and OutputReservation reads and advances them, so an instance must fetch before it writes
    /// booking files.
    /// </summary>
    class Valrovan24
    {
        string JSONfilename;
        string lastDate = "";

        /// <summary>
        /// The token file is a relative path, so it lives in the current working directory. It
        /// holds one refresh token per application name, plus the cached access token under the key
        /// token and its expiry under the key date.
        /// </summary>
        const string tokenFile = "valrovan24-tokens.json";
        Dictionary<string, string> tokens;
        /// <summary>
        /// Holds the last parsed authentication reply; AuthSetup and AuthToken both overwrite it.
        /// </summary>
        Dictionary<string, string> data;
        /// <summary>
        /// Holds the raw body of the last bookings or availability reply.
        /// </summary>
        string content;
 
        /// <summary>
        /// The API's base address: the cm's getep when set, else the channel's own.
        /// </summary>
        static string ApiBase()
        {
            string ep = CM_G.getConfigValue("getep");
            return ep == "" ? "https://beds24.com/api/v2/" : ep;
        }

        /// <summary>
        /// Returns 0 on success or
        ///     3 API Error
        ///     4 Error writing file
        ///     5 General Error
        /// </summary>
        public int AuthSetup(string inviteToken, string application)
        {
            // Any exception not caught further in lands here and returns 5, for example a reply
            // that is not a flat JSON object of strings or one with no refreshToken.
            try
            {
                var client = new RestClient(ApiBase() + "authentication/setup");
                client.Timeout = System.Threading.Timeout.Infinite;
                var request = new RestRequest(Method.GET);
                request.AddHeader("Accept", "application/json");
                request.AddHeader("deviceName", "test");
                request.AddHeader("code", inviteToken);
                IRestResponse response = client.Execute(request);

                Log("Response status: " + response.StatusCode);

                data = JsonConvert.DeserializeObject<Dictionary<string, string>>(response.Content);
                // A failure is detected only when the reply carries success equal to the string
                // false; a reply without that key goes straight on to read refreshToken.
                if (data.ContainsKey("success"))
                {
                if (data["success"]=="false")
                {
                    Log("Error (" + data["code"] + ") " + data["error"]);
                        return 3;
                    }
                }


                // Existing entries are kept so that several applications can each hold their own
                // refresh token in one file; only the given application's entry is replaced or
                // added.
                tokens = new Dictionary<string, string>();
                //if the file exists then add the key
                if (File.Exists(tokenFile))
                {
                    //read existing token file
                    string t_json = File.ReadAllText(tokenFile);
                    try
                    {
                        // If the file cannot be parsed, tokens stays the empty dictionary created
                        // above, so the rewrite keeps only this application's refresh token.
                        tokens = JsonConvert.DeserializeObject<Dictionary<string, string>>(t_json);

                    }
                    catch(Exception e)
                    {
                        Log("file corrupt overwriting " + e.Message);
                    }
                    if (tokens.ContainsKey(application))
                        tokens[application] = data["refreshToken"];
                    else
                        tokens.Add(application, data["refreshToken"]);
                }
                else
                    //create new file
                    tokens.Add(application, data["refreshToken"]);

                string json;

                try
                {
                    // The file is written indented here, and AuthToken later rewrites the same
                    // file compactly; both forms parse the same.
                    json = JsonConvert.SerializeObject(tokens, Newtonsoft.Json.Formatting.Indented);
                    File.WriteAllText(tokenFile, json);
                }
                catch (Exception e)
                {
                    Log("Error writing file:" + e.Message);
                    return 4;
                }

                Log("Success");
            }
            catch (Exception e)
            {
                Log("General Error " + e.Message);
                return 5;
            }
            return 0;

        }

        /// <summary>
        /// Returns an access token for the API. When refresh is false and the stored expiry lies in
        /// the future, the cached token is returned. Otherwise the refresh token is exchanged for a
        /// new access token, which is saved with a 20-hour expiry. Fatal failures end the process,
        /// with exit code 6 for an unparsable token file and 3 for an API error.
        /// </summary>
        public string AuthToken(string application, bool refresh=false)
        {

            // The token file must already exist, normally created by AuthSetup; File.ReadAllText
            // throws if it does not, and nothing here catches that.
            string t_json = File.ReadAllText(tokenFile);
            string refreshToken = "";
  

            try
            {
                tokens = JsonConvert.DeserializeObject<Dictionary<string, string>>(t_json);

            }
            catch (Exception e)
            {
                Log("fatal: json file corrupt " + e.Message);
                Environment.Exit(6);
                return "";
            }

            // When no entry matches the application name, the first value enumerated from the
            // dictionary is used as the refresh token.
            if (!tokens.ContainsKey(application))
            {
                //application does not exist - get whatever is there
                foreach (KeyValuePair<string, string> token in tokens)
                {
                    refreshToken = token.Value;
                    break;
                }
            }
            else
            {
                refreshToken = tokens[application];
            }

            //check to see if the current token has expired
            DateTime dt_expiresAt;

            // The expiry is stored in local time as yyyy-MM-dd HH:mm:ss. If the token or date
            // entry is missing, or the date fails to parse, execution falls through and a new
            // token is fetched.
            if (!refresh)
            {
                if (tokens.ContainsKey("token"))
                {
                    if (tokens.ContainsKey("date"))
                    {
                        dt_expiresAt = DateTime.Now;
                        if (DateTime.TryParse(tokens["date"], out dt_expiresAt))
                            if (dt_expiresAt.CompareTo(DateTime.Now) > 0) return tokens["token"];
                    }
                }
            }
 
        //otherwise get a new token and make sure we easily
        //identify the time of expiry of the token

            var client = new RestClient(ApiBase() + "authentication/token");
            client.Timeout = System.Threading.Timeout.Infinite;
            var request = new RestRequest(Method.GET);
            request.AddHeader("Accept", "application/json");
            request.AddHeader("refreshToken", refreshToken);
            IRestResponse response = client.Execute(request);

            
            Log("Response status: " + response.StatusCode);

            // Unlike AuthSetup, an API error here ends the process with exit code 3 instead of
            // returning a code.
            data = JsonConvert.DeserializeObject<Dictionary<string, string>>(response.Content);
            if (data.ContainsKey("success"))
            {
                if (data["success"] == "false")
                {
                    Log("Fatal (" + data["code"] + ") " + data["error"]);
                    Environment.Exit(3);
                }
            }

            // The access token shares the dictionary with the refresh tokens under the reserved
            // key token.
            if (tokens.ContainsKey("token"))
                tokens["token"] = data["token"];
            else
                tokens.Add("token", data["token"]);

            DateTime dt = DateTime.Now;

            // The expiry is set 20 hours after the fetch, so a token obtained at 08:00 is reused
            // until 04:00 the next day.
            dt = dt.AddHours(20); 

            string expiresAt = dt.ToString("yyyy-MM-dd HH:mm:ss");

            if (tokens.ContainsKey("date"))
                tokens["date"] = expiresAt;
            else
                tokens.Add("date", expiresAt);

            // The whole dictionary is rewritten, so refresh tokens for other applications survive.
            t_json = JsonConvert.SerializeObject(tokens);
            File.WriteAllText(tokenFile, t_json);

            return data["token"];

        }


        /// <summary>
        /// Fetches bookings in the listed statuses that were modified since the last saved check.
        /// It archives the raw JSON under tx and records that file name in JSONfilename for the
        /// booking files. It also resets lastDate from configuration, and OutputReservation then
        /// advances it.
        /// </summary>
        public Reservations GetReservations()
        {


            string authToken = AuthToken("get");

            lastDate = CM_G.getConfigValue("lastcheck");

            // With no saved check time the window starts four days back; for example, a first run
            // at noon asks for everything modified since noon four days earlier.
            if (lastDate == "")
            {
                lastDate = DateTime.Now.AddDays(-4).ToString("yyyy-MM-dd HH:mm:ss");
            }
            // The status parameter repeats once for each booking state to be included.
            string bookingsUrl = ApiBase() + "bookings?&includeInfoItems=true&includeStripeCharges=true&status=confirmed&status=request&status=new&status=cancelled&status=black&modifiedFrom=" + lastDate;

            var client = new RestClient(bookingsUrl);
            client.Timeout = System.Threading.Timeout.Infinite;
            var request = new RestRequest(Method.GET);
            request.AddHeader("token", authToken);
            request.AddHeader("accept", "application/json");
            IRestResponse response = client.Execute(request);
            Console.WriteLine(response.Content);
            content = response.Content;

            var settings = new JsonSerializerSettings();
            // NullValueHandling.Ignore leaves a property at its default when the reply has null
            // for it, so a null in a numeric field does not fail deserialization.
            settings.NullValueHandling = NullValueHandling.Ignore;
            Reservations reservations = JsonConvert.DeserializeObject<Reservations>(response.Content,settings);
            // A reply that says a next page exists is followed page by page; their bookings join
            // the first page's.
            for (int page = 2; reservations.pages != null && reservations.pages.nextPageExists; page++)
            {
                Reservations next = JsonConvert.DeserializeObject<Reservations>(new RestClient(bookingsUrl + "&page=" + page).Execute(request).Content, settings);
                reservations.data.AddRange(next.data);
                reservations.count += next.count;
                reservations.pages = next.pages;
            }
            Log(reservations.count + " reservations returned");

            // The archive name carries the time down to fractions of a second (tx +
            // yyMMdd-HHmmss-fffff + -get.json), so repeated runs do not overwrite each other. The
            // tx folder must already exist or WriteAllText throws.
            JSONfilename = "tx\\tx" + DateTime.Now.ToString("yyMMdd-HHmmss-fffff") + "-get.json";
            System.IO.File.WriteAllText(JSONfilename, response.Content);

            return reservations;
        }

        /// <summary>
        /// Posts a calendar JSON array to the inventory endpoint with the access token cached for
        /// get. It returns 1 when the first result object reports success as the string false, and
        /// 0 otherwise.
        /// </summary>
        public int PutAvailability(string availability)
        {

            string authToken = AuthToken("get");

            var client = new RestClient(ApiBase() + "inventory/calendar");
            client.Timeout = System.Threading.Timeout.Infinite;
            var request = new RestRequest(Method.POST);
            request.AddHeader("token", authToken);
            request.AddHeader("accept", "application/json");
            request.AddParameter("application/json", availability, ParameterType.RequestBody);
            IRestResponse response = client.Execute(request);
            Console.WriteLine(response.Content);
            content = response.Content;

            var settings = new JsonSerializerSettings();
            settings.NullValueHandling = NullValueHandling.Ignore;
            // Only the first element of the returned list is checked.
            List<Return> r = JsonConvert.DeserializeObject<List<Return>>(response.Content, settings);
            if (r[0].success == "false")
            {
                CM_G.WriteLog("Error sending availability " + response.Content);
                return 1;
            }

            return 0;

        }

        /// <summary>
        /// Entry point for an inbound run. It sets the shared log context and writes a booking file
        /// for every returned reservation. Only if there were any does it save the advanced
        /// lastDate and drop a marker file into the interface folder.
        /// </summary>
        public void DownloadBookings()
        {
            CM_G.process = "cm-get";
            CM_G.logFileName = "cm-get.txt";

            Reservations rs = GetReservations();
            foreach (Reservation r in rs.data)
            {
                OutputReservation(r);
            }

            if (rs.data.Count>0)
            {
                // The check time is saved only when bookings arrived, so an empty run leaves the
                // window start unchanged and the next run asks from the same point.
                CM_G.setConfigValue("lastcheck", lastDate);
                string id = CM_G.GetID();
                TextWriter tw = new StreamWriter(CM_G.path + @"interface\tmp-in-cm-get-" + id + ".txt");

                // The marker line starts with the ID zero-padded to nine digits (ID 42 becomes
                // 000000042), followed by the date, time and fixed text, then 250 spaces.
                // Convert.ToInt32 throws if the ID is not numeric.
                tw.Write(Convert.ToInt32(id).ToString("000000000") + " " + DateTime.Now.ToString("dd/MM/yy  HH:mm:ss  ") + "cm-get    file rx   ");
                for (int i = 0; i < 250; i++)
                    tw.Write(" ");
                tw.WriteLine();
                tw.Close();
                // The file is written under a tmp- name and renamed once complete, so a watcher
                // for in-cm-get files never sees a partly written one.
                File.Move(CM_G.path + @"interface\tmp-in-cm-get-" + id + ".txt", CM_G.path + @"interface\in-cm-get-" + id + ".txt");
            }

        }

        /// <summary>
        /// Writes one booking file named after the next booking number. It contains header lines,
        /// guest and stay details, one rate line per night, an [end] marker, and finally the whole
        /// reservation as JSON. It also appends a one-line summary to log\cm-resv.txt and advances
        /// lastDate to the latest modification or booking time seen.
        /// </summary>
        public void OutputReservation(Reservation x)
        {
            Dictionary < string, string > d = new Dictionary<string, string>();

            string valrovanNumber = CM_G.GetNextID();
            TextWriter tw = null;

            string id = "";

            // Times are compared as strings, which orders them correctly only while both values
            // share the fixed-width yyyy-MM-dd HH:mm:ss form used for lastDate.
            if (x.modifiedTime.CompareTo(lastDate) > 0)
                lastDate = x.modifiedTime;

            try
            {
                id = x.id.ToString();
            }
            catch
            {
                CM_G.WriteLog("Get VALROVAN24 Error extracting ID", -31, false);
                return;
            }
            d.Add("id", id);

            // Confirmed is only a starting value, since x.status replaces it even when null; only
            // the exact value cancelled selects the cancel action below.
            string status = "Confirmed";
            try
            {
                status = x.status;
            }
            catch
            {

            }

            string bookingRef = "";
            try
            {
                bookingRef = x.id.ToString();

            }
            catch
            {

            }

            try
            {
                tw = new StreamWriter(CM_G.path + @"output\booking-" + valrovanNumber + ".txt");
            }
            catch
            {
                CM_G.WriteLog("cm-get::VALROVAN24 Error opening booking file", -32, false);
                return;
            }
            // The files of the booking and of the summary line below are released however this
            // method ends; what a booking that fails half-way has not yet written is dropped.
            using Stream bookingStream = ((StreamWriter)tw).BaseStream;

            tw.WriteLine("channel manager=VALROVAN24");
            tw.WriteLine("file create date=" + DateTime.Now.ToString("yyyy-MM-dd"));
            tw.WriteLine("file create time=" + DateTime.Now.ToString("HH:mm:ss"));

            // The summary line is built piecemeal across the method (time, reference, status,
            // booking time, ID, surname and arrival) and is ended by WriteLine near the end.
            StreamWriter wr = new StreamWriter(File.Open(CM_G.path + @"log\cm-resv.txt", FileMode.Append));
            using Stream resvStream = wr.BaseStream;
            wr.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + bookingRef + " " + status + " ");
            wr.Write(" " + x.bookingTime);
            if (x.bookingTime.CompareTo(lastDate) > 0)
                lastDate = x.bookingTime;

            tw.WriteLine("id=" + bookingRef);
            tw.WriteLine("cm-get version=" + Assembly.GetExecutingAssembly().GetName().Version);
            tw.WriteLine("tx file name=" + JSONfilename);
            d.Add("XMLFileName", JSONfilename);

            tw.WriteLine("reference=" + id);
            string valrovanBookingId = "valrovan" + valrovanNumber;
            tw.WriteLine("reference-get=" + valrovanBookingId);
            tw.WriteLine("reference-master=" + x.masterId.ToString());

            // bookingTime must parse as a date; DateTime.Parse throws otherwise, and the exception
            // leaves this method.
            DateTime dt = DateTime.Parse(x.bookingTime);
            tw.WriteLine("booking create date=" + dt.ToString("yyyy-MM-dd"));
            tw.WriteLine("booking create time=" + dt.ToString("HH:mm:ss"));

            d.Add("valrovan", valrovanNumber);
            d.Add("bookingid", bookingRef);

            if (status == "cancelled")
            {
                tw.WriteLine("action=cancel");
                d.Add("action", "cancel");
                CM_G.WriteLog("Cancelled booking " + valrovanNumber + " ID = " + id);
            }
            else
            {
                // Cancelled status wins over everything else. Otherwise a booking whose
                // modification time differs from its booking time becomes modify, and one that was
                // never edited becomes new.
                if (x.modifiedTime != x.bookingTime)
                {
                    tw.WriteLine("action=modify");
                    d.Add("action", "modify");
                    CM_G.WriteLog("Modified booking " + valrovanNumber + " ID = " + id);
                }
                else
                {
                    tw.WriteLine("action=new");
                    d.Add("action", "new");
                    CM_G.WriteLog("New booking " + valrovanNumber + " ID = " + id);
                }
            }

            string tmp = null;
            double totalPrice = 0;

            try
            {
                // apiSource is written both as the booking source and as the channel code.
                tw.WriteLine("booking source=" + x.apiSource);
                tw.WriteLine("channel code=" + x.apiSource);
            }
            catch (Exception e)
            {
                CM_G.WriteLog("cm-get::VALROVAN24 Error extracting source", -35, false);
            }

            tmp = null;
            wr.Write(" " + id);

            try
            {
                // Names are HTML-decoded for the booking file, but the log line and the d
                // dictionary get them as received.
                tw.WriteLine("first name=" + HttpUtility.HtmlDecode(x.firstName));
                tw.WriteLine("surname=" + HttpUtility.HtmlDecode(x.lastName));
                wr.Write(" " + x.lastName);
                d.Add("name", x.firstName + " " + x.lastName);
            }
            catch (Exception e)
            {
                CM_G.WriteLog("cm-get::VALROVAN24 Error getting booking name", -31, false);
            }

            totalPrice = 0;
            try
            {
                tw.WriteLine("total=" + x.price.ToString());
                // totalPrice holds the price for the whole stay, which is split into nightly rates
                // further down.
                totalPrice = x.price;
            }
            catch (Exception e)
            {
                CM_G.WriteLog("cm-get::VALROVAN24 Error extracting total", -33, false);
                return;
            }

            tmp = x.arrivalTime;
            if (tmp != null)
                tw.WriteLine("arrival time=" + tmp);
            tmp = x.phone;
            if (tmp != null)
                tw.WriteLine("home phone #=" + tmp);
            tmp = x.email;
            if (tmp != null)
                tw.WriteLine("email=" + tmp);
            // Address fields are written only when they are non-empty.
            if (!string.IsNullOrEmpty(x.address))
                tw.WriteLine("address 1=" + x.address);
            if (!string.IsNullOrEmpty(x.city))
                tw.WriteLine("suburb=" + x.city);
            if (!string.IsNullOrEmpty(x.state))
                tw.WriteLine("state=" + x.state);
            if (!string.IsNullOrEmpty(x.postcode))
                tw.WriteLine("postcode=" + x.postcode);

            tw.WriteLine("arrival time=" + x.arrivalTime);

            tw.WriteLine("notes-comments=" + x.comments);

            // The [room type] section lists the stay (dates, room, counts, rate code and nightly
            // rates) and is closed by [end].
            tw.WriteLine("[room type]");
            tw.WriteLine("arrive=" + x.arrival);
            wr.Write(" " + x.arrival);
            tw.WriteLine("depart=" + x.departure);

                tw.WriteLine("room type=" + x.roomId.ToString());
                tw.WriteLine("room count=" + x.roomQty.ToString());
                tw.WriteLine("adults=" + x.numAdult.ToString());
                tw.WriteLine("children=" + x.numChild.ToString());
            tw.WriteLine("rate code=" + x.offerId.ToString());

            DateTime arrivalDate = DateTime.Parse(x.arrival);
            DateTime departDate = DateTime.Parse(x.departure);
            DateTime tempArrival = arrivalDate;

            // The stay length is counted in whole days between the two parsed dates.
            TimeSpan ts = departDate.Subtract(arrivalDate);

            double numDays = ts.Days;
            // The nightly rate is the total split across nights and rooms; for example, price 600
            // over 3 nights and 2 rooms gives 100.
            double rate = totalPrice / numDays / x.roomQty;

            // Writes one line per night, from arrival up to but not including departure, so a
            // three-night stay writes three lines. When arrival equals departure, no rate lines
            // are written.
            while (tempArrival < departDate)
            {
                tw.WriteLine("rate amount " + tempArrival.ToString("yyyy-MM-dd") + "=" + rate);

                tempArrival = tempArrival.AddDays(1);
            }
            wr.WriteLine();
            wr.Close();
            tw.WriteLine("[end]");
            tw.WriteLine();
            tw.WriteLine();
            tw.WriteLine();

            // The full reservation follows the booking section as indented JSON, after three blank
            // lines.
            string json = JsonConvert.SerializeObject(x, Newtonsoft.Json.Formatting.Indented);
            tw.WriteLine(json);
            tw.Close();
        }

        /// <summary>
        /// Builds the availability payload for a single room, with one calendar entry per item in
        /// rooms.days. Each entry carries its start_date, finish_date and availability. The room is
        /// wrapped in a one-element list and posted through PutAvailability, whose 0 or 1 result is
        /// returned.
        /// </summary>
        internal int Put_Send(Library.Rooms rooms,string room, Dictionary<string, string> d)
        {
            List<Calendars> cs = new List<Calendars>();
            Calendars c = new Calendars();
            c.roomId = room;
            c.calendar = new List<Calendar>();

            foreach(Library.Days day in rooms.days)
            {
                Calendar range = new Calendar();
                range.from = day.start_date;
                range.to = day.finish_date;
                range.numAvail = day.availability;
                c.calendar.Add(range);
            }

            cs.Add(c);

            string json = JsonConvert.SerializeObject(cs, Newtonsoft.Json.Formatting.Indented);
            return PutAvailability(json);
        }

        /// <summary>
        /// Writes the message to the console and appends a timestamped line to log\valrovan24.txt
        /// under the working directory. If the append fails, the error goes to the console only and
        /// the caller carries on.
        /// </summary>
        public static void Log(string message)
        {
            Console.WriteLine(message);
            string DateText = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string messageToLog = DateText + ": " + message + "\n";

            try
            {

                File.AppendAllText(@".\log\valrovan24.txt", messageToLog);

            }
            catch (Exception err)
            {
                Console.WriteLine("error writing to log " + err.Message);
            }

        }

    }


    /// <summary>
    /// Holds the paging details returned with a bookings reply.
    /// </summary>
    public class Pages
    {
        public bool nextPageExists { get; set; }
        public string nextPageLink { get; set; }
    }

    public class InvoiceItem
    {
        public int id { get; set; }
        public string type { get; set; }
        public int bookingId { get; set; }
        public int invoiceeId { get; set; }
        public string description { get; set; }
        public string status { get; set; }
        public int qty { get; set; }
        public int amount { get; set; }
        public int lineTotal { get; set; }
        public double vatRate { get; set; }
        public int createdBy { get; set; }
        public DateTime createTime { get; set; }
    }

    public class InfoItem
    {
        public string code { get; set; }
        public string text { get; set; }
        public int bookingId { get; set; }
        public int id { get; set; }
        public DateTime createTime { get; set; }
    }

    public class Guest
    {
    }

    public class Actions
    {
        public bool notifyGuest { get; set; }
        public bool notifyHost { get; set; }
        public bool assignBooking { get; set; }
        public bool checkAvailability { get; set; }
    }

    /// <summary>
    /// Represents one booking as returned by the API, with property names matching the JSON keys.
    /// Dates and times stay strings, which OutputReservation compares and parses itself.
    /// </summary>
    public class Reservation
    {
        public int id { get; set; }
        public int propertyId { get; set; }
        public string apiSource { get; set; }
        public int masterId { get; set; }
        public int roomId { get; set; }
        public int unitId { get; set; }
        public int roomQty { get; set; }
        public string status { get; set; }
        public string arrival { get; set; }
        public string departure { get; set; }
        public int numAdult { get; set; }
        public int numChild { get; set; }
        public string title { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string email { get; set; }
        public string phone { get; set; }
        public string mobile { get; set; }
        public string fax { get; set; }
        public string company { get; set; }
        public string address { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string postcode { get; set; }
        public string country { get; set; }
        public string country2 { get; set; }
        public string arrivalTime { get; set; }
        public string voucher { get; set; }
        public string comments { get; set; }
        public string notes { get; set; }
        public string message { get; set; }
        public string groupNote { get; set; }
        public string custom1 { get; set; }
        public string custom2 { get; set; }
        public string custom3 { get; set; }
        public string custom4 { get; set; }
        public string custom5 { get; set; }
        public string custom6 { get; set; }
        public string custom7 { get; set; }
        public string custom8 { get; set; }
        public string custom9 { get; set; }
        public string custom10 { get; set; }
        public string flagColor { get; set; }
        public string flagText { get; set; }
        public string lang { get; set; }
        public double price { get; set; }
        public double deposit { get; set; }
        public double tax { get; set; }
        public double commission { get; set; }
        public string refererEditable { get; set; }
        public int? invoiceeId { get; set; }
        public List<InvoiceItem> invoiceItems { get; set; }
        public List<InfoItem> infoItems { get; set; }
        public List<Guest> guests { get; set; }
        public string subStatus { get; set; }
        public int statusCode { get; set; }

        public string rateDescription { get; set; }
        public string stripeToken { get; set; }
        public int offerId { get; set; }
        public string referer { get; set; }
        public string reference { get; set; }
        public string apiReference { get; set; }
        public string apiMessage { get; set; }
        public string allowChannelUpdate { get; set; }
        public string allowAutoAction { get; set; }
        public string allowReview { get; set; }
        public string cancelUntil { get; set; }
        public string bookingTime { get; set; }
        public string modifiedTime { get; set; }
        public string cancelTime { get; set; }
        public Actions actions { get; set; }
    }

    /// <summary>
    /// Envelope of a bookings reply: data holds the bookings that DownloadBookings iterates, and
    /// count is written to the log.
    /// </summary>
    public class Reservations
    {
        public bool success { get; set; }
        public string type { get; set; }
        public int count { get; set; }
        public Pages pages { get; set; }
        public List<Reservation> data { get; set; }
    }
    /// <summary>
    /// Represents one availability range sent to the calendar endpoint; its public fields serialize
    /// under these names.
    /// </summary>
    public class Calendar
    {
        public string from;
        public string to;
        public int numAvail;
    }
    /// <summary>
    /// Holds the calendar ranges for one room; Put_Send builds a single one per call.
    /// </summary>
    public class Calendars
    {
        public string roomId;
        public List<Calendar> calendar;
    }

    public class Error
    {
        public string action;
        public string field;
        public string message;
    }

    public class Info
    {
        public string action;
        public string field;
        public string message;
    }

    public class Modified
    {
        public string field;
        public List<SubField> subField;
    }

    public class New
    {
        public string field;
        public List<SubField> subField;
    }

    /// <summary>
    /// Represents one result object from the calendar endpoint. success is kept as a string and
    /// compared against false, and the @ prefix lets the keyword new serve as a field name, which
    /// serializes as new.
    /// </summary>
    public class Return
    {
        public string  success;
        public string type;
        public int code;
        public string error;
        public New @new;
        public Modified modified;
        public List<Error> errors;
        public List<Warning> warnings;
        public List<Info> info;
    }

        public class SubField
    {
        public string field;
    }

    public class Warning
    {
        public string action;
        public string field;
        public string message;
    }
}
