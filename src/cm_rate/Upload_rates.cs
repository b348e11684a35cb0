/*
 * Uploads the pending rows (uploaded=0) of the rates table in cm.sqlite. For every cm and room the
 * rows, ordered by day, become day ranges (consecutive days with the same rate, single, extra adult,
 * extra child and min stay make one range) that go to the Send of the channel named by that cm's
 * cm.ini section. Only a send that returned 0 marks the room's rows uploaded; the others stay
 * pending for the next run. token holds the rows' file token while they are sent.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using Common;
using Library;

namespace cm_rate
{
    class Upload_rates
    {
        public static string token = "000000";

        /// <summary>
        /// The rate sender of each channel, by the cm value of its cm.ini section.
        /// </summary>
        static readonly Dictionary<string, Func<Rooms, string, Dictionary<string, string>, int>> senders =
            new Dictionary<string, Func<Rooms, string, Dictionary<string, string>, int>>
            {
                { "SITEMINDER", Siteminder.Send },
                { "LEVART", Levart_rate.Send },
                { "STAAH", STAAH_rate.Send },
                { "UPDATE247", Update247_rate.Send },
                { "SU", SU.SU.Rate_Send },
            };

        public static void Upload()
        {
            ValrovanDB db = new ValrovanDB("cm.sqlite", "rates");

            List<string> cms = new List<string>();
            SQLiteDataReader reader = db.ExecQuery("select distinct cm from rates where uploaded=0 order by cm");
            while (reader.Read())
                cms.Add(reader["cm"].ToString());
            reader.Close();

            foreach (string cm in cms)
            {
                // cm=1 in a rate file is the first section of cm.ini.
                int cmNumber;
                if (!int.TryParse(cm, out cmNumber) || webServices.g.cmIni == null || cmNumber < 1 || cmNumber > webServices.g.cmIni.Count)
                {
                    CM_G.WriteLog("Upload_rates: no cm.ini section for cm " + cm, -21);
                    continue;
                }
                Dictionary<string, string> d = webServices.g.cmIni[cmNumber - 1];
                string channel = d.ContainsKey("cm") ? d["cm"].ToUpper() : "";
                if (!senders.ContainsKey(channel))
                {
                    CM_G.WriteLog("Upload_rates: cm " + cm + " " + channel.ToLower() + " not supported", -21);
                    continue;
                }

                List<string> roomList = new List<string>();
                reader = db.ExecQuery("select distinct room from rates where uploaded=0 and cm=@cm order by room", new SQLiteParameter("@cm", cm));
                while (reader.Read())
                    roomList.Add(reader["room"].ToString());
                reader.Close();

                foreach (string room in roomList)
                {
                    Rooms rooms = new Rooms();
                    Days last = null;
                    reader = db.ExecQuery("select day, rate, single, extra_adult, extra_child, min_stay, token from rates where uploaded=0 and cm=@cm and room=@room order by day",
                        new SQLiteParameter("@cm", cm), new SQLiteParameter("@room", room));
                    while (reader.Read())
                    {
                        string day = DateTime.Parse(reader["day"].ToString()).ToString("yyyy-MM-dd");
                        double rate = Convert.ToDouble(reader["rate"], CultureInfo.InvariantCulture);
                        double single = Convert.ToDouble(reader["single"], CultureInfo.InvariantCulture);
                        double extraadult = Convert.ToDouble(reader["extra_adult"], CultureInfo.InvariantCulture);
                        double extrachild = Convert.ToDouble(reader["extra_child"], CultureInfo.InvariantCulture);
                        int minstay = Convert.ToInt32(reader["min_stay"], CultureInfo.InvariantCulture);
                        token = reader["token"].ToString();

                        // The day after the last range with equal values extends it; any other day
                        // starts a new range.
                        if (last != null &&
                            DateTime.Parse(last.finish_date).AddDays(1).ToString("yyyy-MM-dd") == day &&
                            last.rate == rate && last.single == single && last.extraadult == extraadult &&
                            last.extrachild == extrachild && last.minstay == minstay)
                            last.finish_date = day;
                        else
                        {
                            last = new Days(day, rate, single, extraadult, extrachild, minstay);
                            rooms.days.Add(last);
                        }
                    }
                    reader.Close();

                    CM_G.WriteLog("Upload_rates: cm " + cm + " " + channel + " room " + room + " sending " + rooms.days.Count.ToString() + " ranges, token " + token);
                    if (senders[channel](rooms, room, d) == 0)
                    {
                        int n = db.ExecNonQuery("update rates set uploaded=1 where uploaded=0 and cm=@cm and room=@room",
                            new SQLiteParameter("@cm", cm), new SQLiteParameter("@room", room));
                        CM_G.WriteLog("Upload_rates: cm " + cm + " room " + room + " " + n.ToString() + " rates uploaded");
                    }
                    else
                        CM_G.WriteLog("Upload_rates: cm " + cm + " room " + room + " not uploaded, kept for the next run");
                }
            }

            db.Close();
        }
    }
}
