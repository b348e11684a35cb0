/*
 * Runs example.exe and the put program, each inside a Work folder whose cm.ini is built from the
 * section strings below. The tests check the printed output, the files written, and what the local
 * endpoints received or kept, read through Received and Kept. Portal is appended to most sections
 * so that error reports and uploads go to the local portal. The token tests delete the token file
 * before and after running, so no run sees a token left behind by another test.
 */
using System;
using System.IO;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The calls no program makes, through the example program (L2-L4), and error reports reaching
    /// the portal (L5).
    /// </summary>
    public class ExampleTests
    {
        /// <summary>
        /// These lines have no section header of their own, so when appended after a section string
        /// they belong to that section.
        /// </summary>
        const string Portal = "portal=http://localhost:3000/portal/service.php\nportalfile=http://localhost:3000/portal/file_upload.php\n";
        const string Valrovan24 = "[cm1]\ncm=VALROVAN24\nhotel=2400\ngetep=http://localhost:3000/api/v2/\n" + Portal;
        /// <summary>
        /// Lives in the program folder and is shared by the AuthSetup and Put_Send tests, which is
        /// why each of them deletes it in finally.
        /// </summary>
        static readonly string TokenFile = Path.Combine(Repo.Bin, "valrovan24-tokens.json");

        /// <summary>
        /// Puts the work folder argument first, so Example(work, "room=77") runs example.exe with
        /// {work.Arg, "room=77"}.
        /// </summary>
        static string Example(Work work, params string[] args)
        {
            string[] all = new string[args.Length + 1];
            all[0] = work.Arg;
            args.CopyTo(all, 1);
            return Repo.Run("example.exe", all);
        }

        [Fact]
        public void L2_PrintWritesItsTemplates()
        {
            // Deleted first, so the read below sees only the template that this run writes.
            string sql = Path.Combine(Repo.Bin, "c:", "valrovan", "sql", "booking_log.sql");
            File.Delete(sql);
            using (Work work = new Work(null))
            {
                Example(work);
                string text = File.ReadAllText(sql);
                Assert.Contains("CREATE TABLE IF NOT EXISTS  `booking_log`(", text);
                Assert.Contains("`hotel` varchar(32) NOT NULL,", text);
                Assert.Contains("   public String arrive;", text);
                Assert.DoesNotContain("`action`", text);
            }
        }

        [Fact]
        public void L3_AuthSetupStoresTheRefreshToken()
        {
            File.Delete(TokenFile);
            try
            {
                using (Standin standin = new Standin())
                using (Work work = new Work(Valrovan24))
                {
                    // A wrong invite must return 3 and leave no token file; the right invite then
                    // returns 0 and stores the refresh token under "get".
                    Assert.Contains("Valrovan24.AuthSetup returned 3", Example(work, "invite=wrong-code"));
                    Assert.False(File.Exists(TokenFile));

                    Assert.Contains("Valrovan24.AuthSetup returned 0", Example(work, "invite=invite-24-code"));
                    Assert.Matches("\"get\": ?\"refresh-24-token\"", File.ReadAllText(TokenFile));
                }
            }
            finally { File.Delete(TokenFile); }
        }

        [Fact]
        public void L3_Valrovan24PutSendPushesOneRoom()
        {
            try
            {
                using (Standin standin = new Standin())
                using (Work work = new Work(Valrovan24))
                {
                    Assert.Contains("Valrovan24.Put_Send returned 0", Example(work, "invite=invite-24-code", "room=77"));
                    string day = DateTime.Today.AddDays(30).ToString("yyyy-MM-dd");
                    // The room id is searched for across all bodies the endpoint received.
                    Assert.Contains("\"roomId\": \"77\"", standin.Received("beds24")[0] + string.Join("", standin.Received("beds24")));
                    Assert.Contains(day, standin.Kept("beds24", "availability"));
                }
            }
            finally { File.Delete(TokenFile); }
        }

        [Fact]
        public void L3_SuPutSendPushesOneRoom()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work("[cm1]\ncm=SU\nhotel=SU100\n" + Portal))
            {
                Assert.Contains("SU.Put_Send returned 0", Example(work, "room=77"));
                // Each kept availability row reads hotel|room|date, and the date checked here is
                // 31 days from today.
                Assert.Contains("SU100|77|" + DateTime.Today.AddDays(31).ToString("yyyy-MM-dd"), standin.Kept("su", "availability"));
            }
        }

        [Theory]
        [InlineData("[cm1]\ncm=USEROSS\nhotel=5100\ngetid=ross-user\ngetpw=ross-pass\ngetep=http://localhost:3000/useross/\n", "room-codes-useross.txt")]
        [InlineData("[cm1]\ncm=USEROSS1\nhotel=6100\ngetid=ross1-user\ngetpw=ross1-pass\ngetep=http://localhost:3000/useross1/\n", "room-codes-useross1.txt")]
        [InlineData("[cm1]\ncm=UPDATE247\nhotel=247100\ngetep=http://localhost:3000/update247/\n", "room-codes-update247.txt")]
        public void L4_StaticDataWritesChannelsAndRoomCodes(string section, string codes)
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(section + Portal))
            {
                string output = Example(work);
                // The output must list channels.csv followed by at least one row holding a number
                // and two quoted fields.
                Assert.Matches("channels.csv:\n[0-9]+,\"[^\"]+\",\"[^\"]+\"", output);
                Assert.Matches("[0-9A-Za-z]+,.+", work.Read(codes));
            }
        }

        [Fact]
        public void L5_ErrorLinesReachThePortalWithTheFilesAtMostOnceAnHour()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work("[cm1]\ncm=LEVART\nhotel=LEV100\ngetid=LEV100\ngetpw=wrong\nputep=http://localhost:3000/levart/\n" + Portal))
            {
                // An export with one room type and one day's count; the wrong getpw makes the put
                // fail authentication.
                string export = work.Write("export.txt", "RoomTypeID=\"DBL\"\nDate=\"2027-03-01\",Count=\"4\"\n");
                Repo.Run("valrovan-cm-put-new.exe", work.Arg, "file=" + export);
                string[] first = standin.Received("portal");
                // The failure reaches the portal as errorlevel -20, together with the cm.ini,
                // export and cm-put.txt files.
                Assert.Contains(first, r => r.Contains("\"errorlevel\": \"-20\"") && r.Contains("Authentication failed"));
                Assert.Contains(first, r => r.Contains("\"file\": \"cm.ini\""));
                Assert.Contains(first, r => r.Contains("\"file\": \"export.txt\""));
                Assert.Contains(first, r => r.Contains("\"file\": \"cm-put.txt\""));

                // A second run, with no file argument, still sends new error lines, but none of
                // the new portal messages carry a file entry.
                Repo.Run("valrovan-cm-put-new.exe", work.Arg);
                string[] second = standin.Received("portal");
                Assert.True(second.Length > first.Length);
                for (int i = first.Length; i < second.Length; i++)
                    Assert.DoesNotContain("\"file\":", second[i]);
            }
        }
    }
}
