/*
 * Tests of cm-rate (jobs R1-R3, N1-N2 of JOBS.md): the built program sends a rate file to
 * SITEMINDER or UPDATE247 (file=), or loads cm-rate\*.txt into bin\cm.sqlite and uploads the
 * pending rows to the stand-in channels (style=new).
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Backend.Tests
{
    public class RateTests : IDisposable
    {
        static readonly string Db = Path.Combine(Repo.Bin, "cm.sqlite");

        // cm -> hotel the stand-in keeps rates under, and the rest of its cm.ini section.
        static readonly Dictionary<string, string[]> Accounts = new Dictionary<string, string[]>
        {
            { "SITEMINDER", new[] { "SMH100", "getid=SM100\ngetpw=siteminder-pass\nputep=http://localhost:3000/siteminder/" } },
            { "LEVART", new[] { "LEV100", "getid=LEV100\ngetpw=levart-pass\nputep=http://localhost:3000/levart/" } },
            { "STAAH", new[] { "STH100", "getid=STA100\ngetpw=staah&pass\nrateep=http://localhost:3000/staah/Rate.pl" } },
            { "UPDATE247", new[] { "247100", "getid=u247\ngetpw=p247\ngetep=http://localhost:3000/update247/" } },
            { "SU", new[] { "SU100", "" } },
            { "USEROSS", new[] { "5100", "" } },
        };

        // DBL: two equal days, then a range and a day at another rate; TWN: two equal days with a
        // gap between them.
        const string RateFile =
            "Hotel Id=\"H1\",Hotel Name=\"Test Hotel\"\n" +
            "RoomTypeCount=\"2\"\n" +
            "RoomTypeID=\"DBL\",RateCount=\"4\"\n" +
            "Date=\"2027-03-01\",Rate=\"120\",MinStay=\"2\"\n" +
            "Date=\"2027-03-02\",Rate=\"120\",MinStay=\"2\"\n" +
            "FromDate=\"2027-03-03\",ToDate=\"2027-03-04\",Rate=\"150\",MinStay=\"2\"\n" +
            "Date=\"2027-03-05\",Rate=\"150\",MinStay=\"2\"\n" +
            "RoomTypeID=\"TWN\",RateCount=\"2\"\n" +
            "Date=\"2027-03-01\",Rate=\"90\",MinStay=\"1\"\n" +
            "Date=\"2027-03-03\",Rate=\"90\",MinStay=\"1\"\n";

        // The days of RateFile, as "room|day|rate", and its ranges once equal consecutive days join.
        static readonly string[] Days = { "DBL|2027-03-01|120", "DBL|2027-03-02|120", "DBL|2027-03-03|150",
            "DBL|2027-03-04|150", "DBL|2027-03-05|150", "TWN|2027-03-01|90", "TWN|2027-03-03|90" };
        static readonly string[] Merged = { "2027-03-01 2027-03-02 120", "2027-03-03 2027-03-05 150",
            "2027-03-01 2027-03-01 90", "2027-03-03 2027-03-03 90" };

        public RateTests() { File.Delete(Db); }

        public void Dispose() { File.Delete(Db); }

        static string Rate(Work work, params string[] args)
        {
            return Repo.Run("cm-rate.exe", new[] { work.Arg }.Concat(args).ToArray());
        }

        /// <summary>
        /// Section n of cm.ini for that channel of the stand-in; a later line such as getpw=x
        /// replaces the earlier value of its key.
        /// </summary>
        static string Section(string cm, int n = 1, string spoil = "")
        {
            return "[cm" + n + "]\ncm=" + cm + "\nhotel=" + Accounts[cm][0] + "\n" + Accounts[cm][1] +
                "\nportal=http://localhost:3000/portal/service.php\nportalfile=http://localhost:3000/portal/file_upload.php\n" + spoil + "\n";
        }

        /// <summary>
        /// cm-rate lines of the days of RateFile for section cm, min stay 2.
        /// </summary>
        static string Lines(int cm)
        {
            return string.Concat(Days.Select(d => d.Split('|')).Select(d => "cm=" + cm + "|type=" + d[0] + "|date=" + d[1] + "|rate=" + d[2] + "|min stay=2\n"));
        }

        /// <summary>
        /// Runs sql on bin\cm.sqlite; the rows it gives, columns joined by |.
        /// </summary>
        static string[] Sql(string sql)
        {
            List<string> rows = new List<string>();
            using (SQLiteConnection c = new SQLiteConnection("Data Source=" + Db + ";Pooling=False"))
            {
                c.Open();
                using (SQLiteDataReader r = new SQLiteCommand(sql, c).ExecuteReader())
                    while (r.Read())
                        rows.Add(string.Join("|", Enumerable.Range(0, r.FieldCount).Select(i => r[i].ToString())));
            }
            return rows.ToArray();
        }

        static string Records(Work work)
        {
            return string.Concat(work.Files("interface", "in-cm-*.txt").Select(File.ReadAllText));
        }

        /// <summary>
        /// "from to amount" of every range matched in these messages.
        /// </summary>
        static string[] Ranges(IEnumerable<string> sent, string pattern)
        {
            return sent.SelectMany(s => Regex.Matches(s, pattern, RegexOptions.Singleline).Cast<Match>())
                .Select(m => m.Groups[1] + " " + (m.Groups[2].Success ? m.Groups[2].Value : m.Groups[1].Value) + " " + m.Groups[3]).ToArray();
        }

        const string OtaRange = "<Rate Start=\"(\\S+)\" End=\"(\\S+)\".*?AmountAfterTax=\"(\\d+)\"";

        /// <summary>
        /// The stand-in kept the rate of every day of RateFile for that channel, and no other day.
        /// </summary>
        static void AssertKept(Standin standin, string cm)
        {
            string kept = standin.Kept(cm.ToLower(), "rates");
            foreach (string[] d in Days.Select(d => d.Split('|')))
                Assert.Contains("\"" + Accounts[cm][0] + "|" + d[0] + "|" + d[1] + "\": " + d[2] + ".0", kept);
            Assert.Equal(Days.Length, Regex.Matches(kept, "\\|20").Count);
        }

        [Fact]
        public void R1_SiteminderFileSendsOneRateAmountNotifWithEqualDaysMerged()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section("SITEMINDER")))
            {
                Rate(work, "file=" + work.Write("rates.txt", RateFile));

                AssertKept(standin, "SITEMINDER");
                string[] sent = standin.Received("siteminder");
                Assert.Single(sent);
                Assert.Contains("<OTA_HotelRateAmountNotifRQ", sent[0]);
                Assert.Equal(Merged, Ranges(sent, OtaRange));
                Assert.Single(work.Files("interface", "in-cm-rate-*.txt"));
                Assert.Contains("cm-put    report", Records(work));
            }
        }

        [Fact]
        public void R2_Update247FileSendsSetrateWithEqualDaysMerged()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section("UPDATE247")))
            {
                Rate(work, "file=" + work.Write("rates.txt", RateFile));

                AssertKept(standin, "UPDATE247");
                string[] sent = standin.Received("update247");
                Assert.Equal(2, sent.Length);
                Assert.All(sent, s => Assert.StartsWith("<setrate>", s));
                Assert.Equal(Merged, Ranges(sent, "<ratedate>(\\S+)</ratedate>\\s*(?:<rateenddate>(\\S+)</rateenddate>)?\\s*<roomrate>(\\d+)<"));
                Assert.Contains("cm-put    report", Records(work));
                Assert.Contains("rate data send successfully", Records(work));
            }
        }

        /// <summary>
        /// A day that is not merged keeps its own minimum stay, though the days before it merged.
        /// </summary>
        [Fact]
        public void R2_MinStayOfADayAfterAMergeReachesUpdate247()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section("UPDATE247")))
            {
                Rate(work, "file=" + work.Write("rates.txt", RateFile.Replace("FromDate=\"2027-03-03\",ToDate=\"2027-03-04\",Rate=\"150\",MinStay=\"2\"",
                    "Date=\"2027-03-03\",Rate=\"150\",MinStay=\"3\"")));

                string kept = standin.Kept("update247", "minstay");
                Assert.Contains("\"247100|DBL|2027-03-02\": 2", kept);
                Assert.Contains("\"247100|DBL|2027-03-03\": 3", kept);
            }
        }

        /// <summary>
        /// A refused send is logged as an error and nothing is kept (UPDATE247: another hotel id).
        /// </summary>
        [Theory]
        [InlineData("SITEMINDER", "getpw=wrong")]
        [InlineData("UPDATE247", "hotel=999999")]
        public void R1_R2_RefusedSendGivesErrorRecord(string cm, string spoil)
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section(cm, 1, spoil)))
            {
                Rate(work, "file=" + work.Write("rates.txt", RateFile));

                Assert.NotEmpty(standin.Received(cm.ToLower()));
                Assert.Equal("", standin.Kept(cm.ToLower(), "rates"));
                Assert.Contains("error", work.Log("cm-rate-error.txt"));
                Assert.DoesNotContain("send successfully", Records(work));
            }
        }

        [Theory]
        [InlineData("SITEMINDER", false, "Missing rate filename")]
        [InlineData("LEVART", true, "cm-rate: levart not supported")]
        public void R3_NoFileOrUnsupportedCmIsLoggedAndNothingSent(string cm, bool withFile, string logged)
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section(cm)))
            {
                Rate(work, withFile ? "file=" + work.Write("rates.txt", RateFile) : "cm=1");

                Assert.Contains(logged, work.Log("cm-rate.txt"));
                Assert.Empty(standin.Received(cm.ToLower()));
                Assert.Empty(work.Files("interface"));
            }
        }

        /// <summary>
        /// Two files: every line lands with its file's token and the defaults of the keys it lacks
        /// (an empty value is 0, the rate plan is the type); comments and days before today do not;
        /// both files are archived.
        /// </summary>
        [Fact]
        public void N1_StyleNewLoadsEveryLineIntoRatesAndArchivesTheFiles()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section("SITEMINDER")))
            {
                work.Write("cm-rate/cm-rates-000011.txt", "// DBL first\n" +
                    "cm=1|type=DBL|date=2027-03-01|rate=120|min stay=2|single=100|extra adult=30|extra child=15\n" +
                    "cm=1|type=DBL|date=2027-03-02|rate=120\n" +
                    "cm=1|type=TWN|date=" + DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd") + "|rate=90\n" +
                    "cm=1|type=TWN|date=2027-03-01|rate=90|single=\n");
                work.Write("cm-rate/cm-rates-000012.txt", "cm=1|type=SGL|date=2027-03-01|rate=80|min stay=3|rate plan=BAR\n");

                Rate(work, "style=new");

                Assert.Equal(new[] { "1|DBL|2027-03-01|120|2|100|30|15|000011|DBL", "1|DBL|2027-03-02|120|1|0|0|0|000011|DBL",
                    "1|SGL|2027-03-01|80|3|0|0|0|000012|BAR", "1|TWN|2027-03-01|90|1|0|0|0|000011|TWN" },
                    Sql("select cm, room, day, rate, min_stay, single, extra_adult, extra_child, token, rate_plan from rates order by cm, room, day"));
                Assert.Empty(work.Files("cm-rate"));
                Assert.Equal(new[] { "cm-rates-000011.txt", "cm-rates-000012.txt" }, work.Files("cm-rate/archive").Select(Path.GetFileName));
            }
        }

        /// <summary>
        /// A line the program cannot take is logged; the other lines of its file still land.
        /// </summary>
        [Fact]
        public void N1_LineMissingAKeyIsLoggedAndTheOtherLinesLand()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section("SITEMINDER")))
            {
                work.Write("cm-rate/cm-rates-000013.txt", "cm=1|type=DBL|date=2027-03-01|rate=120\ncm=1|type=DBL|date=2027-03-02\n" +
                    "cm=1|type=DBL|date=2027-03-03|rate=130\n");

                Rate(work, "style=new");

                Assert.Contains("Cannot process line cm=1|type=DBL|date=2027-03-02", work.Log("cm-rate.txt"));
                Assert.Equal(new[] { "2027-03-01|120", "2027-03-03|130" }, Sql("select day, rate from rates order by day"));
                Assert.Equal(new[] { "cm-rates-000013.txt" }, work.Files("cm-rate/archive").Select(Path.GetFileName));
            }
        }

        /// <summary>
        /// A file that fails to load (a key twice in a line) lands no row and stays in place; once
        /// mended, the next pass loads and archives it.
        /// </summary>
        [Fact]
        public void N1_FileThatFailsToLoadStaysForTheNextPass()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section("SITEMINDER")))
            {
                string file = work.Write("cm-rate/cm-rates-000014.txt", "cm=1|type=DBL|date=2027-03-01|rate=120\ncm=1|type=DBL|date=2027-03-02|rate=120|rate=130\n");

                Rate(work, "style=new");

                Assert.Empty(Sql("select day from rates"));
                Assert.Equal(new[] { file }, work.Files("cm-rate"));

                File.WriteAllText(file, "cm=1|type=DBL|date=2027-03-01|rate=120\ncm=1|type=DBL|date=2027-03-02|rate=130\n");
                Rate(work, "style=new");

                Assert.Equal(new[] { "2027-03-01|120", "2027-03-02|130" }, Sql("select day, rate from rates order by day"));
                Assert.Empty(work.Files("cm-rate"));
            }
        }

        /// <summary>
        /// A later file replaces the row of its cm, room and day (pending again, sent again); a
        /// pending row changed before yesterday is dropped unsent, an uploaded one and one changed
        /// yesterday stay.
        /// </summary>
        [Fact]
        public void N1_LaterFileReplacesRowAndStalePendingRowsArePurged()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section("SITEMINDER")))
            {
                work.Write("cm-rate/cm-rates-000021.txt", string.Concat(new[] { "01", "02", "03", "04" }.Select(d => "cm=1|type=DBL|date=2027-03-" + d + "|rate=120\n")));
                Rate(work, "style=new");
                Sql("update rates set changedate='2020-01-01 00:00:00'");
                Sql("update rates set uploaded=0 where day in ('2027-03-01', '2027-03-04')");
                Sql("update rates set changedate='" + DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd") + " 12:00:00' where day='2027-03-04'");
                work.Write("cm-rate/cm-rates-000022.txt", "cm=1|type=DBL|date=2027-03-03|rate=140|min stay=3\n");

                Rate(work, "style=new");

                Assert.Equal(new[] { "2027-03-02|120|1|1|000021", "2027-03-03|140|3|1|000022", "2027-03-04|120|1|1|000021" },
                    Sql("select day, rate, min_stay, uploaded, token from rates order by day"));
                string[] sent = standin.Received("siteminder");
                Assert.Equal(2, sent.Length);
                Assert.Equal(new[] { "2027-03-03 2027-03-03 140", "2027-03-04 2027-03-04 120" }, Ranges(sent.Skip(1), OtaRange));
            }
        }

        /// <summary>
        /// One section per channel: each cm's rows go per room, as day ranges, to its channel, and
        /// are then marked uploaded.
        /// </summary>
        [Fact]
        public void N2_PendingRowsGoToEveryChannelAsDayRanges()
        {
            string[] cms = { "SITEMINDER", "LEVART", "STAAH", "UPDATE247", "SU" };
            using (Standin standin = new Standin())
            using (Work work = new Work(string.Concat(cms.Select((cm, i) => Section(cm, i + 1)))))
            {
                work.Write("cm-rate/cm-rates-000007.txt", string.Concat(cms.Select((cm, i) => Lines(i + 1))));

                Rate(work, "style=new");

                foreach (string cm in cms)
                {
                    AssertKept(standin, cm);
                    Assert.Equal(2, standin.Received(cm.ToLower()).Length);
                }
                string[] sent = standin.Received("siteminder");
                Assert.Contains("EchoToken=\"000007-DBL\"", sent[0]);
                Assert.Contains("EchoToken=\"000007-TWN\"", sent[1]);
                Assert.Equal(Merged, Ranges(sent, OtaRange));
                Assert.Equal(new[] { "35|35" }, Sql("select count(*), sum(uploaded) from rates"));
            }
        }

        /// <summary>
        /// Days join into one range only when they follow on with equal rate, single, extras and
        /// min stay.
        /// </summary>
        [Fact]
        public void N2_RangeJoinsOnlyConsecutiveDaysWithEqualValues()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section("SU")))
            {
                work.Write("cm-rate/cm-rates-000031.txt", string.Concat(new[] { "01|rate=120|min stay=2", "02|rate=120|min stay=2", "03|rate=120|min stay=3",
                    "04|rate=130|min stay=3", "06|rate=130|min stay=3", "07|rate=130|min stay=3|single=100", "08|rate=130|min stay=3|single=100",
                    "09|rate=130|min stay=3|single=100|extra child=10" }.Select(d => "cm=1|type=DBL|date=2027-03-" + d + "\n")));

                Rate(work, "style=new");

                string[] sent = standin.Received("su");
                Assert.Single(sent);
                Assert.Equal(new[] { "2027-03-01 2027-03-02 120", "2027-03-03 2027-03-03 120", "2027-03-04 2027-03-04 130",
                    "2027-03-06 2027-03-06 130", "2027-03-07 2027-03-08 100", "2027-03-09 2027-03-09 100" },
                    Ranges(sent, "\"from\":\"(\\S+?)\",\"to\":\"(\\S+?)\",.*?\"(?:price|value)\":\\s*\"(\\d+)\""));
                Assert.Contains("\"SU100|DBL|2027-03-03\": 3", standin.Kept("su", "minstay"));
            }
        }

        /// <summary>
        /// A refused send leaves its cm's rows pending while another cm's go through; the next
        /// run sends them. A cm with no or an unsupported section is logged and stays pending.
        /// </summary>
        [Fact]
        public void N2_OnlyRowsSentWithoutErrorAreMarkedUploaded()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(Section("SITEMINDER", 1, "getpw=wrong") + Section("LEVART", 2) + Section("USEROSS", 3)))
            {
                work.Write("cm-rate/cm-rates-000008.txt", Lines(1) + Lines(2) + Lines(3) + "cm=4|type=DBL|date=2027-03-01|rate=1\n");

                Rate(work, "style=new");

                string pending = "select cm, count(*), sum(uploaded) from rates group by cm order by cm";
                Assert.Equal(new[] { "1|7|0", "2|7|7", "3|7|0", "4|1|0" }, Sql(pending));
                Assert.Equal("", standin.Kept("siteminder", "rates"));
                AssertKept(standin, "LEVART");
                Assert.Contains("cm 3 useross not supported", work.Log("cm-rate.txt"));
                Assert.Contains("no cm.ini section for cm 4", work.Log("cm-rate.txt"));

                work.Write("cm.ini", Section("SITEMINDER") + Section("LEVART", 2) + Section("USEROSS", 3));
                Rate(work, "style=new");

                Assert.Equal(new[] { "1|7|7", "2|7|7", "3|7|0", "4|1|0" }, Sql(pending));
                AssertKept(standin, "SITEMINDER");
                Assert.Equal(2, standin.Received("levart").Length);
            }
        }
    }
}
