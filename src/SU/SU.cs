/*
 * Sends a room's rates or availability to a local HTTP endpoint as JSON and reports the outcome as
 * 0 for success or 1 for failure. Both send methods build the body by string concatenation, one
 * room entry per day range, then POST it as text/plain and read a JSON reply into Resp. A Status
 * of "Fail" or any exception inside the try is logged through Common.CM_G.WriteLog and returns 1.
 * MyWebClient only changes keep-alive, timeout and connection limits on requests it creates, and
 * Errors and Resp give the reply its shape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

 namespace SU
{
    public partial class SU
    {
        /// <summary>
        /// Builds one room entry per item of rooms.days, each with a single date object covering
        /// start_date to finish_date, so three day ranges give three entries. d["hotel"] is read
        /// before the try, so a missing key throws to the caller instead of returning 1.
        /// </summary>
        internal static int Rate_Send(cm_rate.Rooms rooms, string room, Dictionary<string, string> d)
        {
            string body = "{\"hotelid\":\"" + d["hotel"] + "\",\"room\": [";
            for ( int i=0;i<rooms.days.Count;i++)
            {
                cm_rate.Days oD = rooms.days[i];
                body = body + "{\"roomid\":\"" + room + "\",\"date\":[{\"from\":\"" + oD.start_date + "\",\"to\":\"" + oD.finish_date + "\",";

                // When single is nonzero the price becomes a per-guest array: single 90 and rate
                // 120 give 1 guest at 90 and 2 guests at 120. Otherwise rate alone is sent as a
                // flat price.
                if (oD.single != 0)
                { body = body + "\"price\": [{     \"NumberOfGuests\": \"1\", \"value\": \"" + oD.single.ToString() + "\"  },  {     \"NumberOfGuests\": \"2\",     \"value\": \"" + oD.rate.ToString() + "\"   }  ], "; }
                else
                    body = body + "\"price\":\"" + oD.rate.ToString() + "\",";
                // Extra adult and extra child rates are left out of the body when they are zero,
                // so a zero value is never sent.
                if (oD.extraadult != 0)
                    body = body + "\"extraadultrate\":\"" + oD.extraadult.ToString() + "\",";
                if (oD.extrachild != 0)
                    body = body + "\"extrachildrate\":\"" + oD.extrachild.ToString() + "\",";

                // minimumstay is always the last property of the date object, which keeps the
                // trailing commas written above inside valid JSON.
                body = body + "\"minimumstay\":\"" + oD.minstay.ToString() + "\"";


                body += "}]}";
                // A comma separates entries but none follows the last one, so an empty days list
                // yields an empty room array.
                if (i < rooms.days.Count - 1)
                    body += ",";



            }
            body += "  ]}";


            try
            {
                string url = "http://localhost:3000/";
                System.Net.WebClient webClient = new MyWebClient();

                HttpWebRequest httpWReq = (HttpWebRequest)WebRequest.Create(url + "upload/data/rates");
                HttpWebResponse httpWResp = null;

                httpWReq.Method = "POST";
                httpWReq.ContentType = "text/plain";
                Stream reqStream = httpWReq.GetRequestStream();
                byte[] data = Encoding.UTF8.GetBytes(body);
                reqStream.Write(data, 0, data.Length);
                reqStream.Close();

                try
                {
                    httpWResp = (HttpWebResponse)httpWReq.GetResponse();
                }
                catch (WebException ex)
                {
                    // An error status still brings the server's reply; without one the real
                    // error goes on to the outer catch.
                    httpWResp = (HttpWebResponse)ex.Response;
                    if (httpWResp == null) throw;
                }


                Stream respStream = httpWResp.GetResponseStream();

                StreamReader sr = new StreamReader(respStream, Encoding.GetEncoding("utf-8"));
                string replyJson = sr.ReadToEnd();
                sr.Close();

                // Newtonsoft fills Resp's public fields by name; only a Status of exactly "Fail"
                // counts as a failure, and any other status returns 0.
                Resp reply = Newtonsoft.Json.JsonConvert.DeserializeObject<Resp>(replyJson);
                if (reply.Status == "Fail")
                {
                    Common.CM_G.WriteLog("Error Uploading " + reply.Errors.ShortText);
                    return 1;
                }



            }
            catch (Exception ex)
            {
                Common.CM_G.WriteLog("Error Uploading " + ex.Message);
                return 1;
            }



            return 0;
        }

        /// <summary>
        /// Follows the same request flow as Rate_Send but posts to the availability path, with
        /// roomstosell taken from each day range's availability. It reads Library.Rooms rather than
        /// cm_rate.Rooms, and d["hotel"] is read before the try, so a missing key throws to the
        /// caller.
        /// </summary>
        internal static int Put_Send(Library.Rooms rooms, string room,Dictionary<string,string> d)
        {
            string body = "{\"hotelid\":\"" + d["hotel"] + "\",\"room\": [";
            for ( int i=0;i<rooms.days.Count;i++)
            {
                Library.Days oD = rooms.days[i];
                body = body + "{\"roomid\":\"" + room + "\",\"date\":[{\"from\":\"" + oD.start_date + "\",\"to\":\"" + oD.finish_date + "\",\"roomstosell\":\"" + oD.availability.ToString()+ "\"}]}";
                if (i < rooms.days.Count - 1)
                    body += ",";



            }
            body += "  ]}";

            string url = "http://localhost:3000/";
            System.Net.WebClient webClient = new MyWebClient();

            try
            {
                HttpWebRequest httpWReq = (HttpWebRequest)WebRequest.Create(url + "upload/data/availability");
                HttpWebResponse httpWResp = null;

                httpWReq.Method = "POST";
                httpWReq.ContentType = "text/plain";
                Stream reqStream = httpWReq.GetRequestStream();
                byte[] data = Encoding.UTF8.GetBytes(body);
                reqStream.Write(data, 0, data.Length);
                reqStream.Close();

                try
                {
                    httpWResp = (HttpWebResponse)httpWReq.GetResponse();
                }
                catch (WebException ex)
                {
                    // An error status still brings the server's reply; without one the real
                    // error goes on to the outer catch.
                    httpWResp = (HttpWebResponse)ex.Response;
                    if (httpWResp == null) throw;
                }


                Stream respStream = httpWResp.GetResponseStream();

                StreamReader sr = new StreamReader(respStream, Encoding.GetEncoding("utf-8"));
                string replyJson = sr.ReadToEnd();
                sr.Close();


                Resp reply = Newtonsoft.Json.JsonConvert.DeserializeObject<Resp>(replyJson);
                if (reply.Status == "Fail")
                {
                    Common.CM_G.WriteLog("Error Uploading " + reply.Errors.ShortText);
                    return 1;
                }



            }
            catch (Exception ex)
            {
                Common.CM_G.WriteLog("Error Uploading " + ex.Message);
                return 1;
            }



            return 0;
        }
    }
    /// <summary>
    /// Raises keep-alive, timeout and connection limits for every request this WebClient creates.
    /// </summary>
    class MyWebClient : System.Net.WebClient
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            var result = (HttpWebRequest)base.GetWebRequest(uri);
            result.KeepAlive = true;
            // 10 * 60 * 1000 ms is 600000 ms, ten minutes.
            result.Timeout = 10 * 60 * 1000;
            // DefaultConnectionLimit is process-wide and applies to service points created
            // afterwards, while the next line raises the limit for this request's own endpoint.
            ServicePointManager.DefaultConnectionLimit = 50;
            result.ServicePoint.ConnectionLimit = 50;
            return result;
        }
    }
    /// <summary>
    /// Error block of an upload reply; ShortText is the part written to the log on failure.
    /// </summary>
    public class Errors
    {
        public string Code;
        public string ShortText;
    }
    /// <summary>
    /// Top-level shape of the JSON reply; Errors is read only when Status is "Fail".
    /// </summary>
    public class Resp
    {
        public Errors Errors;
        public string Status;
    }
}
