// Stand-in for the Windows setup that runs VersionSelectorInstallerClass as custom actions
// (Mono's installutil passes no /Name=Value parameters to an installer).
// Usage: InstallUtil.exe [/u] /TargetDir=<install folder> /ProductName=<name>
using System;
using System.Collections;
using System.Configuration.Install;
using VersionSelectorClass;

namespace InstallUtil
{
    static class Program
    {
        static int Main(string[] args)
        {
            VersionSelectorInstallerClass Installer = new VersionSelectorInstallerClass();
            Installer.Context = new InstallContext();
            bool Uninstall = false;
            foreach (string Arg in args)
            {
                int Equals = Arg.IndexOf('=');
                if (Arg == "/u")
                    Uninstall = true;
                else if (Arg.StartsWith("/") && Equals > 1)
                    Installer.Context.Parameters[Arg.Substring(1, Equals - 1)] = Arg.Substring(Equals + 1);
            }

            // Each action gets a fresh empty state here, whereas InstallUtil saves the install
            // state in an .InstallState file and reloads it for uninstall.
            Hashtable State = new Hashtable();
            if (Uninstall)
            {
                Installer.Uninstall(State);
                return 0;
            }

            try
            {
                Installer.Install(State);
            }
            catch (Exception exc)
            {
                Installer.Rollback(State);
                Console.Error.WriteLine(exc.Message);
                return 1;
            }

            Installer.Commit(State);
            return 0;
        }
    }
}
