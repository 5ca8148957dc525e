/*
 * xUnit tests that call Program.Main with argument arrays (a numeric type, a version, an install
 * path and optional extra words) and check what it leaves behind: registry entries for the .otd
 * file type, the FIPS policy value, the encrypted form of a report, the machine facts it collects,
 * a report reaching a local tracking server, and the survey URL opened on uninstall. Several tests
 * change process-wide state that later calls of Main see: the machine registry, the PATH and
 * BROWSER_LOG environment variables, and WebRequest.DefaultWebProxy. The helpers below create a
 * throwaway install folder, pick a free loopback port and pull one name:'value' field out of the
 * computer-info text.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Octopus.Setup.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Machine-wide registry key that the install step may switch off; tests create or delete
        /// it around each call so the outcome does not depend on the machine.
        /// </summary>
        private const string FipsKey = "SYSTEM\\CurrentControlSet\\Control\\Lsa\\FipsAlgorithmPolicy";

        [Fact]
        public void InstallRegistersOtdFileTypeUnderTheInstallPathJoinedWithSpaces()
        {
            // Removing the key first lets the test check that install leaves an absent FIPS key
            // absent; false suppresses the error when it is already missing.
            Registry.LocalMachine.DeleteSubKeyTree(FipsKey, false);

            // Words after the third argument are joined to the install path with spaces, so
            // "/opt/octopus" and "setup" give the "/opt/octopus setup" folder seen in the command
            // and icon values below.
            Program.Main(new[] { "1", "7.1.2.3", "/opt/octopus", "setup" });

            Assert.Equal("OTD", Registry.ClassesRoot.OpenSubKey(".otd").GetValue(""));
            Assert.Equal("八爪鱼采集规则", Registry.ClassesRoot.OpenSubKey("OTD").GetValue(""));
            Assert.Equal("\"/opt/octopus setup/Octopus.Client.exe\" \"%1\"", Registry.ClassesRoot.OpenSubKey("OTD\\shell\\open\\command").GetValue(""));
            Assert.Equal("/opt/octopus setup/app.ico,0", Registry.ClassesRoot.OpenSubKey("OTD\\DefaultIcon").GetValue(""));
            Assert.Null(Registry.LocalMachine.OpenSubKey(FipsKey));
        }

        [Fact]
        public void InstallTurnsFipsPolicyOffOnlyWhereItsKeyExists()
        {
            // The key starts out present with Enabled set to 1, so reading 0 afterwards shows that
            // install overwrote it.
            Registry.LocalMachine.CreateSubKey(FipsKey).SetValue("Enabled", 1, RegistryValueKind.DWord);
            try
            {
                Program.Main(new[] { "1", "7.1.2.3", "/opt/octopus" });

                Assert.Equal(0, Registry.LocalMachine.OpenSubKey(FipsKey).GetValue("Enabled"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(FipsKey, false);
            }
        }

        [Fact]
        public void EncryptIsDesEcbPkcs7Base64UrlEncoded()
        {
            // "{type:2}" is exactly 8 bytes, so PKCS7 adds a whole padding block and DES yields 16
            // bytes; Base64 of 16 bytes is 24 characters ending in "==", which URL encoding turns
            // into two %3d, just as the leading "/" becomes %2f.
            Assert.Equal("%2fGbQtzRetHBuTXyHHuAJMQ%3d%3d", EncryptHelper.Encrypt("{type:2}"));
        }

        [Fact]
        public void MainWithoutArgumentsOrWithANonNumericTypeDoesNothing()
        {
            string installPath = NewInstallFolder();

            // Neither call may touch the folder: an empty argument list and the non-numeric type
            // "uninstall" must both be ignored, whereas type 2 would delete it.
            Program.Main(new string[0]);
            Program.Main(new[] { "uninstall", "7.1.2.3", installPath });

            Assert.True(Directory.Exists(installPath));
        }

        [Fact]
        public void ComputerInfoComesFromTheMachine()
        {
            string info = new UserComputerInfo { AppVersion = "7.1.2.3" }.ToString();

            string mid = Field(info, "mid");
            // The MAC comes back as six colon-separated pairs of uppercase hex digits.
            Assert.Matches("^([0-9A-F]{2}:){5}[0-9A-F]{2}$", mid);
            // PhysicalAddress.ToString gives the hex digits without separators, so the colons are
            // removed before comparing.
            NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces().First(n => n.GetPhysicalAddress().ToString() == mid.Replace(":", ""));
            Assert.Equal(OperationalStatus.Up, adapter.OperationalStatus);
            Assert.Contains(Field(info, "ip"), adapter.GetIPProperties().UnicastAddresses
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address.ToString()));
            // mem is expected in bytes: for example MemTotal of 8000000 kB must appear as
            // 8192000000.
            long memTotalKb = long.Parse(Regex.Match(File.ReadAllText("/proc/meminfo"), @"MemTotal:\s+(\d+) kB").Groups[1].Value);
            Assert.Equal((memTotalKb * 1024).ToString(), Field(info, "mem"));
            Assert.Equal(Environment.ProcessorCount.ToString(), Field(info, "cpu"));
            Assert.Equal("7.1.2.3", Field(info, "ver"));
        }

        [Fact]
        public void ReportReachesTheTrackingServerAndNoServerIsNoError()
        {
            // The port is found by binding to port 0 and releasing it, then handed to the server
            // process on its command line.
            int port = FreePort();
            Process server = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TrackingServer.exe") + " " + port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            IWebProxy defaultProxy = WebRequest.DefaultWebProxy;
            try
            {
                // Blocks until the server prints its listening line, so Main cannot send before
                // the listener is up and the line is not mistaken for the report.
                server.StandardOutput.ReadLine();
                // With every request routed through the server as a proxy, the request line
                // carries the full URL; the server only checks that it contains "/octopus/tracking
                // ", so the report is served whatever host it names.
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);

                Program.Main(new[] { "3", "7.1.2.3", "/opt/octopus" });
                server.Kill();
                server.WaitForExit();

                string report = server.StandardOutput.ReadToEnd();
                Assert.StartsWith("report: {type:3,data:{cname:'" + Environment.MachineName + "'", report);
                Assert.Contains("ver:'7.1.2.3'", report);
                // The server is gone by now, so this call must return without throwing even though
                // the report cannot be delivered.
                Program.Main(new[] { "3", "7.1.2.3", "/opt/octopus" });
            }
            finally
            {
                WebRequest.DefaultWebProxy = defaultProxy;
                if (!server.HasExited)
                {
                    server.Kill();
                }
            }
        }

        [Fact]
        public void UninstallOpensTheSurveyAndDeletesTheInstallFolder()
        {
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binary folder until a folder containing "stubs" is found;
            // TrimEnd is needed because BaseDirectory ends with a slash, and GetDirectoryName
            // would otherwise only strip that slash and never climb.
            while (!Directory.Exists(Path.Combine(stubs, "stubs")))
            {
                stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            }
            // Putting stubs/Browser first on PATH makes the browser launched by uninstall resolve
            // there; BROWSER_LOG names the file it is expected to write the opened URLs to.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs", "Browser") + ":" + Environment.GetEnvironmentVariable("PATH"));
            string browserLog = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("BROWSER_LOG", browserLog);
            string installPath = NewInstallFolder();
            // The survey's data parameter is expected to be the Base64 of the MAC text in UTF-8.
            string mac = Convert.ToBase64String(Encoding.UTF8.GetBytes(new UserComputerInfo().MacAddress));

            Program.Main(new[] { "2", "7.1.2.3", installPath });
            Program.Main(new[] { "2", "7", NewInstallFolder() });

            // The URLs may arrive after Main returns, so the log is polled up to 50 times at 100
            // ms, about five seconds, until both lines are there.
            for (int i = 0; i < 50 && File.ReadAllLines(browserLog).Length < 2; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(new[]
            {
                "http://www.survey.example/uninstallquestionaire?data=" + mac + "&version=v7.1.2",
                "http://www.survey.example/uninstallquestionaire?data=" + mac + "&version=v7"
            }, File.ReadAllLines(browserLog));
            Assert.False(Directory.Exists(installPath));
        }

        private static string NewInstallFolder()
        {
            string installPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(installPath);
            File.WriteAllText(Path.Combine(installPath, "Octopus.Client.exe"), "");
            return installPath;
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string Field(string info, string name)
        {
            // Returns the text between the quotes after name:'; when the field is missing the
            // match fails and the result is an empty string.
            return Regex.Match(info, name + ":'([^']*)'").Groups[1].Value;
        }
    }
}
