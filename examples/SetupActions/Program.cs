// Plays the installer's part for BridaVio.SetupActions: runs PostInstall's Install and Commit with the target
// folder as "targetdir", as an installer does after copying the program files there. Commit then
// writes configClient.dat into that folder (errors go to RenlevexSetup.log in the temp folder).
// usage: mono SetupActions.Example.exe <target folder>
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using BridaVio.SetupActions;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: SetupActions.Example.exe <target folder>");
            return 2;
        }
        var targetDir = Path.GetFullPath(args[0]);
        var installer = new PostInstall { Context = new InstallContext() };
        // Set directly: Mono's InstallContext command-line parsing lowercases the value.
        installer.Context.Parameters["targetdir"] = targetDir;
        var state = new Hashtable();
        installer.Install(state);
        installer.Commit(state);

        var config = Path.Combine(targetDir, "configClient.dat");
        Console.WriteLine(File.Exists(config) ? "Written: " + config : "Not written; see " + Path.Combine(Path.GetTempPath(), "RenlevexSetup.log"));
        return File.Exists(config) ? 0 : 1;
    }
}
