/*
 * Example: makes the calls that no program makes, through the same code as the programs, and prints
 * what came back. It writes valrovanPost.print's templates (under c:\valrovan\sql\ of the folder it
 * runs in), then takes each section of cm.ini in path= by its cm: VALROVAN24 stores the refresh
 * token for the invite code (AuthSetup) and pushes one room's availability (Put_Send); SU pushes one
 * room's availability (SU.SU.Put_Send); USEROSS, USEROSS1 and UPDATE247 write channels.csv
 * (getStatic) and the room-code file room-codes-<cm>.txt (getRoomCodes) into the work folder.
 *     MONO_IOMAP=all mono example.exe path=<work folder> invite=<invite code> room=<room id>
 */
using System;
using System.Collections.Generic;
using System.IO;
using webServices;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            string path = g.getExecutablePath();
            string invite = "";
            string room = "101";
            foreach (string arg in args)
            {
                string[] data = arg.Split('=');
                if (data[0] == "path") path = data[1];
                else if (data[0] == "invite") invite = data[1];
                else if (data[0] == "room") room = data[1];
            }
            if (!path.EndsWith(@"\")) path += @"\";
            webService.new_init(path);
            webService.process = "example";
            webService.init("example.txt", g.getVersion(), "cm-config.xml");

            Directory.CreateDirectory("c:/valrovan/sql");
            Library.valrovanPost poster = new Library.valrovanPost();
            poster.add("record_type", "booking_log");
            poster.add("action", "log");
            poster.add("hotel", "text");
            poster.add("arrive", "date");
            Console.WriteLine("valrovanPost.print returned " + poster.print() + ": " + Path.GetFullPath("c:/valrovan/sql/booking_log.sql"));

            Library.Rooms rooms = new Library.Rooms("false");
            for (int i = 30; i < 33; i++)
                rooms.days.Add(new Library.Days(DateTime.Today.AddDays(i).ToString("yyyy-MM-dd"), 5 - i % 2, "example"));

            for (g.currentCM = 0; g.cmIni != null && g.currentCM < g.cmIni.Count; g.currentCM++)
            {
                Dictionary<string, string> d = g.cmIni[g.currentCM];
                string cm = d["cm"].ToUpper();
                webService.Source = cm;
                if (cm == "VALROVAN24")
                {
                    valrovan24.Valrovan24 v24 = new valrovan24.Valrovan24();
                    Console.WriteLine("Valrovan24.AuthSetup returned " + v24.AuthSetup(invite, "get"));
                    Console.WriteLine("Valrovan24.Put_Send returned " + v24.Put_Send(rooms, room, d));
                }
                else if (cm == "SU")
                    Console.WriteLine("SU.Put_Send returned " + SU.SU.Put_Send(rooms, room, d));
                else if (cm == "USEROSS" || cm == "USEROSS1" || cm == "UPDATE247")
                {
                    string codes = path + "room-codes-" + cm.ToLower() + ".txt";
                    if (cm == "USEROSS") { UseROSS.UseROSS u = new UseROSS.UseROSS(); u.getStatic(); u.getRoomCodes(codes); }
                    else if (cm == "USEROSS1") { UseROSS1.UseROSS1 u = new UseROSS1.UseROSS1(); u.getStatic(); u.getRoomCodes(codes); }
                    else { Update247.Update247 u = new Update247.Update247(); u.getStatic(); u.getRoomCodes(codes); }
                    Console.WriteLine(cm + " channels.csv:\n" + (File.Exists(path + "channels.csv") ? File.ReadAllText(path + "channels.csv") : "(none)"));
                    Console.WriteLine(cm + " room codes:\n" + (File.Exists(codes) ? File.ReadAllText(codes) : "(none)"));
                    File.Delete(path + "channels.csv");
                }
                else
                    Console.WriteLine("cm " + cm + " has no example call");
            }
        }
    }
}
