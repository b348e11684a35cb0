/*
 * Rooms carries a resync flag kept as text and a list of Days entries, each giving the
 * availability and token for a single date, since its constructor sets the start and finish to the
 * same day.
 */
using System.Collections.Generic;

namespace Library
{
    public class Rooms
    {
        public string resync = "false";
        public List<Days> days = new List<Days>();

        public Rooms(string resync)
        {
            this.resync = resync;
        }
    }

    public class Days
    {
        public string start_date;
        public string finish_date;
        public int availability;
        public string token;

        public Days(string day, int availability, string token)
        {
            this.start_date = day;
            this.finish_date = day;
            this.availability = availability;
            this.token = token;
        }
    }

}
