/*
 * Sends one room's rates as an OTA rate-amount notification inside a SOAP envelope whose
 * WS-Security header carries the login id and decoded password as plain text. Each day range
 * becomes one Rate that applies to all seven weekdays in AUD, with the after-tax amount taken from
 * rate. The reply from Library.WebServiceNew.Request is judged only on being null, which returns
 * 1; anything else returns 0.
 */
using System;
using System.Collections.Generic;


namespace cm_rate
{
    partial class Siteminder
    {
        internal static int Send(Rooms rooms, string room, Dictionary<string, string> d)
        {
            




                string mypass = Common.CM_G.decode(d["getpw"]);

            string requestXml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"> <soap:Header> <wsse:Security soap:mustUnderstand=\"1\" xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\"> <wsse:UsernameToken> <wsse:Username>" + System.Security.SecurityElement.Escape(d["getid"]) + "</wsse:Username>  <wsse:Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText\">" + System.Security.SecurityElement.Escape(mypass) + "</wsse:Password> </wsse:UsernameToken> </wsse:Security> </soap:Header> <soap:Body> ";
            // EchoToken joins the upload token and the room, so token 123456 and room DBL give
            // 123456-DBL.
            requestXml = requestXml + "<OTA_HotelRateAmountNotifRQ xmlns=\"http://www.opentravel.org/OTA/2003/05\" EchoToken=\"" + Upload_rates.token + "-" + room + "\" Version=\"1.0\" TimeStamp=\"2005-08-01T09:30:47-05:00\">";

            requestXml = requestXml + @"     <POS> 
       <Source> 
         <RequestorID Type=""22"" ID=""REQUESTOR_ID_PLACEHOLDER"" > 
          </RequestorID> 
       </Source> 
     </POS> 
";

            // The hotel code comes from d["hotel"], while the login uses d["getid"], so d must
            // hold both along with getpw, putep and cm.
            requestXml = requestXml + "<RateAmountMessages HotelCode=\"" + d["hotel"] + "\">";
            requestXml = requestXml + "<RateAmountMessage> \n<StatusApplicationControl  InvTypeCode=\"" + room + "\" /> \n<Rates> \n";

            for( int i=0;i<rooms.days.Count;i++)
            {
                requestXml = requestXml+"<Rate Start=\"" + rooms.days[i].start_date + "\" End=\"" + rooms.days[i].finish_date + "\" Mon=\"1\" Tue=\"1\" Weds=\"1\" Thur=\"1\" Fri=\"1\" Sat=\"1\" Sun=\"1\" CurrencyCode=\"AUD\"> \n    <BaseByGuestAmts> \n        <BaseByGuestAmt AmountAfterTax=\"" + rooms.days[i].rate.ToString() + "\" >         </BaseByGuestAmt> \n    </BaseByGuestAmts> \n </Rate> \n";

            }

            requestXml += "</Rates> \n</RateAmountMessage> \n";

            requestXml += "</RateAmountMessages></OTA_HotelRateAmountNotifRQ></soap:Body></soap:Envelope>";

            System.Xml.XmlDocument returnXml = Library.WebServiceNew.Request(requestXml, d["getid"], mypass, d["putep"], "put", d["cm"].ToUpper());

            if ( returnXml==null)
                return 1;

            return 0;


        }

        /// <summary>
        /// For a name containing cm-put-654321 this returns 654321. Without the prefix, or with
        /// fewer than six characters after it, it returns 000000.
        /// </summary>
        private  static string GetToken(string filename)
        {
            int pos = filename.IndexOf("cm-put-");
            if (pos == -1)
                return "000000";

            pos += ("cm-put-").Length;
            int length = 6;

            if (filename.Length < pos + length)
                return "000000";

            return filename.Substring(pos, 6);


        }
    }
}
