using System;
using System.IO;
using System.Linq;
using System.Threading;
using CyveVel;
using Xunit;

[assembly: CollectionBehavior(MaxParallelThreads = 4)]

namespace CyveVel.Tests
{
    /// <summary>A simulated LSG scale on its own 127.0.0.x address, seeded from stubs/devices, and a connector to it.</summary>
    public class ScaleFixture : IDisposable
    {
        public readonly string Ip, Folder, File;
        public readonly int Port;
        public readonly ScaleSimulator.Simulator Simulator;
        public ScaleConnector Scale;

        public ScaleFixture(string ip, int port, bool connect)
        {
            Ip = ip;
            Port = port;
            Folder = Path.Combine(Path.GetTempPath(), "cyvevel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            File = Path.Combine(Folder, "LSG_" + ip + "_" + port + ".txt");
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "devices")))
                dir = dir.Parent;
            System.IO.File.Copy(Path.Combine(dir.FullName, "stubs", "devices", "LSG_127.0.0.2_5002.txt"), File);
            Simulator = new ScaleSimulator.Simulator(Folder);
            Simulator.Start();
            Scale = new ScaleConnector(ip, port, 0, false, false);
            if (connect)
            {
                Assert.Equal(0, Scale.ConnectToScale().Result);
                // Connecting shows two notices 0.5 s apart; the second clear may retry 1 s later.
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// Runs one call after the notices of the previous one have cleared (about 3.5 s). A send that
        /// meets the connector's own status probe on the socket is refused at once as busy (4), and is
        /// tried again, as a person would.
        /// </summary>
        public T Do<T>(Func<ScaleConnector, T> call)
        {
            for (int attempt = 1; ; attempt++)
            {
                Thread.Sleep(4000);
                T result = call(Scale);
                if (attempt == 3 || !(result is int) || (int)(object)result != 4)
                    return result;
            }
        }

        /// <summary>The record in the scale's memory that starts with the given fields, or null.</summary>
        public string Record(params string[] fields)
        {
            string head = string.Join("\t", fields) + "\t";
            return System.IO.File.ReadAllLines(File).FirstOrDefault(l => (l + "\t").StartsWith(head));
        }

        /// <summary>Waits up to 5 s until the scale's memory holds (or no longer holds) this exact record.</summary>
        public bool Has(string line, bool present = true)
        {
            for (int i = 0; i < 50 && System.IO.File.ReadAllLines(File).Contains(line) != present; i++)
                Thread.Sleep(100);
            return System.IO.File.ReadAllLines(File).Contains(line) == present;
        }

        public void Dispose()
        {
            Scale.Dispose();
            Simulator.Stop();
            Directory.Delete(Folder, true);
        }
    }

    public class ProductScale : ScaleFixture { public ProductScale() : base("127.0.0.23", 5023, true) { } }
    public class SettingScale : ScaleFixture { public SettingScale() : base("127.0.0.24", 5024, true) { } }
}
