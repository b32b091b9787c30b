namespace NordazaLib {
    public static class Global {
        // Loopback port of the single-instance guard (Program.StartMyServer).
        public const int MY_PORT = 20001;
        // Port of the login servers, which take "/LHU <ip> <md5>" lines.
        public const int LOGIN_PORT = 20000;

        public const string NAME_VERSION = "Program 1.0";
        public const string NX_COMPANY = "Program developers";
        public const string NX_HOMEPAGE = "none";
        public const string NX_EMAIL = "none";
    }
}
