using System.IO;

namespace NordazaLib {
    // Paths are relative to the working folder the program starts in.
    public static class NxPath {
        public const string LOG_PATH = "log";
        // In the form Directory.GetFiles(LOG_PATH) returns; rolled files add "-yyyy-MM-dd".
        public static readonly string LOG_FILENAME = Path.Combine(LOG_PATH, "Program.log");
        public const string STOP_FILE = "stopfile.txt";
    }
}
