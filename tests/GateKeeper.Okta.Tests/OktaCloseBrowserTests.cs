using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace GateKeeper.Okta.Tests
{
    /// <summary>
    /// 028, which closes the browser and clears its cookies before an Okta sign-in.
    /// </summary>
    public class OktaCloseBrowserTests
    {
        [Fact]
        public void CloseBrowserStopsTheConfiguredBrowserAndLogsItsRun()
        {
            // 028 from its Main, in a folder with the launch settings, with a stand-in "msedge" process running.
            string folder = Path.Combine(Path.GetTempPath(), "gk-okta-close-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "settings.json"), "{\"Browser\":\"MSEdge\",\"Application\":\"msedge\",\"OktaURL\":\"localhost:3055\"}");
            File.Copy("/bin/sleep", Path.Combine(folder, "msedge"), true);
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GateKeeper", "OktaBrowserClose-" + Environment.UserName + ".txt");
            long logStart = File.Exists(log) ? new FileInfo(log).Length : 0;

            using (var browser = Process.Start(Path.Combine(folder, "msedge"), "60"))
            using (var program = ConsoleProgram.Run("GateKeeper.OktaCloseBrowser.Windows.exe", folder))
            {
                // Under Mono a process whose last thread-pool task has just ended may take up to a minute to shut down.
                Assert.True(program.WaitForExit(90000));
                Assert.Equal(0, program.ExitCode);
                Assert.True(browser.WaitForExit(1000));
            }

            Directory.Delete(folder, true);

            var lines = ConsoleProgram.LogSince(log, logStart);
            Assert.Contains("GateKeeper.OktaCloseBrowserAndClearCookies.Windows Launched. UserName: " + Environment.UserName, lines);
            Assert.Contains("GateKeeper.OktaCloseBrowserAndClearCookies.Windows Finished", lines);
        }
    }

    /// <summary>
    /// A console program of the tests' folder, started under Mono as its README shows, and its log.
    /// </summary>
    internal static class ConsoleProgram
    {
        public static Process Run(string program, string folder)
        {
            var info = new ProcessStartInfo("mono", Path.Combine(Path.GetDirectoryName(typeof(ConsoleProgram).Assembly.Location), program))
            {
                UseShellExecute = false,
                WorkingDirectory = folder,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        public static string LogSince(string log, long offset)
        {
            using (var file = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                file.Position = Math.Min(offset, file.Length);
                return new StreamReader(file).ReadToEnd();
            }
        }
    }
}
