/*
 * RESONLINE channel, through the SOAP operations that Library.WebServiceNew routes for it. send
 * pushes an availability export as UpdateRatePackages, one RatePackage per room with its day
 * ranges; downloadBookings asks GetBookings and writes one booking file per Booking and the
 * in-cm-get record. The credentials travel in the SOAP header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using webServices;

namespace ResOnLine
{
    /// <summary>
    /// Both channel calls build a body, wrap it with envelope and pass it to
    /// Library.WebServiceNew.Request, whose null return stands for any failure; neither method
    /// looks inside a failed reply.
    /// </summary>
    public class ResOnline
    {
        /// <summary>
        /// Used as the default namespace of both request bodies and the credential header, and
        /// bound to the prefix "a" when reading replies, so a reply in another namespace would
        /// match no nodes.
        /// </summary>
        public const string nameSpace = "http://cm.schema.com/direct/2.0/";

        /// <summary>
        /// 1 on a bad file or when the channel refused the update (WebServiceNew has logged why,
        /// so the queued file stays), else 0.
        /// </summary>
        public int send(string availabilityfile)
        {
            // Read returns null on a bad file; returning 1 then keeps the queued file.
            List<Put.Export.roomTypes> rooms = Put.Export.Read(availabilityfile);
            if (rooms == null) return 1;

            // Gives one RatePackage per room type, each holding one DateRange per availability
            // entry; a room with two ranges gives two DateRange children.
            string body = "<UpdateRatePackages xmlns=\"" + nameSpace + "\"><HotelId>" + g.getConfigValue("hotel") + "</HotelId><RatePackages>";
            foreach (Put.Export.roomTypes r in rooms)
            {
                body += "<RatePackage RoomId=\"" + r.InvCode + "\">";
                foreach (Put.Export.availability a in r.avail)
                    body += "<DateRange From=\"" + a.StartDate.ToString("yyyy-MM-dd") + "\" To=\"" + a.FinishDate.ToString("yyyy-MM-dd") + "\" Available=\"" + a.Count.ToString() + "\" />";
                body += "</RatePackage>";
            }
            body += "</RatePackages></UpdateRatePackages>";

            string[] cred = g.getCredentials();
            // The credentials go both into the SOAP header built by envelope and to Request
            // itself.
            XmlDocument doc = Library.WebServiceNew.Request(envelope(cred, body), cred[0], cred[1], g.getConfigValue("putep"), "put", "RESONLINE");
            // null means the channel refused the update or gave no usable reply; the reason is
            // only in the log.
            if (doc == null)
            {
                g.writeInfile("error", "RESONLINE refused the availability update, see the log");
                return 1;
            }
            g.WriteLog("Availability successfully updated");
            g.writeInfile("report", "availability data send successfully");
            return 0;
        }

        /// <summary>
        /// Asks GetBookings for the hotel's new bookings; the channel serves each one once.
        /// </summary>
        public void downloadBookings()
        {
            string[] cred = g.getCredentials();
            string body = "<GetBookings xmlns=\"" + nameSpace + "\"><HotelId>" + g.getConfigValue("hotel") + "</HotelId></GetBookings>";
            // Bookings are fetched from getep, while send posts to putep.
            XmlDocument doc = Library.WebServiceNew.Request(envelope(cred, body), cred[0], cred[1], g.getConfigValue("getep"), "get", "RESONLINE");
            if (doc == null)
            {
                g.WriteLog("cm-get::RESONLINE Error retrieving bookings", -17, false);
                return;
            }

            XmlNamespaceManager xnm = new XmlNamespaceManager(doc.NameTable);
            xnm.AddNamespace("a", nameSpace);
            // Set once any booking file is written; the in-cm-get record is written only then, so
            // a reply of only skipped bookings leaves no record.
            bool rx_reservations = false;
            // The prefix is required because the reply elements carry a default namespace, which
            // unprefixed XPath names would not match.
            foreach (XmlNode x in doc.SelectNodes("//a:Bookings/a:Booking", xnm))
                if (outputReservation(x, xnm)) rx_reservations = true;

            if (!rx_reservations)
            {
                g.WriteLog("cm-get::RESONLINE no new bookings");
                return;
            }
            webService.writeGetRecord();
        }

        private bool outputReservation(XmlNode x, XmlNamespaceManager xnm)
        {
            // A booking without BookingId is logged and skipped, and it does not count as
            // received.
            string id = value(x, "@BookingId", xnm);
            if (id == "")
            {
                g.WriteLog("cm-get::RESONLINE Error extracting ID", -31, false);
                return false;
            }
            string status = value(x, "@Status", xnm);
            // GetNextID gives the local number that names the file; the channel's id goes to
            // openBooking separately.
            string ID = g.GetNextID();
            string fileName = webService.folder + "\\booking-" + ID + ".txt";
            // "Cancelled" maps to cancel and "Modified" to modify; any other status, empty
            // included, is treated as new.
            TextWriter tw = webService.openBooking(ID, id, Library.WebServiceNew.XmlFile, status == "Cancelled" ? "cancel" : status == "Modified" ? "modify" : "new");
            // When openBooking yields no writer, the booking is not counted.
            if (tw == null) return false;
            tw.WriteLine("booking source=" + value(x, "@Channel", xnm));
            tw.WriteLine("first name=" + value(x, "a:Guest/@FirstName", xnm));
            tw.WriteLine("surname=" + value(x, "a:Guest/@LastName", xnm));
            tw.WriteLine("total=" + value(x, "a:Total", xnm));
            tw.WriteLine("address 1=" + value(x, "a:Guest/@Address", xnm));
            tw.WriteLine("suburb=" + value(x, "a:Guest/@Suburb", xnm));
            tw.WriteLine("state=" + value(x, "a:Guest/@State", xnm));
            tw.WriteLine("postcode=" + value(x, "a:Guest/@PostCode", xnm));
            tw.WriteLine("home phone #=" + value(x, "a:Guest/@Phone", xnm));
            tw.WriteLine("email=" + value(x, "a:Guest/@Email", xnm));

            // Each Room becomes its own [room type] section, with one "rate amount
            // <Date>=<Amount>" line per Rate child.
            foreach (XmlNode room in x.SelectNodes("a:Room", xnm))
            {
                tw.WriteLine("[room type]");
                tw.WriteLine("arrive=" + value(room, "@CheckIn", xnm));
                tw.WriteLine("depart=" + value(room, "@CheckOut", xnm));
                tw.WriteLine("room type=" + value(room, "@RoomId", xnm));
                tw.WriteLine("room count=" + value(room, "@Quantity", xnm));
                tw.WriteLine("adults=" + value(room, "@Adults", xnm));
                tw.WriteLine("children=" + value(room, "@Children", xnm));
                tw.WriteLine("rate code=" + value(room, "@RatePackageId", xnm));
                foreach (XmlNode rate in room.SelectNodes("a:Rate", xnm))
                    tw.WriteLine("rate amount " + value(rate, "@Date", xnm) + "=" + value(rate, "@Amount", xnm));
            }

            webService.writeNotes(tw, value(x, "a:Comments", xnm));
            g.XMLgetValue(x, "a:Payment/@CardType", tw, "payment method", xnm);
            string card = value(x, "a:Payment/a:CardNumber", xnm);
            // The card number line is written only when present, and then only through g.encode.
            if (card != "") tw.WriteLine("card #=" + g.encode(card));
            g.XMLgetValue(x, "a:Payment/@ExpiryDate", tw, "card expiry date", xnm);
            g.XMLgetValue(x, "a:Payment/@CardHolder", tw, "cardholder name", xnm);

            // The [end] marker and three blank lines separate the fields from the raw booking XML,
            // which is passed through encodeCreditCardInfo first.
            tw.WriteLine("[end]");
            tw.WriteLine();
            tw.WriteLine();
            tw.WriteLine();
            tw.WriteLine(g.encodeCreditCardInfo(x.OuterXml));
            tw.Close();
            // The upload comes after Close, so the file is complete when sent.
            g.UploadFile(fileName);
            return true;
        }

        /// <summary>
        /// A missing node gives "", so an absent field still writes its key with an empty value,
        /// such as "email=".
        /// </summary>
        private static string value(XmlNode x, string path, XmlNamespaceManager xnm)
        {
            XmlNode n = x.SelectSingleNode(path, xnm);
            return n == null ? "" : n.InnerText;
        }

        private static string envelope(string[] cred, string body)
        {
            // The credentials are escaped with SecurityElement.Escape, so characters such as & or
            // < in them become entities instead of breaking the header XML.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                "<soap:Header><Credential xmlns=\"" + nameSpace + "\"><Username>" + System.Security.SecurityElement.Escape(cred[0]) + "</Username>" +
                "<Password>" + System.Security.SecurityElement.Escape(cred[1]) + "</Password></Credential></soap:Header>" +
                "<soap:Body>" + body + "</soap:Body></soap:Envelope>";
        }
    }
}
