/*
 * Builds an OTA rate-amount notification for one room, with one Rate element per day range
 * carrying the after-tax amount, and sends it through Library.WebServiceNew.Request using the
 * password decoded from d["getpw"]. A null reply is the only failure signal checked and returns 1;
 * anything else returns 0.
 */
using System;
using System.Collections.Generic;

namespace cm_rate
{
    class Levart_rate
    {
        internal static int Send(Rooms rooms, string room, Dictionary<string, string> d)
        {



            string mypass = Common.CM_G.decode(d["getpw"]);

            string requestXml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
            requestXml += "<OTA_HotelRateAmountNotifRQ xmlns=\"http://www.opentravel.org/OTA/2003/05\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.opentravel.org/OTA/2003/05 https://secure.levartdistributionsystems.com.au/html/schema/OTA/2015B/OTA_HotelRateAmountNotifRQ.xsd\" Version=\"1.0\" > ";


            // The hotel code and hotel name attributes both take d["getid"], the same value passed
            // below as the login id.
            requestXml = requestXml + "<RateAmountMessages  HotelCode=\"" + d["getid"] + "\" HotelName= \"" + d["getid"] + "\" > ";
            requestXml = requestXml + "<RateAmountMessage> \n<StatusApplicationControl  InvTypeCode=\"" + room + "\" /> \n<Rates> \n";

            for( int i=0;i<rooms.days.Count;i++)
            {
                requestXml = requestXml+"<Rate Start=\"" + rooms.days[i].start_date + "\" End=\"" + rooms.days[i].finish_date + "\" > \n    <BaseByGuestAmts> \n        <BaseByGuestAmt AmountAfterTax=\"" + rooms.days[i].rate.ToString() + "\" >         </BaseByGuestAmt> \n    </BaseByGuestAmts> \n </Rate> \n";

            }

            requestXml += "</Rates> \n</RateAmountMessage> \n";

            requestXml += "</RateAmountMessages></OTA_HotelRateAmountNotifRQ>";

            // d must contain getid, getpw, putep and cm; a missing key throws to the caller rather
            // than returning 1.
            System.Xml.XmlDocument returnXml = Library.WebServiceNew.Request(requestXml, d["getid"], mypass, d["putep"], "put", d["cm"].ToUpper());

            if ( returnXml==null)
                return 1;

            return 0;


        }
    }
}
