// Stand-in for the installed control panel's legacy library (psaobsolete): its command line
// parser, its configuration (read here from the environment variables of the same names), hooks
// run through the system shell, and its legacy password cipher. The cipher's key can't be had:
// decryptLegacy8xPasswords is a plain stand-in that leaves the bytes as they are.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace psaobsolete
{
    /// <summary>Arguments come as --name=value or a bare --name, whose value is null.</summary>
    public class CmdArgsParser
    {
        private readonly Dictionary<string, string> m_args = new Dictionary<string, string>();

        public CmdArgsParser(string[] args)
        {
            foreach (string arg in args)
            {
                int equals = arg.IndexOf('=');
                m_args[equals < 0 ? arg : arg.Substring(0, equals)] = equals < 0 ? null : arg.Substring(equals + 1);
            }
        }

        public int Count
        {
            get { return m_args.Count; }
        }

        public bool Contains(string name)
        {
            return m_args.ContainsKey(name);
        }

        public string this[string name]
        {
            get
            {
                string value;
                return m_args.TryGetValue(name, out value) ? value : null;
            }
        }
    }

    public class psa
    {
        private static readonly psa s_instance = new psa();

        public static psa getInstance()
        {
            return s_instance;
        }

        /// <summary>A configuration value; one that is not set throws.</summary>
        public string this[string key]
        {
            get
            {
                string value = Environment.GetEnvironmentVariable(key);
                if (value == null)
                {
                    throw new KeyNotFoundException(string.Format("Configuration value '{0}' is not set", key));
                }
                return value;
            }
        }

        /// <summary>Stand-in: the legacy key can't be had, so the bytes are left as they are.</summary>
        public static void decryptLegacy8xPasswords(byte[] data)
        {
        }
    }

    public static class ExecUtils
    {
        /// <summary>Runs util followed by cmdLine through the system shell; throws when it exits non-zero.</summary>
        public static void execUtil(string util, string cmdLine)
        {
            string command = (util + " " + cmdLine).Trim();
            bool windows = OperatingSystem.IsWindows();
            ProcessStartInfo start = new ProcessStartInfo(windows ? "cmd.exe" : "/bin/sh");
            start.ArgumentList.Add(windows ? "/c" : "-c");
            start.ArgumentList.Add(command);
            start.UseShellExecute = false;
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new Exception(string.Format("Command '{0}' exited with code {1}", command, process.ExitCode));
                }
            }
        }
    }
}
