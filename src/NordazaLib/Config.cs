using System;
using System.IO;

namespace NordazaLib {
    // Read once from config.txt in the working folder: one key=value a line, # starts a comment.
    public class Config {
        /// <summary>
        /// Made on the first GetInstance call and kept for the process's lifetime; later changes to
        /// config.txt are not read.
        /// </summary>
        private static Config instance;

        private string[] servers = new string[0];
        public bool excludeAdmin;
        public bool refreshSession;
        private bool valid = true;

        public static Config GetInstance()
        {
            if (instance == null)
                instance = new Config("config.txt");
            return instance;
        }

        private Config(string path)
        {
            try {
                foreach (string line in File.ReadAllLines(path)) {
                    string text = line.Trim();
                    if (text == "" || text.StartsWith("#"))
                        continue;

                    // Splits at the first '=' only, so a value may itself contain '='. A line
                    // without '=' gets an empty value.
                    string[] key_value = text.Split(new[] { '=' }, 2);
                    string value = key_value.Length == 2 ? key_value[1].Trim() : "";
                    switch (key_value[0].Trim()) {
                        case "servers":
                            // Commas and spaces both separate, and empty entries are dropped: "a,
                            // b,," gives ["a", "b"].
                            servers = value.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            break;
                        case "excludeAdmin":
                            // &= keeps one bad value from being undone by a later good one. A
                            // failed parse also leaves the flag false.
                            valid &= bool.TryParse(value, out excludeAdmin);
                            break;
                        case "refreshSession":
                            valid &= bool.TryParse(value, out refreshSession);
                            break;
                        default:
                            // An unknown key makes the whole config invalid.
                            valid = false;
                            break;
                    }
                }
            } catch (Exception) {
                valid = false;
            }
        }

        public string[] GetServerArr()
        {
            return servers;
        }

        public bool IsValid()
        {
            // "servers=" parses but leaves no server, so it still counts as invalid.
            return valid && servers.Length > 0;
        }

        public override string ToString()
        {
            return string.Format("Config, servers = {0}, excludeAdmin = {1}, refreshSession = {2}.",
                                 string.Join(",", servers), excludeAdmin, refreshSession);
        }
    }
}
