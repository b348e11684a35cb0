/*
 * Tests of valrovan-cm-get-new (jobs G1-G12 of JOBS.md): the built program downloads the seeded
 * bookings of the stand-in channels into output\booking-*.txt and interface\in-cm-get-*.txt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Runs the built get program once or more per test against a fresh Standin server and a
    /// temporary Work folder, then checks what the run left behind: booking files under output,
    /// interface records, logs, saved replies under tx, and the messages the server received.
    /// Section builds each cm.ini from the Accounts table, and Expected derives the three seeded
    /// ids from the same table, so both must agree with the server's seed data. Actions is the
    /// central check: it validates the layout of every booking file before reducing each one to an
    /// "id action" pair, and most tests compare those pairs. The constructor and Dispose both clear
    /// what runs leave in bin, so no test sees an earlier token file or cancellation list.
    /// </summary>
    public class GetTests : IDisposable
    {
        /// <summary>
        /// The get program keeps its token file in bin rather than in the work folder; G6 seeds it
        /// with an old token and reads it back, and Dispose removes it between tests.
        /// </summary>
        static readonly string TokenFile = Path.Combine(Repo.Bin, "valrovan24-tokens.json");

        // cm -> hotel, getid, getpw, the stand-in's path, and the seeded booking ids without their
        // last digit (1 new, 2 modified, 3 cancelled).
        static readonly Dictionary<string, string[]> Accounts = new Dictionary<string, string[]>
        {
            { "SITEMINDER", new[] { "SMH100", "SM100", "siteminder-pass", "siteminder/", "SM100" } },
            { "LEVART", new[] { "LEV100", "LEV100", "levart-pass", "levart/", "LV200" } },
            { "USEROSS", new[] { "5100", "ross-user", "ross-pass", "useross/", "300" } },
            { "USEROSS1", new[] { "6100", "ross1-user", "ross1-pass", "useross1/", "500" } },
            { "UPDATE247", new[] { "247100", "YOUR_PMS_ID", "YOUR_PMS_PASSWORD", "update247/", "700" } },
            { "VALROVAN24", new[] { "2400", "", "", "api/v2/", "900" } },
            { "SU", new[] { "SU100", "", "", "upload/", "800" } },
            { "STAAH", new[] { "STH100", "STA100", "staah&pass", "staah/", "ST2700" } },
            { "RESONLINE", new[] { "RSH100", "RES100", "resonline-pass", "resonline/", "RO2700" } },
        };

        /// <summary>
        /// Portal and file-upload addresses shared by every section; the provoke and error tests
        /// look for the ping and log messages the program sends to this server path.
        /// </summary>
        const string Portal = "portal=http://localhost:3000/portal/service.php\nportalfile=http://localhost:3000/portal/file_upload.php\n";

        /// <summary>
        /// Calls Dispose first so files left in bin by an aborted earlier test can't affect this
        /// one; xUnit calls Dispose again once the test ends.
        /// </summary>
        public GetTests() { Dispose(); }

        /// <summary>
        /// What runs leave in bin/: the VALROVAN24 tokens, USEROSS1's cancellation lists, a stack trace.
        /// </summary>
        public void Dispose()
        {
            // File.Delete ignores a file that isn't there, so these lines also run on a bin that
            // is already clean.
            File.Delete(TokenFile);
            File.Delete(Path.Combine(Repo.Bin, "stacktrace.txt"));
            foreach (string f in Directory.GetFiles(Repo.Bin, "cancellations_*.xml")) File.Delete(f);
        }

        static string Get(params string[] args)
        {
            // The printed output is returned but no test reads it; every check goes through files,
            // logs and received messages.
            return Repo.Run("valrovan-cm-get-new.exe", args);
        }

        /// <summary>
        /// One cm.ini section for that channel of the stand-in; a later line such as getpw=x
        /// replaces the earlier value of its key.
        /// </summary>
        static string Section(string cm, string n = "1", string spoil = "")
        {
            // a[0] to a[2] fill hotel, getid and getpw, and getep and putep share the server path
            // a[3]. spoil goes after Portal, so it is the last line for any key it repeats:
            // getpw=wrong overrides the account's password. With n="2" the header reads [cm2],
            // which G11 uses to put several sections into one cm.ini.
            string[] a = Accounts[cm];
            return "[cm" + n + "]\ncm=" + cm + "\nhotel=" + a[0] + "\ngetid=" + a[1] + "\ngetpw=" + a[2] +
                "\ngetep=http://localhost:3000/" + a[3] + "\nputep=http://localhost:3000/" + a[3] + "\n" + Portal + spoil + "\n";
        }

        static string Channel(string cm)
        {
            // Server folders and received-message lookups use the lower-case cm, so a cm of ABC is
            // looked up as abc.
            return cm.ToLower();
        }

        static string[] Expected(string cm)
        {
            // The prefix is the last Accounts entry: a prefix of 300 gives "3001 new", "3002
            // modify", "3003 cancel", the order in which the booking files are expected to sort.
            string p = Accounts[cm][4];
            return new[] { p + "1 new", p + "2 modify", p + "3 cancel" };
        }

        /// <summary>
        /// The key=value part of every booking file (up to its [end]), in the order written.
        /// </summary>
        static string[] Bookings(Work work)
        {
            // Work.Files sorts by file name, so the array follows file name order; carriage
            // returns are removed after cutting, so the later line checks only ever see "\n" line
            // ends.
            return work.Files("output", "booking-*.txt").Select(File.ReadAllText).Select(t =>
            {
                // end + 6 keeps the "\n[end]" marker itself and drops anything written after it; a
                // file with no marker is kept whole.
                int end = t.IndexOf("\n[end]");
                return (end < 0 ? t : t.Substring(0, end + 6)).Replace("\r", "");
            }).ToArray();
        }

        static string Value(string booking, string key)
        {
            // Multiline makes ^ and $ match at every line, so the first line that starts with key=
            // wins. A missing key gives "", because Groups[1] of a failed match is empty. The key
            // is escaped so that keys with spaces or #, such as "card #", are matched literally.
            return Regex.Match(booking, "^" + Regex.Escape(key) + "=(.*)$", RegexOptions.Multiline).Groups[1].Value;
        }

        /// <summary>
        /// "id action" of every booking file, after checking its form: key=value lines and
        /// [room type] blocks, each with one rate amount line per night from arrive up to, not
        /// including, depart; a booking with rooms ends in [end].
        /// </summary>
        static string[] Actions(Work work)
        {
            // Every booking is checked before any pair is returned, so a malformed file fails the
            // calling test even when that test only compares ids.
            foreach (string b in Bookings(work))
            {
                // Blank lines pass; any other line must be key=value with no =, [ or ] in the key,
                // or one of the two markers.
                foreach (string line in b.Split('\n').Where(l => l != ""))
                    Assert.Matches(@"^([^=\[\]]+=.*|\[room type\]|\[end\])$", line);
                // Skip(1) drops the booking header before the first [room type], and each room
                // block is then checked on its own.
                foreach (string block in b.Split(new[] { "[room type]" }, StringSplitOptions.None).Skip(1))
                {
                    // Value takes the first arrive and depart inside the block, so every room
                    // block must carry its own dates.
                    DateTime arrive = DateTime.Parse(Value(block, "arrive")), depart = DateTime.Parse(Value(block, "depart"));
                    // For an arrive on day 1 and a depart on day 4, Days is 3, so the expected
                    // dates are days 1, 2 and 3. The rate amount lines must list exactly those
                    // dates, in that order, one per night.
                    Assert.Equal(Enumerable.Range(0, (depart - arrive).Days).Select(d => arrive.AddDays(d).ToString("yyyy-MM-dd")),
                        Regex.Matches(block, @"^rate amount (\S+)=", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value));
                }
                // Only bookings that have rooms need the marker. Bookings cut the text just after
                // it, so EndsWith succeeds only when the marker was really written.
                if (b.Contains("[room type]")) Assert.EndsWith("\n[end]", b);
            }
            // The pairs come out in file name order, and the callers compare them with Expected in
            // that order.
            return Bookings(work).Select(b => Value(b, "id") + " " + Value(b, "action")).ToArray();
        }

        static string[] Records(Work work)
        {
            // Callers check only whether records exist and how many there are, never what they
            // contain.
            return work.Files("interface", "in-cm-get-*.txt");
        }

        static string Seed(string cm, string id)
        {
            // Reads the seed XML the server serves for that id from the lower-case channel folder;
            // tests edit this text and write it into the server's state to change a booking.
            return File.ReadAllText(Path.Combine(Repo.Root, "stubs", "standin", "seed", Channel(cm), id + ".xml"));
        }

        [Theory]
        [InlineData("SITEMINDER")]
        [InlineData("LEVART")]
        public void G1_G2_OtaBookingsAreWrittenAndReportedUnlessReplyNo(string cm)
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section(cm)))
            {
                // With reply=no the first run must write all three bookings and one record, yet
                // send no OTA_NotifReportRQ, so the bookings stay unacknowledged.
                Get(work.Arg, "reply=no");
                Assert.Equal(Expected(cm), Actions(work));
                // Only the first file's channel manager is checked; for these two channels it
                // equals the cm itself.
                Assert.Equal(cm, Value(Bookings(work)[0], "channel manager"));
                Assert.Single(Records(work));
                Assert.DoesNotContain(standin.Received(Channel(cm)), m => m.Contains("OTA_NotifReportRQ"));

                // Not reported, so served again, and reported this time.
                Get(work.Arg);
                // Because nothing was acknowledged, the same three ids are served and written
                // again, giving six files whose pairs repeat in the same order.
                Assert.Equal(Expected(cm).Concat(Expected(cm)), Actions(work));
                Assert.Equal(2, Records(work).Length);
                // The report must carry the cancelled id, the prefix followed by 3.
                Assert.Contains(standin.Received(Channel(cm)), m => m.Contains("OTA_NotifReportRQ") && m.Contains(Accounts[cm][4] + "3"));

                Get(work.Arg);
                // After the report, the third run writes nothing new and the count stays at six.
                Assert.Equal(6, Bookings(work).Length);
            }
        }

        [Theory]
        [InlineData("USEROSS")]
        [InlineData("USEROSS1")]
        [InlineData("SU")]
        [InlineData("RESONLINE")]
        public void G3_G4_G7_G9_ChannelBookingsAreWritten(string cm)
        {
            using (new Standin())
            using (Work work = new Work(Section(cm)))
            {
                Get(work.Arg);
                // Both checks rely on Expected, so the seeded ids of each channel must follow the
                // prefix rule in Accounts.
                Assert.Equal(Expected(cm), Actions(work));
                // UseROSS1 names itself USEROSS in its files.
                Assert.Equal(cm == "USEROSS1" ? "USEROSS" : cm, Value(Bookings(work)[0], "channel manager"));
                // At least one record is required here, without fixing how many a channel writes.
                Assert.NotEmpty(Records(work));
            }
        }

        /// <summary>
        /// A record of data\FOFIL080.dat (1024 bytes, the id at 30..59) marks a booking the hotel
        /// system has: it is neither fetched nor written.
        /// </summary>
        [Theory]
        [InlineData("USEROSS")]
        [InlineData("USEROSS1")]
        public void G3_G4_IdsAlreadyInFofil080AreSkipped(string cm)
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section(cm)))
            {
                // known is the first seeded id, the new booking.
                string known = Accounts[cm][4] + "1";
                // Each record is 30 spaces followed by the id padded to 994 characters, 1024 in
                // all. Two records are written back to back with no separator: an unrelated id and
                // the known one.
                work.Write(@"data/FOFIL080.dat", string.Concat(new[] { "424242", known }.Select(id => new string(' ', 30) + id.PadRight(994))));

                Get(work.Arg);
                // Skip(1) drops the new booking, so only the modify and cancel pairs remain.
                Assert.Equal(Expected(cm).Skip(1), Actions(work));
                // No message may combine Details with the known id, so the id is skipped before
                // its details are asked for.
                Assert.DoesNotContain(standin.Received(Channel(cm)), m => m.Contains("Details") && m.Contains(known));
            }
        }

        /// <summary>
        /// The card number and CVV of a booking or a cancellation are on disk only encoded: in the
        /// booking files, the saved inner replies and UseROSS's saved replies (its card data arrives
        /// TripleDES-encrypted); the reply copied into the booking file keeps its lines.
        /// </summary>
        [Theory]
        [InlineData("USEROSS", "HR8c2C1/xA3ab9YqZ8AI0UmUkIlZGemq", "LM93VvSX1eM=")]
        [InlineData("USEROSS1", "4111111111111111", "<cc_cvv>123<")]
        public void G3_G4_CardNumbersAreEncodedOnDisk(string cm, string received, string cvv)
        {
            using (new Standin())
            using (Work work = new Work(Section(cm)))
            {
                Get(work.Arg);
                Assert.Equal(Expected(cm), Actions(work));
                string[] inner = work.Files("tx", "*-getDetailsInner.xml");
                // Three inner replies, one for each seeded booking.
                Assert.Equal(3, inner.Length);
                // UseROSS1's replies carry the booking as an escaped string: its inner copies are checked.
                string[] saved = cm == "USEROSS" ? work.Files("tx", "*.xml") : inner;
                // Neither the card value as received nor the cvv text of the case may appear in
                // any saved reply.
                Assert.All(saved.Select(File.ReadAllText), t => { Assert.DoesNotContain(received, t); Assert.DoesNotContain(cvv, t); });
                string[] files = work.Files("output", "booking-*.txt").Select(File.ReadAllText).ToArray();
                // Every booking file is checked for the plain card number and for the case's cvv
                // text.
                Assert.All(files, t => { Assert.DoesNotContain("4111111111111111", t); Assert.DoesNotContain(cvv, t); });
                // The program writes an encoded card # value that starts with [; only the first
                // booking file is checked for this.
                Assert.StartsWith("[", Value(Bookings(work)[0], "card #"));
                // Only for this channel, the reply copied into the booking keeps its line break
                // between the card number and expiry elements.
                if (cm == "USEROSS") Assert.Contains("</CardNumber>\n<ExpireDate", files[0]);
            }
        }

        /// <summary>
        /// A cancellation served first (7000) keeps none of the later bookings from being written.
        /// </summary>
        [Fact]
        public void G5_Update247WithReplyNoWritesTheRecordAndAcknowledgesNothing()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section("UPDATE247")))
            {
                // A copy of the cancellation seed with its id changed to 7000 is put into the
                // server's booking folder next to the seeded ids.
                File.WriteAllText(Path.Combine(standin.State, "bookings", "update247", "7000.xml"), Seed("UPDATE247", "7003").Replace("7003", "7000"));
                Get(work.Arg, "reply=no");
                // 7000 cancel comes first and all three seeded bookings follow it.
                Assert.Equal(new[] { "7000 cancel" }.Concat(Expected("UPDATE247")), Actions(work));
                Assert.Single(Records(work));
                // reply=no means no acknowledgebooking message may reach the server, although one
                // record is still written.
                Assert.DoesNotContain(standin.Received("update247"), m => m.Contains("<acknowledgebooking"));
            }
        }

        [Fact]
        public void G5_Update247AcknowledgesAndNeverWritesABookingTwice()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section("UPDATE247")))
            {
                Get(work.Arg);
                Assert.Equal(Expected("UPDATE247"), Actions(work));
                Assert.Single(Records(work));
                // The booking id is pulled from each acknowledgebooking message in arrival order,
                // and the ids must be the three seeded ids in turn.
                Assert.Equal(new[] { "7001", "7002", "7003" }, standin.Received("update247").Where(m => m.Contains("<acknowledgebooking"))
                    .Select(m => Regex.Match(m, "<bookingid>(.*?)</bookingid>").Groups[1].Value));

                // The channel sends the new and the modified booking once more: only the
                // modification is written again.
                string bookings = Path.Combine(standin.State, "bookings", "update247");
                // Served bookings sit in the server's delivered folder; moving the new and the
                // modified booking back makes the server serve them again on the next run.
                foreach (string id in new[] { "7001", "7002" })
                    File.Move(Path.Combine(bookings, "delivered", id + ".xml"), Path.Combine(bookings, id + ".xml"));
                Get(work.Arg);
                // Only "7002 modify" is added. The repeated new booking is recognised, not
                // written, and logged as already downloaded.
                Assert.Equal(Expected("UPDATE247").Concat(new[] { "7002 modify" }), Actions(work));
                Assert.Contains("already downloaded", work.Log("cm-get.txt"));
            }
        }

        [Fact]
        public void G6_Valrovan24RefreshesItsTokenAndMovesLastcheckOn()
        {
            using (new Standin())
            using (Work work = new Work(Section("VALROVAN24")))
            {
                // The token file holds an old token with an old date; the run must replace it with
                // a token that starts with at- and is dated after the local clock.
                File.WriteAllText(TokenFile, "{\"get\":\"refresh-24-token\",\"token\":\"stale\",\"date\":\"2020-01-01 00:00:00\"}");
                Get(work.Arg);
                Assert.Equal(Expected("VALROVAN24"), Actions(work));
                Assert.NotEmpty(Records(work));
                Dictionary<string, string> tokens = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(TokenFile));
                Assert.StartsWith("at-", tokens["token"]);
                Assert.True(DateTime.Parse(tokens["date"]) > DateTime.Now);
                // The run stores the last-change time it saw in cm_config_0.xml, and the second
                // run asks for bookings from that time on.
                Assert.Contains("2027-02-09 16:45:00", work.Read("cm_config_0.xml"));

                // Asked from the last change on, the channel has nothing newer.
                Get(work.Arg);
                // Still three files: the second run wrote nothing.
                Assert.Equal(3, Bookings(work).Length);
            }
        }

        [Fact]
        public void G8_StaahAsksAgainWhileBookingsRemain()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section("STAAH")))
            {
                Get(work.Arg);
                Assert.Equal(Expected("STAAH"), Actions(work));
                string[] sent = standin.Received("staah");
                // Two read requests and two reports: the program asked again after the first reply
                // and reported each reply it got.
                Assert.Equal(2, sent.Count(m => m.StartsWith("<THS_ReadRQ")));
                Assert.Equal(2, sent.Count(m => m.StartsWith("<THS_NotifReportRQ")));
                Assert.NotEmpty(Records(work));
            }
        }

        /// <summary>
        /// The work folder (and so the reply under it) is lower case, as the program lowercases its
        /// arguments; the program is given the folder holding the reply.
        /// </summary>
        [Theory]
        [InlineData("SITEMINDER", "SM1001")]
        [InlineData("LEVART", "LV2001")]
        [InlineData("STAAH", "ST27001")]
        [InlineData("UPDATE247", "7001")]
        public void G10_FromReadsASavedReplyInsteadOfTheChannel(string cm, string id)
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section(cm)))
            {
                // Wraps one seed booking in the reply shape of its channel: a THS reply with
                // MoreIndicator false, a bookings element, or an OTA reply with Success and a
                // reservations list.
                string reply = cm == "STAAH" ? "<THS_ResRetrieveRS><Reservations HotelCode=\"STH100\" MoreIndicator=\"false\">" + Seed(cm, id) + "</Reservations></THS_ResRetrieveRS>"
                    : cm == "UPDATE247" ? "<bookings>" + Seed(cm, id) + "</bookings>"
                    : "<OTA_ResRetrieveRS xmlns=\"http://www.opentravel.org/OTA/2003/05\"><Success/><ReservationsList>" + Seed(cm, id) + "</ReservationsList></OTA_ResRetrieveRS>";
                string file = work.Write("saved/reply.xml", reply);

                // from= is given the folder that holds the reply, not the file itself.
                Get(work.Arg, "from=" + Path.GetDirectoryName(file));
                Assert.Equal(new[] { id + " new" }, Actions(work));
                // No read or getbookings request may reach the server, so the booking came only
                // from the saved reply.
                Assert.DoesNotContain(standin.Received(Channel(cm)), m => Regex.IsMatch(m, "ReadRQ|<getbookings"));
            }
        }

        [Fact]
        public void G11_EverySectionRunsAPassAndStartsThePutProgram()
        {
            using (new Standin())
            using (Work work = new Work(Section("SITEMINDER", "1") + Section("LEVART", "2") + Section("STAAH", "3") + Section("RESONLINE", "4")))
            {
                Get(work.Arg);
                // The get program starts the put program in the background, and the wait lets it
                // finish writing cm-put.txt before that log is read.
                Repo.WaitForPrograms();
                // Both sides are sorted because files from four sections need not follow
                // Expected's order.
                Assert.Equal(new[] { "SITEMINDER", "LEVART", "STAAH", "RESONLINE" }.SelectMany(Expected).OrderBy(a => a), Actions(work).OrderBy(a => a));
                // Each file names the saved reply that holds its own booking, and no card number is in clear.
                foreach (string b in Bookings(work))
                {
                    // tx file name is stored with backslashes; turning them into / lets
                    // Path.Combine find the file under the work folder, and that file must contain
                    // the booking's id.
                    Assert.Contains(Value(b, "id"), File.ReadAllText(Path.Combine(work.Dir, Value(b, "tx file name").Replace('\\', '/'))));
                    if (b.Contains("card #=")) Assert.StartsWith("[", Value(b, "card #"));
                }
                Assert.All(work.Files("tx", "*.xml").Select(File.ReadAllText), t => Assert.DoesNotContain("4111111111111111", t));
                // Ten of the twelve bookings carry a card # line.
                Assert.Equal(10, Bookings(work).Count(b => b.Contains("card #=")));
                string put = work.Log("cm-put.txt");
                // The put program is started with path= and cm=N; the check is made for sections 1
                // and 2.
                Assert.Matches(@"valrovan-cm-put-new\.exe path=\S+ cm=1\n", put);
                Assert.Matches(@"valrovan-cm-put-new\.exe path=\S+ cm=2\n", put);
            }
        }

        [Fact]
        public void G1_ARefusedNotifReportIsLoggedAsRefused()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section("LEVART")))
            {
                // Served as LV2001 under another name, so the stand-in refuses the report of LV2001.
                string seed = Path.Combine(standin.State, "bookings", "levart");
                File.Move(Path.Combine(seed, "LV2001.xml"), Path.Combine(seed, "LV2009.xml"));
                Get(work.Arg);
                // Sorted, because the renamed seed file can change the order in which files are
                // written.
                Assert.Equal(Expected("LEVART"), Actions(work).OrderBy(a => a));
                // The refusal goes to the error log, and the normal log must not claim that a
                // report was sent.
                Assert.Contains("notif report refused: Unknown reservation LV2001", work.Log("cm-get-error.txt"));
                Assert.DoesNotContain("notif report sent", work.Log("cm-get.txt"));
            }
        }

        [Fact]
        public void G12_ProvokePingsThePortalAndStops()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section("SITEMINDER")))
            {
                // With -provoke the run only pings the portal: it must not log its start or
                // contact the channel.
                Get(work.Arg, "-provoke");
                Assert.Contains(standin.Received("portal"), m => m.Contains("\"action\": \"ping\"") && m.Contains("\"process\": \"cm-get\""));
                Assert.DoesNotContain("cm-get:started", work.Log("cm-get.txt"));
                Assert.Empty(standin.Received("siteminder"));
            }
        }

        [Fact]
        public void G12_UnknownCmIsLoggedAndThePutProgramStillStarts()
        {
            using (new Standin())
            using (Work work = new Work("[cm1]\ncm=NOSUCH\n" + Portal))
            {
                Get(work.Arg);
                // Lets the put program write cm-put.txt before it is read.
                Repo.WaitForPrograms();
                // The unknown cm is logged with code -1003, the put program is still started for
                // section 1, and output stays empty.
                Assert.Contains("[-1003] cm-get::No such cm NOSUCH", work.Log("cm-get.txt"));
                Assert.Matches(@"valrovan-cm-put-new\.exe path=\S+ cm=1\n", work.Log("cm-put.txt"));
                Assert.Empty(work.Files("output"));
            }
        }

        /// <summary>
        /// A new booking of two rooms for three adults and a child: two [room type] blocks, the
        /// guests spread 2+1 and 1+0, the total split over rooms and nights.
        /// </summary>
        [Theory]
        [InlineData("USEROSS", "<RoomCount>1<", "<RoomCount>2<", "<Adult>2<", "<Adult>3<", "<Child>0<", "<Child>1<")]
        [InlineData("USEROSS1", "<rooms_count>1<", "<rooms_count>2<", "<adults>2<", "<adults>3<", "<children>0<", "<children>1<", "150.00,150.00<", "<")]
        [InlineData("UPDATE247", "<roomquantity>1<", "<roomquantity>2<", "<adultcount>2<", "<adultcount>3<", "<childcount>0<", "<childcount>1<")]
        public void G3_G4_G5_SeveralRoomsGiveOneBlockEachWithTheGuestsSpread(string cm, params string[] changes)
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section(cm)))
            {
                string id = Accounts[cm][4] + "1", seed = Seed(cm, id);
                // changes holds pairs: each string at an odd index replaces the one before it in
                // the seed, so a room count of 1 becomes 2 and the adults go from 2 to 3.
                for (int i = 0; i < changes.Length; i += 2) seed = seed.Replace(changes[i], changes[i + 1]);
                // Replaces the served seed with the edited copy before the run.
                File.WriteAllText(Path.Combine(standin.State, "bookings", Channel(cm), id + ".xml"), seed);

                Get(work.Arg);
                // Called only for its layout checks on every booking file.
                Actions(work);
                string booking = Bookings(work).First(b => Value(b, "id") == id);
                string[] rooms = booking.Split(new[] { "[room type]" }, StringSplitOptions.None).Skip(1).ToArray();
                // Three adults and one child in two rooms must come out as 2+1 and 1+0, in block
                // order.
                Assert.Equal(new[] { "2", "1" }, rooms.Select(r => Value(r, "adults")));
                Assert.Equal(new[] { "1", "0" }, rooms.Select(r => Value(r, "children")));
                // Sums every rate amount line across all rooms and nights; Assert.Equal with
                // precision 2 then compares that sum with total to two decimals.
                double nightly = Regex.Matches(booking, @"^rate amount \S+=(.*)$", RegexOptions.Multiline).Cast<Match>().Sum(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
                Assert.Equal(double.Parse(Value(booking, "total"), CultureInfo.InvariantCulture), nightly, 2);
            }
        }

        [Theory]
        [InlineData("SITEMINDER", "getpw=wrong")]
        [InlineData("LEVART", "getpw=wrong")]
        [InlineData("USEROSS", "getpw=wrong")]
        [InlineData("USEROSS1", "getpw=wrong")]
        [InlineData("UPDATE247", "hotel=999")]
        [InlineData("STAAH", "getpw=wrong")]
        [InlineData("RESONLINE", "getpw=wrong")]
        public void G1_G9_AnErrorReplyWritesNothingAndIsLoggedAsAnError(string cm, string spoil)
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section(cm, "1", spoil)))
            {
                Get(work.Arg);
                // An error reply leaves no output file and no record; the error log gets a
                // negative code in brackets, and a log message goes to the portal.
                Assert.Empty(work.Files("output"));
                Assert.Empty(Records(work));
                Assert.Matches(@"cm-get! \[-\d+\]", work.Log("cm-get-error.txt"));
                Assert.Contains(standin.Received("portal"), m => m.Contains("\"action\": \"log\""));
            }
        }
    }
}
