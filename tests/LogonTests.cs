using System.IO;
using System.Threading;
using Xunit;

namespace tests {
    public class LogonTests {
        /// <summary>
        /// Lines in the login servers' "/LHU &lt;ip&gt; &lt;md5&gt;" form that the logons below
        /// should produce.
        /// </summary>
        const string Alice = "/LHU 127.0.0.5 6384e2b2184bcbf58eccf10ca7a6563c";
        const string Bob = "/LHU 127.0.0.7 9f9d51bc70ef21ca5c14f307980a29d8";
        const string Admin = "/LHU 127.0.0.8 200ceb26807d6bf99fd6f4f0d1ca54d4";
        /// <summary>
        /// Both entries are loopback, so the test's one listener gets every line twice.
        /// </summary>
        const string TwoServers = "servers=127.0.0.1,localhost\n";

        [Fact]
        public void EventLogLogonIsSentToEveryServer()
        {
            using (var run = new Run(TwoServers + "excludeAdmin=false\nrefreshSession=false\n")) {
                run.Listen();
                run.Start();
                run.Logon("Alice", "127.0.0.5");
                run.Logon("Administrator", "127.0.0.8");
                // Two logons times two servers gives four lines.
                Run.WaitFor(() => run.Lines.Count >= 4, 20);
                // A logon goes to every server before the next logon is sent.
                Assert.Equal(new[] { Alice, Alice, Admin, Admin }, run.Lines);
            }
        }

        [Fact]
        public void EventLogSkipsMachineAccountsNonIPv4SourcesAdministratorAndRepeats()
        {
            // Repeats are skipped only within one minute, so the minute must not turn mid-test.
            Run.WaitClearOfMinuteTurn(20);
            using (var run = new Run("servers=127.0.0.1\nexcludeAdmin=true\nrefreshSession=false\n")) {
                run.Listen();
                run.Start();
                run.Logon("PC1$", "127.0.0.6");
                // "-" is not an IPv4 address, so this logon is skipped.
                run.Logon("carol", "-");
                run.Logon("Administrator", "127.0.0.8");
                run.Logon("alice", "127.0.0.5");
                run.Logon("alice", "127.0.0.5");
                run.Logon("bob", "127.0.0.7");
                Run.WaitFor(() => run.Lines.Contains(Bob), 20);
                // Bob is sent last. The extra second lets any late line show up before the check.
                Thread.Sleep(1000);
                Assert.Equal(new[] { Alice, Bob }, run.Lines);
            }
        }

        [Fact]
        public void NetSessionRowsAreSentToEveryServer()
        {
            using (var run = new Run(TwoServers + "excludeAdmin=true\nrefreshSession=false\n")) {
                // "localhost" is expected to arrive as 127.0.0.1. The capital in "Bob" still gives
                // the Bob line.
                File.WriteAllText(run.PathOf("sessions.txt"), "localhost alice\n127.0.0.7 Bob\n");
                run.Listen();
                run.Start();
                Run.WaitFor(() => run.Lines.Count >= 4, 20);
                string localAlice = Alice.Replace("127.0.0.5", "127.0.0.1");
                Assert.Equal(new[] { localAlice, localAlice, Bob, Bob }, run.Lines);
            }
        }

        [Fact]
        public void NetSessionSkipsComputersNonIPv4AddressesAdministratorAndRowsSeenInTheMinute()
        {
            // Needs room for start-up plus two polls 5 s apart within one minute.
            Run.WaitClearOfMinuteTurn(25);
            using (var run = new Run("servers=127.0.0.1\nexcludeAdmin=true\nrefreshSession=false\n")) {
                File.WriteAllText(run.PathOf("sessions.txt"), "127.0.0.6 PC1$\n::1 dave\n127.0.0.8 Administrator\n127.0.0.7 bob\n");
                run.Listen();
                run.Start();
                // the second poll, 5 s after the first
                Run.WaitFor(() => run.Output.Contains("already sent, 127.0.0.7 - bob"), 20);
                // bob was seen in both polls but sent only once.
                Assert.Equal(new[] { Bob }, run.Lines);
            }
        }

        [Fact]
        public void RefreshResendsEverySentPairEachMinuteToEveryServer()
        {
            using (var run = new Run(TwoServers + "excludeAdmin=true\nrefreshSession=true\n")) {
                run.Listen();
                run.Start();
                run.Logon("alice", "127.0.0.5");
                Run.WaitFor(() => run.Lines.Count >= 2, 20);
                // The second pair comes only with the minute's refresh, hence the longer wait.
                Run.WaitFor(() => run.Lines.Count >= 4, 70);
                Assert.Equal(new[] { Alice, Alice, Alice, Alice }, run.Lines);
            }
        }
    }
}
