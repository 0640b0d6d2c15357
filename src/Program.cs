/*
 * Starts the gateway in one of three modes from the command line. The working directory is first
 * set to the executable's folder, so relative paths resolve there even when started as a service.
 * A single argument beginning with "-" or "/" selects install, uninstall or console mode,
 * case-insensitively, with a full or one-letter name. Any other argument list prints help and then
 * runs as a Windows service. Any exception is written to the event log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace SSLGateNet
{
    static class Program
    {
        private static void Main(string[] args)
        {
            try
            {
                Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                // A bare "-" or "/" fails the length check, so it falls through to service mode.
                if (args != null && args.Length == 1 && args[0].Length > 1 && (args[0][0] == '-' || args[0][0] == '/'))
                {
                    switch (args[0].Substring(1).ToLower())
                    {
                        case "install":
                        case "i":
                            SelfInstaller.InstallMe();
                            Utils.WriteToEventLog("Service successfully installed", EventLogEntryType.Information);
                            break;
                        case "uninstall":
                        case "u":
                            SelfInstaller.UninstallMe();
                            Utils.WriteToEventLog("Service successfully uninstalled", EventLogEntryType.Information);
                            break;
                        case "console":
                        case "c":
                            new Service1(true).StartOnConsole(args);
                            break;
                        default:
                            PrintHelp();
                            break;
                    }
                }
                else
                {
                    PrintHelp();
                    // ServiceBase.Run blocks while the service runs under the service control
                    // manager.
                    ServiceBase[] servicesToRun = new ServiceBase[] { new Service1(false) };
                    ServiceBase.Run(servicesToRun);
                }
            }
            catch (Exception e)
            {
                Utils.WriteToEventLog("Main: " + e);
            }
        }

        private static void PrintHelp()
        {
            Console.WriteLine(
                "SSLGateNet -install or -i      to install the service\n" +
                "SSLGateNet -uninstall or -u    to remove the service\n" +
                "SSLGateNet -console or -c      to run as a console app for debugging");
        }
    }
}
