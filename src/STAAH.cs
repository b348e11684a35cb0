/*
 * STAAH channel. GetReservations reads the undelivered bookings (THS_ReadRQ, answered by
 * THS_ResRetrieveRS), writes one booking file each and the in-cm-get record, and confirms them with
 * THS_NotifReportRQ. STAAHInterface.send pushes an availability export as THS_HotelAvailNotifRQ.
 * Each message is an OTA message inside the THS_ wrapper that STAAH_rate uses, which carries the
 * credentials in its Authentication block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using webServices;

public class STAAH
{
    /// <summary>
    /// One pass: the channel's reply (or, with fromfile, the first *.xml in folder) becomes booking
    /// files. Returns 1 while the channel says more bookings remain and this pass confirmed some,
    /// so Get asks again; 0 when done, in file mode, or on an error.
    /// </summary>
    public int GetReservations(bool fromfile, string folder)
    {
        webService.Source = "STAAH";
        string[] cred = g.getCredentials();
        XmlDocument doc;
        string txFile;

        if (fromfile)
        {
            string[] files = Directory.GetFiles(folder, "*.xml");
            if (files.Length == 0)
            {
                g.WriteLog("cm-get::STAAH no reply file in " + folder, -40, false);
                return 0;
            }
            doc = new XmlDocument();
            doc.Load(files[0]);
            txFile = files[0];
        }
        else
        {
            string read = "<OTA_ReadRQ xmlns=\"https://www.opentravel.org/OTA/2003/05\" TimeStamp=\"" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\" Version=\"1.000\">" +
                "<ReadRequests><HotelReadRequest HotelCode=\"" + g.getConfigValue("hotel") + "\">" +
                "<SelectionCriteria SelectionType=\"Undelivered\" /></HotelReadRequest></ReadRequests></OTA_ReadRQ>";
            doc = webService.request(wrap("THS_ReadRQ", cred, read), cred[0], cred[1], g.getConfigValue("getep"), "get");
            txFile = webService.xmlFile;
        }

        string err = errorText(doc);
        if (err != null)
        {
            g.WriteLog("cm-get::STAAH returned error: " + err, -41, false);
            return 0;
        }

        List<string[]> written = new List<string[]>();
        foreach (XmlNode x in doc.SelectNodes("//Reservations/Reservation"))
        {
            string[] ids = outputReservation(x, txFile);
            if (ids != null) written.Add(ids);
        }
        if (written.Count == 0)
        {
            g.WriteLog("cm-get::STAAH no new bookings");
            return 0;
        }

        webService.writeGetRecord();

        if (fromfile) return 0;

        // The channel forgets the bookings confirmed here.
        string report = "<OTA_NotifReportRQ xmlns=\"https://www.opentravel.org/OTA/2003/05\" TimeStamp=\"" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\" Version=\"1.000\">" +
            "<Success /><NotifDetails><HotelNotifReport><HotelReservations>";
        foreach (string[] ids in written)
            report += "<HotelReservation ResStatus=\"" + ids[1] + "\"><UniqueID Type=\"14\" ID=\"" + ids[0] + "\" />" +
                "<ResGlobalInfo><HotelReservationIDs><HotelReservationID ResID_Type=\"10\" ResID_Value=\"valrovan" + ids[2] + "\" /></HotelReservationIDs></ResGlobalInfo></HotelReservation>";
        report += "</HotelReservations></HotelNotifReport></NotifDetails></OTA_NotifReportRQ>";
        XmlDocument ack = webService.request(wrap("THS_NotifReportRQ", cred, report), cred[0], cred[1], g.getConfigValue("getep"), "notif");
        err = errorText(ack);
        if (err != null)
        {
            g.WriteLog("cm-get::STAAH notif report refused: " + err, -42, false);
            return 0;
        }
        g.WriteLog("cm-get::STAAH notif report sent for " + written.Count.ToString() + " bookings");

        XmlNode more = doc.SelectSingleNode("//Reservations/@MoreIndicator");
        return (more != null && more.Value == "true") ? 1 : 0;
    }

    /// <summary>
    /// One booking file for one Reservation; returns its channel id, status and pms number, or
    /// null when it could not be written.
    /// </summary>
    private string[] outputReservation(XmlNode x, string txFile)
    {
        string id = value(x, "@ResID");
        if (id == "")
        {
            g.WriteLog("cm-get::STAAH Error extracting ID", -31, false);
            return null;
        }
        string status = value(x, "@Status");
        string ID = g.GetNextID();
        string fileName = webService.folder + "\\booking-" + ID + ".txt";
        TextWriter tw = webService.openBooking(ID, id, txFile, status == "Cancel" ? "cancel" : status == "Modify" ? "modify" : "new");
        if (tw == null) return null;
        tw.WriteLine("booking source=" + value(x, "@Source"));
        tw.WriteLine("first name=" + value(x, "Guest/FirstName"));
        tw.WriteLine("surname=" + value(x, "Guest/LastName"));
        tw.WriteLine("total=" + value(x, "Total/@Amount"));
        tw.WriteLine("address 1=" + value(x, "Guest/Address"));
        tw.WriteLine("suburb=" + value(x, "Guest/City"));
        tw.WriteLine("state=" + value(x, "Guest/State"));
        tw.WriteLine("postcode=" + value(x, "Guest/PostCode"));
        tw.WriteLine("home phone #=" + value(x, "Guest/Phone"));
        tw.WriteLine("email=" + value(x, "Guest/Email"));

        foreach (XmlNode room in x.SelectNodes("Room"))
        {
            tw.WriteLine("[room type]");
            tw.WriteLine("arrive=" + value(room, "@Arrive"));
            tw.WriteLine("depart=" + value(room, "@Depart"));
            tw.WriteLine("room type=" + value(room, "@RoomTypeCode"));
            tw.WriteLine("room count=" + value(room, "@Quantity"));
            tw.WriteLine("adults=" + value(room, "@Adults"));
            tw.WriteLine("children=" + value(room, "@Children"));
            tw.WriteLine("rate code=" + value(room, "@RatePlanCode"));
            foreach (XmlNode rate in room.SelectNodes("Rate"))
                tw.WriteLine("rate amount " + value(rate, "@Date") + "=" + value(rate, "@Amount"));
        }

        webService.writeNotes(tw, value(x, "Comments"));
        g.XMLgetValue(x, "PaymentCard/@CardType", tw, "payment method");
        string card = value(x, "PaymentCard/@CardNumber");
        if (card != "") tw.WriteLine("card #=" + g.encode(card));
        g.XMLgetValue(x, "PaymentCard/@ExpireDate", tw, "card expiry date");
        g.XMLgetValue(x, "PaymentCard/@CardHolderName", tw, "cardholder name");

        tw.WriteLine("[end]");
        tw.WriteLine();
        tw.WriteLine();
        tw.WriteLine();
        tw.WriteLine(g.encodeCreditCardInfo("STAAH " + x.OuterXml));
        tw.Close();
        g.UploadFile(fileName);
        return new[] { id, status == "" ? "New" : status, ID };
    }

    private static string value(XmlNode x, string path)
    {
        XmlNode n = x.SelectSingleNode(path);
        return n == null ? "" : n.InnerText;
    }

    /// <summary>
    /// The message of the first Error element: the channel's own, or the Errors document that
    /// webService.request returns when there was no reply. null when there is none.
    /// </summary>
    private static string errorText(XmlDocument doc)
    {
        XmlNodeList errors = doc.GetElementsByTagName("Error");
        if (errors.Count == 0) return null;
        return errors[0].Attributes["ShortText"] != null ? errors[0].Attributes["ShortText"].Value : errors[0].InnerText;
    }

    private static string wrap(string root, string[] cred, string message)
    {
        return "<" + root + "><Authentication><Username>" + System.Security.SecurityElement.Escape(cred[0]) + "</Username>" +
            "<Password>" + System.Security.SecurityElement.Escape(cred[1]) + "</Password></Authentication>" + message + "</" + root + ">";
    }

    public class STAAHInterface
    {
        /// <summary>
        /// Sends the export as one THS_HotelAvailNotifRQ, one AvailStatusMessage per room and
        /// range, to putep. 1 on a bad file or an error reply (the queued file then stays), else 0.
        /// </summary>
        public int send(string availabilityfile)
        {
            webService.Source = "STAAH";
            string[] cred = g.getCredentials();
            List<Put.Export.roomTypes> rooms = Put.Export.Read(availabilityfile);
            if (rooms == null) return 1;

            string xml = "<OTA_HotelAvailNotifRQ xmlns=\"https://www.opentravel.org/OTA/2003/05\" TimeStamp=\"" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\" Target=\"Production\" Version=\"1.000\">" +
                "<AvailStatusMessages HotelCode=\"" + g.getConfigValue("hotel") + "\">";
            foreach (Put.Export.roomTypes r in rooms)
                foreach (Put.Export.availability a in r.avail)
                    xml += "<AvailStatusMessage BookingLimit=\"" + a.Count.ToString() + "\">" +
                        "<StatusApplicationControl Start=\"" + a.StartDate.ToString("yyyy-MM-dd") + "\" End=\"" + a.FinishDate.ToString("yyyy-MM-dd") + "\" InvTypeCode=\"" + r.InvCode + "\" />" +
                        "</AvailStatusMessage>";
            xml += "</AvailStatusMessages></OTA_HotelAvailNotifRQ>";

            XmlDocument doc = webService.request(wrap("THS_HotelAvailNotifRQ", cred, xml), cred[0], cred[1], g.getConfigValue("putep"), "put");
            string err = errorText(doc);
            if (err != null)
            {
                g.WriteLog("PUT::Server returned error: " + err, -25, false);
                g.writeInfile("error", "Server returned error: " + err);
                return 1;
            }
            g.WriteLog("Availability successfully updated");
            g.writeInfile("report", "availability data send successfully");
            return 0;
        }
    }
}
