using System.IO;
using System.Threading;
using Xunit;

using NordazaLib;

namespace tests {
    public class StartTests {
        [Fact]
        public void StartsLogsItsConfigAndKeepsRunning()
        {
            using (var run = new Run("servers=127.0.0.1\nexcludeAdmin=true\nrefreshSession=false\n").Start()) {
                // bool formats as "True" and "False", matching Config.ToString.
                string config = "Config, servers = 127.0.0.1, excludeAdmin = True, refreshSession = False.";
                Assert.Contains(Global.NAME_VERSION, run.Output);
                Assert.Contains(config, run.Output);

                // net session is polled at once and again after 5 s
                Thread.Sleep(7000);
                Assert.False(run.Process.HasExited, run.Output);
                // ReadWrite sharing is needed because the running program still holds the log open
                // for writing.
                using (var log = new FileStream(run.PathOf(NxPath.LOG_FILENAME), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    Assert.Contains(config, new StreamReader(log).ReadToEnd());
            }
        }

        [Fact]
        public void ConfigWithNoServerExits()
        {
            // An empty servers list makes IsValid false, so the program should exit.
            using (var run = new Run("servers=\nexcludeAdmin=true\nrefreshSession=false\n").Start()) {
                Assert.True(run.Process.WaitForExit(10000));
                Assert.Contains("Invalid config value!", run.Output);
            }
        }
    }
}
