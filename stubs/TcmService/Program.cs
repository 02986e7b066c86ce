// Stand-in for tcmservice.exe, the service program that TcmServiceInstaller puts in place.
// For -regserver or -unregserver it appends "<switch> <path it was started from>" to
// tcmservice.log in the temp folder and prints the same line, so a run shows each registration.
using System;
using System.IO;
using System.Reflection;

namespace TcmService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            foreach (string arg in args)
            {
                if (arg == "-regserver" || arg == "-unregserver")
                {
                    string line = arg + " " + Assembly.GetEntryAssembly().Location;
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), "tcmservice.log"), line + Environment.NewLine);
                    Console.WriteLine(line);
                }
            }
            return 0;
        }
    }
}
