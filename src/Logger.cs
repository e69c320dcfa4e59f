using System;
using System.IO;

namespace OxmlGit
{
    // Appends one line a call to oxmlgit.log in the temp folder; a failure to write never reaches the caller.
    public static class Logger
    {
        private static readonly object Gate = new object();

        public static void Log(string where, string message)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + where + "] " + message + Environment.NewLine;
                lock (Gate) File.AppendAllText(Path.Combine(Path.GetTempPath(), "oxmlgit.log"), line);
            }
            catch { }
        }
    }
}
