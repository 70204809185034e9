/*
 * Collects user feedback and uploads it together with the newest log file. The handler picks the
 * log with the latest write time in a folder that depends on the platform, copies it,
 * deflate-compresses the copy into memory, deletes the copy, and posts the compressed bytes.
 * Email, comments, machine name, OS version and program version travel in the query string. A
 * failed upload is logged and reported as 404.
 */
using System.Web.Http;
using System;
using Serilog;
using System.Net;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.IO.Compression;

namespace GateKeeper.Core.UI {
    public class FeedbackController : ApiController {
        private static readonly string FEEDBACK_LOCATION = "https://feedback.example/api/v1/software/feedback";

        public class FeedbackDto {
            public string Email { get; set; }
            public string Body { get; set; }
        }

        /// <summary>
        /// On macOS or Unix the logs are read from the current working directory; on other
        /// platforms they come from a GateKeeper folder under the common application data
        /// directory.
        /// </summary>
        private static readonly string LOG_FOLDER = Environment.OSVersion.Platform == PlatformID.MacOSX || Environment.OSVersion.Platform == PlatformID.Unix ? Environment.CurrentDirectory : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GateKeeper");

        [HttpPost]
        public IHttpActionResult SubmitFeedback([FromBody] FeedbackDto dto) {

            //find the log file
            DateTime latestLog = new DateTime(0);
            String latestLogFile = null;
            foreach (var fi in Directory.GetFiles(LOG_FOLDER)) {
                // Only files whose names begin with "log" count, and among them the latest write
                // time wins; when no such file exists the request ends in 404.
                if (!Path.GetFileName(fi).StartsWith("log")) continue;
                if (File.GetLastWriteTime(fi) > latestLog) {
                    latestLog = File.GetLastWriteTime(fi);
                    latestLogFile = fi;
                }
            }
            if (latestLogFile == null) return NotFound();
            //make a copy somewhere else (to avoid working with locked files)
            var copyFilePath = latestLogFile + ".tmp";
            File.Copy(latestLogFile, copyFilePath);

            var collection = new NameValueCollection();
            collection["email"] = dto.Email;
            collection["comments"] = dto.Body;
            collection["machinename"] = Environment.MachineName;
            collection["osversion"] = Environment.OSVersion.Version.ToString();
            collection["programversion"] = Assembly.GetEntryAssembly().GetName().Version.ToString();


            var client = new WebClient();
            client.Headers.Add("Accept", "text/plain");
            client.Headers.Add("Content-Type", "text/plain");
            client.Headers.Add("Content-Encoding", "deflate");
            client.QueryString.Add(collection);

            //compress log file
            using (MemoryStream ms = new MemoryStream()) {
                // leaveOpen is true, so closing the deflate stream below flushes its final block
                // without disposing ms, which ToArray still reads afterward.
                using (DeflateStream zipStream = new DeflateStream(ms, CompressionMode.Compress, true)) {
                    if (latestLogFile != null && File.Exists(copyFilePath)) {
                        using (var fs = File.OpenRead(copyFilePath)) {
                            fs.CopyTo(zipStream);
                        }
                    }

                    //make sure the compression data is properly flushed
                    zipStream.Close();

                    File.Delete(copyFilePath);

                    try {
                        client.UploadData(FEEDBACK_LOCATION, "POST", ms.ToArray());
                        Log.Information("Feedback submitted");
                    } catch (Exception ex) {
                        Log.Error(ex, "Error submitting feedback");
                        return NotFound();
                    }
                }
            }

            return Ok();
        }
    }
}
