using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Xunit;

namespace GateKeeper.Site.Tests
{
    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<SiteFixture>
    {
    }

    /// <summary>
    /// The site as the README starts it: a copy of 045_GateKeeper (built) with a new SQLite database made from
    /// App_Data/GateKeeper.sql, served by stubs/AspNetHost on 127.0.0.1.
    /// </summary>
    public sealed class SiteFixture : IDisposable
    {
        public const int Port = 18046;
        public static readonly string Address = "http://127.0.0.1:" + Port + "/";

        /// <summary>
        /// A fixed path, emptied at each start so nothing from the previous run remains.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "gk-site-tests");
        private readonly Process host;

        public SiteFixture()
        {
            string repo = Path.GetDirectoryName(typeof(SiteFixture).Assembly.Location);
            // Walks up from the test assembly to the folder holding GateKeeper.sln; at the file
            // system root GetDirectoryName returns null and Path.Combine throws.
            while (!File.Exists(Path.Combine(repo, "GateKeeper.sln")))
            {
                repo = Path.GetDirectoryName(repo);
            }
            string site = Path.Combine(repo, "045_GateKeeper");

            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
            // Only bin and Views are copied, with Web.config and Global.asax below; the database
            // is built fresh from the script, not copied.
            foreach (string dir in new[] { "bin", "Views" })
            {
                foreach (string file in Directory.GetFiles(Path.Combine(site, dir), "*", SearchOption.AllDirectories))
                {
                    // Keeps each file's path relative to the site folder; the +1 drops the
                    // separator after it.
                    string target = Path.Combine(Root, file.Substring(site.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
            }
            File.Copy(Path.Combine(site, "Web.config"), Path.Combine(Root, "Web.config"));
            File.Copy(Path.Combine(site, "Global.asax"), Path.Combine(Root, "Global.asax"));
            Directory.CreateDirectory(Path.Combine(Root, "App_Data"));
            // The sqlite3 shell creates GateKeeper.db on first use and runs the schema script into
            // it.
            Sql(File.ReadAllText(Path.Combine(site, "App_Data", "GateKeeper.sql")));

            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(repo, "stubs", "AspNetHost", "bin", "Debug", "net48", "AspNetHost.exe") + "\" \"" + Root + "\" " + Port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // With MONO_IOMAP=all, Mono matches file paths regardless of case and separator style.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            host = Process.Start(start);
            // stderr is read and dropped so a full pipe never blocks the host.
            host.ErrorDataReceived += (s, e) => { };
            host.BeginErrorReadLine();
            // Waits for the host's first line of output before any test sends a request; later
            // output is not read.
            host.StandardOutput.ReadLine();
        }

        /// <summary>Runs SQL on the site's database with the sqlite3 shell; returns what it prints.</summary>
        public string Sql(string sql)
        {
            var start = new ProcessStartInfo("sqlite3", "\"" + Path.Combine(Root, "App_Data", "GateKeeper.db") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process sqlite = Process.Start(start))
            {
                // Closing stdin ends the shell's input, so it runs the script and exits.
                sqlite.StandardInput.Write(sql);
                sqlite.StandardInput.Close();
                // Output is read to the end before WaitForExit so a large result cannot fill the
                // pipe and hang both processes.
                string output = sqlite.StandardOutput.ReadToEnd().Trim();
                sqlite.WaitForExit();
                Assert.Equal(0, sqlite.ExitCode);
                return output;
            }
        }

        /// <summary>
        /// The format the date columns are written in, as 2024-01-01 09:05:00.
        /// </summary>
        public static string Time(DateTime time) => time.ToString("yyyy-MM-dd HH:mm:ss");

        /// <summary>
        /// A null id lets SQLite pick the rowid; last_insert_rowid returns the one used.
        /// </summary>
        public int AddLounge(string name, bool allowGetInAndGetOut, int? id = null) =>
            int.Parse(Sql($"INSERT INTO Lounge (Id, LoungeName, AllowGetInAndGetOut, Creation, LastUpdate, IsDeleted) VALUES ({(id?.ToString() ?? "NULL")}, '{name}', {(allowGetInAndGetOut ? 1 : 0)}, '{Time(DateTime.Now)}', '{Time(DateTime.Now)}', 0); SELECT last_insert_rowid();"));

        public int AddTicket(string number, int loungeId, int expireLimitInHours) =>
            int.Parse(Sql($"INSERT INTO Ticket (PassengerName, TicketNumber, AccesibleLoungeId, ExpireLimitInHours, Creation, LastUpdate, IsDeleted) VALUES ('DOE/JOHN', '{number}', {loungeId}, {expireLimitInHours}, '{Time(DateTime.Now)}', '{Time(DateTime.Now)}', 0); SELECT last_insert_rowid();"));

        /// <summary>
        /// Redirects are off so tests can assert on the 302 and its Location header.
        /// </summary>
        public static HttpClient Client(CookieContainer cookies = null) =>
            new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = cookies ?? new CookieContainer() })
            {
                BaseAddress = new Uri(Address),
                Timeout = TimeSpan.FromMinutes(3)
            };

        public static HttpResponseMessage PostJson(string path, string json)
        {
            using (HttpClient client = Client())
            {
                return client.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json")).Result;
            }
        }

        public void Dispose()
        {
            // Kills only a host still running, then waits up to 10 seconds for it to exit.
            if (host != null && !host.HasExited)
            {
                host.Kill();
                host.WaitForExit(10000);
            }
        }
    }
}
