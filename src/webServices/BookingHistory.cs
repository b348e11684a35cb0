/*
 * Remembers the bookings already written, one line per key in data\booking-history.txt under the
 * work folder, so later runs can tell a booking they have seen before.
 */
using System.Collections.Generic;
using System.IO;
using webServices;

namespace WebServices
{
    public class BookingHistory
    {
        private string fileName = g.filepath + @"data\booking-history.txt";

        public void Write(string key, Dictionary<string, string> fields)
        {
            string line = key;
            foreach (KeyValuePair<string, string> field in fields)
                line += "|" + field.Key + "=" + field.Value;
            File.AppendAllText(fileName, line + "\r\n");
        }

        public bool Exists(string key)
        {
            if (!File.Exists(fileName)) return false;
            foreach (string line in File.ReadAllLines(fileName))
                if (line.Split('|')[0] == key) return true;
            return false;
        }
    }
}
