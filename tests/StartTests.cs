using System.IO;
using Xunit;

namespace Backend.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The config samples as the README copies them: each program starts under Mono from bin/
        /// and writes its start lines to log\.
        /// </summary>
        [Fact]
        public void ConfigSamples_StartEveryProgram()
        {
            using (Standin standin = new Standin())
            using (Work work = new Work(File.ReadAllText(Path.Combine(Repo.Root, "config", "cm.ini"))))
            {
                Repo.Run("valrovan-cm-put-new.exe", work.Arg);
                Assert.Contains("cm-put.exe", work.Log("cm-put.txt"));
                Assert.Contains("cm = LEVART", work.Log("cm-put.txt"));

                Repo.Run("cm-rate.exe", work.Arg);
                Assert.Contains("cm-rate.exe", work.Log("cm-rate.txt"));
                Assert.Contains("Missing rate filename", work.Log("cm-rate.txt"));

                Repo.Run("valrovan-cm-get-new.exe", work.Arg);
                Assert.Contains("cm-get:started for cm = LEVART", work.Log("cm-get.txt"));
                Assert.Contains("Completed", work.Log("cm-get.txt"));
            }
        }
    }
}
