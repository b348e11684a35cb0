/*
 * Loads one pipe-delimited rate file into the rates table of cm.sqlite and then archives the file.
 * Each line not starting with // is split into key=value pairs, defaults are filled for optional
 * keys, and the row is written with replace into under the file's token and uploaded=0, all inside
 * one transaction. Afterwards rows for past days and stale rows that were never uploaded are
 * deleted, the database is closed and the file is moved into an archive subfolder. initDB brings
 * the table schema up to version 4 before any of this.
 */
using Common;
using Library;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace cm_rate
{
    class SaveToDB
    {
        public static void Save(string Filename)
        {
            ValrovanDB db = initDB();
            StreamReader sr = new StreamReader(File.Open(Filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            string line = "";
            // The token is the six characters after cm-rates- in the path.
            string token = GetToken( Filename);

            CM_G.WriteLog("Token=" + token);
            // VACUUM runs before BeginTransaction because SQLite does not allow VACUUM inside a
            // transaction.
            db.ExecNonQuery("VACUUM");
            db.BeginTransaction();
            try
            {
                while ((!sr.EndOfStream))
                {
                    line = sr.ReadLine();
                    if (!line.StartsWith("//"))
                    {
                        // A line like cm=1|type=DBL|rate=120 splits on pipes, then each part on
                        // '='. An empty value becomes "0", and a part without exactly one '=' is
                        // logged and dropped.
                        string[] cmds = line.Split('|');
                        Dictionary<string, string> values = new Dictionary<string, string>();
                        foreach (string s in cmds)
                        {
                            if (s != "")
                            {
                                string[] cmd = s.Split('=');
                                if (cmd.Length == 2)
                                {
                                    // A key repeated within one line makes Add throw, which ends
                                    // the loop in the catch below before Commit.
                                    if (cmd[1]=="")
                                        values.Add(cmd[0], "0");
                                    else // we make rates zero if they are not specifiec.
                                        values.Add(cmd[0], cmd[1]);
                                }
                                else
                                    CM_G.WriteLog("SaveToDB.Save Cannot process command " + s +" from file " + Filename,-100);
                            }
                        }

                        if (!values.ContainsKey("cm") ||
                            !values.ContainsKey("type") ||
                            !values.ContainsKey("date") ||
                            !values.ContainsKey("rate") || 
                            (!values.ContainsKey("rate plan")  && !values.ContainsKey("type")))
                        {
                            CM_G.WriteLog("SaveToDB.Save Cannot process line " + line + " from file " + Filename, -100);
                            continue;
                        }


                        // When rate plan is absent, type's value is copied into it.
                        if (!values.ContainsKey("rate plan"))
                            values.Add("rate plan", values["type"]);

                        // Optional fields get their defaults here: min stay becomes 1, and single
                        // and the extra rates become 0.
                        if (!values.ContainsKey("min stay"))
                            values.Add("min stay", "1");

                        if (!values.ContainsKey("single"))
                            values.Add("single", "0");

                        if (!values.ContainsKey("extra adult"))
                            values.Add("extra adult", "0");

                        if (!values.ContainsKey("extra child"))
                            values.Add("extra child", "0");

                        // Every value goes through Quote. replace into on the key cm, room, day
                        // overwrites an existing row for that room and day, resetting uploaded to
                        // 0 and, through its default, changedate.
                        string insQuery = "replace into rates(token,cm,room,day,rate_plan,rate,single,extra_adult,extra_child,min_stay,uploaded) values(" + Quote(token) + "," + Quote(values["cm"]) + "," + Quote(values["type"]) + "," + Quote(values["date"]) + "," + Quote(values["rate plan"]) + "," + Quote(values["rate"]) + "," + Quote(values["single"]) + "," + Quote(values["extra adult"]) + "," + Quote(values["extra child"]) + "," + Quote(values["min stay"]) + ",0)";
                        db.ExecNonQuery(insQuery);
                    }
                }
                 db.Commit();

            }
            catch (Exception e)
            {
                CM_G.WriteLog("Error parsing file " + e.Message);
                // Closing the connection rolls the transaction back; the file stays for the next
                // pass.
                sr.Close();
                db.Close();
                return;
            }

            sr.Close();

            // The comparison is textual, so it follows date order only when day holds yyyy-MM-dd
            // text; anything before today is removed.
            int numRecs = db.ExecNonQuery("delete from rates where day < '" + DateTime.Today.ToString("yyyy-MM-dd") + "'");
            if (numRecs > 0)
                CM_G.WriteLog(numRecs.ToString() + " old records deleted");

            // Today minus 24 hours, formatted as a date, is yesterday, so rows not yet uploaded
            // that changed before yesterday are dropped.
            numRecs = db.ExecNonQuery("delete from rates where uploaded=0 and changedate < '" + DateTime.Today.AddHours(-24).ToString("yyyy-MM-dd") + "'");
            if (numRecs > 0)
                CM_G.WriteLog(numRecs.ToString() + " old not uploaded records deleted");



            db.Close();

            // The file is archived once loaded, replacing any archived file of the same name.
            FileInfo fInfo = new FileInfo(Filename);
            string fName = fInfo.Name;
            string dirName = fInfo.DirectoryName;
            if (!Directory.Exists(dirName + "\\archive"))
                Directory.CreateDirectory(dirName + "\\archive");
            if (File.Exists(dirName + "\\archive\\" + fName))
                File.Delete(dirName + "\\archive\\" + fName);
            fInfo.MoveTo(dirName + "\\archive\\" + fName);



        }

        /// <summary>
        /// Doubles single quotes and wraps the value in them, so it's becomes 'it''s', and null
        /// becomes ''.
        /// </summary>
        private static string Quote(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// For a path ending in cm-rates-123456.txt this returns 123456. Without the prefix, or
        /// with fewer than six characters after it, it returns 000000.
        /// </summary>
        private static string GetToken(string filename)
        {
            int pos = filename.IndexOf("cm-rates-");
            if (pos == -1)
                return "000000";

            // cm-rates- is 9 characters 

            pos += ("cm-rates-").Length;
            int length = 6;

            if (filename.Length < pos + length)
                return "000000";

            return filename.Substring(pos, 6);


        }

        /// <summary>
        /// Each block upgrades the schema by one step and bumps Version, so a database at version 1
        /// runs all three steps in order and one at version 4 runs none.
        /// </summary>
        private static ValrovanDB initDB()
        {

            ValrovanDB db = new ValrovanDB("cm.sqlite", "rates");
            if (db.Version == 1)
            {
                db.ExecNonQuery("CREATE TABLE rates(cm TEXT, day TEXT, room TEXT, rate INTEGER, rate_plan TEXT, uploaded INTEGER, old_rate INTEGER DEFAULT 0, token TEXT, changedate TEXT DEFAULT CURRENT_TIMESTAMP, PRIMARY KEY(cm,room,day));");
                db.Version = 2;
            }
            if (db.Version == 2)
            {
                db.ExecNonQuery("ALTER TABLE rates ADD min_stay INTEGER DEFAULT 1;");
                db.Version = 3;

            }
            if (db.Version == 3)
            {
                db.ExecNonQuery("ALTER TABLE rates ADD single INTEGER INTEGER DEFAULT 0;");
                db.ExecNonQuery("ALTER TABLE rates ADD extra_adult INTEGER INTEGER DEFAULT 0;");
                db.ExecNonQuery("ALTER TABLE rates ADD extra_child INTEGER INTEGER DEFAULT 0;");
                db.Version = 4;

            }
            return db;

        }



    }

}
