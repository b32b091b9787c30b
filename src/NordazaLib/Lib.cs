using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace NordazaLib {
    public static class Lib {
        // Logs to the console and to NxPath.LOG_FILENAME, which rolls daily to
        // LOG_FILENAME + "-yyyy-MM-dd".
        public static void InitAll()
        {
            Directory.CreateDirectory(NxPath.LOG_PATH);

            var layout = new PatternLayout("%date [%thread] %-5level %message%newline");
            var file = new RollingFileAppender {
                // log4net would take a relative path from the program's folder.
                File = Path.GetFullPath(NxPath.LOG_FILENAME),
                StaticLogFileName = true,
                RollingStyle = RollingFileAppender.RollingMode.Date,
                DatePattern = "-yyyy-MM-dd",
                Layout = layout
            };
            var console = new ConsoleAppender { Layout = layout };
            file.ActivateOptions();
            console.ActivateOptions();
            BasicConfigurator.Configure(file, console);
        }

        public static string MD5Hash(string text)
        {
            using (MD5 md5 = MD5.Create()) {
                StringBuilder ret = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(text)))
                    ret.Append(b.ToString("x2"));
                return ret.ToString();
            }
        }

        // Says whether the line was sent; never throws, as it is called from the event log's
        // callback thread, where an exception ends the process.
        public static bool SockPrintLine(string host, int port, string line, int timeout)
        {
            try {
                using (TcpClient client = new TcpClient()) {
                    if (!client.ConnectAsync(host, port).Wait(timeout))
                        return false;

                    byte[] data = Encoding.UTF8.GetBytes(line + "\n");
                    client.GetStream().Write(data, 0, data.Length);
                    return true;
                }
            } catch (Exception) {
                return false;
            }
        }

        public static bool IsValidIPv4(string ip)
        {
            return ip != null && Regex.IsMatch(ip, @"^((25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(25[0-5]|2[0-4]\d|1?\d?\d)$");
        }
    }
}
