/*
 * Sends one room's rates as an OTA rate-amount notification inside a THS_RateAmountNotifRQ wrapper
 * that carries the user name and decoded password in an Authentication block. One Rate per day
 * range carries the after-tax amount, the request goes to a fixed endpoint in rate mode, and a
 * null reply returns 1 while anything else returns 0.
 */
using System;
using System.Collections.Generic;

namespace cm_rate
{
    class STAAH_rate
    {
        internal static int Send(Rooms rooms, string room, Dictionary<string, string> d)
        {
            {

                string mypass = Common.CM_G.decode(d["getpw"]);
                // The TimeStamp attribute is taken from the local clock when the body is built.
                string requestXml = "<THS_RateAmountNotifRQ>" +
                    "   <Authentication>" +
                    "       <Username>" + System.Security.SecurityElement.Escape(d["getid"]) + "</Username>" +
                    "       <Password>" + System.Security.SecurityElement.Escape(mypass) + "</Password>" +
                    "   </Authentication>" +
                    "   <OTA_HotelRateAmountNotifRQ xmlns=\"https://www.opentravel.org/OTA/2003/05\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"  " +
                                                   "xsi:schemaLocation=\"https://www.opentravel.org/OTA/2003/05/OTA_HotelRateAmountNotifRQ.xsd\" TimeStamp=\"" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")+ "\" Target=\"Production\" Version=\"1.000\">" +
                    "       <RateAmountMessages HotelCode=\"" + System.Security.SecurityElement.Escape(d["hotel"]) + "\">" +
                    "           <RateAmountMessage>" +
                    "               <StatusApplicationControl InvCodeApplication=\"InvCode\" InvTypeCode=\"" + System.Security.SecurityElement.Escape(room) + "\" RatePlanCode=\"\" />" +
                    "               <Rates>";

               // Day ranges are written in list order and never merged, so two ranges produce two
               // Rate elements even when they touch.
               foreach(Days oD in rooms.days)
                    {
                    requestXml = requestXml+"<Rate Start=\"" + oD.start_date + "\" End=\"" + oD.finish_date + "\" >" +
                    "      <BaseByGuestAmt AmountAfterTax=\"" + oD.rate.ToString() + "\"  ></BaseByGuestAmt>" +
                      "</Rate>";
                    } 


               requestXml += "             </Rates>" +
                    "           </RateAmountMessage>" +
                    "       </RateAmountMessages>" +
                    "     </OTA_HotelRateAmountNotifRQ>" +
                    "</THS_RateAmountNotifRQ>";

                // d must hold getid, getpw, hotel and cm; a missing key throws to the caller
                // instead of returning 1.
                System.Xml.XmlDocument returnXml = Library.WebServiceNew.Request(requestXml, d["getid"], d["getpw"], d.ContainsKey("rateep") ? d["rateep"] : "https://secure.staah.net/common-cgi/valrovan/Rate.pl", "rate", d["cm"].ToUpper());

                if (returnXml == null)
                    return 1;

                return 0;


            }

        }
    }

}
