// Stand-in for the installed control panel's common library (psacommon): logging, its
// configuration and temporary file names, with only the members that src/ calls.
using System;
using System.IO;
using psaobsolete;

namespace psacommon
{
    public enum LogType
    {
        LOG_EXCEPTION,
        LOG_DEBUG,
        LOG_WARNING,
        error,
        info,
        warning,
        debug
    }

    public static class Log
    {
        /// <summary>True: lines go to standard error; false: to pre9-backup-convert.log in the temp folder.</summary>
        public static bool OutToConsole = true;

        public static void Write(LogType type, object value)
        {
            Exception exception = value as Exception;
            string line = type + ": " + (exception != null ? exception.Message : Convert.ToString(value));
            if (OutToConsole)
            {
                Console.Error.WriteLine(line);
            }
            else
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "pre9-backup-convert.log"), line + Environment.NewLine);
            }
        }
    }

    public static class PSAConfig
    {
        public static string ProductRootDirectory
        {
            get { return psa.getInstance()["PRODUCT_ROOT_D"]; }
        }

        public static bool DebugMode
        {
            get { return Environment.GetEnvironmentVariable("DebugMode") == "true"; }
        }
    }

    public static class FileUtils
    {
        public static string generateTempFileName(string dir, string ext)
        {
            return Path.Combine(dir, Guid.NewGuid().ToString("N") + "." + ext);
        }
    }
}
