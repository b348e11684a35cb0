/*
 * Sends an availability export to SiteMinder as one OTA_HotelAvailNotifRQ inside the WS-Security
 * SOAP envelope that cm_rate.Siteminder uses: one AvailStatusMessage per room type and day range,
 * with consecutive days of equal count merged into one range. put sends a file at once (the put
 * program does not queue for SiteMinder); send is the same for a queued file. The outcome goes to
 * Program.putstatus and Program.writeInfile, as Levart.send reports it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using webServices;

namespace Put
{
    class Siteminder
    {
        /// <summary>
        /// cm is the 1-based section of cm.ini in use. The get program starts the put program with
        /// no file to flush the queue; there is then nothing to send.
        /// </summary>
        public int put(string availabilityfile, string cm)
        {
            if (availabilityfile == "") return 0;
            g.WriteLog("SITEMINDER cm " + cm + " sending " + availabilityfile);
            return send(availabilityfile);
        }

        /// <summary>
        /// 1 when the file cannot be read or the reply holds a faultstring or Error, else 0.
        /// </summary>
        public int send(string availabilityfile)
        {
            StreamReader fIn;
            Program.putstatus = "Success - sent to SiteMinder";
            try
            {
                fIn = new StreamReader(availabilityfile);
            }
            catch
            {
                g.WriteLog("PUT::Error opening file " + availabilityfile, -19, false);
                Program.writeInfile("error", "Error opening file " + availabilityfile, "000");
                return 1;
            }

            webService.Source = "SITEMINDER";
            string[] cred = g.getCredentials();
            List<Put.Export.roomTypes> rooms;
            try
            {
                rooms = Put.Export.Read(fIn);
            }
            catch (FormatException e)
            {
                g.WriteLog(e.Message, -25, false);
                Program.writeInfile("error", e.Message, "000");
                return 1;
            }

            string xml = "<OTA_HotelAvailNotifRQ xmlns=\"http://www.opentravel.org/OTA/2003/05\" Version=\"1.0\" TimeStamp=\"" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\">"
                + "<POS><Source><RequestorID Type=\"22\" ID=\"VALROVAN\" /></Source></POS>"
                + "<AvailStatusMessages HotelCode=\"" + g.getConfigValue("hotel") + "\">";
            foreach (Put.Export.roomTypes r in rooms)
                foreach (Put.Export.availability a in r.avail)
                    xml += "<AvailStatusMessage BookingLimit=\"" + a.Count.ToString() + "\">"
                        + "<StatusApplicationControl Start=\"" + a.StartDate.ToString("yyyy-MM-dd") + "\" End=\"" + a.FinishDate.ToString("yyyy-MM-dd") + "\" InvTypeCode=\"" + r.InvCode + "\" />"
                        + "</AvailStatusMessage>";
            xml += "</AvailStatusMessages></OTA_HotelAvailNotifRQ>";

            XmlDocument doc = webService.request(webService.wrap(xml, cred[0], cred[1]), cred[0], cred[1], g.getConfigValue("putep"), "put");

            // A faultstring, or an Error (the channel's, or the Errors document of no reply).
            string err = null;
            XmlNodeList errors = doc.GetElementsByTagName("faultstring");
            if (errors.Count != 0) err = errors[0].InnerText;
            errors = doc.GetElementsByTagName("Error");
            if (err == null && errors.Count != 0)
                err = errors[0].Attributes["ShortText"] != null ? errors[0].Attributes["ShortText"].Value : errors[0].InnerText;
            if (err != null)
            {
                g.WriteLog("PUT::Server returned error: " + err, -23, false);
                Program.writeInfile("error", "Server returned error: " + err, "000");
                Program.putstatus = "Error - " + err;
                return 1;
            }

            errors = doc.GetElementsByTagName("Warning");
            if (errors.Count != 0)
            {
                for (int i = 0; i < errors.Count; i++) g.WriteLog("PUT::Server returned warnings: " + errors[i].InnerText, -21, false);
                Program.writeInfile("error", "warnings returned -" + errors[0].InnerText, "000");
                return 0;
            }

            g.WriteLog("Availability successfully updated");
            Program.writeInfile("report", "availability data send successfully", "000");
            return 0;
        }
    }
}
