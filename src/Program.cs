/*
 * Watches Windows logons and reports each user's IP address, with an MD5 hash of the lowercased
 * user name, to every configured server. Two threads find logons: one reacts to new Security event
 * log entries with instance id 4624, the other polls "net session" output every five seconds. Both
 * go through SendUname, which uses sentMap to skip a pair already sent in the same clock minute.
 * sentMap and ipMap are shared across threads under syncLock. An optional thread resends every
 * ipMap pair each minute, and the main thread handles the stop file and map clearing.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;

using log4net;

using NordazaLib;


namespace main {
    class Program {

        Config cfg;
        private ILog log;
    
        /// <summary>
        /// Subscribes to one named event log and forwards each newly written entry to HandleWrite.
        /// The EventLog is created with EnableRaisingEvents set before the handler is attached, so
        /// entries written after construction raise EntryWritten.
        /// </summary>
        private class EventLogMonitor { 
           /// <summary> 
           /// The callback function when New Entries were written to the log 
           /// </summary> 
           public Action<EventLogEntry> HandleWrite { get; set; }

           private readonly EventLog eventLog; 

           /// <summary> 
           /// Constructor 
           /// </summary> 
           /// <param name="logName">Name of the Log</param> 
           /// <param name="handleWrite">Optional EntryWrittenEvent Handler</param> 
           public EventLogMonitor(string logName, Action<EventLogEntry> handleWrite = null){ 
              // The log name is required; the handler may be set later through HandleWrite, but it
              // must be set before the first entry arrives.
              if (logName == null) throw new ArgumentNullException("logName"); 

              if (handleWrite != null) 
                 HandleWrite = handleWrite; 
              
              // Hook in  the eventLog 
              eventLog = new EventLog(logName) 
              { 
                 EnableRaisingEvents = true 
              };
              
              // then register the event handler 
              eventLog.EntryWritten += OnEntryWritten; 
           } 

           /// <summary> 
           /// Custom Event Handler 
           /// </summary> 
           private void OnEntryWritten(object source, EntryWrittenEventArgs e){ 
              //if we did not register an event handler, throw an exception 
              if (HandleWrite == null) 
                 throw new InvalidOperationException("Event log entry has been written but HandleWrite has not been defined."); 

              // Runs on the thread that raises the event, so HandleWrite must not assume it runs
              // on the thread that built the monitor.
              HandleWrite(e.Entry); 
           }

        }

        public Program()
        {
            // The helper library is initialised before the config singleton is fetched and the
            // logger is created.
            Lib.InitAll();
            cfg = Config.GetInstance();
            log = LogManager.GetLogger(typeof(Program));
        }

        private void StartMyServer()
        {
            try {
                // Binding the loopback port doubles as a single-instance guard: if a second copy
                // cannot bind, the catch logs and exits the process.
                TcpListener myServer = new TcpListener(IPAddress.Loopback, Global.MY_PORT);
                myServer.Start();
                while (true) {
                    // Accepted connections are closed at once; the listener only needs to hold the
                    // port.
                    TcpClient myClient = myServer.AcceptTcpClient();
                    myClient.Close();
                }

            } catch (Exception) {
                log.Error("Program.StartMyServer, Couldn't start MyServer. There might be another instance running.");
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Keys come from MakeSentKeyword; only key presence matters, and the bool value is never
        /// read.
        /// </summary>
        private Dictionary<string,bool> sentMap = new Dictionary<string,bool>();
        /// <summary>
        /// Maps each IP to the last user name sent for it; RefreshSession resends from this map.
        /// </summary>
        private Dictionary<string, string> ipMap = new Dictionary<string, string>();

        private string MakeSentKeyword(string ip, string uname)
        {
            // The key ends with a minute stamp, so a pair seen again within the same minute
            // matches and is skipped. One minute later the key differs and the pair is sent again.
            // Matching is case-sensitive on the user name.
            return string.Format("{0},{1},{2}", ip, uname, DateTime.Now.ToString("yyyyMMddHHmm"));
        }

        private readonly object syncLock = new object();

        private bool IsRecentlySent(string ip, string uname)
        {
            lock (syncLock) {
                return sentMap.ContainsKey(MakeSentKeyword(ip, uname));
            }
        }

        private void AddSentMap(string ip, string uname)
        {
            lock (syncLock) {
                sentMap[MakeSentKeyword(ip, uname)] = true;
                ipMap[ip] = uname;
            }
        }

        /// <summary>
        /// Sends without checking or updating sentMap; SendUname and RefreshSession call this
        /// directly.
        /// </summary>
        private void _SendUname(string ip, string uname)
        {
            // compute only one uname md5 hash.
            string hashed = Lib.MD5Hash(uname.ToLower());

            foreach (string server in cfg.GetServerArr()) {
                // The message is the same for every server, carrying the raw IP and the hash of
                // the lowercased name, so "Bob" and "bob" send identical text.
                string toSend = string.Format("/LHU {0} {1}", ip, hashed);
                log.Debug("Program._SendUname, " + toSend);
                Lib.SockPrintLine(server, Global.LOGIN_PORT, toSend, 2000);
            }
        }

        private void SendUname(string ip, string uname)
        {
            if (IsRecentlySent(ip, uname)) {
                log.DebugFormat("Program.SendUname, Already sent, uname = {0}.", uname);
                return ;
            }

            // The pair is recorded only after every server has been tried, and it is recorded
            // whatever those sends returned.
            _SendUname(ip, uname);
            AddSentMap(ip, uname);
        }

        /// <summary>
        /// Turns "Key: Value" lines into a case-insensitive StringDictionary. Lines without a colon
        /// are ignored, and a repeated key keeps its last value.
        /// </summary>
        private static StringDictionary ParseEventLogMessage(string text)
        {
            StringDictionary ret = new StringDictionary();
            foreach (var record in text.Split('\n'))
            {
                var field = record.Trim();

                if (field.Contains(":")){
                    var key_value = field.Split(':');
                    // Only the text between the first and second colon becomes the value. For
                    // example, "Source Network Address: ::1" yields an empty value, which then
                    // fails the IPv4 check.
                    ret[key_value[0].Trim()] = key_value[1].Trim();
                }
            }

            return ret;
        }

        private void ReadEventLog()
        {
            try {
                var monitor = new EventLogMonitor("Security", (entry) => {
                    // Only successful-logon entries (4624) are handled; all others return at once.
                    if (entry.InstanceId != 4624)
                        return;

                    StringDictionary fields = ParseEventLogMessage(entry.Message);

                    // A missing key makes the StringDictionary indexer return null.
                    string uname = fields["Account Name"];
                    string ip = fields["Source Network Address"];

                    // Names ending in "$" are computer accounts and are skipped, as are sources
                    // without a plain IPv4 address.
                    if (!uname.EndsWith("$") && Lib.IsValidIPv4(ip)) { 

                        log.InfoFormat("Program.ReadEventLog, A user detected, username = {0}, ip = {1}.", 
                                       uname, ip);

                        // The comparison is exact, so only "Administrator" with that casing is
                        // excluded here.
                        if (cfg.excludeAdmin && uname == "Administrator") {
                            log.Info("Program.ReadEventLog, We exclude admin.");
                            return;
                        }

                        SendUname(ip, uname);
                    }
                });

            } catch (Exception e) {
                log.Error("Program.ReadEventLog, Couldn't read event log, " + e.Message);
                Environment.Exit(-1);
            }

            // Keeps this thread from returning while the monitor delivers events through its
            // callback.
            while (true) {
                Thread.Sleep(10);
            }
        }

        private string RunNetSession()
        {
            StringBuilder ret = new StringBuilder();
            using (Process p = new Process())
            {
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.Arguments = "/c net session";
                p.StartInfo.FileName = @"C:\Windows\System32\cmd.exe";
                p.Start();

                string line = null;
                // All output is read before WaitForExit, so the child never blocks on a full
                // output pipe. Each line is trimmed and joined with "\n", then the whole result is
                // trimmed.
                while ((line = p.StandardOutput.ReadLine()) != null){
                    ret.Append(line.Trim()).Append("\n");
                }
                p.WaitForExit();

                return ret.ToString().Trim();
            }
        }

        private string HostnameToIp(string hostname)
        {
            try {
                // Returns the first address that passes the IPv4 check. If none passes, or the
                // lookup throws, the hostname comes back unchanged, and the caller's second IPv4
                // check rejects it.
                var addresses = Dns.GetHostAddresses(hostname);

                foreach (var addr in addresses) {
                    string addrStr = addr.ToString();
                    if (Lib.IsValidIPv4(addrStr))
                        return addrStr;
                }

                return hostname;

            } catch (Exception) {
            }

            return hostname;
        }

        private void ReadNetSession()
        {
            while (true) {
                var output = RunNetSession();
                foreach (var line in output.Split('\n')) {
                    string trimmedLine = line.Trim();

                    // Lines containing "session" are header or status text rather than session
                    // rows.
                    if (trimmedLine.Contains("session")) 
                        continue;

                    string[] cols = Regex.Split(trimmedLine, @"\s+");

                    if (cols.Length < 2)
                        continue;

                    string ipWithPrefix = cols[0].Trim();
                    string uname = cols[1].Trim().ToLower();

                    // It must start with \ and cannot be a computer (end with $).
                    if (!ipWithPrefix.StartsWith("\\") || uname.EndsWith("$"))
                        continue;

                    // remove prefix
                    ipWithPrefix = ipWithPrefix.Replace('\\', ' ').Trim();
                    if (string.IsNullOrEmpty(ipWithPrefix))
                        continue;

                    // Addresses with a colon are only logged here; they then fail the IPv4 checks
                    // below and are skipped.
                    if (ipWithPrefix.Contains(":")) {
                        log.InfoFormat("Program.ReadNetSession, IPv6 bypass for {0}.", ipWithPrefix);
                    }

                    if (!Lib.IsValidIPv4(ipWithPrefix)) {
                        ipWithPrefix = HostnameToIp(ipWithPrefix);
                    }

                    // A value still not IPv4 is skipped.
                    if (!Lib.IsValidIPv4(ipWithPrefix)) {
                        log.InfoFormat("Program.ReadNetSession, Not a valid IP address, {0}.", ipWithPrefix);
                        continue;
                    }

                    if (cfg.excludeAdmin && uname.ToLower() == "administrator") {
                        log.InfoFormat("EventMon.readEvent, We exclude administrator, {0}.", ipWithPrefix);
                        continue;
                    }

                    // This check only logs repeats at debug level; SendUname repeats the same
                    // check before sending.
                    if (IsRecentlySent(ipWithPrefix, uname)) {
                        log.DebugFormat("Program.ReadNetSession, Found by 'net session', but already sent, {0} - {1}.", ipWithPrefix, uname);
                        continue;
                    }

                    log.InfoFormat("Program.ReadNetSession, Found by 'net session', {0} - {1}.", ipWithPrefix, uname);

                    SendUname(ipWithPrefix, uname);
                }

                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Copies the keys under the lock, so callers can iterate without holding syncLock.
        /// </summary>
        private List<string> copySentMapKeys()
        {
            List<string> list = new List<string>();

            lock (syncLock) {
                foreach (string key in sentMap.Keys) {
                    list.Add(key);
                }
            }

            return list;
        }

        /// <summary>
        /// Snapshots ipMap so network sends happen outside the lock and do not block the logon
        /// threads.
        /// </summary>
        private Dictionary<string, string> copyIpMap()
        {
            var cp = new Dictionary<string, string>();

            lock (syncLock) {
                foreach (var pair in ipMap) {
                    cp[pair.Key] = pair.Value;
                }
            }

            return cp;
        }

        // Refresh Samba session to keep it,
        // when user logins from NX-for-Windows.
        private void RefreshSession()
        {
            while (true) {
                Thread.Sleep(60000);

                foreach (var pair in copyIpMap()) {
                    string ip = pair.Key;
                    string uname = pair.Value;

                    log.DebugFormat("Program.RefreshSession, ip = {0}, uname = {1}.", ip, uname);
                    // Bypasses sentMap, so every known pair is resent about once per minute even
                    // if it was just sent.
                    _SendUname(ip, uname);
                    Thread.Sleep(10);
                }
            }
        }

        private void deleteOldLogFiles()
        {
            // Files whose date suffix sorts before this cutoff are deleted. Both use the
            // yyyy-MM-dd form, so string order matches date order.
            string targetDate = DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd");

            foreach (string filename in Directory.GetFiles(NxPath.LOG_PATH)) {
                if (filename.Contains("-")){
                    // LOG_FILENAME holds the directory part in the form GetFiles returns, so only the
                    // date suffix is left to compare.
                    string date = filename.Replace(NxPath.LOG_FILENAME + "-", "");

                    if (date.CompareTo(targetDate) < 0) {
                        log.InfoFormat("Program.deleteOldLogFiles, Deleting file, {0}.", filename);
                        File.Delete(filename);
                    }
                }
            }
        }

        private void _main()
        {
            // Exits before any thread starts if the config check fails.
            if (!cfg.IsValid()) {
                log.Error("Program._main, Invalid config value!");
                Environment.Exit(-1);
            }

            Console.WriteLine("*********************************************************************");
            Console.WriteLine("{0}", Global.NAME_VERSION);
            Console.WriteLine("  Company : {0}", Global.NX_COMPANY);
            Console.WriteLine("  Homepage : {0}", Global.NX_HOMEPAGE);
            Console.WriteLine("  Email : {0}", Global.NX_EMAIL);
            Console.WriteLine("*********************************************************************");

            log.InfoFormat("Program._main, Starting {0}.", Global.NAME_VERSION);

            // A stop file left from an earlier run is removed first; otherwise the main loop would
            // exit within a second.
            if (File.Exists(NxPath.STOP_FILE)) {
                log.Info("Program._main, Stop file found at startup. We delete the file.");
                File.Delete(NxPath.STOP_FILE);
            }

            // Old logs are pruned once at startup, then again from the loop below.
            deleteOldLogFiles();
            log.Info(cfg.ToString());

            // Each worker loops forever on its own thread; the process ends only through
            // Environment.Exit.
            new Thread(StartMyServer).Start();
            log.InfoFormat("Program._main, MyServer started. Port = {0}.", Global.MY_PORT);

            new Thread(ReadEventLog).Start();
            log.InfoFormat("Program._main, ReadEventLog started.");

            new Thread(ReadNetSession).Start();
            log.InfoFormat("Program._main, ReadNetSession started.");

            if (cfg.refreshSession) {
                new Thread(RefreshSession).Start();
                log.InfoFormat("Program._main, RefreshSession started.");
            }

            int loopCount = 0;
            string prevDate = DateTime.Now.ToString("yyyyMMdd");
            while (true) {
                Thread.Sleep(1000);

                // stopfile.txt
                if (File.Exists(NxPath.STOP_FILE)) {
                    log.Info("Program._main, Stop file found. We are closing.");
                    File.Delete(NxPath.STOP_FILE);
                    Environment.Exit(-1);
                }

                // clear out sentMap to make it memory-usage-safe.
                string date = DateTime.Now.ToString("yyyyMMdd");
                // Clearing on a date change also drops ipMap, so RefreshSession has nothing to
                // resend until new logons arrive.
                if (prevDate != date) { 
                    log.Info("Program._main, Clear out sentMap. - " + date);
                    lock (syncLock) {
                        sentMap.Clear();
                        ipMap.Clear();
                    }
                    prevDate = date;
                }

                // clear out sentMap by its size
                if (sentMap.Count > 100000) { 
                    log.Info("Program._main, Clear out sentMap by its size. - " + sentMap.Count);
                    lock (syncLock) {
                        sentMap.Clear();
                        ipMap.Clear();
                    }
                }

                // delete old log file
                if (loopCount > 60) {
                    deleteOldLogFiles();
                    loopCount = 0;
                }
                loopCount += 1;
            }
        }

        public void startMain()
        {
            _main();
        }

        static void Main(string[] args)
        {
            new Program().startMain();
        }

    }
}
