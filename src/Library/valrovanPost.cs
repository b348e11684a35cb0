/*
 * Sends records to a support portal as URL-encoded form posts and uploads files to it. It can also
 * emit generated code templates from the collected field names. Callers fill the field collection
 * with add and then call post, which returns 0 or the portal's own code when a reply arrives, and
 * an HTTP-style code on failure. postfile uploads independently of the fields, and print reads the
 * same fields, using record_type as the table and file name.
 */
using System;
using System.Collections.Specialized;
using System.Security.AccessControl;
using System.Text;
using System.Net;
using System.IO;
using System.IO.Compression;
using System.Web;

namespace Library
{
    public class valrovanPost
    {
        /// <summary>
        /// Logging callback passed to post, which uses it for connection failures and portal error
        /// messages.
        /// </summary>
        public delegate void WriteLogDelegate(string Message);

        public static string URL = "https://ticket.vendor-portal.example/portal/service.php";
        public static string file_URL = "https://ticket.vendor-portal.example/portal/file_upload.php";

        /// <summary>
        /// The collection from ParseQueryString renders as URL-encoded name=value pairs joined by
        /// &amp; when converted to a string, and post sends that string as the request body.
        /// </summary>
        private NameValueCollection nvc;

        public valrovanPost()
        {
            nvc = HttpUtility.ParseQueryString(string.Empty);
        }

        /// <summary>
        /// Adding a name twice keeps both values under that name instead of replacing the first.
        /// </summary>
        public void add(string name, string value)
        {
            nvc.Add(name, value);
        }

        /// <summary>
        /// Uploads one file by multipart POST to the file endpoint, passing folder URL-escaped in
        /// the site query parameter. It returns 0 when the upload completes, and -1 for any web
        /// failure, whether or not an HTTP response came back.
        /// </summary>
        public int postfile(string Filename, string folder, bool debug = false)
        {
            WebClient client = new WebClient();

            try
            {
                byte[] responseArray = client.UploadFile(file_URL+"?site=" + Uri.EscapeDataString(folder), Filename);
                string tmp = System.Text.Encoding.Default.GetString(responseArray);
                return 0;
            }
            catch (WebException webex)
            {
                HttpWebResponse errRsp = null;

                errRsp = (HttpWebResponse)webex.Response;

                if (errRsp == null)
                    return -1;

                Stream errStream = errRsp.GetResponseStream();

                StreamReader errReader = new StreamReader(errStream, Encoding.GetEncoding("utf-8"));
                string errText = "";
                errText = errReader.ReadToEnd();
                errRsp.Close();
                return -1;
            }
            finally
            {
                client.Dispose();
            }
        }

        public int print()
        {
            StreamWriter sw = new StreamWriter(File.Open(@"c:\valrovan\sql\" + nvc["record_type"] + ".sql", FileMode.Create));

            sw.WriteLine("DROP TABLE IF EXISTS `" + nvc["record_type"] + "`;");
            sw.WriteLine("CREATE TABLE IF NOT EXISTS  `" + nvc["record_type"] + "`(");
            sw.WriteLine("`id` int(11) NOT NULL AUTO_INCREMENT,");
            // record_type and action are left out of the column and Java sections.
            foreach (string key in nvc.AllKeys)
            {
                if (key != "record_type" && key != "action")
                    sw.WriteLine("`" + key + "` varchar(32) NOT NULL,");
            }
            sw.WriteLine("`changed` timestamp NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,");
            sw.WriteLine("PRIMARY KEY (`id`)");

            sw.WriteLine(") ENGINE=InnoDB  DEFAULT CHARSET=latin1 AUTO_INCREMENT=219 ;");

            sw.WriteLine("/*****/");
            sw.Write("INSERT INTO  `" + nvc["record_type"] + "`(");
            string separator = "";
            foreach (string key in nvc.AllKeys)
            {
                if (key !="record_type" && key != "action")
                {
                    sw.Write(separator + "`" + key + "`");
                    separator = ",";
                }
            }
            sw.WriteLine(") ");
            sw.Write("VALUES (\"");
            separator = "";
            foreach (string key in nvc.AllKeys)
            {
                if (key != "record_type" && key != "action")
                {
                    sw.Write(separator + "'\".$_POST[\"" + key + "\"].\"'");
                    separator = ",";
                }
            }

            sw.WriteLine("\");");

            sw.WriteLine("/*****/");

            sw.WriteLine("\"CREATE TABLE IF NOT EXISTS " + nvc["record_type"] + "(_id integer primary key autoincrement,\"");
            sw.WriteLine("+ \"id integer NULL, \"");
            foreach (string key in nvc.AllKeys)
            {
                if (key != "record_type" && key != "action")
                    sw.WriteLine("   + \""+key+" text NULL, \"");
            }
            sw.WriteLine("+ \"changed text NULL) \";");
            sw.WriteLine("/*****/");
            foreach (string key in nvc.AllKeys)
            {
                if (key!="record_type" && key!="action")
                    sw.WriteLine("   public String " + key + ";");
            }
            sw.WriteLine("/*****/");
            foreach (string key in nvc.AllKeys)
            {
                if (key != "record_type" && key != "action")
                    sw.WriteLine("   String " + key + ",");
            }
            sw.WriteLine("/*****/");

            foreach (string key in nvc.AllKeys)
            {
                if (key != "record_type" && key != "action")
                    sw.WriteLine("   this." + key + " = " + key + ";");
            }
            sw.WriteLine("/*****/");

            foreach (string key in nvc.AllKeys)
            {
                if (key != "record_type" && key != "action") 
                    sw.WriteLine("   this." + key + " = " + key + ";");            
            }

            sw.WriteLine("/*****/");
            foreach (string key in nvc.AllKeys)
            {
                if (key != "record_type" && key != "action")
                {
                    sw.WriteLine("c.getString(c.getColumnIndex(\"" + key + "\")),");
                }
            }



            sw.WriteLine("/*****/");

            // The layout rows and the setText lines below include every key, record_type and
            // action among them; underscores in a key become spaces in its label.
            foreach (string key in nvc.AllKeys)
            {
                sw.WriteLine("<TableRow>");
                sw.WriteLine("<TextView");
                sw.WriteLine("    android:padding=\"3dip\"");
                sw.WriteLine("   android:text=\"" + key.Replace("_", " ") + "\"");
                sw.WriteLine("    android:textColor=\"@drawable/green\"");
                sw.WriteLine("    android:textStyle=\"bold\" />");

                sw.WriteLine("<TextView");
                sw.WriteLine("    android:id=\"@+id/" + nvc["record_type"] + "_" + key + "\"");
                sw.WriteLine("    android:gravity=\"right\"");
                sw.WriteLine("    android:padding=\"3dip\"");
                sw.WriteLine("    android:text=\" \"");
                sw.WriteLine("    android:textColor=\"@drawable/black\" />");
                sw.WriteLine("</TableRow>");

                }
            sw.WriteLine("/*****/");

            foreach (string key in nvc.AllKeys )
                sw.WriteLine("((TextView)rootView.findViewById(R.id." + nvc["record_type"] + "_" + key + ")).setText(mItem." + key + ");");

            sw.Close();




        return 0;
    }

        /// <summary>
        /// Sends the collected fields as a form POST with Basic authentication and returns the
        /// portal's status, taken as the leading integer of a code|message reply. For example,
        /// 0|saved returns 0, and 3|bad field logs Failed:bad field and returns 3. It returns 404
        /// when no request stream can be opened, the HTTP status for an error response, and 500
        /// when there is no response or the reply does not start with a number.
        /// </summary>
        public int post(WriteLogDelegate wl, bool debug=false)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(URL);
            IWebProxy defaultWebProxy = req.Proxy;
            // When a system proxy applies (the portal is not bypassed), it is replaced by an
            // explicit proxy at the same address that authenticates with the process's default
            // credentials. If that setup throws, a fresh request with default proxy settings is
            // used instead.
            if (defaultWebProxy != null && !defaultWebProxy.IsBypassed(req.RequestUri))
            {
                string proxyURI = defaultWebProxy.GetProxy(req.RequestUri).ToString();

                req.UseDefaultCredentials = true;
                try
                {
                    req.Proxy = new WebProxy(proxyURI, false);
                    req.Proxy.Credentials = CredentialCache.DefaultCredentials;
                }
                catch
                {
                    req = (HttpWebRequest)WebRequest.Create(URL);
                }
            }

            string username = "<username>";
            string password = "<password>";

            req.Credentials = new NetworkCredential(username, password);
            req.PreAuthenticate = true;

            // Basic authorization header with the Base64 encoded username:password
            byte[] toEncodeAsBytes = new UTF8Encoding().GetBytes(username + ":" + password);
            // The credentials are also sent up front as an explicit Basic header, so the first
            // request carries them without waiting for a challenge.
            req.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(toEncodeAsBytes));
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";

            Stream stOut = null;
            try
            {
                stOut = req.GetRequestStream();
            }
            catch (Exception e)
            {
                wl("Problem accessing website " + e.Message);
                return 404;
            }
            // The body is the URL-encoded field string, converted to UTF-8 bytes.
            byte[] body = Encoding.UTF8.GetBytes(nvc.ToString());
            stOut.Write(body, 0, body.Length);
            stOut.Close();

            HttpWebResponse resp = null;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException webex)
            {
                // An HTTP error status arrives as a WebException; after its body is read, its
                // status code, such as 403, is returned as is.
                resp = (HttpWebResponse)webex.Response;
                if (resp == null)
                {
                    return 500;
                }
                Stream errStream = resp.GetResponseStream();
                StreamReader errReader = new StreamReader(errStream, Encoding.GetEncoding("utf-8"));
                string errText = "";
                errText = errReader.ReadToEnd();
                resp.Close();
                return (int)resp.StatusCode;
            }
            catch (Exception)
            {
                return 500;
            }

            Stream dataStream = resp.GetResponseStream();
            StreamReader rd = new StreamReader(dataStream, Encoding.GetEncoding("utf-8"));
            string result = "";
            result = rd.ReadToEnd();
            resp.Close();
            string[] results = result.Split('|');
            int code = 0;
            if (!int.TryParse(results[0], out code))
            {
                wl("Failed:" + result);
                return 500;
            }
            if (code != 0)
            {
                wl("Failed:" + results[1]);
            }
            return code;
        }

    }
}
