// Stand-in for the Windows Installer setup: it plays the setup's part and no more. It creates
// TcmServiceInstaller, hands it TargetDir and TempFolder in its Context, and calls Install then
// Commit with one state dictionary, or Uninstall.
// Usage: InstallHost.exe install|uninstall TARGETDIR TEMPFOLDER (both ending with a separator)
using System;
using System.Collections;
using System.Configuration.Install;
using ClassLibrary;

namespace InstallHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3 || (args[0] != "install" && args[0] != "uninstall"))
            {
                Console.Error.WriteLine("Usage: InstallHost.exe install|uninstall TARGETDIR TEMPFOLDER");
                return 2;
            }
            try
            {
                TcmServiceInstaller installer = new TcmServiceInstaller();
                // Set as parameters, not parsed from a command line: Mono's InstallContext parser
                // lowercases the values too, which breaks paths with capitals.
                installer.Context = new InstallContext();
                installer.Context.Parameters["TargetDir"] = args[1];
                installer.Context.Parameters["TempFolder"] = args[2];
                Hashtable state = new Hashtable();
                if (args[0] == "install")
                {
                    installer.Install(state);
                    installer.Commit(state);
                }
                else
                {
                    installer.Uninstall(state);
                }
                return 0;
            }
            catch (Exception exc)
            {
                Console.Error.WriteLine(exc.Message);
                return 1;
            }
        }
    }
}
