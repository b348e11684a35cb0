/*
 * The newer face of the shared globals: the same work folder, log, configuration and ids as
 * webServices.g, under the names the newer classes use. getConfigValue answers "" where g answers
 * "***".
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using webServices;

namespace Common
{
    public class CM_G
    {
        [DllImport("valrovan102.DLL", EntryPoint = "decode", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr decodeNative(IntPtr encoded);

        public static string path
        {
            get { return g.filepath; }
            set { g.filepath = value; }
        }

        public static string process
        {
            get { return webService.process; }
            set { webService.process = value; }
        }

        public static string logFileName
        {
            get { return webService.logFileName; }
            set { webService.logFileName = value; }
        }

        public static void WriteLog(string message, int ErrorLevel = 0, bool debug = false)
        {
            g.WriteLog(message, ErrorLevel, debug);
        }

        public static string getConfigValue(string Field)
        {
            string value = g.getConfigValue(Field);
            return value == "***" ? "" : value;
        }

        public static void setConfigValue(string Field, string Value)
        {
            g.setConfigValue(Field, Value);
        }

        public static string GetID()
        {
            return g.GetID(false);
        }

        public static string GetNextID()
        {
            return g.GetNextID();
        }

        /// <summary>
        /// A password starting with [ is encoded and goes through valrovan102's decode, as
        /// getConfigValue does for getpw; any other value is returned as it is.
        /// </summary>
        public static string decode(string pw)
        {
            if (pw == null || !pw.StartsWith("[")) return pw;
            IntPtr h = Marshal.StringToHGlobalAnsi(pw);
            string decoded = Marshal.PtrToStringAnsi(decodeNative(h));
            Marshal.FreeHGlobal(h);
            return decoded;
        }

        /// <summary>
        /// Another running instance of this program, or null when there is none.
        /// </summary>
        public static Process PriorProcess()
        {
            Process current = Process.GetCurrentProcess();
            foreach (Process p in Process.GetProcessesByName(current.ProcessName))
                if (p.Id != current.Id) return p;
            return null;
        }
    }
}
