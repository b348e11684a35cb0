/*
 * Static helpers for the cm processes: storing and reading settings, logging with error reports to
 * the support portal, the pms id sequence, encoding card data through the native DLL, and checks
 * on processes, site data and the installed .NET. A setting comes from the cm.ini section chosen
 * by currentCM when cmIni holds it, or else from that section's cm_config_N.xml, with a stash copy
 * as fallback; writes go to both XML files. filepath goes in front of every work-folder path. A
 * WriteLog with a negative level posts to the portal and records LastError through setConfigValue,
 * so settings and logging call into each other.
 */
using System;
using System.Collections;
using System.Text;
using System.Data;
using System.Security.Policy;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;
using System.Diagnostics;
using System.Net;

using System.Runtime.InteropServices;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace webServices
{
    public class ValrovanUtilities
    {
        /// <summary>
        /// It is joined to work-folder names without a separator, so it ends in a backslash: C:\cm\
        /// with log.tmp gives C:\cm\log.tmp. While it is null, the names are used as they are,
        /// relative to the current directory.
        /// </summary>
        public static string filepath;
        /// <summary>
        /// WriteLog sets this to false on any negative error level; nothing here sets it back.
        /// </summary>
        public static bool programStatus = true;
        public static string cm_config = "cm-config.xml";

        /// <summary>
        /// Chooses both the cmIni entry and the N of cm_config_N.xml that settings calls use. GetID
        /// switches it to 0 for its own call and then puts it back.
        /// </summary>
        public static int currentCM = 0;
        /// <summary>
        /// Holds one dictionary per cm.ini section, indexed from 0. While it is null, settings come
        /// only from the XML files.
        /// </summary>
        public static List<Dictionary<String, String>> cmIni;

        public static System.Threading.Thread WorkerThread;
        /// <summary>
        /// Native routines that take and return ANSI C strings. encode(string) and getConfigValue
        /// wrap them, marshalling the text into unmanaged memory and back.
        /// </summary>
        [DllImport(@"valrovan102.DLL", CharSet = CharSet.Ansi)]
        private static extern IntPtr encode(IntPtr cleartext);
        [DllImport("valrovan102.DLL", EntryPoint = "decode", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern System.IntPtr decode(IntPtr encoded);


        /// <summary>
        /// Returns true when the file is present with a version resource or has just been
        /// downloaded. Returns false when the download or any check throws. A file that is present
        /// but has no version is deleted, so the next call goes down the download path again.
        /// </summary>
        private static bool checkFile(string filename)
        {

            try
            {
                if (!File.Exists(filename))
                {

                    string host = @"portal.vendor.example";

                    WebClient client = new System.Net.WebClient();

                    Uri uri = new Uri("https://portal.vendor.example");
                    // GetProxy returns the address itself when no proxy applies, so a different
                    // host means the system proxy is in use. The proxy is then set to bypass local
                    // addresses and to use the logged-on user's credentials.
                    Uri proxyUri = client.Proxy.GetProxy(uri);
                    if (proxyUri.Host != "portal.vendor.example")
                    {

                        client.Proxy = new System.Net.WebProxy(proxyUri, true);
                        client.Proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;

                    }

                    if (File.Exists(filename)) File.Delete(filename);

                    string remoteName = filename;
                    // An executable is requested under a .txt name and saved under its .exe name,
                    // so valrovan-watch.exe is requested as valrovan-watch.txt. Replace changes
                    // every exe in the name, not only the extension.
                    if (filename.EndsWith("exe")) remoteName = filename.Replace("exe", "txt");


                    client.DownloadFile("https://" + host + "/services/download.php?download_file=" + remoteName, filename);


                    FileInfo newfile = new FileInfo(filename);
                    return true;

                }

                // A file without a version resource gives null here and is treated as unusable.
                string version = FileVersionInfo.GetVersionInfo(filename).FileVersion;
                if (version == null)
                {
                    File.Delete(filename);
                    return false;
                }

                return true;
            }
            catch (Exception err)
            {
              return false;
            }


        }
        /// <summary>
        /// Makes sure the watch program exists, downloading it if absent, and starts it if no
        /// process of that name is running. It then requires valrovan-udp and valrovan-portal to be
        /// running. The first failure skips the remaining checks. A failure only logs level -801,
        /// which posts to the portal and clears programStatus; nothing is restarted here.
        /// </summary>
        public static void checkPortal()
        {
            bool restart = false;


            if (!File.Exists("valrovan-watch.exe"))
            {
                if (!checkFile("valrovan-watch.exe")) restart = true;

            }

            if (!restart)
            {
                if (!ProcessRunning("valrovan-watch"))
                {

                    try
                    {
                        ProcessStartInfo PortalInfo = new ProcessStartInfo("valrovan-watch.exe");
                        Process watch = Process.Start(PortalInfo);
                        // Blocks the caller for five seconds. A watch process that has already
                        // exited by then counts as a failure, as does Process.Start throwing.
                        System.Threading.Thread.Sleep(5000);
                        if (watch.HasExited) restart = true;
                    }
                    catch (Exception ex)
                    {
                        restart = true;
                    }
                }
            }


          
            if (!restart)
            {
                if (!ProcessRunning("valrovan-udp")) restart = true;
                if (!ProcessRunning("valrovan-portal")) restart = true;


            }
            if (restart)
            {
                WriteLog("Portal Error A/V issue", -801, false);
            }
        }

        /// <summary>
        /// Finds the first non-comment line of programs\ss.ini under path whose key matches
        /// exactly. It returns that value with doubled backslashes collapsed and a trailing
        /// backslash added, so C:\\prog\\valrovan becomes C:\prog\valrovan\. A missing file, no
        /// matching line or any read error falls back to the executable folder, which has no
        /// trailing backslash.
        /// </summary>
        public static string getValrovanHome(string path=".\\")
        {
  
            string filename = path + "programs\\ss.ini";
            try
            {
                StreamReader reader = new StreamReader(filename);
                while (!reader.EndOfStream)
                {
                    string line = reader.ReadLine();
                    line = line.TrimStart();
                    if (!line.StartsWith(";"))
                    {
                        string[] parts = line.Split(new []  { '=' });
                        if (parts[0].Trim() == "/[MAGIC_LOGICAL_NAMES]valrovan")
                        {
                            reader.Close();
                            // Split on '=' keeps only the text up to a second '=', so a value that
                            // contains one is cut there.
                            string home = parts[1].Trim().Replace("\\\\","\\");
                            if (!home.EndsWith("\\")) home += "\\";
                            return home;
                            
                        }
                    }
                }
                reader.Close();
               
            }
            catch (Exception ex) { };
            return getExecutablePath();
        }


        /// <summary>
        /// Keeps the log from its first line dated after the cutoff onward and drops blank lines
        /// after that point; every line before it is dropped, dated or not. The file is swapped
        /// only when such a line exists. Returns false when an old log.tmp cannot be deleted or any
        /// file step throws, and true otherwise, including when nothing was swapped.
        /// </summary>
        public static bool CleanLog(string Filename)
        {
            StreamWriter writer = null;
            StreamReader reader = null;
            // The cutoff is midnight 90 days ago, and a date without a time parses to midnight. A
            // line stamped exactly 90 days ago is therefore not after the cutoff and is dropped.
            DateTime DateCutOff = DateTime.Today.AddDays(-90);


            // A log.tmp left by an earlier call is removed first; if it is locked, the whole call
            // gives up.
            if (File.Exists(filepath + "log.tmp"))
            {
                try
                {
                    File.Delete(filepath + "log.tmp");
                }
                catch
                {
                    return false;
                }
            }
            try
            {
                FileInfo ofile = new FileInfo(Filename);

                writer = new StreamWriter(File.Open(filepath + "log.tmp", FileMode.Create));
                reader = new StreamReader(File.Open(Filename, FileMode.Open));
                int totalLines = 0;
                int removed = 0;

                bool pastCutOff = false;

                while (!reader.EndOfStream)
                {
                    totalLines++;
                    string line = reader.ReadLine();
                    if (pastCutOff)
                    {
                        if (line.Trim().Length != 0)
                            writer.WriteLine(line);
                        else
                            removed++;

                    }
                    else
                    {
                        // WriteLog lines begin with a yyyy-MM-dd stamp and a space, the eleven
                        // characters parsed here. Shorter lines and lines that do not parse are
                        // dropped without being counted in removed.
                        if (line.Length > 11)
                        {
                            string datePart = line.Substring(0, 11);
                            DateTime caldate;
                            if (DateTime.TryParse(datePart, out caldate))
                            {
                                if (caldate > DateCutOff)
                                {
                                    pastCutOff = true;
                                    writer.WriteLine(line);
                                }
                                else
                                    removed++;


                            }
                        }
                    }
                }
                reader.Close();
                writer.Close();

                // A log with no line after the cutoff is left untouched, and log.tmp stays until
                // the next call deletes it.
                if (pastCutOff)
                {
                    File.Delete(Filename);
                    File.Move(filepath + "log.tmp", Filename);
                }
            }
            catch (Exception exerr)
            {
                if (reader != null) reader.Close();
                if (writer != null) writer.Close();
                return false;
            }

            return true;
        }
        /// <summary>
        /// Writes parameter=value for the first node matching path and returns true, or writes
        /// nothing and returns false when no node matches; prefixed paths such as //a:CardNumber
        /// need nsmgr. With Encoded, the text is decrypted as
        /// TripleDESStringEncryptor.DecryptString does. Expiry dates are then cut, and card numbers
        /// and CVVs are encoded before the line is written.
        /// </summary>
        public static bool XMLgetValue(XmlNode x, string path, TextWriter stream, string parameter, XmlNamespaceManager nsmgr = null, bool Encoded = false)
        {
            XmlNode n = null;
            if (nsmgr != null)
                n = x.SelectSingleNode(path, nsmgr);
            else
                n = x.SelectSingleNode(path);
            if (n == null)
                return false;

            string field = n.InnerText;

            if (Encoded)
            {
                // Text that is not Base64, or that fails to decrypt, throws to the caller and
                // nothing is written.
                byte[] encryptedDataAsBytes = Convert.FromBase64String(field);
                MD5CryptoServiceProvider hashProvider = new MD5CryptoServiceProvider();
                byte[] tdesKey = hashProvider.ComputeHash(UTF8Encoding.UTF8.GetBytes("ENCRYPTION_KEY_PLACEHOLDER"));
                hashProvider.Clear();

                TripleDESCryptoServiceProvider tdesProvider = new TripleDESCryptoServiceProvider();
                tdesProvider.Key = tdesKey;
                tdesProvider.Mode = CipherMode.ECB;
                tdesProvider.Padding = PaddingMode.PKCS7;

                ICryptoTransform decryptor = tdesProvider.CreateDecryptor();
                byte[] result = decryptor.TransformFinalBlock(encryptedDataAsBytes, 0, encryptedDataAsBytes.Length);
                tdesProvider.Clear();

                field = UTF8Encoding.UTF8.GetString(result);
            }

            // An expiry date with a time part keeps only its first ten characters, so
            // yyyy-MM-ddThh:mm:ss becomes yyyy-MM-dd; shorter text stays as it is.
            if ((path == "//cc_exp_date") && (field.Length >= 10)) field = field.Substring(0, 10);
            if ((path == "//a:ExpiryDate") && (field.Length >= 10)) field = field.Substring(0, 10);

            // Card numbers and CVVs under both naming schemes go through the native encode, so the
            // stream receives only their encoded form.
            if ((path == "//cc_number") || (path == "//cc_cvv") || (path == "//a:CardNumber") || (path == "//a:CVV")) field = encode(field);



            stream.WriteLine(parameter + "=" + field);
            return true;

        }

        /// <summary>
        /// The version of the assembly holding this code, in its dotted four-part form.
        /// </summary>
        public static string getVersion()
        {


            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Posts the file tagged with the site number from the site id file, or with the fallback
        /// number when that file cannot be read. Failures are logged at level 0, so they never
        /// trigger the portal error post.
        /// </summary>
        public static void UploadFile(string filename)
        {
            try
            {
                Hashtable sitedata = new Hashtable();
                Library.valrovanPost poster = new Library.valrovanPost();
                if (!getSiteData(sitedata))
                {
                    sitedata.Add("site #", "000000000");
                }
                poster.postfile(filename, (string)sitedata["site #"], false);
            }
            catch (Exception exerr)
            {
                WriteLog("Error uploading file " + filename + " " + exerr.Message);
            }
        }

        public static void WriteLog(string message)
        {
            WriteLog(message, 0, false);
        }
        /// <summary>
        /// Builds the stamp, process name, bracketed level and message (cut to 240 characters). The
        /// line always goes to the process's -last.txt file and the console, and to the main log
        /// unless debug is set. A negative level also posts the whole message, uploads files when
        /// LastError is over an hour old, clears programStatus and appends to -error.txt. Any
        /// failure goes only to the console.
        /// </summary>
        public static void WriteLog(string message, int ErrorLevel, bool debug = false)
        {


            StreamWriter writer = null;
            StreamWriter lastrun = null;

            try
            {

                DateTime logdatetime = DateTime.Now;
                string stamp = logdatetime.ToString("yyyy-MM-dd HH:mm:ss");
                string shortMessage = message;
                if (shortMessage.Length > 240) shortMessage = shortMessage.Substring(0, 240);
                // For process cm-put and level -21, the line reads as the stamp, then cm-put!
                // [-21], then the message.
                string msg = stamp + " " + webService.process + "! [" + ErrorLevel.ToString() + "] " + shortMessage;
                lastrun = new StreamWriter(File.Open(filepath + "log\\" + webService.process + "-last.txt", FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                writer = new StreamWriter(File.Open(filepath + "log\\" + webService.logFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
               
                if (!debug)  writer.WriteLine(msg);
                lastrun.WriteLine(msg);
                Console.WriteLine(msg);
                writer.Close();
                lastrun.Close();
               
                
                if (ErrorLevel < 0)
                {
                    Library.valrovanPost poster = new Library.valrovanPost();
                    // getConfigValue gives *** when no LastError is stored. That fails TryParse
                    // and counts as two days ago, so the first error uploads the files.
                    string LastError = ValrovanUtilities.getConfigValue("LastError");

                    // The files go up at most once an hour, counted from the LastError setting.
                    DateTime LastDateTime;
                    if (!DateTime.TryParse(LastError, out LastDateTime)) LastDateTime = DateTime.Now.AddDays(-2);

                    try
                    {
                        Hashtable sitedata = new Hashtable();
                        if (!getSiteData(sitedata))
                        {
                            sitedata.Add("site name", "unknown");
                        }
                        poster.add("action", "log");
                        poster.add("sitename", ((string)sitedata["site name"]).Replace("'", " "));
                        poster.add("message", message.Replace("'", "\""));
                        poster.add("errorlevel", ErrorLevel.ToString());
                        poster.add("source", webService.Source);
                        poster.add("process", webService.process);
                        poster.add("version", getVersion());
                        poster.post(new Library.valrovanPost.WriteLogDelegate(WriteLog), false);
                        logdatetime = DateTime.Now;
                        logdatetime = logdatetime.AddHours(-1);
                        // Files go up only when LastError is more than an hour old. After an error
                        // at 10:00, an error at 10:40 posts only its message, while one at 11:05
                        // uploads the files too.
                        if (logdatetime.CompareTo(LastDateTime) > 0)
                        {
                            poster.postfile(filepath + "cm.ini", (string)sitedata["site name"], false);
                            if (webService.process == "cm-put")  poster.postfile(webService.availabilityfile, (string)sitedata["site name"], false);

                           
                                ValrovanUtilities.setConfigValue("LastError", stamp);
                            poster.postfile(filepath + "log\\" + webService.logFileName, (string)sitedata["site name"], false);
                        }
                    }
                    catch { }
                    ValrovanUtilities.programStatus = false;
                    writer = new StreamWriter(File.Open(filepath + "log\\" + webService.process + "-error.txt", FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                    if (!debug) writer.WriteLine(msg);
                    writer.Close();

                    if (!DateTime.TryParse(LastError, out LastDateTime))
                    {
                        logdatetime = DateTime.Now;
                        LastDateTime = logdatetime.AddDays(-2);
                    }

                    // The hour test is repeated outside the try, so LastError still moves to this
                    // error when the upload throws before writing it.
                    logdatetime = DateTime.Now;
                    logdatetime = logdatetime.AddHours(-1);
                    if (logdatetime.CompareTo(LastDateTime) > 0)
                    {
                        ValrovanUtilities.setConfigValue("LastError", stamp);
                    }
                }

            }
            catch (Exception exerr)
            {
                Console.WriteLine("Error writing to logfile " + exerr.Message);
            }
        }

     



        /// <summary>
        /// Reads pmsid from the first section, adds one when increment is set, and always stores
        /// the six-digit result back: 000041 becomes 000042. An unset id (***) starts from 000000,
        /// a non-numeric id throws FormatException, and past 999999 the id grows to seven digits.
        /// </summary>
        public static string GetID(bool increment)
        {
            string strID;
            // One id sequence serves every section of cm.ini (booking and interface files share
            // one folder): it is kept with the first section's settings.
            int section = currentCM;
            currentCM = 0;

            strID = getConfigValue("pmsid");
            if (strID == "***")
            {
                strID = "000000";
            }
            int ID = Convert.ToInt32(strID);
            if (increment) ID++;

            string strID1 = ID.ToString("000000");
            // The value is stored even without increment, which also rewrites it in six-digit
            // form.
            setConfigValue("pmsid", strID1);
            currentCM = section;
            return strID1;
        }

        public static string GetNextID()
        {
            return GetID(true);
        }
        /// <summary>
        /// Hashes the file without its creation date, creation time, tx file name and pms reference
        /// lines, so two files that differ only in those lines give the same hash. Keys must match
        /// exactly: a pms reference line with a space before = is kept.
        /// </summary>
        public static string checkMD5(string filename)
        {

            StreamReader reader = new StreamReader(filename);
            if (File.Exists(@"tmp\crc.tmp")) File.Delete(@"tmp\crc.tmp");

            StreamWriter writer = new StreamWriter(@"tmp\crc.tmp");
            while (!reader.EndOfStream)
            {
                string line = reader.ReadLine();
                string[] parts = line.Split(new[] { '=' });
                if ((parts[0] != "file create date") & (parts[0] != "file create time") & (parts[0] != "tx file name") & (parts[0] != "pms reference"))
                {

                    writer.WriteLine(line);
                }

            }
            writer.Close();
            reader.Close();

            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(@"tmp\crc.tmp"))
                {
                    return (BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "\u200C\u200B").ToLower());
                }
            }
        }


        /// <summary>
        /// Returns null for null. If the text contains SITEMINDER, LEVART or STAAH anywhere, its
        /// CardNumber="..." attribute values are encoded. For any other text, the contents of
        /// elements with the five listed names are encoded. Names are found as case-sensitive
        /// substrings, so a:CardNumber also matches but CARDNUMBER does not.
        /// </summary>
        public static string encodeCreditCardInfo(string XML)
        {


            string replacedXML = XML;

            string[] attributeFields = { "CardNumber=" };
            string[] valueFields = { "CardNumber", "cc_number", "cc_cvv", "cardnumber", "CVV" };
            if (XML == null)
                return null;


            if ((XML.Contains("SITEMINDER")) || (XML.Contains("LEVART")) || (XML.Contains("STAAH")))
            {

                foreach (string fieldname in attributeFields)
                {
                    replacedXML = replaceAttribute(fieldname, replacedXML);

                }
            }
            else
            {


                foreach (string fieldname in valueFields)
                {
                    replacedXML = replaceValue(fieldname, replacedXML);

                }
            }



            return replacedXML;

        }

        /// <summary>
        /// A channel's XML with its card data encoded, the fields picked by source as the booking
        /// files' "source xml" lines pick them, without the source in front.
        /// </summary>
        public static string encodeCreditCardInfo(string source, string XML)
        {
            // With source STAAH and XML <x/>, the encoder sees STAAH <x/>, takes the attribute
            // mode, and the first six characters are then cut off again. A null XML gives an empty
            // string.
            return encodeCreditCardInfo(source + " " + XML).Substring(source.Length + 1);
        }

        /// <summary>
        /// Follows each match of field to the next double quote and takes the value up to the quote
        /// after it. A non-empty value is replaced by its encoded form, so CardNumber="4111"
        /// becomes CardNumber="&lt;encoded&gt;". The search resumes at the opening quote, and a
        /// missing quote returns the text as it stands.
        /// </summary>
        private static string replaceAttribute(string field, string XML)
        {
            string encodedXML = XML;

            int startpos = 0;
            int endpos = 0;
            while (startpos != -1)
            {

                startpos = encodedXML.IndexOf(field, startpos);


                if (startpos != -1)
                {
                    while (encodedXML[startpos] != '\"')
                    {
                        startpos++;
                        if (startpos >= encodedXML.Length)
                        {
                            return encodedXML;

                        }
                    }
                    endpos = startpos + 1;
                    while (encodedXML[endpos] != '\"')
                    {
                        endpos++;
                        if (endpos >= encodedXML.Length)
                        {
                            return encodedXML;
                        }
                    }



                    string creditcardnumber = encodedXML.Substring(startpos + 1, endpos - startpos - 1);

                    // Only this value is replaced: a number met again further on is encoded there
                    // once, not a second time here.
                    if (creditcardnumber != "")
                        encodedXML = encodedXML.Remove(startpos + 1, endpos - startpos - 1).Insert(startpos + 1, encode(creditcardnumber));

                }
            }
            return encodedXML;
        }

        /// <summary>
        /// Follows each match of field to the next '&gt;' and encodes the text up to the following
        /// '&lt;' when it is not empty. For &lt;cc_number&gt;4111&lt;/cc_number&gt;, the first
        /// match encodes 4111; the search then resumes at the '&gt;', meets /cc_number and skips
        /// it. An empty element such as &lt;CVV&gt;&lt;/CVV&gt; stays as it is.
        /// </summary>
        private static string replaceValue(string field, string XML)
        {
            string encodedXML = XML;

            int startpos = 0;
            int endpos = 0;
            while (startpos != -1)
            {

                startpos = encodedXML.IndexOf(field, startpos);


                if (startpos != -1)
                {
                    // A closing tag holds no value: the search goes on after it.
                    if (startpos > 0 && encodedXML[startpos - 1] == '/')
                    {
                        startpos += field.Length;
                        continue;
                    }
                    while (encodedXML[startpos] != '>')
                    {
                        startpos++;
                        if (startpos >= encodedXML.Length)
                        {
                            return encodedXML;

                        }
                    }
                    endpos = startpos;
                    while (encodedXML[endpos] != '<')
                    {
                        endpos++;
                        if (endpos >= encodedXML.Length)
                        {
                            return encodedXML;
                        }
                    }



                    string creditcardnumber = encodedXML.Substring(startpos + 1, endpos - startpos - 1);

                    // Only this value is replaced: a number met again further on is encoded there
                    // once, not a second time here.
                    if (creditcardnumber != "")
                        encodedXML = encodedXML.Remove(startpos + 1, endpos - startpos - 1).Insert(startpos + 1, encode(creditcardnumber));

                }
            }
            return encodedXML;
        }


        /// <summary>
        /// The folder of the assembly file, with no trailing separator: C:\prog\cm.exe gives
        /// C:\prog.
        /// </summary>
        public static string getExecutablePath()
        {

            string path = Assembly.GetExecutingAssembly().Location;
            int lastslash = path.LastIndexOfAny(new[] { '\\', '/' });
            return path.Substring(0, lastslash);



        }



        /// <summary>
        /// Element 0 is getid and element 1 is getpw, already decoded or decrypted by
        /// getConfigValue; either one is *** when unset.
        /// </summary>
        public static string[] getCredentials()
        {
            string[] creds = new string[2];

         System.Data.DataSet ds = new System.Data.DataSet();
            creds[0] = getConfigValue("getid");
            creds[1] = getConfigValue("getpw");

            return creds;
        }





        /// <summary>
        /// Copies the text into unmanaged ANSI memory for the native routine and frees that copy
        /// only after the result has been read back into a managed string.
        /// </summary>
        public static string encode(string cleartext)
        {
            IntPtr h = Marshal.StringToHGlobalAnsi(cleartext);
            IntPtr p = encode(h);
            string encoded = Marshal.PtrToStringAnsi(p);
            Marshal.FreeHGlobal(h);
            return encoded;

        }




        /// <summary>
        /// When cmIni is loaded and section currentCM holds the field, that value is used: getpw
        /// and pw values starting with [ go through the native decode, and other values are
        /// returned unchanged. Otherwise the section's cm_config_N.xml is searched, then its stash
        /// copy. A field found in neither, or any error, gives ***.
        /// </summary>
        public static string getConfigValue(string Field)
        {
           
                if (cmIni != null)
                {
                    if (cmIni[currentCM].ContainsKey(Field))
                    {
                        if ((Field == "getpw") || (Field == "pw"))
                        {
                            if (!cmIni[currentCM][Field].StartsWith("["))
                            {
                                return cmIni[currentCM][Field];
                            }
                            string pw = cmIni[currentCM][Field];
                            IntPtr h = Marshal.StringToHGlobalAnsi(pw);
                            IntPtr p = decode(h);
                            string decoded = Marshal.PtrToStringAnsi(p);
                            Marshal.FreeHGlobal(h);

                            return decoded;
                        }
                        else
                        {
                            return cmIni[currentCM][Field];
                        }
                    }
                };

            
            string retstr;

            System.Data.DataSet ds = new System.Data.DataSet();
            System.Data.DataSet ds1 = new System.Data.DataSet();
            try { 
            // With currentCM 2, this reads cm_config_2.xml and stash\cm_config_2.xml, each created
            // from the template or from the main file when missing.
            string configfile = "cm_config_" + currentCM.ToString() + ".xml";
            if (!File.Exists(filepath + configfile)) File.Copy(filepath + cm_config, filepath + configfile);

            if (!File.Exists(filepath + @"stash\" + configfile)) File.Copy(filepath + configfile, filepath + @"stash\" + configfile);
            ds.ReadXml(filepath + configfile);


            // DataSet table and column lookups ignore case when only one name matches, so Settings
            // and FieldName find the settings table and fieldname column that setConfigValue
            // creates.
            System.Data.DataTable dt = ds.Tables["Settings"];
            ds1.ReadXml(filepath + @"stash\" + configfile);
            System.Data.DataTable dt1 = ds1.Tables["Settings"];

            System.Data.DataView view = new System.Data.DataView(dt);
            System.Data.DataView view1 = new System.Data.DataView(dt1);

            view.Sort = "FieldName";
            view1.Sort = "FieldName";

            string[] key = { Field };
            int rowno = view.Find(key);
            if (rowno != -1)
                retstr = view[rowno]["FieldValue"].ToString();
            else
            {
                rowno = view1.Find(key);
                if (rowno != -1)
                    retstr = view1[rowno]["FieldValue"].ToString();
                else
                    retstr = "***";
            }
            // getpw is kept encrypted in the settings, as setConfigValue writes it.
            if (Field == "getpw" && retstr != "***") retstr = new TripleDESStringEncryptor().DecryptString(retstr);
            }
            catch (Exception exerr){ WriteLog("getConfigValue error: " + exerr.Message);  retstr = "***"; }
            return retstr;

        }
        /// <summary>
        /// Keeps the main file and its stash copy in step by writing the field to both, first
        /// creating either one from the template or the main file when it is missing.
        /// </summary>
        public static void setConfigValue(string Field, string Value)
        {
            string configfile = "cm_config_" + currentCM.ToString() + ".xml";
            if (!File.Exists(filepath + configfile)) File.Copy(filepath + cm_config, filepath + configfile);

            if (!File.Exists(filepath + @"stash\" + configfile)) File.Copy(filepath + configfile, filepath + @"stash\" + configfile);
            setConfigValue(Field, Value, configfile);
            setConfigValue(Field, Value, @"stash\" + configfile);
        }

        /// <summary>
        /// Loads Config under filepath, or creates and saves an empty settings table when it cannot
        /// be read, then updates the field's row or adds one and saves. getpw is stored encrypted
        /// and pmsid as six digits (42 becomes 000042). A non-numeric pmsid throws FormatException
        /// to the caller.
        /// </summary>
        public static void setConfigValue(string Field, string Value, string Config)
        {
            System.Data.DataSet ds = new System.Data.DataSet();
            try
            {
                ds.ReadXml(filepath + Config);
            }
            catch
            {
                WriteLog("Creating cm-configuration file");
                DataTable dt1;
                dt1 = new DataTable("settings");
                DataColumn fieldName = new DataColumn("fieldname", Type.GetType("System.String"));
                dt1.Columns.Add(fieldName);

                fieldName = new DataColumn("fieldvalue", Type.GetType("System.String"));
                dt1.Columns.Add(fieldName);
                ds.Tables.Add(dt1);
                ds.WriteXml(filepath + Config);
            }

            string fieldValue = Value;

            if (Field == "getpw")
            {
                fieldValue = new TripleDESStringEncryptor().EncryptString(Value);
            }
            else if (Field == "pmsid")
            {
                fieldValue = Convert.ToInt32(Value).ToString("000000");
            }

            try
            {


                System.Data.DataTable dt = ds.Tables["settings"];
                System.Data.DataView view = new System.Data.DataView(dt);
                view.Sort = "fieldName";
                string[] key = { Field };
                int rowno = view.Find(key);

                if (rowno != -1)
                {
                    DataRowView myRow;

                    myRow = view[rowno];
                    myRow.BeginEdit();
                    myRow["fieldvalue"] = fieldValue;
                    myRow.EndEdit();
                    dt.AcceptChanges();
                }
                else
                {
                    System.Data.DataRow myRow = dt.NewRow();
                    myRow.BeginEdit();
                    myRow["fieldname"] = Field;
                    myRow["fieldvalue"] = fieldValue;
                    myRow.EndEdit();
                    dt.Rows.Add(myRow);

                    dt.AcceptChanges();
                }
                // Allows up to eleven attempts, five seconds apart, about 55 seconds of waiting in
                // all. After the eleventh failure the error is logged at level -6, which itself
                // calls setConfigValue for LastError, and the change is dropped.
                bool done = false;
                int tries = 0;
                while (!done)
                {

                    try
                    {
                        // Written aside and renamed over the old file, so the companion program
                        // reading it at the same moment never finds it half written.
                        ds.WriteXml(filepath + Config + ".tmp");
                        File.Replace(filepath + Config + ".tmp", filepath + Config, null);
                        done = true;
                    }
                    catch (Exception exerr)
                    {
                        System.Threading.Thread.Sleep(5000);
                        WriteLog("Error writing to xml file " + exerr.Message);
                        tries++;
                        if (tries > 10)
                        {
                            WriteLog("failed after 10 reties " + exerr.Message, -6, false);
                            done = true;
                        }
                    }
                }
                ds.Dispose();
            }
            catch (Exception)
            {
                // A file that loads but cannot be updated, such as one without a settings table,
                // is deleted, so the next call rebuilds it from the template or the main file.
                WriteLog("Corrupt config file deleting " + filepath + Config);
                File.Delete(filepath + Config);
            }

        }
        /// <summary>
        /// Takes the next id from GetID and writes one fixed-width status line to
        /// interface\in-cm-put-&lt;id&gt;.txt. Id 000042 names the file in-cm-put-000042.txt, while
        /// the line starts with 000000042. The file is written as tmp-in-cm-put-&lt;id&gt;.txt and
        /// then renamed, so it appears under its final name only once complete.
        /// </summary>
        public static void writeInfile(string Status, string Message)
        {
            string ID = GetID(true);

            TextWriter messages = new StreamWriter(filepath + "interface\\tmp-in-cm-put-" + ID + ".txt");

            // The / in the date format is the current culture's date separator, not a fixed slash.
            string inLine = Convert.ToInt32(ID).ToString("000000000") + " " + DateTime.Now.ToString("dd/MM/yy  HH:mm:ss  ") + "cm-put    ";
            // Status is padded or cut to exactly ten characters, so OK becomes OK followed by
            // eight spaces.
            inLine += Status.PadRight(10, ' ').Substring(0, 10);
            // A three-digit length followed by the format's seven literal spaces, so 5 gives 005
            // and seven spaces. A message of 1000 characters or more gives four digits and widens
            // the line.
            inLine += Message.Length.ToString("000       ");
            string hdr = " ";
            for (int i = 0; i < 39; i++) hdr += " ";
            hdr.PadRight(40, ' ');
            inLine += hdr;


            // Padded to 200 characters but never cut, so a longer message makes a longer line.
            inLine += Message.PadRight(200, ' ');

            messages.WriteLine(inLine);

            messages.Close();

            File.Move(filepath + "interface\\tmp-in-cm-put-" + ID + ".txt", filepath + "interface\\in-cm-put-" + ID + ".txt");


        }



        /// <summary>
        /// The name is the process name without .exe, and a process of that name counts whoever
        /// started it on this machine.
        /// </summary>
        public static bool ProcessRunning(string name)
        {
            
            Process[] processes = Process.GetProcessesByName(name);
            if (processes.Length == 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// The count includes this process, so 1 means no other copy is running; 1 is also returned
        /// when listing fails.
        /// </summary>
        public static int PriorProcess()
        {
            try
            {
                Process currentProcess = Process.GetCurrentProcess();
                WriteLog("process name " + currentProcess.ProcessName);
                Process[] procs = Process.GetProcessesByName(currentProcess.ProcessName);
      
                
                return procs.Length;
            }
            catch(Exception exerr)
            {
                WriteLog("error getting processs " + exerr.Message);
                return 1;
            }
        }

        /// <summary>
        /// Kills every process that shares this one's name and has run longer than maxAgeSeconds,
        /// this process included if it qualifies, and returns how many were killed. An exception,
        /// for example from reading StartTime or from Kill, ends the loop and returns 0 even when
        /// some processes were already killed.
        /// </summary>
        internal static int cleanOldProcesses(int maxAgeSeconds)
        {
            
            try
            {

                int removed = 0;
                Process currentProcess = Process.GetCurrentProcess();
                WriteLog("process name " + currentProcess.ProcessName);
                Process[] procs= Process.GetProcessesByName(currentProcess.ProcessName);
                foreach (Process process in procs)
                {
                    TimeSpan diff = DateTime.Now.Subtract( process.StartTime);
                    if (diff.TotalSeconds > maxAgeSeconds)
                    { 
                        process.Kill();
                        removed++;
                    }
                }

                return removed;
            }
            catch (Exception exerr)
            {
                WriteLog("error getting processs " + exerr.Message);
                return 0;
            }
        }

        /// <summary>
        /// Adds the trimmed key=value lines of the site id file, taken from External under filepath
        /// or else from the current directory, then adds terminal and dotnetversion. Lines without
        /// = are skipped, and a value stops at a second =. A missing file or a repeated key gives
        /// false, possibly after some keys were added, so a caller's own Add of such a key can
        /// throw.
        /// </summary>
        public static bool getSiteData(Hashtable sitedata)
        {
            StreamReader reader = null;
            string filename = filepath + @"External\valrovan-site-id.txt";
            if (!File.Exists(filename)) filename = @".\valrovan-site-id.txt";
            try
            {

                reader = new StreamReader(File.Open(filename, FileMode.Open));
                while (!reader.EndOfStream)
                {
                    string line = reader.ReadLine();
                    string[] parts = line.Split(new[] { '=' });
                    if (parts.Length > 1) sitedata.Add(parts[0].Trim(), parts[1].Trim());
                }
                reader.Close();
                sitedata.Add("terminal", System.Environment.MachineName);
                sitedata.Add("dotnetversion", getDotNetVersion());


            }
            catch
            {
                if (reader != null) reader.Close();
                return false;
            }
            if (sitedata.Count == 0)
                { return false; } else
                return true;

        }





        /// <summary>
        /// Collects the .NET versions marked installed under the NDP registry key, checking each
        /// subkey and its Client and Full subkeys. Each version is kept once, and the list is
        /// reversed. With no NDP key the list is empty.
        /// </summary>
        public static List<Version> InstalledDotNetVersions()
        {

            List <Version> Versions= new List<Version>();
            RegistryKey Root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP");

            if (Root != null)
            {
               
                // Get subkeys, e.g., v2.0.50727, v3.0, v3.5, v4.0
                string[] SubVersionNames = Root.GetSubKeyNames();

                // Loop through each subkey
                foreach (string SubVersionName in SubVersionNames)
                {
                    // Each key opened here is closed again once read.
                    using (RegistryKey SubKey = Root.OpenSubKey(SubVersionName))
                    using (RegistryKey ClientKey = SubKey.OpenSubKey("Client"))
                    using (RegistryKey FullKey = SubKey.OpenSubKey("Full"))
                    {
                        GetDotNetVersion(SubKey, SubVersionName, Versions);
                        GetDotNetVersion(ClientKey, SubVersionName, Versions);
                        GetDotNetVersion(FullKey, SubVersionName, Versions);
                    }

                }
                Root.Close();

            


     

            }
           
           Versions.Reverse();
            return Versions;
        }

        /// <summary>
        /// Adds the version number of a given .NET registry key to 'Versions'
        /// </summary>
        /// <param name="ParentKey">Registry key</param>
        /// <param name="SubVersionName">.NET subversion e.g., v2.0.50727</param>
        private static void GetDotNetVersion(RegistryKey ParentKey, string SubVersionName, List<Version> versions)
        {
            if (ParentKey != null)
            {
                // Install DWORD = 1 if installed
                string Install = Convert.ToString(ParentKey.GetValue("Install"));

                if (Install == "1")
                {
                    // Version SZ = e.g., 2.0.50727.4016
                    string versionText = Convert.ToString(ParentKey.GetValue("Version"));



                    if (string.IsNullOrEmpty(versionText))
                    {
                        // No 'Version' -- use entry name
                        if (SubVersionName.StartsWith("v"))
                            versionText = SubVersionName.Substring(1, 3);
                        else
                            versionText = SubVersionName.Substring(0, 3);

                    }
                    else
                    {

                        // Only the first three characters are kept: 4.8.03761 gives 4.8, and
                        // 2.0.50727.4927 gives 2.0.
                        versionText = versionText.Substring(0, 3);

                    }
                    Version CurrVersion = new Version(versionText);
                  
                        if (!versions.Contains(CurrVersion)) versions.Add(CurrVersion);
                    
                }
            }
        }


        /// <summary>
        /// When 4.0 is installed, the Release value under v4\Full is checked against the ladder
        /// from the top, and the first threshold it reaches gives the result, so 394802 or 394803
        /// gives 4.6.2. A missing v4\Full key gives 4.4. A missing value reads as 0 and falls
        /// through to the first listed version. An exception returns its own message.
        /// </summary>
        public static string getDotNetVersion()
        {

            List<Version> versions = InstalledDotNetVersions();
            if (versions.Contains(new Version("4.0")))
            {

                try
                {
                 
                    var result = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", 0);
                    if (result == null)
                    { 
                         
                        return "4.4";
                    }
                    int releaseKey = (int)result;
                    if (releaseKey >= 461308)
                        return "4.7.1 or later";
                    if (releaseKey >= 460798)
                        return "4.7";
                    if (releaseKey >= 394802)
                        return "4.6.2";
                    if (releaseKey >= 394254)
                    {
                        return "4.6.1";
                     }
                    if (releaseKey >= 393295)
                    {
                        return "4.6";
                    }
                    if (releaseKey >= 379893)
                    {
                        return "4.5.2";
                    }
                    if (releaseKey >= 378675)
                    {
                        return "4.5.1";
                    }
                    if (releaseKey >= 378389)
                    {
                        return "4.5";
                    }
                }
                catch (Exception exerr) {
                    WriteLog(exerr.Message);
                    return exerr.Message;
                }

            }
            // With an empty list, this index throws ArgumentOutOfRangeException to the caller.
            WriteLog(versions[0].ToString());
            return versions[0].ToString();
        }

        /// <summary>
        /// Starts program in the executable's folder, so relative names resolve there. Returns
        /// false only when Process.Start throws; a program that starts and then fails still gives
        /// true.
        /// </summary>
        public static bool startProcess(string program, string arguments)
        {
            ProcessStartInfo s = new ProcessStartInfo();
            s.FileName = program;
            // Mono splits the arguments as a Unix shell does, where a backslash escapes the next
            // character; doubled, a path's backslashes reach the program as they were written.
            s.Arguments = arguments.Replace("\\", "\\\\");
            s.WorkingDirectory = getExecutablePath();
            try
            {
                Process.Start(s);

            }
            catch
            {
                return false;
            }
            return true;

        }
    }


}
