using System;
using System.IO;

namespace ValneNo
{
    /// <summary>Appends errors to debug/ErrorLog.txt beside the program (the folder MainForm's DeleteDirectory names).</summary>
    static class CreateError
    {
        static readonly object Gate = new object();

        public static void InsertErrorLog(string method, string message)
        {
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug");
                lock (Gate)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "ErrorLog.txt"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + method + "\t" + message + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
