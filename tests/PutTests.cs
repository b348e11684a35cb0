/*
 * Tests of valrovan-cm-put-new (jobs P1-P9 of JOBS.md): the built program pushes an availability
 * export, or its queue put-<cm>, to the stand-in channels, and reports through interface records.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Runs the built put program against a fresh Standin server and checks what the server kept
    /// and received, the interface records, the logs and the put-&lt;cm&gt; queue folder of the
    /// Work folder. Most tests write Export as an availability file and pass it with file=; the
    /// flush tests pass only cm=N, so the queue already in the folder is sent. AssertKept compares
    /// the server's kept availability with Export day by day, so Export and AssertKept must change
    /// together. Queue lists the names left in put-&lt;cm&gt;: a sent file is gone from it, while a
    /// failed one stays.
    /// </summary>
    public class PutTests
    {
        /// <summary>
        /// Runs the put program with these arguments.
        /// </summary>
        static string Put(params string[] args)
        {
            // Returns the program's printed output, which none of these tests reads.
            return Repo.Run("valrovan-cm-put-new.exe", args);
        }

        // DBL: four equal days (the third and fourth as one range), then another count;
        // TWN: two equal days with a gap between them.
        const string Export =
            "Hotel Id=\"H1\",Hotel Name=\"Test Hotel\"\n" +
            "RoomTypeCount=\"2\"\n" +
            "RoomTypeID=\"DBL\",AvailabilityCount=\"4\"\n" +
            "Date=\"2027-03-01\",Count=\"4\"\n" +
            "Date=\"2027-03-02\",Count=\"4\"\n" +
            "FromDate=\"2027-03-03\",ToDate=\"2027-03-04\",Count=\"4\"\n" +
            "Date=\"2027-03-05\",Count=\"2\"\n" +
            "RoomTypeID=\"TWN\",AvailabilityCount=\"2\"\n" +
            "Date=\"2027-03-01\",Count=\"1\"\n" +
            "Date=\"2027-03-03\",Count=\"1\"\n";

        // cm -> hotel, getid, getpw of stubs/standin/accounts.ini, and the stand-in's path.
        static readonly Dictionary<string, string[]> Accounts = new Dictionary<string, string[]>
        {
            { "LEVART", new[] { "LEV100", "LEV100", "levart-pass", "levart/" } },
            { "SITEMINDER", new[] { "SMH100", "SM100", "siteminder-pass", "siteminder/" } },
            { "STAAH", new[] { "STH100", "STA100", "staah&pass", "staah/" } },
            { "USEROSS", new[] { "5100", "ross-user", "ross-pass", "useross/" } },
            { "UPDATE247", new[] { "247100", "u247", "p247", "update247/" } },
            { "RESONLINE", new[] { "RSH100", "RES100", "resonline-pass", "resonline/" } },
        };

        /// <summary>
        /// One cm.ini section for that channel of the stand-in; a later line such as getpw=x
        /// replaces the earlier value of its key.
        /// </summary>
        static string Section(string cm, string n = "1", string spoil = "")
        {
            // Same layout as the section builder of the get tests, with the portal lines written
            // inline. spoil comes last, so it overrides an earlier key such as getpw, or as putep=
            // points the section at another address.
            string[] a = Accounts[cm];
            return "[cm" + n + "]\ncm=" + cm + "\nhotel=" + a[0] + "\ngetid=" + a[1] + "\ngetpw=" + a[2] +
                "\ngetep=http://localhost:3000/" + a[3] + "\nputep=http://localhost:3000/" + a[3] +
                "\nportal=http://localhost:3000/portal/service.php\nportalfile=http://localhost:3000/portal/file_upload.php\n" + spoil + "\n";
        }

        static string Records(Work work)
        {
            // Joins all put records in file name order, so one Contains checks every record at
            // once; with no interface folder the result is "".
            return string.Concat(work.Files("interface", "in-cm-put-*.txt").Select(File.ReadAllText));
        }

        static string[] Queue(Work work, string cm)
        {
            // File names only, sorted; a missing queue folder gives an empty array, just like an
            // emptied one.
            return work.Files("put-" + cm).Select(Path.GetFileName).ToArray();
        }

        /// <summary>
        /// The stand-in kept the export's availability per day for that hotel.
        /// </summary>
        static void AssertKept(Standin standin, string cm)
        {
            // Kept keys read hotel|room|day, and cm is lowered to find the channel's file.
            string kept = standin.Kept(cm.ToLower(), "availability"), hotel = Accounts[cm][0];
            // The four DBL days at count 4 include the two that Export gives as one
            // FromDate-ToDate line, so the server must hold that range day by day.
            foreach (string day in new[] { "01", "02", "03", "04" })
                Assert.Contains("\"" + hotel + "|DBL|2027-03-" + day + "\": 4", kept);
            Assert.Contains("\"" + hotel + "|DBL|2027-03-05\": 2", kept);
            Assert.Contains("\"" + hotel + "|TWN|2027-03-01\": 1", kept);
            Assert.Contains("\"" + hotel + "|TWN|2027-03-03\": 1", kept);
            // The gap day of TWN must not be filled in.
            Assert.DoesNotContain(hotel + "|TWN|2027-03-02", kept);
        }

        [Fact]
        public void P1_LevartSendsOneMessageWithEqualConsecutiveDaysMerged()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section("LEVART")))
            {
                // The export is written into the work folder, and its full path is passed with
                // file=.
                Put(work.Arg, "file=" + work.Write("export.txt", Export));

                AssertKept(standin, "LEVART");
                string[] sent = standin.Received("levart");
                // The whole export goes out as one message.
                Assert.Single(sent);
                Assert.Contains("<OTA_HotelInvCountNotifRQ", sent[0]);
                // Only days that follow on with the same count are joined: not across the gap
                // of TWN, nor across the other count of DBL.
                string[] ranges = Regex.Matches(sent[0], "InvTypeCode=\"(\\w+)\" Start=\"(\\S+)\" End=\"(\\S+)\">.*?Count=\"(\\d+)\"")
                    .Cast<Match>().Select(m => m.Groups[1] + " " + m.Groups[2] + " " + m.Groups[3] + " " + m.Groups[4]).ToArray();
                // DBL's first four days are joined, its fifth day stands alone with count 2, and
                // TWN's two days stay apart.
                Assert.Equal(new[] { "DBL 2027-03-01 2027-03-04 4", "DBL 2027-03-05 2027-03-05 2",
                    "TWN 2027-03-01 2027-03-01 1", "TWN 2027-03-03 2027-03-03 1" }, ranges);
                // The records must hold the report line; cm-put and report are separated by four
                // spaces.
                Assert.Contains("cm-put    report", Records(work));
                // A sent export leaves the queue empty.
                Assert.Empty(Queue(work, "LEVART"));
            }
        }

        /// <summary>
        /// A getpw kept in the settings rather than in cm.ini is read as the encrypt program writes it.
        /// </summary>
        [Fact]
        public void P1_PasswordKeptEncryptedInTheSettingsIsDecrypted()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section("LEVART").Replace("getpw=levart-pass\n", "")))
            {
                // The settings file is replaced by one that holds only getpw, encrypted in the
                // test with the same TripleDESStringEncryptor class.
                work.Write("cm-config.xml", "<?xml version=\"1.0\" standalone=\"yes\"?>\n<NewDataSet>\n  <Settings><FieldName>getpw</FieldName><FieldValue>" +
                    new webServices.TripleDESStringEncryptor().EncryptString("levart-pass") + "</FieldValue></Settings>\n</NewDataSet>\n");

                Put(work.Arg, "file=" + work.Write("export.txt", Export));

                // Kept availability shows that the login with the decrypted password worked.
                AssertKept(standin, "LEVART");
                Assert.Contains("cm-put    report", Records(work));
            }
        }

        [Fact]
        public void P2_SiteminderSendsAtOnceWithoutQueue()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section("SITEMINDER")))
            {
                Put(work.Arg, "file=" + work.Write("export.txt", Export));

                AssertKept(standin, "SITEMINDER");
                string[] sent = standin.Received("siteminder");
                Assert.Single(sent);
                Assert.Contains("<OTA_HotelAvailNotifRQ", sent[0]);
                // Four status elements in the single message, the same count as the merged ranges
                // in P1.
                Assert.Equal(4, Regex.Matches(sent[0], "<AvailStatusMessage ").Count);
                Assert.Contains("cm-put    report", Records(work));
                // No put-* folder is created at all for this channel, not even an empty one.
                Assert.Empty(Directory.GetDirectories(work.Dir, "put-*"));
            }
        }

        [Theory]
        [InlineData("STAAH")]
        [InlineData("USEROSS")]
        [InlineData("UPDATE247")]
        [InlineData("RESONLINE")]
        public void P3_P6_QueuedChannelKeepsTheExportAndReports(string cm)
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section(cm)))
            {
                Put(work.Arg, "file=" + work.Write("export.txt", Export));

                AssertKept(standin, cm);
                Assert.Contains("cm-put    report", Records(work));
                // No record may mention error, and the queue must end empty.
                Assert.DoesNotContain("error", Records(work));
                Assert.Empty(Queue(work, cm));
            }
        }

        /// <summary>
        /// A channel that refuses the login (UPDATE247: the hotel id) gives an error record, and
        /// the export stays queued for the next run.
        /// </summary>
        [Theory]
        [InlineData("LEVART", "getpw=wrong")]
        [InlineData("STAAH", "getpw=wrong")]
        [InlineData("USEROSS", "getpw=wrong")]
        [InlineData("UPDATE247", "hotel=999999")]
        [InlineData("RESONLINE", "getpw=wrong")]
        public void P1_P6_RefusedSendGivesErrorRecordAndStaysQueued(string cm, string spoil)
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section(cm, "1", spoil)))
            {
                Put(work.Arg, "file=" + work.Write("export.txt", Export));

                // The server was reached yet kept no availability, so the send was refused rather
                // than unreachable.
                Assert.NotEmpty(standin.Received(cm.ToLower()));
                Assert.Equal("", standin.Kept(cm.ToLower(), "availability"));
                Assert.Contains("error", Records(work));
                // The export stays queued under its own file name.
                Assert.Equal(new[] { "export.txt" }, Queue(work, cm));
            }
        }

        [Fact]
        public void P7_UnreachableChannelKeepsTheFileQueued()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section("LEVART", "1", "putep=http://localhost:3001/levart/")))
            {
                Put(work.Arg, "file=" + work.Write("export.txt", Export));

                Assert.Equal(new[] { "export.txt" }, Queue(work, "LEVART"));
                Assert.Contains("error", Records(work));
            }
        }

        /// <summary>
        /// cm-put-data.txt is queued as cm-put-(put_value + 1).txt and put_value stored back; a
        /// failed send stops the queue: one message went out, every file stays.
        /// </summary>
        [Fact]
        public void P7_NumberedCopyAndFailedSendKeepsTheRestOfTheQueue()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section("LEVART", "1", "getpw=wrong")))
            {
                // put_value is 000041, so the next queued copy is numbered from it.
                work.Write("cm-config.xml", "<?xml version=\"1.0\" standalone=\"yes\"?>\n<NewDataSet>\n" +
                    "  <Settings><FieldName>pmsid</FieldName><FieldValue>000100</FieldValue></Settings>\n" +
                    "  <Settings><FieldName>put_value</FieldName><FieldValue>000041</FieldValue></Settings>\n</NewDataSet>\n");
                // A file already queued before this run.
                work.Write("put-LEVART/earlier.txt", Export);

                Put(work.Arg, "file=" + work.Write("cm-put-data.txt", Export));

                // cm-put-data.txt is queued as cm-put-000042.txt, 41 + 1 kept six digits wide;
                // both files remain because the send failed.
                Assert.Equal(new[] { "cm-put-000042.txt", "earlier.txt" }, Queue(work, "LEVART"));
                // Only one message went out: the failure stopped the queue before a second send.
                Assert.Single(standin.Received("levart"));
                // The new put_value is written to both the working and the stash copy of the
                // settings.
                foreach (string config in new[] { "cm_config_0.xml", "stash/cm_config_0.xml" })
                    Assert.Matches("put_value</FieldName>\\s*<FieldValue>000042<", work.Read(config));
            }
        }

        /// <summary>
        /// As the get program starts it (path= cm=N, no file): section N's queue is sent, and a
        /// queued copy over a day old is dropped unsent.
        /// </summary>
        [Fact]
        public void P7_FlushSendsTheQueueOfSectionNAndDropsCopiesOverADayOld()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section("STAAH") + Section("LEVART", "2")))
            {
                work.Write("put-LEVART/fresh.txt", Export);
                string old = work.Write("put-LEVART/old.txt", Export.Replace("DBL", "OLD"));
                // old has its DBL room renamed OLD and a write time two days back, which makes it
                // more than a day old.
                File.SetLastWriteTime(old, System.DateTime.Now.AddDays(-2));

                // Only cm=2 and no file=, so the queue of section 2 is sent, as when the get
                // program starts this program.
                Put(work.Arg, "cm=2");

                Assert.Empty(Queue(work, "LEVART"));
                // One message, from the fresh file; the OLD room never reaches the server, and
                // section 1's channel gets nothing.
                Assert.Single(standin.Received("levart"));
                AssertKept(standin, "LEVART");
                Assert.DoesNotContain("OLD", standin.Kept("levart", "availability"));
                Assert.Empty(standin.Received("staah"));
            }
        }

        [Fact]
        public void P7_QueueOfOldCopiesOnlyIsDroppedWithoutError()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section("LEVART")))
            {
                // The only queued file is two days old.
                File.SetLastWriteTime(work.Write("put-LEVART/old.txt", Export), System.DateTime.Now.AddDays(-2));

                Put(work.Arg, "cm=1");

                Assert.Empty(Queue(work, "LEVART"));
                Assert.Empty(standin.Received("levart"));
                // The old file is dropped unsent, and dropping it must not be logged as an
                // unhandled error.
                Assert.DoesNotContain("unhandled errors", work.Log("cm-put.txt"));
            }
        }

        [Fact]
        public void P7_UnknownCmIsLoggedAndItsFileDropped()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section("LEVART").Replace("cm=LEVART", "cm=NOSUCH")))
            {
                Put(work.Arg, "file=" + work.Write("export.txt", Export));

                // The unknown cm is logged, its put-NOSUCH folder is created but left empty, and
                // nothing is sent.
                Assert.Contains("bad cm :NOSUCH", work.Log("cm-put.txt"));
                Assert.True(Directory.Exists(Path.Combine(work.Dir, "put-NOSUCH")));
                Assert.Empty(Queue(work, "NOSUCH"));
                Assert.Empty(standin.Received("levart"));
            }
        }

        [Fact]
        public void P7_NoCmValueStopsBeforeAnyQueue()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section("LEVART").Replace("cm=LEVART\n", "")))
            {
                Put(work.Arg, "file=" + work.Write("export.txt", Export));

                // Without a cm value the run logs this line and stops before it creates any queue
                // folder.
                Assert.Contains("cm file does not exist", work.Log("cm-put.txt"));
                Assert.Empty(Directory.GetDirectories(work.Dir, "put-*"));
                Assert.Empty(standin.Received("levart"));
            }
        }

        [Fact]
        public void P8_ProvokePingsThePortalAndEnds()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section("LEVART")))
            {
                // -provoke still only pings the portal, even with file= given: nothing is sent and
                // no queue folder is made.
                Put(work.Arg, "-provoke", "file=" + work.Write("export.txt", Export));

                Assert.Contains(standin.Received("portal"), r => r.Contains("\"action\": \"ping\"") && r.Contains("\"process\": \"cm-put\""));
                Assert.Empty(standin.Received("levart"));
                Assert.Empty(Directory.GetDirectories(work.Dir, "put-*"));
            }
        }

        /// <summary>
        /// The settings alone would name LEVART and its address; without cm.ini nothing goes out.
        /// </summary>
        [Fact]
        public void P9_NoCmIniSaysSoAndSendsNothing()
        {
            // null skips writing cm.ini, so the work folder holds only the settings written below.
            using (Standin standin = new Standin())
            using (Work work = new Work(null))
            {
                string settings = "";
                // The settings name a channel, its login and its putep, which would be enough to
                // send if the settings alone were used.
                foreach (string[] kv in new[] { new[] { "cm", "LEVART" }, new[] { "getid", "LEV100" }, new[] { "getpw", "levart-pass" },
                    new[] { "putep", "http://localhost:3000/levart/" } })
                    settings += "<Settings><FieldName>" + kv[0] + "</FieldName><FieldValue>" + kv[1] + "</FieldValue></Settings>";
                work.Write("cm-config.xml", "<?xml version=\"1.0\" standalone=\"yes\"?><NewDataSet>" + settings + "</NewDataSet>");

                Put(work.Arg, "file=" + work.Write("export.txt", Export));

                // The missing cm.ini is logged, and nothing is sent or queued.
                Assert.Contains("cm.ini does not exist", work.Log("cm-put.txt"));
                Assert.Empty(standin.Received("levart"));
                Assert.Empty(Directory.GetDirectories(work.Dir, "put-*"));
            }
        }
    }
}
