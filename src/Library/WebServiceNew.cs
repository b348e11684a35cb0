/*
 * Posts one XML body to a distribution service and returns the parsed response, or null on any
 * failure. Request archives the outgoing body and the response as timestamped files in a tx folder
 * under CM_G.path, and records the response file's name in a static field read through XmlFile.
 * Failing to get a response triggers one recursive retry after a random pause. A response carrying
 * fault, error or warning elements is logged through CM_G.WriteLog and also yields null.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Xml;
using System.Threading;

using Common;

namespace Library
{
    class WebServiceNew
    {
        /// <summary>
        /// Shared by all calls, so it names the response file from the most recent call that
        /// reached the save step.
        /// </summary>
        static string xmlFile = "";

        public static string XmlFile
        {
            get { return WebServiceNew.xmlFile; }
        }

        /// <summary>
        /// retry is 0 on the first attempt and 1 on the single retry; action is used only in the
        /// saved response file name.
        /// </summary>
        internal static XmlDocument Request(string strXML, string username, string password, string url, string action, string Source, int retry = 0)
        {

            if (!Directory.Exists(CM_G.path + "tx")) Directory.CreateDirectory(CM_G.path + "tx");
            // The body is saved before sending, so a retried request is archived twice; the fffff
            // format adds five fractional-second digits to keep names apart.
            File.WriteAllText(CM_G.path + "tx\\tx" + DateTime.Now.ToString("yyMMdd-HHmmss-fffff") + "-send.xml", strXML);

            // For this source the given URL is replaced by an endpoint chosen by a plain substring
            // search of the body for an operation name, first match in this order. This runs
            // before Source is upper-cased, so only the exact upper-case spelling matches here.
            if (Source == "RESONLINE")
            {
                if (strXML.Contains("GetBookings")) url = "https://api.resonline.com.au/direct/2.0/services/InventoryService.svc";
                else if (strXML.Contains("GetRatePackages")) url = "https://api.resonline.com.au/direct/2.0/services/InventoryService.svc";
                else if (strXML.Contains("UpdateRatePackages")) url = "https://api.resonline.com.au/direct/2.0/services/InventoryService.svc";
                else if (strXML.Contains("GetHotelRooms")) url = "https://api.resonline.com.au/direct/2.0/services/ContentService.svc";
                else if (strXML.Contains("GetStaticData")) url = "https://api.resonline.com.au/direct/2.0/services/ContentService.svc";
                // The fixed base gives way to the cm's getep when it is set.
                if (CM_G.getConfigValue("getep") != "") url = url.Replace("https://api.resonline.com.au/direct/2.0/", CM_G.getConfigValue("getep"));
            }

            Random generator = new Random();
            if (retry == 1)
            {
                CM_G.WriteLog("retrying after error");
                // Next(5, 20) excludes 20, so the pause is 5 to 19 seconds; a draw of 12 gives
                // 12000 ms.
                Thread.Sleep(generator.Next(5, 20) * 1000);
            }

            Source = Source.ToUpper();

            HttpWebRequest req = null;

            try
            {
                req = (HttpWebRequest)WebRequest.Create(url);
            }
            catch (Exception ex)
            {
                CM_G.WriteLog(ex.Message + " " + url);
                // A URL that cannot be turned into a request returns null without a retry.
                return null;
            }

            System.Net.IWebProxy proxy = req.Proxy;
            // When a system proxy applies, it is replaced by an explicit WebProxy for the resolved
            // address with default credentials; if that throws, the request is recreated and keeps
            // the default proxy.
            if (proxy != null)
            {
                String proxyURL = proxy.GetProxy(req.RequestUri).ToString();
                req.UseDefaultCredentials = true;
                try
                {
                    req.Proxy = new WebProxy(proxyURL, false);
                    req.Proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                    CM_G.WriteLog("proxy used " + proxyURL);
                }
                catch
                {
                    req = (HttpWebRequest)WebRequest.Create(url);
                }
            }

            req.Method = "POST";
            req.ContentType = "text/xml";
            req.KeepAlive = false;

            if (Source == "RESONLINE")
            {
                // The SOAPAction header follows the same operation search as the URL choice above,
                // so the two stay paired.
                if (strXML.Contains("GetBookings")) req.Headers.Add("SOAPAction", "http://cm.schema.com/direct/2.0/InventoryService/GetBookings");
                else if (strXML.Contains("GetRatePackages")) req.Headers.Add("SOAPAction", "http://cm.schema.com/direct/2.0/InventoryService/GetRatePackages");
                else if (strXML.Contains("UpdateRatePackages")) req.Headers.Add("SOAPAction", "http://cm.schema.com/direct/2.0/InventoryService/UpdateRatePackages");
                else if (strXML.Contains("GetHotelRooms")) req.Headers.Add("SOAPAction", "http://cm.schema.com/direct/2.0/ContentService/GetHotelRooms");
                else if (strXML.Contains("GetStaticData")) req.Headers.Add("SOAPAction", "http://cm.schema.com/direct/2.0/ContentService/GetStaticData");
            }

            // Registered once: a handler added by an earlier call is taken off first.
            ServicePointManager.ServerCertificateValidationCallback -= ValidateRemoteCertificate;
            ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;

            // For these sources credentials are set on the request and also sent as a ready-made
            // Basic header of base64 "username:password", so the first POST carries them without
            // waiting for a challenge.
            if (Source == "LEVART" || Source == "SITEMINDER" || Source == "USEROSS" || Source == "RATE MANAGER")
            {
                req.Credentials = new NetworkCredential(username, password);
                req.PreAuthenticate = true;
                byte[] authBytes = new UTF8Encoding().GetBytes(username + ":" + password);
                req.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(authBytes));
            }
            // 1200 * 1000 ms is a 20-minute timeout.
            req.Timeout = 1200 * 1000;

            Stream reqStream;
            try
            {
                reqStream = req.GetRequestStream();
            }
            catch (Exception ex)
            {
                CM_G.WriteLog("Webservice.Request request error: " + ex.Message, -1, false);
                return null;
            }
            byte[] data = UTF8Encoding.UTF8.GetBytes(strXML);
            reqStream.Write(data, 0, data.Length);
            reqStream.Close();


            HttpWebResponse resp = null;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException ex)
            {
                // Only the first attempt retries, by calling Request again with retry 1, and that
                // call's result is returned as is.
                if (retry == 0)
                {
                    CM_G.WriteLog("First try error " + ex.Message);
                    // A response left open holds one of the few connections a host gets.
                    if (ex.Response != null) ex.Response.Close();
                    return WebServiceNew.Request(strXML, username, password, url, action, Source, 1);
                }
                // On the retry, the server's error body, if any, is read and logged with code -21,
                // and null is returned.
                resp = (HttpWebResponse)ex.Response;
                if (resp == null)
                {
                    CM_G.WriteLog("Webservice.Request response error: " + ex.Message, -1, false);
                    return null;
                }

                Stream ReserrStream = resp.GetResponseStream();
                System.IO.StreamReader reserrSR = new System.IO.StreamReader(ReserrStream, System.Text.Encoding.GetEncoding("utf-8"));
                string strReserrXML = "";
                strReserrXML = reserrSR.ReadToEnd().Replace("&acirc;", "&#226;").Replace("&eacute;", "&#233;").Replace("&atilde;", "&#227;").Replace("&ordm;", "&#186;");
                resp.Close();
                CM_G.WriteLog("PUT::Server returned errors: " + strReserrXML, -21, false);
                return null;
            }
            catch (Exception ex)
            {
                CM_G.WriteLog("Webservice.Request general error: " + ex.Message, -1, false);
                return null;
            }


            Stream respStream = resp.GetResponseStream();
            StreamReader respSr = new StreamReader(respStream, System.Text.Encoding.GetEncoding("utf-8"));
            string strRESPXML = "";
            // XmlDocument knows only the five predefined XML entities, so these four named HTML
            // entities are rewritten as numeric references before LoadXml, which would otherwise
            // throw.
            strRESPXML = respSr.ReadToEnd().Replace("&acirc;", "&#226;").Replace("&eacute;", "&#233;").Replace("&atilde;", "&#227;").Replace("&ordm;", "&#186;");
            resp.Close();

            XmlDocument x = new XmlDocument();

            try
            {
                x.LoadXml(strRESPXML);
            }
            catch (Exception ex)
            {
                CM_G.WriteLog("Webservice.Request error parsing web response: " + ex.Message, -1, false);
                return null;
            }

            if (!Directory.Exists(CM_G.path + "tx")) Directory.CreateDirectory(CM_G.path + "tx");

            // If saving under this name throws, a second name ending in _1 is tried, but xmlFile
            // still holds the first name.
            // The copy has its card data encoded, as the booking files have.
            xmlFile = "tx\\tx" + DateTime.Now.ToString("yyMMdd-HHmmss-fffff") + "-" + action + ".xml";
            string saved = webServices.g.encodeCreditCardInfo(Source, x.OuterXml);
            try { File.WriteAllText(CM_G.path + xmlFile, saved); }
            catch { File.WriteAllText(CM_G.path + "tx\\tx" + DateTime.Now.ToString("yyMMdd-HHmmss-fffff") + "-" + action + "_1.xml", saved); }

            // The checks run in this order. The first kind found logs every matching element and
            // returns null, so a warning counts as a failure just like an error.
            XmlNodeList nl = x.GetElementsByTagName("faultstring");
            if (nl.Count != 0)
            {
                for (int i = 0; i < nl.Count; i++)
                    CM_G.WriteLog("PUT::Server returned errors: " + nl[i].InnerText, -21, false);
                return null;
            }

            nl = x.GetElementsByTagName("OTA_ErrorRS");
            if (nl.Count != 0)
            {
                for (int i = 0; i < nl.Count; i++)
                    CM_G.WriteLog("PUT::Server returned errors: " + (nl[i].Attributes["ErrorMessage"] != null ? nl[i].Attributes["ErrorMessage"].Value : nl[i].InnerText), -21, false);
                return null;
            }

            nl = x.GetElementsByTagName("Warning");
            if (nl.Count != 0)
            {
                for (int i = 0; i < nl.Count; i++)
                    CM_G.WriteLog("PUT::Server returned warnings: " + nl[i].InnerText, -21, false);
                return null;
            }

            nl = x.GetElementsByTagName("Error");
            if (nl.Count != 0)
            {
                // Each Error element is logged by its Text attribute, else by ShortText, else by
                // its inner text.
                for (int i = 0; i < nl.Count; i++)
                    if (nl[i].Attributes["Text"] != null)
                        CM_G.WriteLog("PUT::Server returned errors: " + nl[i].Attributes["Text"].Value, -21, false);
                    else if (nl[i].Attributes["ShortText"] != null) CM_G.WriteLog("PUT::Server returned errors: " + nl[i].Attributes["ShortText"].Value, -21, false);
                    else CM_G.WriteLog("PUT::Server returned errors: " + nl[i].InnerText, -21, false);
                return null;
            }

            return x;
        }

        static bool ValidateRemoteCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors policyErrors)
        {
            // Accepts a server certificate only when there are no policy errors.
            return policyErrors == System.Net.Security.SslPolicyErrors.None;
        }


    }
}
