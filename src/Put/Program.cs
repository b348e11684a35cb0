/*
 * Entry point of the job: it reads key=value arguments and starts the work on a worker thread
 * under a time limit. The worker copies the incoming export into a per-channel queue directory,
 * then hands each queued file to the channel class matching the configured destination. Queue
 * files older than a day are deleted unsent. A file is removed after sending only while
 * g.programStatus stays true, so a failure leaves it and the rest of the queue for the next run.
 * Outcomes reach the hotel system through writeInfile, which writes one fixed-width record into
 * the interface directory. The remaining helpers format times and reverse a character-shift
 * encoding.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using provoke;
using webServices;
using Put.Properties;

namespace Put
{
    class Program
    {
        /// <summary>
        /// Written by the channel classes, as Levart.send does.
        /// </summary>
        public static string putstatus;
        /// <summary>
        /// Starts as the path from infile= or file=. During the queue loop it is reused as the
        /// current queue file, which is the path deleted after each send.
        /// </summary>
        static string availabilityfile = "";
        private static string destination;
        /// <summary>
        /// Set from the token= argument, already lowercased, and written at the end of every
        /// interface record.
        /// </summary>
        public static string token = "";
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

            public void AddRange(DateTime sd, DateTime fd, int count)
            {
                for (DateTime dt = sd; dt.CompareTo(fd) <= 0; dt = dt.AddDays(1)) Add(dt, count);
            }


            /// <summary>
            /// An empty list takes the item as both start and finish. Dates before the first item
            /// or after the last are added at that end and move StartDate or FinishDate.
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
                // Reached only when dt lies between the first and last dates, so the walk always
                // stops before the end. An equal date overwrites that item's count; otherwise dt
                // is inserted before the next later date. With dates 1, 3 and 5 in the list,
                // adding 4 passes i = 0 and 1 and is inserted at index 2.
                for (int i = 0; dt.CompareTo(((dateItem)dateArray[i]).dt) >= 0; i++)
                {
                    if (dt.CompareTo(((dateItem)dateArray[i]).dt) == 0)
                    {
                        ((dateItem)dateArray[i]).dt = dt;
                        ((dateItem)dateArray[i]).iVal = count;
                        return;
                    }
                    if (dt.CompareTo(((dateItem)dateArray[i + 1]).dt) < 0)
                    {
                        dateArray.Insert(i + 1, d);
                        return;
                    }
                }

            }



            /// <summary>
            /// An exact match, including time of day, or else the first item. An empty list throws.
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
            public dateItem Last()
            {
                return ((dateItem)dateArray[dateArray.Count - 1]);
            }

        }

        /// <summary>
        /// Each argument is lowercased as a whole, so values arrive in lower case. Only path and cm
        /// are used here; process reads the full argument list again.
        /// </summary>
        static void Main(string[] args)
        {
            string filepath = g.getExecutablePath();
            
            string cmNo = "1";

            for (int i = 0; i < args.Length; i++)
            {
                string[] data = args[i].ToLower().Split('=');
                if (data[0] == "path")
                {
                    filepath = data[1];
                    continue;
                }

                if (data[0] == "cm")
                {
                    cmNo = data[1];
                    continue;
                }

               
            }

            // The trailing backslash lets later code append file and directory names directly.
            if (!filepath.EndsWith(@"\")) filepath += @"\";
            webService.new_init(filepath);

            if (g.cmIni != null)
            { 
                // cm= is 1-based on the command line and stored 0-based. cm=2 gives g.currentCM 1,
                // and a non-numeric value falls back to 1 and so to 0.
                if (!int.TryParse(cmNo, out g.currentCM)) g.currentCM = 1;
                g.currentCM--;

                // The work runs on its own thread so Main can stop it. Main polls every 3 seconds
                // and stops waiting once the thread ends, for at most 400 polls, about 20 minutes,
                // in this branch.
                Thread t = new Thread(() => process(args));
                t.Start();

                for (int i = 0; i < 400; i++)
                {
                    Thread.Sleep(3000);
                    if (!t.IsAlive)
                    {
                        break;
                    }
                }

                if (t.IsAlive)
                {
                    g.WriteLog("Process still going after 10 minutes - aborting", -1, false);
                    // On .NET Framework, Abort raises ThreadAbortException in the worker, and
                    // process's outer catch receives it before the thread ends.
                    t.Abort();
                }
            }
            else
            {
                Thread t = new Thread(() => process(args));
                t.Start();

                // Here the limit is 200 polls of 3 seconds, about 10 minutes, and Main returns as
                // soon as the worker finishes.
                for (int i = 0; i < 200; i++)
                {
                    Thread.Sleep(3000);
                    if (!t.IsAlive) return;
                }


                if (t.IsAlive)
                {
                    g.WriteLog("Process still going after 10 minutes - aborting", -1, false);
                    t.Abort();
                }
            }

        }

        /// <summary>
        /// Reads more keys than Main. infile= and file= both set the export path, and whichever
        /// comes last wins; -provoke is matched with its leading dash.
        /// </summary>
        static void process(string[] args)
        {
            try
            {
                string config = "cm-config.xml";
                string filepath = g.getExecutablePath();
                bool doProvoke = false;
                int instances;

                for (int j = 0; j < args.Length; j++)
                {
                    string[] data = args[j].ToLower().Split('=');
                    if (data[0] == "infile") availabilityfile = data[1];
                    else if (data[0] == "path")
                    {
                        filepath = data[1];
                    }
                    else if (data[0] == "config")
                    {
                        config = data[1];
                    }
                    else if (data[0] == "-provoke") doProvoke = true;
                    else if (data[0] == "file") availabilityfile = data[1];
                    else if (data[0] == "token") token = data[1];

                }

                if (!filepath.EndsWith(@"\")) filepath += @"\";
                // These webService fields are assigned before init is called, and g.filepath is
                // set before the first log line.
                webService.availabilityfile = availabilityfile;
                webService.process = "cm-put";
                webService.init("cm-put.txt", Assembly.GetExecutingAssembly().GetName().Version.ToString(), config);
                g.filepath = filepath;
                g.WriteLog("Starting...", 0, false);
                // Any result other than 1 makes a run without an export file stop at once. A run
                // that carries a file instead waits 120 seconds times the result before going on,
                // so a result of 2 waits 240 seconds.
                instances = g.PriorProcess();
                if (instances != 1)
                {
                    if (availabilityfile == "") return;
                    g.WriteLog("Another instance of the app is already running [" + instances.ToString() + "]", 0, false);
                    Thread.Sleep(120000 * instances);
                }

              
                if (doProvoke)
                {
                    g.WriteLog("Performing provoke");
                    provoke.provoke.ping("cm-put", g.WriteLog);
                    // Environment.Exit ends the whole process, including Main's polling loop.
                    Environment.Exit(0);
                }

                if (!webService.iniExists )
                {
                    g.WriteLog("cm.ini does not exist");
                    Environment.Exit(0);
                }

                destination = g.getConfigValue("cm");

                Version ver = Assembly.GetExecutingAssembly().GetName().Version;

                g.WriteLog(" ");
                g.WriteLog("v" + ver.ToString() + " cm-put.exe");
                g.WriteLog(Environment.CommandLine);
   
                // Either value stops the run before any queue directory is created.
                if (destination == "***" || destination == "")
                {
                    g.WriteLog("cm file does not exist", -99, false);
                    return;
                }


                // Any letter case of this name skips the queue. The given file is sent directly
                // with the 1-based CM number, and the method returns.
                if (destination.ToLower() == "siteminder")
                {
                    g.WriteLog("cm=" + destination);
                    Siteminder sm = new Siteminder();
                    sm.put(availabilityfile, (g.currentCM + 1).ToString());
                    return;
                }

                // Each destination has its own queue directory under the executable path, for
                // example put-levart.
                if (!Directory.Exists(filepath + "put-" + destination))
                {
                    Directory.CreateDirectory(filepath + "put-" + destination);
                }


                if (availabilityfile != "")
                {
                    // Exports with this generic name get a sequence number kept in the put_value
                    // setting. A stored 000041 becomes 000042, and the copy is named
                    // cm-put-000042.txt; a non-numeric setting restarts at 000001.
                    if (availabilityfile.Contains("cm-put-data.txt"))
                    {
                        string value = g.getConfigValue("put_value");
                        int putNumber = 0;
                        int.TryParse(value, out putNumber);
                        putNumber++;
                        value = putNumber.ToString("000000");
                        g.setConfigValue("put_value", value);
                        File.Copy(availabilityfile, filepath + "put-" + destination + "\\cm-put-" + value + ".txt", true);
                    }
                    else
                    {
                        // Other names are queued under their own name, replacing any earlier copy
                        // with the same name.
                        FileInfo fi = new FileInfo(availabilityfile);
                        if (File.Exists(filepath + "put-" + destination + "\\" + fi.Name)) File.Delete(filepath + "put-" + destination + "\\" + fi.Name);
                        fi.CopyTo(filepath + "put-" + destination + "\\" + fi.Name);
                    }
                }

                g.WriteLog("cm = " + destination);

                foreach (string filename in Directory.GetFiles(filepath + "put-" + destination))
                {
                    try
                    {
                        // Reset before each file, so the check after the try reflects only this
                        // file.
                        g.programStatus = true;
                        FileInfo fi = new FileInfo(filename);
                        // Uses the creation time of the queued copy. A copy made at 09:00 is
                        // discarded by any run after 09:00 the next day.
                        // If older than 1 day - discard
                        if (DateTime.Now.CompareTo(fi.CreationTime.AddDays(1)) > 0)
                        {
                            fi.Delete();
                            continue;
                        }
                        else
                        {
                            // Pointing availabilityfile at the queue copy makes the delete below
                            // remove the copy that was just sent.
                            availabilityfile = filename;

                            if (destination.ToUpper() == "SITEMINDER")
                            {
                                Siteminder cm = new Siteminder();
                                cm.send(availabilityfile);
                            }
                            else if (destination.ToUpper() == "LEVART")
                            {
                                Levart cm = new Levart();
                                cm.send(availabilityfile);
                            }
                            else if (destination.ToUpper() == "STAAH" )
                            {
                                STAAH.STAAHInterface cm = new STAAH.STAAHInterface();
                                cm.send(availabilityfile);
                            
                            }
                            else if (destination.ToUpper() == "USEROSS")
                            {
                                UseROSS.UseROSS cm = new UseROSS.UseROSS();
                                cm.send(availabilityfile);
                            
                            }else if (destination.ToUpper()=="UPDATE247")
                            {
                                Update247.Update247 cm = new Update247.Update247();
                                cm.send(availabilityfile);

                            }
                            else if (destination.ToUpper() == "RESONLINE")
                            {
                                ResOnLine.ResOnline cm = new ResOnLine.ResOnline();
                                cm.send(availabilityfile);

                            }
                            else
                            {
                                // An unknown destination sends nothing. The negative log level
                                // clears g.programStatus; it is set back so the queued file is
                                // still deleted below.
                                g.WriteLog("cm-put: bad cm :" + destination, -1001, false);
                                g.programStatus = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // break leaves this file and every later one in the queue for the next
                        // run.
                        g.WriteLog("cm-put: unhandled errors :" + e.Message, -1600, false);
                        break;
                    }

                    if (g.programStatus)
                    {                      
                        File.Delete(availabilityfile);
                    }
                    else break;

                }
            }
            catch (Exception e)
            {
                g.WriteLog("cm-put: unhandled errors :" + e.Message, -1600, false);
            }

        }

        /// <summary>
        /// Matches the RemoteCertificateValidationCallback signature and accepts a certificate only
        /// when SslPolicyErrors is None.
        /// </summary>
        private static bool ValidateRemoteCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors policyErrors)
        {
            return policyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Writes one fixed-width record with these fields: a 9-digit id, a timestamp, the program
        /// name, the status in 10 characters, the message length, 40 spaces, the message padded to
        /// 150 characters, and the token padded to 50.
        /// </summary>
        public static void writeInfile(string Status, string Message, string Token)
        {
            string id = g.GetID(true);

            // Clears leftovers in tmp\ first, so the record written next is the only one there.
            foreach (string filename in Directory.GetFiles(g.filepath + @"tmp\", "in-cm-put-*.txt"))
            {
                File.Delete(filename);
            }

            TextWriter tw = new StreamWriter(g.filepath + @"tmp\in-cm-put-" + id + ".txt");

            // The id must be numeric: "123" becomes "000000123", and a non-numeric id throws
            // FormatException.
            string data = Convert.ToInt32(id).ToString("000000000") + " " + DateTime.Now.ToString("dd/MM/yy  HH:mm:ss  ") + "cm-put    ";
            // Padding before Substring keeps the field exactly 10 characters, whether the status
            // is short or long.
            data += Status.PadRight(10, ' ').Substring(0, 10);
            // The format gives at least three digits followed by seven literal spaces, so 42
            // becomes "042       ". A length of 1000 or more prints all its digits.
            data += Message.Length.ToString("000       ");
            string filler = " ";
            for (int i = 0; i < 39; i++) filler += " ";
            filler.PadRight(40, ' ');
            data += filler;

            // PadRight does not truncate, so a message longer than 150 characters lengthens the
            // record and shifts the token.
            data += Message.PadRight(150, ' ');
            data += token.PadRight(50, ' ');
            tw.WriteLine(data);
            tw.Close();

            // The record appears in interface\ only after it has been fully written and closed in
            // tmp\.
            File.Move(g.filepath + @"tmp\in-cm-put-" + id + ".txt", g.filepath + @"interface\in-cm-put-" + id + ".txt");

        }




        /// <summary>
        /// A returntype of 1 gives date and time, 2 gives the date only, and any other value gives
        /// the time only.
        /// </summary>
        static string getheader(int returntype)
        {
            string thedate = "   ";
            string thetime = "   ";
            DateTime time;

            time = new DateTime();
            time = DateTime.Now;
            thedate = time.ToString("yyyy-MM-dd");
            thetime = time.ToString("HH:mm:ss");
            if (returntype == 1)
            {
                return (thedate + " " + thetime);
            }
            else if (returntype == 2)
            {
                return (thedate);
            }
            else return (thetime);
        }


        /// <summary>
        /// Walks encode and key in step and shifts each encoded character back by the key
        /// character's offset within the 94 characters from space upward. It stops at the first
        /// space or at the end of encode. For example, 'c' (99) with key 'A' (65) gives K = 67, X =
        /// 33 and L = 34, which is 'B'.
        /// </summary>
        private static void decodepassword(string decode, string encode)
        {
            const string key = "DECODE_KEY_PLACEHOLDER";
            int i;
            int K, X, L;
            char[] c2 = new char[255];


            decode = "";

            i = 0;
            char T = Convert.ToChar(encode.Substring(i, 1));
            char TK = Convert.ToChar(key.Substring(i, 1));
            char T1=T;



            while (T != ' ' && i < encode.Length)
            {
                K = Asc(T) - 32;
                X = Asc(TK) - 32;
                L = K - X;
                // Wraps negative differences into the range: K = 5 and X = 10 give L = -5, then
                // 89, which maps to 'y'.
                if (L < 0) L = L + 94;
                T1 = Chr(L + 32);
                decode = decode + T1.ToString();

                i++;
                T = Convert.ToChar(encode.Substring(i, 1));
                TK = Convert.ToChar(key.Substring(i, 1));
            }

        }

        /// <summary>
        /// Maps a value from 0 to 255 to its character in code page 1252. Values outside that range
        /// throw ArgumentOutOfRangeException.
        /// </summary>
        private static char Chr(int p_intByte)
        {

            if ((p_intByte < 0) || (p_intByte > 255))
            {
                throw new ArgumentOutOfRangeException("p_intByte", p_intByte, "Must be between 1 and 255.");
            }

            byte[] c = new byte[] { (byte)p_intByte };

            return Convert.ToChar(System.Text.Encoding.GetEncoding(1252).GetString(c));
        }

        /// <summary>
        /// Returns the UTF-16 code unit of the character.
        /// </summary>
        private static int Asc(char p_Char)
        {
            return (int)p_Char;
        }

    }

}
