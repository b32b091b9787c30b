using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

using NordazaLib;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests {
    // The program started as the README starts it, by stubs/start.sh in a folder of its own, and a
    // login server of the test's own on 127.0.0.1 at Global.LOGIN_PORT.
    class Run : IDisposable {
        /// <summary>
        /// Four levels up from the folder the test assembly runs in. Moving that output folder
        /// breaks the path.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));

        /// <summary>
        /// A fresh folder for each run keeps config, log and stop files of tests apart.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "program-test-" + Guid.NewGuid().ToString("N"));
        public Process Process;
        private readonly StringBuilder output = new StringBuilder();
        private readonly List<string> lines = new List<string>();
        private TcpListener server;

        public Run(string config)
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(PathOf("config.txt"), config);
        }

        public string Output { get { lock (output) return output.ToString(); } }
        /// <summary>
        /// Returns a copy so callers can read it while the listener thread adds lines.
        /// </summary>
        public List<string> Lines { get { lock (lines) return new List<string>(lines); } }

        public void Listen()
        {
            // The fixed port is why test parallelization is disabled. A second listener could not
            // bind it.
            server = new TcpListener(IPAddress.Loopback, Global.LOGIN_PORT);
            server.Start();
            // A background thread does not keep the test process alive after the tests end.
            new Thread(() => {
                try {
                    while (true) {
                        // Connections are taken one at a time, so lines keep the order they were
                        // sent in.
                        using (var reader = new StreamReader(server.AcceptTcpClient().GetStream())) {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                                lock (lines) lines.Add(line);
                        }
                    }
                } catch (Exception) {
                    // the listener was stopped
                }
            }) { IsBackground = true }.Start();
        }

        public Run Start()
        {
            Process = Bash("start.sh");
            // Standard output and error go to one buffer, in arrival order.
            DataReceivedEventHandler add = (s, e) => { lock (output) output.AppendLine(e.Data); };
            Process.OutputDataReceived += add;
            Process.ErrorDataReceived += add;
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
            // The program counts as ready once this message appears. An early exit, as with a bad
            // config, also ends the wait.
            WaitFor(() => Output.Contains("ReadNetSession started") || Process.HasExited, 30);
            return this;
        }

        public void Logon(string user, string address)
        {
            // bash splits the arguments on spaces, so user and address must not contain spaces.
            Process p = Bash("logon.sh " + user + " " + address);
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        private Process Bash(string command)
        {
            // The working folder is the run's own, where the program looks for config.txt and
            // writes its log.
            var info = new ProcessStartInfo("bash", Stubs + "/" + command) {
                WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            return Process.Start(info);
        }

        public string PathOf(string name)
        {
            return Path.Combine(Dir, name);
        }

        public static void WaitFor(Func<bool> done, int seconds)
        {
            // Polls every 100 ms and fails the test once the time is up.
            for (var end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(100))
                Assert.True(DateTime.Now < end, "timed out");
        }

        // Waits for a new minute where fewer than the given seconds are left in this one, so that
        // a check of "once in the same minute" is not crossed by the minute's turn.
        public static void WaitClearOfMinuteTurn(int seconds)
        {
            // With 20 seconds, at second 45 it sleeps 16 s and resumes at second 1 of the next
            // minute.
            if (DateTime.Now.Second > 60 - seconds)
                Thread.Sleep((61 - DateTime.Now.Second) * 1000);
        }

        public void Dispose()
        {
            if (Process != null && !Process.HasExited)
                Process.Kill();
            if (server != null)
                server.Stop();
            // The process is ended first so its files are no longer in use.
            Directory.Delete(Dir, true);
        }
    }
}
