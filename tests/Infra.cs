/*
 * What the tests share: the built programs of bin/, started under Mono as their users start them,
 * a fresh stand-in server on localhost:3000 for each test that needs one, and a work folder holding
 * a cm.ini and the sample cm-config.xml. Programs refuse a second instance and the server has one
 * port, so the tests run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    static class Repo
    {
        public static readonly string Root = FindRoot();
        public static readonly string Bin = Path.Combine(Root, "bin");

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "build", "Backend.props"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>
        /// Starts a program of bin/ from bin/, with MONO_IOMAP=all, feeds it input and returns what
        /// it printed once it has ended.
        /// </summary>
        public static string RunWithInput(string exe, string input, params string[] args)
        {
            ProcessStartInfo si = new ProcessStartInfo("mono", exe + " " + string.Join(" ", args));
            si.WorkingDirectory = Bin;
            si.UseShellExecute = false;
            si.RedirectStandardInput = true;
            si.RedirectStandardOutput = true;
            si.RedirectStandardError = true;
            si.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(si))
            {
                p.StandardInput.Write(input ?? "");
                p.StandardInput.Close();
                string err = "";
                Thread t = new Thread(() => err = p.StandardError.ReadToEnd());
                t.Start();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(300000), exe + " did not end");
                t.Join();
                return output + err;
            }
        }

        public static string Run(string exe, params string[] args)
        {
            return RunWithInput(exe, "", args);
        }

        /// <summary>
        /// Waits for the companion programs a run started in the background to end.
        /// </summary>
        public static void WaitForPrograms()
        {
            for (int i = 0; i < 600 && Directory.GetDirectories("/proc").Any(IsProgram); i++)
                Thread.Sleep(100);
        }

        static bool IsProgram(string procDir)
        {
            try { return File.ReadAllText(Path.Combine(procDir, "cmdline")).Contains("valrovan-cm-"); }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// The stand-in server with a state folder of its own, seeded afresh; stopped on Dispose.
    /// </summary>
    class Standin : IDisposable
    {
        public readonly string State = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
        readonly Process server;

        public Standin()
        {
            ProcessStartInfo si = new ProcessStartInfo("python3", "\"" + Path.Combine(Repo.Root, "stubs", "standin", "standin.py") + "\" --port 3000 --state \"" + State + "\"");
            si.UseShellExecute = false;
            server = Process.Start(si);
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", 3000)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new Exception("the stand-in server did not start");
        }

        /// <summary>
        /// What the server kept of one kind for one channel (its JSON file), or "" when nothing.
        /// </summary>
        public string Kept(string channel, string kind)
        {
            string file = Path.Combine(State, "kept", channel + "-" + kind + ".json");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        /// <summary>
        /// The messages received for a channel, oldest first.
        /// </summary>
        public string[] Received(string channel)
        {
            string dir = Path.Combine(State, "received", channel);
            return Directory.Exists(dir) ? Directory.GetFiles(dir).OrderBy(f => f).Select(File.ReadAllText).ToArray() : new string[0];
        }

        public void Dispose()
        {
            try { server.Kill(); server.WaitForExit(); } catch (InvalidOperationException) { }
            Directory.Delete(State, true);
        }
    }

    /// <summary>
    /// A work folder for path=, holding the given cm.ini and the sample cm-config.xml.
    /// </summary>
    class Work : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "work-" + Guid.NewGuid().ToString("N"));

        public Work(string cmIni)
        {
            Directory.CreateDirectory(Dir);
            if (cmIni != null) Write("cm.ini", cmIni);
            File.Copy(Path.Combine(Repo.Root, "config", "cm-config.xml"), Path.Combine(Dir, "cm-config.xml"));
        }

        public string Arg { get { return "path=" + Dir; } }

        public string Write(string name, string text)
        {
            string file = Path.Combine(Dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        public string Read(string name)
        {
            string file = Path.Combine(Dir, name);
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        public string[] Files(string folder, string pattern = "*")
        {
            string dir = Path.Combine(Dir, folder);
            return Directory.Exists(dir) ? Directory.GetFiles(dir, pattern).OrderBy(f => f).ToArray() : new string[0];
        }

        public string Log(string name)
        {
            return Read(Path.Combine("log", name));
        }

        public void Dispose()
        {
            Repo.WaitForPrograms();
            Directory.Delete(Dir, true);
        }
    }
}
