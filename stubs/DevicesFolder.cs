// Part of the stand-ins: finds the folder that holds the simulated scales' files. Linked into each
// stand-in that reads them (ScaleSimulator, Ls6Sdk, PlusSdk).
using System;
using System.IO;

namespace StandIns
{
    static class DevicesFolder
    {
        /// <summary>$SCALE_DEVICES, else the first stubs/devices found upwards from the running program, else null.</summary>
        public static string Find()
        {
            string env = Environment.GetEnvironmentVariable("SCALE_DEVICES");
            if (!string.IsNullOrEmpty(env))
                return env;
            for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string path = Path.Combine(dir.FullName, "stubs", "devices");
                if (Directory.Exists(path))
                    return path;
            }
            return null;
        }
    }
}
