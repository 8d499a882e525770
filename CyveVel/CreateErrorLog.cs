/*
 * Writes one tab-separated line per error (local time to the second, method, IP, message),
 * creating the folder first when needed.
 */
using System;
using System.IO;

namespace CyveVel
{
    /// <summary>Appends errors to debug/ErrorLog.txt beside the running assembly.</summary>
    internal static class CreateErrorLog
    {
        static readonly object Gate = new object();

        internal static void InsertErrorLog(string method, string ip, string message)
        {
            // Every failure, such as a folder that cannot be written, is swallowed, so logging
            // never throws into the caller.
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug");
                // Appends from threads calling this class run one at a time, so lines never
                // interleave.
                lock (Gate)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "ErrorLog.txt"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + method + "\t" + ip + "\t" + message + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
