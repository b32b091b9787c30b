using System;
using System.IO;
using System.Threading;
using Xunit;

using NordazaLib;

namespace tests {
    public class LifecycleTests {
        const string Config = "servers=127.0.0.1\nexcludeAdmin=true\nrefreshSession=false\n";

        [Fact]
        public void SecondInstanceExitsAndTheFirstKeepsRunning()
        {
            // Each run has its own folder, so only the loopback port Global.MY_PORT can clash.
            using (var first = new Run(Config).Start())
            using (var second = new Run(Config).Start()) {
                Assert.True(second.Process.WaitForExit(10000));
                Assert.Contains("Couldn't start MyServer. There might be another instance running.", second.Output);
                Assert.False(first.Process.HasExited, first.Output);
            }
        }

        [Fact]
        public void StopFileAtStartIsDeletedAndOneMadeLaterStopsTheProgram()
        {
            using (var run = new Run(Config)) {
                string stopFile = run.PathOf(NxPath.STOP_FILE);
                // A stop file present at start must not stop the program.
                File.WriteAllText(stopFile, "");
                run.Start();
                // Gives the program time to get past its start before checking it still runs.
                Thread.Sleep(2000);
                Assert.False(run.Process.HasExited, run.Output);
                Assert.False(File.Exists(stopFile));

                File.WriteAllText(stopFile, "");
                Assert.True(run.Process.WaitForExit(3000));
                Assert.False(File.Exists(stopFile));
            }
        }

        [Fact]
        public void RolledLogFilesOlderThanTenDaysAreDeletedAtStart()
        {
            using (var run = new Run(Config)) {
                string log = run.PathOf(NxPath.LOG_FILENAME);
                // "recent" is nine days old, just inside the ten days kept. "old" is far outside
                // them.
                string old = log + "-2000-01-01", recent = log + DateTime.Now.AddDays(-9).ToString("-yyyy-MM-dd");
                // This file has an old date but a name other than LOG_FILENAME, so it must
                // survive.
                string other = run.PathOf(Path.Combine(NxPath.LOG_PATH, "other-2000-01-01.log"));
                Directory.CreateDirectory(run.PathOf(NxPath.LOG_PATH));
                foreach (string file in new[] { old, recent, other })
                    File.WriteAllText(file, "");

                run.Start();
                Assert.False(File.Exists(old));
                Assert.True(File.Exists(recent) && File.Exists(other) && File.Exists(log));
            }
        }
    }
}
