// Stand-in for Windows' logon auditing: writes one successful logon (instance id 4624) for a user
// and a source address to the Security log of Mono's file event log, worded as Windows words it.
using System;
using System.Diagnostics;

class Logon {
    static void Main(string[] args)
    {
        if (args.Length != 2) {
            Console.Error.WriteLine("usage: logon.sh USER SOURCE_ADDRESS");
            Environment.Exit(1);
        }
        if (!EventLog.SourceExists("Logon"))
            EventLog.CreateEventSource("Logon", "Security");

        string message = string.Join("\r\n", new[] {
            "An account was successfully logged on.",
            "",
            "Subject:",
            "\tSecurity ID:\t\tS-1-5-18",
            "\tAccount Name:\t\tSERVER$",
            "\tAccount Domain:\t\tWORKGROUP",
            "\tLogon ID:\t\t0x3E7",
            "",
            "Logon Type:\t\t\t3",
            "",
            "New Logon:",
            "\tSecurity ID:\t\tS-1-5-21-1000",
            "\tAccount Name:\t\t" + args[0],
            "\tAccount Domain:\t\tWORKGROUP",
            "\tLogon ID:\t\t0x5A3F1",
            "",
            "Network Information:",
            "\tWorkstation Name:\tCLIENT",
            "\tSource Network Address:\t" + args[1],
            "\tSource Port:\t\t49152",
            ""
        });
        new EventLog("Security") { Source = "Logon" }.WriteEvent(new EventInstance(4624, 0), message);
    }
}
