/*
 * One room's pending rates for an upload: a list of Days entries, each a day range with its rate,
 * single, extra adult and extra child rates and minimum stay.
 */
using System.Collections.Generic;

namespace cm_rate
{
    public class Rooms
    {
        public List<Days> days = new List<Days>();
    }

    public class Days
    {
        public string start_date;
        public string finish_date;
        public double rate;
        public double single;
        public double extraadult;
        public double extrachild;
        public int minstay;

        public Days(string day, double rate, double single, double extraadult, double extrachild, int minstay)
        {
            this.start_date = day;
            this.finish_date = day;
            this.rate = rate;
            this.single = single;
            this.extraadult = extraadult;
            this.extrachild = extrachild;
            this.minstay = minstay;
        }
    }
}
