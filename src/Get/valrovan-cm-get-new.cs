/*
 * Reads the command line and configuration, optionally sleeps a random number of seconds, then
 * runs the collection pass once per configured channel entry, or once on a worker thread when
 * there is no such list. Each pass starts the companion put executable, logs its version and
 * command line, calls cleanOldProcesses, stops if another instance is running, and then dispatches
 * on the upper-cased cm config value to a download class or to the shared OTA read and retrieve
 * calls. The SU path posts the hotel id as JSON to a local server and deserializes the reply into
 * Resp and its nested reservation classes. Settings, logging and paths live in static state on
 * webServices.g and webServices.webService, so Main sets filepath and calls the init methods
 * before any pass reads configuration. A pass that does not return early resets the get-errors and
 * get-bad-errors config values to 0.
 */
using System;
using System.Xml;
using System.Text;
using System.Web;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Diagnostics;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json;

/// <summary>
/// WebClient whose requests keep the connection alive, wait up to 600000 ms (ten minutes) before
/// timing out, and allow 50 concurrent connections.
/// </summary>
class MyWebClient : WebClient
{
    protected override WebRequest GetWebRequest(Uri uri)
    {
        // The cast assumes an http or https URI, for which the base class creates an
        // HttpWebRequest; any other scheme would throw InvalidCastException here.
        HttpWebRequest myReq = (HttpWebRequest)base.GetWebRequest(uri);
        myReq.KeepAlive = true;
        myReq.Timeout = 600000;
        // DefaultConnectionLimit is process-wide and only applies to service points created after
        // it is set, which is why the limit is also set directly on this request's ServicePoint.
        ServicePointManager.DefaultConnectionLimit = 50;
        myReq.ServicePoint.ConnectionLimit = 50;
        return myReq;
    }
}
/// <summary>
/// Error part of a Resp reply; these are public fields rather than properties, and Json.NET fills
/// them by matching names case-insensitively.
/// </summary>
public class Errors
{
    public string Code;
    public string ShortText;
}

/// <summary>
/// Guest and card details of a reservation, all held as strings, so dates, amounts and codes are
/// kept as the reply sends them and nothing is parsed on deserialization.
/// </summary>
public class Customer
{
    public string address { get; set; }
    public string cc_cvc { get; set; }
    public string cc_expiration_date { get; set; }
    public string cc_name { get; set; }
    public string cc_number { get; set; }
    public string cc_type { get; set; }
    public string cc_current_balance { get; set; }
    public string cc_activation_date { get; set; }
    public string vcc_expiration_date { get; set; }
    public string cc_token { get; set; }
    public string cc_token_expiration { get; set; }
    public string cc_unique_code { get; set; }
    public string city { get; set; }
    public string state { get; set; }
    public string countrycode {get;set;}
    public string email { get; set; }
    public string first_name { get; set; }
    public string last_name {get;set;}
    public string remarks {get;set;}
    public string telephone { get; set; }
    public string zip { get; set; }
}
/// <summary>
/// One price line of a room: date, rate and meal plan ids and the amounts before and after tax, all
/// as text.
/// </summary>
public class Price
{
    public string date { get; set; }
    public string rate_id { get; set; }
    public string mealplan_id { get; set; }
    public string mealplan { get; set; }
    public string tax { get; set; }
    public string pricebeforetax { get; set; }
    public string priceaftertax { get; set; }
};



/// <summary>
/// An extra item billed on a room, with its count of nights, unit price, pricing mode and total,
/// all as text.
/// </summary>
public class Addon
{
    public string name { get; set; }
    public string nights { get; set; }
    public string priceperunit { get; set; }
    public string pricemode { get; set; }
    public string price { get; set; }
};

/// <summary>
/// A free-form name and value pair attached to a room.
/// </summary>
public class Extracomponent
{
    public string name { get; set; }
    public string value { get; set; }
};

/// <summary>
/// One room stay within a reservation; the three list properties stay null when the reply omits
/// them, since nothing initialises them.
/// </summary>
public class Room
{

    public string arrival_date { get; set; }
    public string departure_date { get; set; }
    public string info { get; set; }
    public string facilities { get; set; }
    public string guest_name { get; set; }
    public string first_name { get; set; }
    public string last_name { get; set; }
    public string id { get; set; }
    public string max_children { get; set; }
    public string numberofguests { get; set; }
    public string numberofchildren { get; set; }
    public string numberofadults {get;set;}
    public string roomstaystatus { get; set; }
    public string roomreservation_id { get; set; }
    public string totalbeforetax { get; set; }
    public string totaltax { get; set; }
    public string totalprice { get; set; }
  
    public List<Price> price { get; set; } 
    public List<Addon> addons { get; set; } 
    public List<Extracomponent> extracomponents { get; set; } 
}

public class Affiliation
{
    public string pos { get; set; }
    public string source { get; set; }
    public string OTA_Code { get; set; }
}

public class Extrafee
{
    public string name { get; set; }
    public string amount { get; set; }
};
public class Tax
{
    public string name { get; set; }
    public string amount { get; set; }
};
/// <summary>
/// One booking as deserialized from the server reply; customer, rooms, affiliation, extrafees and
/// taxes map onto the classes above by property name.
/// </summary>
public class Reservation
{
    public string booked_at {get;set;}
    public string commissionamount { get; set; }
    public string currencycode { get; set; }
    public string paymenttype { get; set; }
    public string hotel_id { get; set; }
    public string hotel_name { get; set; }
    public string paymentdue { get; set; }
    public Customer customer { get; set; }
    public List<Room> rooms { get; set; }
    public Affiliation affiliation { get; set; }
    public string otadue { get; set; }
    public string payment_charge { get; set; }
    public string channel_booking_id { get; set; }
    public string thread_id { get; set; }
    public string guest_id { get; set; }
    public string listingbaseprice { get; set; }
    public string processed_at { get; set; }
    public string vendor_booking_id { get; set; }
    public string id { get; set; }
    public string reservation_notif_id { get; set; }
    public string modified_at { get; set; }
    public string status { get; set; }
    public string totalprice { get; set; }
    public string totaltax { get; set; }
    public List<Extrafee> extrafees { get; set; }
    public List<Tax> taxes { get; set; }

};

/// <summary>
/// Top-level shape of the local server's reply; downloadBookings treats any non-null Status as
/// failure and then reads Errors.ShortText for the log.
/// </summary>
public class Resp
{
    public Errors Errors; // if error
    public string Status;
    public List<Reservation> reservations {get;set;}
}


namespace SU
{
    /// <summary>
    /// Download class selected when the cm value is SU; process constructs it with the empty
    /// constructor and calls downloadBookings directly.
    /// </summary>
    public partial class SU
    {
        public SU()
        {}
        /// <summary>
        /// Posts the configured hotel id as a text/plain JSON body to the upload/data/reservation
        /// route of the local server and reads the reply as UTF-8 JSON into Resp. A non-null Status
        /// logs the error text and returns; otherwise the reservations list is walked. Every
        /// exception is caught here and logged with the Error Uploading prefix, so none reaches the
        /// caller.
        /// </summary>
        internal void downloadBookings()
        {
            try
            {
                var ServerURL = "http://localhost:3000/";

                WebClient wc = new MyWebClient();
                var hotel = webServices.g.getConfigValue("hotel");
                // Example: a hotel value of 123 gives the body {"hotelid":"123"}.
                var json = "{\"hotelid\":\"" + hotel + "\"}";
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(ServerURL + "upload/data/reservation");
                webRequest.Method = "POST";
                webRequest.ContentType = "text/plain";
                // The body has to be written and the request stream closed before GetResponse,
                // since closing finishes the upload.
                Stream reqStream = webRequest.GetRequestStream();
                Byte[] jsonBytes = System.Text.Encoding.UTF8.GetBytes(json);
                reqStream.Write(jsonBytes, 0, jsonBytes.Length);
                reqStream.Close();
                HttpWebResponse resp = null;
                try
                {
                    // GetResponse throws for non-success HTTP status codes as well as for network
                    // failures; an error status still brings the server's reply, and without one
                    // the real error goes on to the catch below.
                    resp = (HttpWebResponse)webRequest.GetResponse();
                }
                catch (WebException ex)
                {
                    resp = (HttpWebResponse)ex.Response;
                    if (resp == null) throw;
                }


                Stream stream = resp.GetResponseStream();
                StreamReader reader = new StreamReader(stream, Encoding.GetEncoding("utf-8"));

                string replyJson = reader.ReadToEnd();
                reader.Close();
                // Errors stays null unless the reply carries an Errors object, and reservations
                // stays null unless it carries that array.
                global::Resp reply = JsonConvert.DeserializeObject<global::Resp>(replyJson);

                // Any non-null Status, whatever its text, is taken as failure; only a reply
                // without Status goes on to the reservation list.
                if (reply.Status != null)
                {
                    webServices.g.WriteLog("Error Uploading " + reply.Errors.ShortText);
                    return;
                }

                bool written = false;
                foreach (Reservation x in reply.reservations)
                {
                    if (outputReservation(x))
                        written = true;
                }

                if (written)
                {
                    webServices.webService.writeGetRecord();
                }

                
            }
            catch (Exception error)
            {
                webServices.g.WriteLog("Error Uploading " + error.Message);
            }
        }

        /// <summary>
        /// Writes one reservation as output\booking-NNNNNN.txt, the key=value booking file of the
        /// other channels followed by the reservation as indented JSON, and appends its line to
        /// log\cm-resv.txt. False when the file could not be written.
        /// </summary>
        private bool outputReservation(Reservation x)
        {
            string ID = webServices.g.GetNextID();
            string status = x.status ?? "";
            TextWriter tw = webServices.webService.openBooking(ID, x.id, webServices.webService.xmlFile,
                status.ToLower().StartsWith("cancel") ? "cancel" : status.ToLower().StartsWith("modif") ? "modify" : "new");
            if (tw == null) return false;

            StreamWriter log = new StreamWriter(new FileStream(webServices.g.filepath + "log\\cm-resv.txt", FileMode.Append));
            log.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + x.id + " " + status + " ");
            log.Write(" " + x.booked_at);
            DateTime booked;
            if (DateTime.TryParse(x.booked_at, out booked))
            {
                tw.WriteLine("booking create date=" + booked.ToString("yyyy-MM-dd"));
                tw.WriteLine("booking create time=" + booked.ToString("HH:mm:ss"));
            }
            if (x.affiliation != null)
            {
                tw.WriteLine("booking source=" + x.affiliation.source);
                tw.WriteLine("channel code=" + x.affiliation.OTA_Code);
            }

            Customer c = x.customer;
            log.Write(" " + x.id);
            tw.WriteLine("first name=" + c.first_name);
            tw.WriteLine("surname=" + c.last_name);
            log.Write(" " + c.last_name);
            tw.WriteLine("total=" + x.totalprice);
            tw.WriteLine("address 1=" + c.address);
            tw.WriteLine("suburb=" + c.city);
            tw.WriteLine("state=" + c.state);
            tw.WriteLine("postcode=" + c.zip);
            tw.WriteLine("country=" + c.countrycode);
            tw.WriteLine("home phone #=" + c.telephone);
            tw.WriteLine("email=" + c.email);

            if (x.rooms != null)
                foreach (Room r in x.rooms)
                {
                    DateTime arrive, depart;
                    DateTime.TryParse(r.arrival_date, out arrive);
                    DateTime.TryParse(r.departure_date, out depart);
                    tw.WriteLine("[room type]");
                    tw.WriteLine("arrive=" + arrive.ToString("yyyy-MM-dd"));
                    log.Write(" " + arrive.ToString("yyyy-MM-dd"));
                    tw.WriteLine("depart=" + depart.ToString("yyyy-MM-dd"));
                    tw.WriteLine("room type=" + r.id);
                    tw.WriteLine("room count=1");
                    tw.WriteLine("adults=" + r.numberofadults);
                    tw.WriteLine("children=" + r.numberofchildren);
                    tw.WriteLine("rate code=" + (r.price != null && r.price.Count > 0 ? r.price[0].rate_id : ""));
                    if (r.price != null)
                        foreach (Price p in r.price)
                        {
                            DateTime night;
                            if (DateTime.TryParse(p.date, out night))
                                tw.WriteLine("rate amount " + night.ToString("yyyy-MM-dd") + "=" + p.priceaftertax);
                        }
                }
            log.WriteLine();
            log.Close();

            webServices.webService.writeNotes(tw, c.remarks);

            if (!string.IsNullOrEmpty(c.cc_type)) tw.WriteLine("payment method=" + c.cc_type);
            if (!string.IsNullOrEmpty(c.cc_number)) tw.WriteLine("card #=" + webServices.g.encode(c.cc_number));
            if (!string.IsNullOrEmpty(c.cc_expiration_date)) tw.WriteLine("card expiry date=" + c.cc_expiration_date);
            if (!string.IsNullOrEmpty(c.cc_name)) tw.WriteLine("cardholder name=" + c.cc_name);

            tw.WriteLine("[end]");
            tw.WriteLine();
            tw.WriteLine();
            tw.WriteLine();
            // The card number and code go into the reply copy encoded, as the other channels do.
            if (!string.IsNullOrEmpty(c.cc_number)) c.cc_number = webServices.g.encode(c.cc_number);
            if (!string.IsNullOrEmpty(c.cc_cvc)) c.cc_cvc = webServices.g.encode(c.cc_cvc);
            tw.WriteLine(JsonConvert.SerializeObject(x, Newtonsoft.Json.Formatting.Indented));
            tw.Close();
            webServices.g.UploadFile(webServices.webService.folder + "\\booking-" + ID + ".txt");
            return true;
        }

    }

    
}

   
namespace Get
{
    /// <summary>
    /// The static fields are shared by Main and every process call, and process parses the
    /// arguments again, so options set once stay set across all channel passes.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Passed on to OTA_ResRetrieveRS and to the folder-taking downloadBookings call; cleared
        /// when the reply value starts with n or f.
        /// </summary>
        private static bool doReply = true;
        /// <summary>
        /// Set by from=&lt;folder&gt;; the branches then read saved files from filefolder instead
        /// of calling the channel.
        /// </summary>
        private static bool fromfile = false;
        /// <summary>
        /// Always ends in a backslash after parsing, though one branch strips it before use and the
        /// next pass adds it back.
        /// </summary>
        private static string filefolder = null;
        /// <summary>
        /// Parses key=value arguments, initialises the shared webServices state for the chosen
        /// folder and config file, applies the optional random delay, and then runs process once
        /// per cmIni entry or once on a separate thread. Completed is logged on the way out, except
        /// when the ini check returns early.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                var folder = webServices.g.getExecutablePath();
                var cm = "1";
                var config = "cm-config.xml";
                webServices.webService.process = "cm-get-new";
                // Upper bound in seconds for the random start delay; 0 starts at once.
                var delay = "0";
                bool configGiven = false; 

                for (int i = 0; i < args.Length; i++)
                {
                    // Arguments are lowercased before splitting, so keys and values, paths
                    // included, are stored in lower case. Example: Reply=No becomes reply and no,
                    // which clears doReply.
                    var ss = args[i].ToLower().Split('=');
                    if (ss[0]=="reply" && ss[1].StartsWith("n"))
                        doReply = false;
                    else if (ss[0] == "reply" && ss[1].StartsWith("f"))
                        doReply = false;      // flag processed has error
                    else if (ss[0] == "from")
                       {
                        fromfile = true;
                        filefolder = ss[1];
                        // Example: from=c:\in becomes filefolder c:\in\ so file names can be
                        // appended.
                        if (ss[1].EndsWith("\\")==false)
                        filefolder = filefolder + "\\";
                   }
                    else if (ss[0] == "path")
                    {
                        folder = ss[1];
                    }
                    else if (ss[0] == "config")
                    {
                        config = ss[1];
                        configGiven = true;
                    }
                    else if (ss[0] == "delay")
                    {
                        delay = ss[1];
                    }
                    else if (ss[0] == "cm")
                    {
                        cm = ss[1];
                    }
                }

                // Normalises the folder to end in a backslash before it is stored in g.filepath
                // and passed to new_init.
                if (folder.EndsWith("\\") == false) folder += "\\";
                webServices.g.filepath = folder;
                webServices.webService.new_init(folder);
                // Given the log file name, this assembly's version string and the config file
                // chosen above; iniExists is checked right after this call.
                webServices.webService.init("cm-get.txt", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), config);
                webServices.webService.Source = "GET";
                if (webServices.webService.iniExists == false)
                {// this is a problem!!!
                    webServices.g.WriteLog("cm.ini does not exist");
                    return;
                }
                var SourceCM = webServices.g.getConfigValue("cm").ToUpper();

                // Example: delay=30 parses to 30 and Random.Next(0, 30) picks 0 to 29, so the wait
                // is at most 29 seconds; a value that is not a number, or is 0, skips the wait.
                if (delay != "0")
                {
                    int maxDelay = 0;
                    if (Int32.TryParse(delay, out maxDelay))
                    {
                        if (maxDelay != 0)
                        {
                            Random random = new Random();
                            int delaySeconds = random.Next(0, maxDelay);
                            webServices.g.WriteLog("program delayed for " + delaySeconds.ToString() + " seconds");
                            System.Threading.Thread.Sleep(delaySeconds * 1000);

                        }
                    }
                }


                // With a cmIni list, process runs synchronously once per entry, and currentCM
                // tells each pass which entry is active; the log and the put tool both number
                // entries from 1.
                if (webServices.g.cmIni != null) // lets do all that we are supposed to be doing
                {
                    for (int j = 0; j < webServices.g.cmIni.Count; j++)
                    {
                        webServices.g.currentCM = j;
                        webServices.g.WriteLog("cm: " + (j + 1).ToString());
                        process(args);
                        
                    }
                }
                else
                {

                    // Without a list, process runs on a foreground thread; Main carries on and may
                    // log Completed before that thread ends, while the program stays alive until
                    // the thread finishes.
                    Thread t = new Thread(() => process(args));
                    t.Start();
                    // When config= was given, Main polls every 2 seconds until the first pass
                    // ends, then re-initialises with the default cm-config.xml and runs a second
                    // pass on this thread, so the two files are handled in turn.
                    if (configGiven)
                    {
                        while (t.IsAlive)
                            Thread.Sleep(2 * 1000);
                        webServices.webService.init("cm-get.txt", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), "cm-config.xml");
                        process(args);
                    }
                }



            }
            catch (Exception error)
            {
                webServices.g.WriteLog(error.Message);
            }
            webServices.g.WriteLog("Completed");
            
        }

        /// <summary>
        /// Runs one collection pass for the current channel. It parses the arguments again, starts
        /// the companion put tool, logs version and command line, calls cleanOldProcesses with 600,
        /// and stops if PriorProcess reports more than one instance. It then picks a branch by the
        /// upper-cased cm config value; every exception ends the pass with a return, so the error
        /// counters at the end are reset only after a pass that got through its branch.
        /// </summary>
        static void process(string[] args)
        {

            try
            {
                var folder = webServices.g.getExecutablePath();
                var config = "cm-config.xml";
                webServices.webService.process = "cm-get";
                // Set by a -provoke argument, which needs no = sign; the pass then only pings and
                // returns without starting the put tool or downloading.
                bool pingOnly = false;


                // Same parsing as Main, repeated for each pass; from= here re-adds the trailing
                // backslash that a previous pass may have removed.
                for (int i = 0; i < args.Length; i++)
                {
                    var ss = args[i].ToLower().Split('=');
                    if (ss[0] == "reply" && ss[1].StartsWith("n"))
                        doReply = false;
                    else if (ss[0] == "reply" && ss[1].StartsWith("f"))
                        doReply = false;      // flag processed has error
                    else if (ss[0] == "from")
                    {
                        fromfile = true;
                        filefolder = ss[1];
                        if (ss[1].EndsWith("\\") == false      )
                            filefolder = filefolder + "\\";
                    }
                    else if (ss[0] == "path")
                    {
                        folder = ss[1];
                    }
                    else if (ss[0] == "config")
                    {
                        config = ss[1];

                    }
                    else if (ss[0]=="-provoke")
                    pingOnly = true;
                }

                if (folder.EndsWith("\\") == false) folder += "\\";
                webServices.g.filepath = folder;

                // The ping returns before the put tool is started and before the error counters
                // are touched.
                if (pingOnly) // we just want to ping this process
                {
                    provoke.provoke.ping("cm-get", webServices.g.WriteLog);
                    return;
                }
                // The companion tool gets this pass's folder and 1-based cm number, e.g. currentCM
                // 2 gives cm=3; a start failure is only logged and the pass goes on.
                if (webServices.g.startProcess(
            ".\\valrovan-cm-put-new.exe",
            "path=" + folder+" cm="+(webServices.g.currentCM+1).ToString()) == false)
                    webServices.g.WriteLog("Error starting cm-put-new");

                var SourceCM = webServices.g.getConfigValue("cm").ToUpper();
                // Source takes the cm value here and is set again inside each branch.
                webServices.webService.Source = SourceCM;
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                webServices.g.WriteLog(" ");
                webServices.g.WriteLog("v" + v.ToString() + " cm-get-new.exe");
                webServices.g.WriteLog(Environment.CommandLine);
                // clean out any old processes
                if (webServices.g.cleanOldProcesses(600) > 0)
                    webServices.g.WriteLog("Old Processes removed.", 0, false);

                // 20160818 check there are no othe instances of this running
                if (webServices.g.PriorProcess() > 1)
                {
                    // A count above 1 ends the pass before any download, so the error counters are
                    // left as they were.
                    webServices.g.WriteLog("Another instance of the app is already running.", 0, false);
                    return;
                }

                
                webServices.g.WriteLog("cm-get:started for cm = " + SourceCM, 1, false);
                // based on the cm, go get the appropriate cm-get.


                if (SourceCM == "RESONLINE")
                {
                    webServices.webService.Source = "RESONLINE";
                    // Only construction is inside the inner try, where a failure logs with -5 and
                    // returns; exceptions from downloadBookings reach the outer catch, which
                    // writes stacktrace.txt.
                    ResOnLine.ResOnline ros = null;

                    try
                    {
                        ros = new ResOnLine.ResOnline();
                    }
                    catch (Exception error)
                    {
                        webServices.g.WriteLog("cm-get:RESONLINE error : " + error.Message, -5, false);
                        return;
                    }
                    ros.downloadBookings();

                }
                else if (SourceCM == "USEROSS1")
                {
                    try
                    {
                        // Here construction and download share one try, so any failure logs with
                        // -5 and ends the pass.
                        webServices.webService.Source = "USEROSS1";
                        UseROSS1.UseROSS1 uross1 = new UseROSS1.UseROSS1();
                        uross1.downloadBookings();
                    }
                    catch (Exception error)
                    {
                        webServices.g.WriteLog("cm-get:USEROSS1 error : " + error.Message, -5, false);
                        return;
                    }


                }
                else if (SourceCM == "USEROSS")
                {
                    try
                    {
                        webServices.webService.Source = "USEROSS";
                        UseROSS.UseROSS uross = new UseROSS.UseROSS();
                        uross.downloadBookings();
                    }
                    catch (Exception error)
                    {
                        webServices.g.WriteLog("cm-get:USEROSS error : " + error.Message, -5, false);
                        return;
                    }

                }
                else if (SourceCM == "SU")
                {

                    try
                    {
                        webServices.webService.Source = "SU";
                        // Uses the SU class above, whose downloadBookings catches and logs its own
                        // exceptions, so nothing from it reaches this catch.
                        SU.SU su = new SU.SU();
                        su.downloadBookings();
                    }
                    catch (Exception error)
                    {
                        webServices.g.WriteLog("cm-get:SU error : " + error.Message, -5, false);
                        return;
                    }

                }
                else if (SourceCM == "SITEMINDER")
                {
                    try
                    {
                        webServices.webService.Source = "SITEMINDER";
                        string[] cred = new string[2];
                        // cred[0] and cred[1] become the second and third arguments of OTA_ReadRQ,
                        // after the hotel config value.
                        cred = webServices.g.getCredentials();
                        XmlDocument reply = null;
                        if (fromfile == true)
                        {
                            // In file mode the scan starts at index 0 and loads the first file, in
                            // directory listing order, whose extension is exactly .xml; the
                            // comparison is case-sensitive, so a .XML file is passed over.
                            // With none, the pass ends with an error naming the folder.
                            var files = System.IO.Directory.GetFiles(filefolder);
                            System.IO.FileInfo fileInfo = null;
                            int i = -1;
                            do
                            {
                                i++;
                                if (i == files.Length) throw new System.IO.FileNotFoundException("no .xml file in " + filefolder);
                                fileInfo = new System.IO.FileInfo(files[i]);
                            } while (fileInfo.Extension != ".xml");
                            reply = new XmlDocument();
                            reply.Load(files[i]);
                        }
                        else
                        {
                            webServices.g.WriteLog("cm-get:reading data cm = " + SourceCM, 1, false);
                            reply = webServices.webService.OTA_ReadRQ(webServices.g.getConfigValue("hotel"), cred[0], cred[1], webServices.g.getConfigValue("getep"));
                            webServices.g.WriteLog("cm-get:finished reading data cm = " + SourceCM, 1, false);
                        }


                        // xmlMainFile takes the value of xmlFile before the reservations are
                        // processed.
                        webServices.webService.xmlMainFile = webServices.webService.xmlFile;
                        // A false result is only logged with -7; the pass does not return and
                        // still reaches the counter reset.
                        if (webServices.webService.OTA_ResRetrieveRS(reply,doReply) == false)
                            webServices.g.WriteLog("cm-get::Error retrieving SITEMINDER reservations", -7, false);

                    }
                    catch (Exception error)
                    {
                        webServices.g.WriteLog("cm-get::SITEMINDER error: " + error.Message);
                        return;
                    }

                }
                else if (SourceCM == "LEVART")
                {
                    try
                    {
                        webServices.webService.Source = "LEVART";
                        string[] cred = new string[2];
                        cred = webServices.g.getCredentials();
                        XmlDocument reply = null;
                        // Same folder scan as the branch above; a false result from
                        // OTA_ResRetrieveRS is logged with -9 and the pass still reaches the
                        // counter reset.
                        if (fromfile == true)
                        {
                            var files = System.IO.Directory.GetFiles(filefolder);
                            System.IO.FileInfo fileInfo = null;
                            int i = -1;
                            do
                            {
                                i++;
                                if (i == files.Length) throw new System.IO.FileNotFoundException("no .xml file in " + filefolder);
                                fileInfo = new System.IO.FileInfo(files[i]);
                            } while (fileInfo.Extension != ".xml");
                            reply = new XmlDocument();
                            reply.Load(files[i]);
                        }
                        else
                            reply = webServices.webService.OTA_ReadRQ(cred[0], cred[0], cred[1], webServices.g.getConfigValue("getep"));
                        if (webServices.webService.OTA_ResRetrieveRS(reply,doReply) == false)
                            webServices.g.WriteLog("cm-get::Error retrieving Levart reservations", -9, false);

                    }
                    catch (Exception error)
                    {
                        webServices.g.WriteLog("cm-get::LEVART error: " + error.Message, -8, false);
                        return;
                    }

                }
                else if (SourceCM == "VALROVAN24")
                {
                    webServices.webService.Source = "VALROVAN24";
                    // As in the first branch, only construction is guarded; exceptions from
                    // DownloadBookings reach the outer catch.
                    valrovan24.Valrovan24 s24 = null;

                    try
                    {
                        s24 = new valrovan24.Valrovan24();
                    }
                    catch (Exception error)
                    {
                        webServices.g.WriteLog("cm-get:VALROVAN24 error : " + error.Message, -5, false);
                        return;
                    }
                    s24.DownloadBookings();
                }
                else if (SourceCM == "UPDATE247")
                {

                    webServices.webService.Source = "UPDATE247";
                    // This branch runs init again, with g.cm_config as the config file, before it
                    // constructs the download class.
                    webServices.webService.init("cm-get.txt", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), webServices.g.cm_config);

                    Update247.Update247 update247 = new Update247.Update247();

                    if (fromfile)
                    {
                        // This download call receives the folder without its trailing backslash,
                        // e.g. c:\in\ becomes c:\in; null is passed when not reading from files.
                        if (filefolder.EndsWith("\\"))
                            filefolder = filefolder.Substring(0, filefolder.Length - 1);
                        update247.downloadBookings(filefolder, doReply);
                    }
                    else
                        update247.downloadBookings(null, doReply);
                }
                else if (SourceCM == "STAAH")
                {
                    STAAH STAAH = new STAAH();
                    // In live mode GetReservations is called again for as long as it returns 1; in
                    // file mode it runs exactly once.
                    int ret = STAAH.GetReservations(fromfile, filefolder);
                    while (fromfile == false && ret == 1)
                        ret = STAAH.GetReservations(fromfile, filefolder);

                    webServices.g.WriteLog("cm-get completed for STAAH");

                }

                else
                {

                    // An unknown cm value is only logged with -1003; the pass does not return, so
                    // the error counters are still reset below.
                    webServices.g.WriteLog("cm-get::No such cm " + SourceCM, -1003, false);

                }

            }
            catch (Exception error)
            {
                // The stack trace goes to stacktrace.txt in the current working directory,
                // replacing any earlier file, before the -4 log entry; returning here skips the
                // counter reset.
                System.IO.File.WriteAllText("stacktrace.txt", error.Message + "\n" + error.StackTrace);
                webServices.g.WriteLog("Error: " + error.Message, -4, false);
                return;
            }  // try block

            // 20161021 - reset the errors now
            webServices.g.setConfigValue("get-errors", "0");
            // Both counters are reset together, only on a pass that did not return early: a branch
            // that finished without an exception, a logged false result, or an unknown cm value.
            webServices.g.setConfigValue("get-bad-errors", "0");

        }  // process
    }
   
}
