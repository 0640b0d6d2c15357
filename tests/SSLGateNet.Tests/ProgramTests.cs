/*
 * Runs the built SSLGateNet.exe as child processes under mono, mono-service and kill. Each run
 * follows a Configure call that wrote an ini with a free port. No Listener runs in this process,
 * so Dispose has nothing to stop. ListMyStore polls the port with op 13 until the child answers.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace SSLGateNet.Tests
{
    // The built exe as a process, the way it is started by hand and by Mono's service host.
    public class ProgramTests : Gateway
    {
        private static Process Run(string fileName, string arguments)
        {
            // Stdin and stdout are redirected so tests can send Enter and read the printed text.
            // The working directory is the folder holding the ini.
            ProcessStartInfo info = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = BaseDir
            };
            return Process.Start(info);
        }

        private string ListMyStore()
        {
            // Makes up to 100 tries, 100 ms apart, about 10 s in all. Only SocketException, raised
            // while the process has not yet bound the port, is retried. After the last failure it
            // returns null, so the caller's Assert.Contains fails.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    return CryptoText(13, "1", "");
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            return null;
        }

        [Fact]
        public void ConsoleModeAnswersAndStopsOnEnter()
        {
            // Writes the ini and sets Port without calling Start.
            Port = Configure("");
            Process gateway = Run("mono", "SSLGateNet.exe -console");
            Assert.Contains(User1, ListMyStore());
            // Sends an empty line on stdin, which should end console mode.
            gateway.StandardInput.WriteLine();
            Assert.True(gateway.WaitForExit(10000));
            // Stdout is read only after the process exits.
            Assert.Contains("started (console mode)", gateway.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void ServiceHostRunsItUntilSigterm()
        {
            Port = Configure("");
            string lockFile = Path.Combine(BaseDir, "service.lock");
            // Removes a stale lock file so the pid read below belongs to this run.
            File.Delete(lockFile);
            // Waits up to 10 s for the launcher to exit. The pid is then taken from the lock file
            // passed with -l.
            Run("mono-service", "-l:" + lockFile + " SSLGateNet.exe").WaitForExit(10000);
            Assert.Contains(User2, ListMyStore());
            string pid = File.ReadAllText(lockFile).Trim();
            Run("kill", "-TERM " + pid).WaitForExit();
            // /proc/<pid> exists while the process is alive. The loop polls for up to 10 s.
            for (int i = 0; i < 100 && Directory.Exists("/proc/" + pid); i++)
            {
                Thread.Sleep(100);
            }
            Assert.False(Directory.Exists("/proc/" + pid));
        }

        [Fact]
        public void InstallReachesTheServiceInstaller()
        {
            Process install = Run("mono", "SSLGateNet.exe -install");
            string output = install.StandardOutput.ReadToEnd();
            // The exception text must appear on stdout.
            Assert.Contains("System.NotImplementedException", output);
            Assert.Contains("ServiceProcessInstaller.Install", output);
        }

        [Fact]
        public void AnotherSwitchPrintsTheHelp()
        {
            Process help = Run("mono", "SSLGateNet.exe -x");
            Assert.Contains("SSLGateNet -console or -c", help.StandardOutput.ReadToEnd());
            Assert.True(help.WaitForExit(10000));
        }
    }
}
