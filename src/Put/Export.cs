/*
 * An availability export as the newer Put classes read it (the format Levart.send reads): for each
 * room type its day ranges with counts, where a range that follows the previous one with the same
 * count is joined to it, as Levart.send does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using webServices;

namespace Put
{
    class Export
    {
        public class roomTypes
        {
            public string InvCode;
            public List<availability> avail = new List<availability>();
        }

        public class availability
        {
            public DateTime StartDate;
            public DateTime FinishDate;
            public int Count;
        }

        /// <summary>
        /// Opens and reads the export for STAAH and RESONLINE. A file that cannot be opened or read
        /// is logged and reported with g.writeInfile, and gives null.
        /// </summary>
        public static List<roomTypes> Read(string availabilityfile)
        {
            StreamReader fIn;
            try
            {
                fIn = new StreamReader(availabilityfile);
            }
            catch
            {
                g.WriteLog("Error opening file " + availabilityfile);
                g.writeInfile("error", "Error opening file " + availabilityfile);
                return null;
            }

            try
            {
                return Read(fIn);
            }
            catch (FormatException e)
            {
                g.WriteLog(e.Message, -25, false);
                g.writeInfile("error", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads the export to its end and closes it, also when a date or a count that does not
        /// parse throws a FormatException (a date's message names it).
        /// </summary>
        public static List<roomTypes> Read(StreamReader fIn)
        {
            List<roomTypes> rooms = new List<roomTypes>();
            roomTypes room = null;
            availability range = null;

            using (fIn)
            while (!fIn.EndOfStream)
            {
                string[] p = fIn.ReadLine().Split(',');
                for (int i = 0; i <= p.GetUpperBound(0); i++)
                {
                    string[] q = p[i].Split('=');
                    if (q.GetUpperBound(0) > 0)
                        q[1] = q[1].Trim(new char[] { '\"', ' ' });
                    switch (q[0])
                    {
                        case "RoomTypeID":
                            room = new roomTypes();
                            room.InvCode = q[1];
                            rooms.Add(room);
                            break;

                        case "FromDate":
                        case "Date":
                            range = new availability();
                            room.avail.Add(range);
                            if (!DateTime.TryParse(q[1], out range.StartDate))
                                throw new FormatException("PUT::Bad input Date: " + q[1]);
                            if (q[0] == "Date") range.FinishDate = range.StartDate;
                            break;

                        case "ToDate":
                            if (!DateTime.TryParse(q[1], out range.FinishDate))
                                throw new FormatException("PUT::Bad input Date: " + q[1]);
                            break;

                        case "Count":
                            range.Count = Convert.ToInt32(q[1]);
                            // A range that follows the previous one with the same count extends it.
                            int last = room.avail.Count - 1;
                            if (last > 0 && room.avail[last - 1].Count == range.Count && room.avail[last - 1].FinishDate.AddDays(1) == range.StartDate)
                            {
                                room.avail[last - 1].FinishDate = range.FinishDate;
                                room.avail.RemoveAt(last);
                                range = room.avail[last - 1];
                            }
                            break;
                    }
                }
            }
            return rooms;
        }
    }
}
