/*
 * Console entry point that processes rate files under a time limit. Main reads the path, cm and
 * style arguments, initialises the web-service layer and runs process on a worker thread, aborting
 * it after about ten minutes. In the new style, process runs run on a further thread capped at
 * MAX_MINUTES, which loads every .txt file in the cm-rate folder into the database and then calls
 * Upload_rates.Upload. In the old style it hands one named file to a destination-specific sender.
 * Static fields carry the folder, file and destination between these steps, so process must set
 * them before run starts.
 */
using System;
using System.IO;
using System.Web;
using System.Threading;
using System.Text.RegularExpressions;
using webServices;
using System.Security.Cryptography.X509Certificates;
using Common;

namespace cm_rate
{
    class Program
    {
        public static string putstatus;
        /// <summary>
        /// Upper bound for one run thread; startThread aborts the thread once this many minutes
        /// have passed.
        /// </summary>
        private const double MAX_MINUTES = 20.0;
        private static string fileFolder;
        private static string availabilityfile;
        private static string destination;
        /// <summary>
        /// Set only by a style=new argument in Main; process reads it to choose between the folder
        /// scan and the single-file path.
        /// </summary>
        private static bool newStyle = false;
        private static Thread execute;
        private static DateTime threadStart;

        /// <summary>
        /// One date with its integer count, the element type held by dateCollection.
        /// </summary>
        public class dateItem
        {
            public DateTime dt;
            public int iVal;
        }

        /// <summary>
        /// Keeps dateItems sorted by date with at most one item per date; StartDate and FinishDate
        /// track the first and last dates held.
        /// </summary>
        public class dateCollection
        {
            public DateTime StartDate;
            public DateTime FinishDate;


            private System.Collections.ArrayList a;

            public dateCollection()
            {
                a = new System.Collections.ArrayList();
            }
            /// <summary>
            /// Adds every day from sd to fd inclusive with the same count, so an sd one day before
            /// fd gives two items, and an sd after fd adds nothing.
            /// </summary>
            public void AddRange(DateTime sd, DateTime fd, int count)
            {
                for (DateTime currentDate = sd; currentDate.CompareTo(fd) <= 0; currentDate = currentDate.AddDays(1))
                    this.Add(currentDate, count);

            }


            public void Add(DateTime dt, int count)
            {

                dateItem d = new dateItem();
                d.dt = dt;
                d.iVal = count;


                // An empty list takes the item as both start and finish.
                if (a.Count == 0)
                {
                    a.Add(d);
                    StartDate = dt;
                    FinishDate = dt;
                }
                else
                    if (dt.CompareTo(((dateItem)a[0]).dt) < 0)
                    {
                        a.Insert(0, d);
                        StartDate = dt;
                    }
                    else
                        if (dt.CompareTo(((dateItem)a[a.Count - 1]).dt) > 0)
                        {
                            a.Insert(a.Count, d);
                            FinishDate = dt;
                        }
                        else
                        {
                            // The scan stops at the first later date and inserts before it, or at
                            // an equal date and overwrites its count, so adding the same date
                            // twice keeps one item with the newer count.
                            for (int i = 0; i < a.Count; i++)
                            {
                                if (dt.CompareTo(((dateItem)a[i]).dt) < 0)
                                {
                                    a.Insert(i, d);
                                    break;
                                }
                                if (dt.CompareTo(((dateItem)a[i]).dt) == 0)
                                {
                                    ((dateItem)a[i]).dt = dt;
                                    ((dateItem)a[i]).iVal = count;
                                    break;
                                }
                            }
                        }
            }

            /// <summary>
            /// Returns the item whose date equals dt. When none matches it returns the first item,
            /// and on an empty list indexing a[0] throws.
            /// </summary>
            public dateItem Find(DateTime dt)
            {
                for (int i = 0; i < a.Count; i++)
                {
                    if (dt.CompareTo(((dateItem)a[i]).dt) == 0)
                        return (((dateItem)a[i]));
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

            /// <summary>
            /// Throws on an empty list, since a.Count - 1 is then -1.
            /// </summary>
            public dateItem Last()
            {
                return ((dateItem)a[a.Count - 1]);
            }
        }



        /// <summary>
        /// Arguments are key=value pairs compared after lower-casing, and the values are lowered
        /// too, so Path=C:\Data becomes c:\data. A key given without '=' makes param[1] throw. cm
        /// defaults to "1".
        /// </summary>
        static void Main(string[] args)
        {
            string Path = webServices.g.getExecutablePath();
            string cmnum = "1";
            webServices.webService.process = "cm-rate";
            CM_G.process = "cm-rate";
            CM_G.logFileName = "cm-rate.txt";

            for (int i = 0; i < args.Length; i++)
            {
                string[] param = args[i].ToLower().Split('=');
                if (param[0] == "path")
                {
                    Path = param[1];
                }
                else
                    if (param[0] == "cm")
                {
                    cmnum = param[1];
                }
                else
                {
                    if (param[0] == "style")
                    {
                        if (param[1] == "new")
                            newStyle = true;
                    }
                }

            }

            // The trailing backslash lets later code append folder and file names directly.
            if (!Path.EndsWith("\\"))
                Path = Path + "\\";

            webService.new_init(Path);

            if (g.cmIni != null)
            {
                // cm is one-based on the command line: cm=3 gives 2, and a non-numeric value falls
                // back to 1 and then 0.
                if (!(Int32.TryParse(cmnum, out g.currentCM)))
                    g.currentCM = 1;
                g.currentCM--;

                // Runs process on its own thread and polls it every 3 s up to 200 times, 600 s in
                // all, which is the ten minutes named in the abort message; the loop exits as soon
                // as the worker ends.
                Thread threadWait = new Thread(() => process(args));
                threadWait.Start();
                // change time delay as required.
                for (int i = 0; i < 200; i++)
                {
                    Thread.Sleep(3000);

                    if (!(threadWait.IsAlive))
                    {
                        break;
                    }
                }

                if (threadWait.IsAlive == true)
                {
                    g.WriteLog("Process still going after 10 minutes - aborting", -1);
                    threadWait.Abort();
                    // The new style's run thread goes with it.
                    if (execute != null) execute.Abort();

                }
            }
            else
            {
                // Uses the same wait as above when the ini is absent, but here the method returns
                // at once when the worker ends.
                Thread threadWait = new Thread(() => process(args));
                threadWait.Start();
                // change time delay as required.
                for (int i = 0; i < 200; i++)
                {
                    Thread.Sleep(3000);

                    if (!(threadWait.IsAlive))
                    {
                        return;
                    }
                }

                if (threadWait.IsAlive == true)
                {
                    g.WriteLog("Process still going after 10 minutes - aborting", -1);
                    threadWait.Abort();

                }


            }
            return;


        }



        /// <summary>
        /// Parses its own copy of the arguments: infile and file both set availabilityfile, path
        /// and config override the defaults, and -provoke pings and exits before any rate work. Any
        /// exception is caught at the end and logged with code -16.
        /// </summary>
        static void process(string[] args)
        {

            try
            {
                string Path = webServices.g.getExecutablePath();

                string configfile = "cm-config.xml";
                bool doProvoke = false;
                for (int i = 0; i < args.Length; i++)
                {
                    string[] param = args[i].ToLower().Split('=');
                    if (param[0] == "infile")
                        availabilityfile = param[1];

                    if (param[0] == "file")
                        availabilityfile = param[1];
                    else
                        if (param[0] == "path")
                    {
                        Path = param[1];
                    }
                    else
                        if (param[0] == "config")
                    {
                        configfile = param[1];
                    }

                    if (param[0] == "-provoke")
                        doProvoke = true;

                }

                if (!Path.EndsWith("\\"))
                    Path = Path + "\\";

                // All rate files are read from the cm-rate subfolder of the path, which is created
                // if absent so the scan in run has a folder to list.
                fileFolder = Path + "cm-rate\\";

                if (!Directory.Exists(fileFolder))
                    Directory.CreateDirectory(fileFolder);

                webServices.webService.init("cm-rate.txt", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), configfile);

                webService.availabilityfile = availabilityfile;
                webServices.webService.process = "cm-rate";
                webServices.g.filepath = Path;

                // destination holds the configured cm value; in the old style a null value makes
                // ToUpper throw, which lands in the catch at the end.
                destination = webServices.g.getConfigValue("cm");

                System.Version versionNumber = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                webServices.g.WriteLog(" ");
                webServices.g.WriteLog("v" + versionNumber.ToString() + " cm-rate.exe");
                webServices.g.WriteLog("v" + webServices.g.getVersion() + " WebServices.dll");
                webServices.g.WriteLog(Environment.CommandLine);

                if (doProvoke == true)
                {
                    provoke.provoke.ping("cm-rate", g.WriteLog);
                    // Environment.Exit ends the whole process, so Main's wait loop never reaches
                    // its abort.
                    Environment.Exit(0);
                }



                if (!webServices.webService.iniExists)
                {
                    g.WriteLog("cm.ini does not exist");
                    return;
                }

                g.WriteLog("cm = " + destination);
                if (availabilityfile != null)
                    g.WriteLog("file = " + availabilityfile);

                // In the new style an earlier instance reported by PriorProcess ends this one.
                // Otherwise startThread runs the folder scan and upload and blocks until they
                // finish or time out.
                if (newStyle == true)
                {
                    if (Common.CM_G.PriorProcess() != null)
                        return;


                    execute = new Thread(run);
                    startThread();
                    return;

                }

                // The old style needs a file argument; without one nothing is sent.
                if (availabilityfile == null)
                {
                    g.WriteLog("Missing rate filename", -15);
                    return;
                }
                // Destination names match case-insensitively through ToUpper, and an unknown name
                // is logged with code -21.
                if (destination.ToUpper() == "SITEMINDER")
                {
                    Siteminder push = new Siteminder();
                    push.send(availabilityfile);
                }
                else
                    if (destination.ToUpper() == "UPDATE247")
                {
                    Update247.Update247 u = new Update247.Update247();
                    u.sendRate(availabilityfile);
                }
                else
                        if (destination.ToUpper() == "STAAH")
                {

                }
                else
                    g.WriteLog("cm-rate: " + destination.ToLower() + " not supported ", -21);



            }
            catch (Exception e)
            {
                g.WriteLog("cm-rate: unhandled errors :" + e.Message, -16);

            }



        }
        /// <summary>
        /// Accepts a server certificate only when SslPolicyErrors is None, meaning the chain, name
        /// and presence checks all passed.
        /// </summary>
        private static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors policyErrors)
        {
            return policyErrors == System.Net.Security.SslPolicyErrors.None;
        }


        /// <summary>
        /// Writes one fixed-width line into tmp, then moves it into interface, so the file appears
        /// there only after it is fully written and closed. ID must be numeric or Convert.ToInt32
        /// throws.
        /// </summary>
        public static void writeInfile(string Status, string Message)
        {

            string ID = webServices.g.GetID(true);

            TextWriter tw = new StreamWriter(g.filepath + "tmp\\in-cm-rate-" + ID + ".txt");
            // ID 42 becomes 000000042, followed by a dd/MM/yy HH:mm:ss timestamp and a padded
            // cm-put tag.
            string line = Convert.ToInt32(ID).ToString("000000000") + " " + DateTime.Now.ToString("dd/MM/yy  HH:mm:ss  ") + "cm-put    ";
            // Status is padded and then cut to exactly 10 characters, so longer values are
            // truncated.
            line += Status.PadRight(10, ' ').Substring(0, 10);
            // The custom format pads the length to three digits and appends seven literal spaces:
            // a 5-character message gives 005 and seven spaces.
            line += Message.Length.ToString("000       ");
            string filler = " ";
            // The loop builds a filler of 40 spaces.
            for (int i = 0; i < 39; i++) filler = filler + " ";
            filler.PadRight(40, ' ');
            line += filler;
            // PadRight never truncates, so a message over 200 characters is written whole and the
            // line grows.
            line += Message.PadRight(200, ' ');

            tw.WriteLine(line);
            tw.Close();
            File.Move(g.filepath + "tmp\\in-cm-rate-" + ID + ".txt", g.filepath + "interface\\in-cm-rate-" + ID + ".txt");

        }


        /// <summary>
        /// returntype 1 gives date and time, 2 the date alone, and any other value the time alone;
        /// 2 returns yyyy-MM-dd and 0 returns HH:mm:ss.
        /// </summary>
        private static string getheader(int returntype)
        {

            string header = "   ";
            string headerdate = "   ";
            DateTime header_datetime = new DateTime();

            header_datetime = DateTime.Now;
            header = header_datetime.ToString("yyyy-MM-dd");
            headerdate = header_datetime.ToString("HH:mm:ss");

            string ret_string;
            if (returntype == 1)
            {
                ret_string = header + " " + headerdate;
            }
            else
                if (returntype == 2)
            {
                ret_string = header;
            }
            else
                ret_string = headerdate;



            return ret_string;

        }


        /// <summary>
        /// Walks encode and the key in step. Each output character is the encoded character's
        /// offset above space minus the key character's offset at the same position, plus 94 when
        /// negative, shifted back above space; offsets 5 and 10 give -5, then 89.
        /// </summary>
        private static void decodepassword(string decode, string encode)
        {


            string k = "DECODE_KEY_PLACEHOLDER";

            int iPosition = 0;

            char cEncode = Convert.ToChar(encode.Substring(iPosition, 1));
            char cKey = Convert.ToChar(k.Substring(iPosition, 1));

            int iEncode;
            int iKey;
            int iNew;
            char me = cEncode;

            char[] x = new char[255];
            decode = "";
            iPosition = 0;
            while (cEncode != ' ' && iPosition < encode.Length)
            {
                iEncode = Asc(cEncode) - 32;
                iKey = Asc(cKey) - 32;
                iNew = iEncode - iKey;
                if (iNew < 0) iNew = iNew + 94;
                me = Chr(iNew + 32);
                decode += me.ToString();


                iPosition = iPosition + 1;

                // Get the next encoded character.
                cEncode = Convert.ToChar(encode.Substring(iPosition, 1));
                // Match the next character in the key
                cKey = Convert.ToChar(k.Substring(iPosition, 1));
            }

        }


        /// <summary>
        /// Maps a value to a character through code page 1252 and throws for anything outside 0 to
        /// 255.
        /// </summary>
        static char Chr(int p_intByte)
        {
            if (p_intByte < 0 || p_intByte > 255)
            {
                throw new ArgumentOutOfRangeException("p_intByte", p_intByte, "Must be between 1 and 255.");
            }

            byte[] bteTemp = new byte[1] { (byte)p_intByte };

            return Convert.ToChar(System.Text.Encoding.GetEncoding(1252).GetString(bteTemp));
        }


        /// <summary>
        /// Returns the UTF-16 code of the character, not a code-page byte.
        /// </summary>
        static int Asc(char p_Char)
        {
            return (int)p_Char;
        }

        /// <summary>
        /// Starts run on a fresh thread and polls every 5 s, aborting it once MAX_MINUTES (20) have
        /// passed since the start, so the caller is blocked for the whole run. Errors while
        /// starting or aborting are logged, not thrown.
        /// </summary>
        private static void startThread()
        {
            try
            {
                execute = new Thread(run);

                
                execute.Start();
                threadStart = DateTime.Now;

                while (execute.IsAlive && (DateTime.Now - threadStart).TotalMinutes < MAX_MINUTES)
                {
                    Thread.Sleep(5000);
                }

                if (execute.IsAlive == true)
                    execute.Abort();
            }
            catch (Exception e)
            {
                CM_G.WriteLog("Program.startThread error: " +  e.Message);

            }
        }

        /// <summary>
        /// After a 500 ms pause it runs a full pass through startThread, which handles every file
        /// in the folder rather than only e.FullPath and blocks the calling thread until the pass
        /// is done.
        /// </summary>
        private static void OnChanged(object source, FileSystemEventArgs e)
        {
            // Specify what is done when a file is changed, created, or deleted.
            CM_G.WriteLog("File: " + e.FullPath + " " + e.ChangeType.ToString());
            Thread.Sleep(500);
            
            startThread();
            
        }

        /// <summary>
        /// Each .txt file goes through SaveToDB.Save, which archives it when done. A file that
        /// throws is moved into archive, replacing any same-named file there, and the pass ends at
        /// once, so later files and the upload are skipped in this pass.
        /// </summary>
        private static void run()
        {

            string[] directoryFiles = Directory.GetFiles(fileFolder,"*.txt");
            foreach (String filename in directoryFiles)
            {
                try
                {
                    CM_G.WriteLog("processing " + filename);
                    SaveToDB.Save(filename);

                }
                catch (Exception e)
                {
                    if (File.Exists(filename))
                    {
                        FileInfo fInfo = new FileInfo(filename);
                        string fName = fInfo.Name;
                        string dirName = fInfo.DirectoryName;
                        if (!Directory.Exists(dirName + "\\archive"))
                            Directory.CreateDirectory(dirName + "\\archive");
                        if (File.Exists(dirName + "\\archive\\" + fName))
                            File.Delete(dirName + "\\archive\\" + fName);
                        fInfo.MoveTo(dirName + "\\archive\\" + fName);

                    }
                    CM_G.WriteLog("Program.run error: " + e.Message);
                    return;
                }
            }

            // The upload runs only after every file has loaded without error; its failures are
            // logged and do not reach the caller.
            try
            {
                Upload_rates.Upload();
            }
            catch (Exception e)
            {
                CM_G.WriteLog("upload error " + e.Message);
            }


        }

    }


}
