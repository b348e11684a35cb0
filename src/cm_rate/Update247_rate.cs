/*
 * Sends one room's rates and minimum stays as a setrate XML document, with a usertoken block
 * holding the PMS credentials and hotel id and one rate element per day range. The reply from
 * set_rate.php under d["getep"] is deserialized into response. A null reply is logged with code
 * -17 and a failed status with -19, both returning 1; otherwise success is logged and 0 is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;


namespace cm_rate
{
    class Update247_rate
    {
        internal static int Send(Rooms rooms, string room, Dictionary<string, string> d)
        {
            {


                string requestXml =
                    "<setrate> \n" +
                    "   <usertoken> \n" +
                    "      <pmsid>PMS_ID_PLACEHOLDER</pmsid> \n" +
                    "      <pmspassword>PMS_PASSWORD_PLACEHOLDER</pmspassword> \n" +
                    "\t\t<hotelid>" + d["hotel"] + "</hotelid>               \n" +
                    "   </usertoken>";

                Common.CM_G.WriteLog("UPDATE247: sending roomid [" + room + "], records=" + rooms.days.Count.ToString());

                for (int i = 0; i < rooms.days.Count; i++)
                {
                    requestXml = requestXml + "<rate> \n<roomtypeid>" + room + "</roomtypeid>                 \n";
                    requestXml = requestXml + "<ratedate>" + rooms.days[i].start_date + "</ratedate>    \n";
                    // rateenddate is added only when finish_date differs from start_date, so a
                    // single-day range sends ratedate alone.
                    if (rooms.days[i].start_date.CompareTo(rooms.days[i].finish_date) != 0)
                        requestXml = requestXml + "<rateenddate>" + rooms.days[i].finish_date + "</rateenddate>    \n";
                    requestXml = requestXml + "<roomrate>" + rooms.days[i].rate.ToString() + "</roomrate>  \n" +
                                        "<minimumnightstay>" + rooms.days[i].minstay.ToString() + "</minimumnightstay>        \n" +
                                        "</rate> \n";


                }

                requestXml += "</setrate>";


                // The endpoint is d["getep"] with set_rate.php appended directly, so getep must
                // already end with a separator.
                XmlDocument replyXml = Library.WebServiceNew.Request(requestXml, d["getid"], d["getpw"], d["getep"] + "set_rate.php", "rate", d["cm"].ToUpper());
                if (replyXml == null)
                {
                    Common.CM_G.WriteLog("UPDATE247 Error setting rates " + room, -17);
                    return 1;
                }
                XmlSerializer x = null;
                XmlReader reader = null;
                x = new XmlSerializer(typeof(response));
                // The reply is read again from its OuterXml so that XmlSerializer can bind it to
                // response by element name.
                reader = XmlReader.Create(new StringReader(replyXml.OuterXml));
                response resp = (response)x.Deserialize(reader);
                if (resp.status == "failed")
                {
                    // Only the first description entry's error is written to the log.
                    Common.CM_G.WriteLog("UPDATE247 remote server reports error: " + resp.description[0].error + " room " + room, -19);
                    return 1;
                }

                Common.CM_G.WriteLog("UPDATE247 successfully uploaded rates " + room);
                return 0;

            }
        }
    }
}
