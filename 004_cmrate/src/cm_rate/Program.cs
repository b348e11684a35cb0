using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using webServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace cm_rate
{
    class Program
    {
        public static string putstatus;
        private static string availabilityfile;
        private static string destination;
        // -----------------------------------------
        private static void Main(string[] args)
        {
            string path = webServices.g.getExecutablePath();
            string cm = "1";                                           //  which db to access multiple db stored with same hotel

            webServices.webService.process = "cm-rate";
            for (int i = 0; i < args.Length; i++)
            {
                string[] param = new string[2];
                // Arguments are lowercased before splitting, so keys match in any case and values
                // such as path arrive in lowercase.
                param = args[i].ToLower().Split('=');

                if (param[0] == "path") path = param[1];
                else
                if (param[0] == "cm") cm = param[1];
            }
            // Later code appends file names directly to path, so it must end with a backslash.
            if (!path.EndsWith("\\")) path += "\\"; 
            // Runs before the checks below, which read iniExists and cmIni.
            webServices.webService.new_init(path);
            //-----------------------------------------
            // check if installed for supported CM
            //-----------------------------------------
            if (webServices.g.Run46("valrovan-cm-rate")) return;

            webServices.webService.Source = "GET";
            if (!webServices.webService.iniExists)
            {
                webServices.g.WriteLog("cm.ini does not exist");
                return;
            }
            if (webServices.g.cmIni != null)
            {
                // A non-numeric cm falls back to 1; the decrement turns the 1-based argument into
                // a 0-based index, so cm=2 selects index 1.
                if (!Int32.TryParse(cm, out webServices.g.currentCM)) webServices.g.currentCM = 1;
                webServices.g.currentCM--;

                // The work runs on its own thread so that this thread can enforce the time limit
                // and abort it.
                System.Threading.Thread thread1 = new System.Threading.Thread(delegate () { process(args); });
                thread1.Start();

                // Polls every 3 seconds up to 200 times, so the limit is 200 × 3 s = 600 s, ten
                // minutes; a finished worker is noticed within 3 seconds.
                for (int i = 0; i < 200; i++)
                {
                    System.Threading.Thread.Sleep(3 * 1000);
                    if (!thread1.IsAlive)
                    {
                        break;
                    }
                }
                if (thread1.IsAlive)
                {
                    webServices.g.WriteLog("Process still going after 10 minutes - aborting", -1, false);
                    // Abort raises ThreadAbortException inside process, whose catch logs it as an
                    // unhandled error; the runtime then rethrows it at the end of that catch
                    // block.
                    thread1.Abort();
                }

            }
            else
            {


                // Without a cmIni, currentCM is left as it was; the same ten-minute limit applies.
                System.Threading.Thread thread1 = new System.Threading.Thread(delegate () { process(args); });
                thread1.Start();

                for (int i = 0; i < 200; i++)
                {
                    System.Threading.Thread.Sleep(3 * 1000);
                    if (!thread1.IsAlive) return;
                }
                if (thread1.IsAlive)
                {
                    webServices.g.WriteLog("Process still going after 10 minutes - aborting", -1, false);
                    thread1.Abort();
                }
            }

        }
        //------------------------------------
        private static void process(string[] args)
        {
            try
            {
                string path = webServices.g.getExecutablePath();
                string config = "cm-config.xml";
                bool needHelp = false;

                // The arguments are parsed again here; infile and file both set the rate file
                // name, and when both appear the later one wins.
                for (int i = 0; i < args.Length; i++)
                {
                    string[] param = new string[2];
                    param = args[i].ToLower().Split('=');
                    if (param[0] == "infile") availabilityfile = param[1];
                        if (param[0] == "file") availabilityfile = param[1];
                    else
                    if (param[0] == "path") path = param[1];
                    else
                    if (param[0] == "config") config = param[1];
                    else
                        if (param[0] == "-provoke") needHelp = true;
                }
                if (!path.EndsWith("\\")) path += "\\";
                webServices.webService.init("cm-rate.txt", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), config);
                webServices.webService.availabilityfile = availabilityfile;
                webServices.webService.process = "cm-rate";

                //--------------------------------------
                // add the 'filepath' to the file name
                //--------------------------------------
                webServices.g.filepath = path;
                destination = webServices.g.getConfigValue("cm");


                System.Version ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                webServices.g.WriteLog(" ");
                webServices.g.WriteLog("v" + ver.ToString() + " cm-rate.exe");
                webServices.g.WriteLog("v" + webServices.g.getVersion() + " WebServices.dll");
                webServices.g.WriteLog(Environment.CommandLine);
                if (needHelp)
                {
                    provoke.provoke.ping("cm-rate", webServices.g.WriteLog);
                    // Exit ends the whole process with code 0, including the wait loop in Main, so
                    // no rates are sent.
                    Environment.Exit(0);
                }
                if (!webServices.webService.iniExists)
                {
                    webServices.g.WriteLog("cm.ini does not exist");
                    return;
                }
                if (availabilityfile == null)
                {
                    webServices.g.WriteLog("Missing rate filename",-15, false);
                    return;
                }

                //
                //  write to log file to show batch destination
                // 
                webServices.g.WriteLog("cm = " + destination);
                webServices.g.WriteLog("file = " + availabilityfile);
                // The channel name is compared in upper case, so the config value may be in any
                // case; if the cm value is null, ToUpper throws and the catch below logs it.
                if (destination.ToUpper() == "SITEMINDER")
                {
                    Siteminder push = new Siteminder();
                    push.send(availabilityfile);
                }
                else if (destination.ToUpper() == "UPDATE247")
                {
                    Update247.Update247 push = new Update247.Update247();
                    push.sendRate(availabilityfile);
                }
                else
                {
                    webServices.g.WriteLog("cm-rate: " + destination.ToLower() + " not supported ", -21, false);
                    return;
                }
            }
            catch (Exception e)
            {
                // Only the message is logged, without a stack trace; this also catches the abort
                // raised from Main.
                webServices.g.WriteLog("cm-rate: unhandled errors :"+e.Message, -16, false);
                return;
            }
        }
        // ---------------
        #region HelperMethods;

        private static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors policyErrors)
        {
            return policyErrors == System.Net.Security.SslPolicyErrors.None;

        }
        // -----------------------------------------
        public static void writeInfile(string Status, string Message)
        {
            string ID = g.GetID(true);
            //
            //  create a temporary file first and then 
            // rename it to avoid clashes with instream threads
            //
            TextWriter txtResponse = new StreamWriter(webServices.g.filepath + "interface\\tmp-in-cm-put-" + ID + ".txt");
            // ID must parse as an Int32 or Convert throws. The record starts with the ID in nine
            // digits (42 gives 000000042), a space, then date and time; '/' and ':' in the format
            // become the current culture's separators.
            string InFile = Convert.ToInt32(ID).ToString("000000000") + " " + DateTime.Now.ToString("dd/MM/yy  HH:mm:ss  ") + "cm-put    ";
            // Status is padded or cut to exactly 10 characters, so "error" becomes "error" plus
            // five spaces.
            InFile += Status.PadRight(10, ' ').Substring(0, 10);
            // The length prints with at least three digits then seven spaces; a message over 999
            // characters gives four digits and shifts every later column right.
            InFile += Message.Length.ToString("000       ");
            // Forty blank columns: this one plus the 39 added below.
            string scratch = " ";
            for (int i = 0; i < 39; i++) scratch += " ";
            scratch.PadRight(40);
            InFile += scratch;
            // PadRight only pads to 200; a longer message is written whole, not cut.
            InFile += Message.PadRight(200);
            txtResponse.WriteLine(InFile);
            txtResponse.Close();
            // Renaming only after Close means a reader watching for in-cm-put- files never sees a
            // partial record; Move throws if that name already exists.
            System.IO.File.Move(webServices.g.filepath + "interface\\tmp-in-cm-put-" + ID + ".txt", webServices.g.filepath + "interface\\in-cm-put-" + ID + ".txt");

        }
        // ----------------------------------------------
        private static string getheader(int returntype)
        {
            string sdate = "   ";
            string stime = "   ";
            System.DateTime RightNow;
            RightNow = new System.DateTime();
            RightNow = System.DateTime.Now;
            sdate = RightNow.ToString("yyyy-MM-dd");
            stime = RightNow.ToString("HH:mm:ss");
            if (returntype == 1)
            {
                return sdate + " " + stime;
            }
            else
                if (returntype == 2) return sdate; else return stime;
        }
        // ----------------------------------------------
        private static void decodepassword(string decode, string encode)
        {
            string key = "DECODE_KEY_PLACEHOLDER";
            int i, a, b, word;
            char[] decodechar = new char[255];
            decode = "";
            i = 0;

            char chency = System.Convert.ToChar(encode.Substring(i, 1));
            char chence = System.Convert.ToChar(key.Substring(i, 1));

            char chunchar = chency;
            while (chency != ' ' && i < encode.Length)
            {
                a = ((int)chency) - ((int)32);
                b = ((int)chence) - ((int)32);
                word = a - b;
                if (word < 0) word = word + 94;
                chunchar = Chr(word + 32);
                decode = decode + chunchar.ToString();
                i++;
                chency = System.Convert.ToChar(encode.Substring(i, 1));
                chence = System.Convert.ToChar(key.Substring(i, 1));
            }
        }
        // --------------------------------------------------------
        private static char Chr(int p_intByte)
        {
            if (p_intByte < 0 || p_intByte > 255)
            {
                throw new ArgumentOutOfRangeException(
                "p_intByte", p_intByte, "Must be between 1 and 255.");
            }
            byte[] bteChar = { (byte)p_intByte };
            return Convert.ToChar(Encoding.GetEncoding(1252).GetString(bteChar));
        }
        // ----------------------------------
        private static int Asc(char p_Char)
        {
            int converted = (int)p_Char;
            return converted;
        }
        #endregion
        // ------------------------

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
        /// Keeps items sorted by date, one per date; StartDate and FinishDate hold the first and
        /// last date.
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
            /// Both ends are inclusive, so three calendar days add three items; sd after fd adds
            /// nothing. The time of day is kept on every step.
            /// </summary>
            public void AddRange(DateTime sd, DateTime fd, int count)
            {
                for (DateTime dt = sd; dt.CompareTo(fd) <= 0; dt = dt.AddDays(1))
                    Add(dt, count);
            }
            /// <summary>
            /// Dates before the first or after the last are placed directly; others are found by a
            /// linear scan. An equal date overwrites that item's iVal instead of adding one.
            /// </summary>
            public void Add(DateTime dt, int count)
            {
                dateItem newitem = new dateItem();
                newitem.dt = dt;
                newitem.iVal = count;

                if (a.Count == 0)
                {
                    a.Add(newitem);
                    StartDate = dt;
                    FinishDate = dt;
                }
                else
                {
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
                            // In this branch dt is no later than the last item, so the scan stops
                            // inside the list.
                            int i = 0;
                            while (dt.CompareTo(((dateItem)a[i]).dt) > 0) i++;
                            if (dt.CompareTo(((dateItem)a[i]).dt) == 0)
                            {
                                ((dateItem)a[i]).dt = dt;
                                ((dateItem)a[i]).iVal = count;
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
            /// Matches the exact DateTime, time of day included; with no match the earliest item is
            /// returned, and an empty collection throws.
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
            public dateItem Item(int i)
            {
                return (dateItem)a[i];
            }
            /// <summary>
            /// Throws on an empty collection.
            /// </summary>
            public dateItem Last()
            {
                return (dateItem)a[a.Count - 1];
            }


        }
    }
}
