/*
 * Sends user feedback, together with the newest local log file, to a remote endpoint. It picks the
 * log whose name starts with "log" and has the latest write time, copies it to a .tmp file,
 * deflates that copy into memory and deletes it. Email, comments, machine name, OS version and
 * program version travel in the query string while the body holds only the compressed log.
 * NotFound is returned when no log exists or the upload throws.
 */
using GateKeeper.Common.LocalServerDto;
using Serilog;
using System;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web.Http;

namespace GateKeeper.Core.HTTPServer.Controllers
{
    public class FeedbackController : ApiController
    {
        private static readonly string FEEDBACK_LOCATION = "https://feedback.example/api/v1/software/feedback";
        /// <summary>
        /// macOS and Unix use the current working directory; other platforms use a GateKeeper
        /// folder under the common application data folder.
        /// </summary>
        private static readonly string LOG_FOLDER = Environment.OSVersion.Platform == PlatformID.MacOSX ||
            Environment.OSVersion.Platform == PlatformID.Unix ? Environment.CurrentDirectory :
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GateKeeper");

        [HttpPost]
        public IHttpActionResult SubmitFeedback([FromBody]FeedbackDto dto)
        {
            // A default DateTime is the minimum value, so any real file time beats it; on equal
            // times the first file found is kept.
            DateTime largestTime = new DateTime();
            string maxFile = null;
            foreach (string file in Directory.GetFiles(LOG_FOLDER))
                if (Path.GetFileName(file).StartsWith("log") && File.GetLastWriteTime(file) > largestTime)
                {
                    largestTime = File.GetLastWriteTime(file);
                    maxFile = file;
                }

            if (maxFile == null) return NotFound();

            // The log is read from a copy; File.Copy here does not overwrite, so an existing .tmp
            // file makes it throw.
            string tmpFile = maxFile + ".tmp";
            File.Copy(maxFile, tmpFile);

            WebClient client = new WebClient();
            NameValueCollection postParams = new NameValueCollection();
            postParams["email"] = dto.Email;
            postParams["comments"] = dto.Body;
            postParams["machinename"] = Environment.MachineName;
            postParams["osversion"] = Environment.OSVersion.Version.ToString();
            postParams["programversion"] = Assembly.GetEntryAssembly().GetName().Version.ToString();
            client.Headers.Add("Accept", "text/plain");
            client.Headers.Add("Content-Type", "text/plain");
            client.Headers.Add("Content-Encoding", "deflate");
            client.QueryString.Add(postParams);

            using(MemoryStream ms =  new MemoryStream())
            using (DeflateStream cs = new DeflateStream(ms, CompressionMode.Compress, true))
            {
                if (maxFile != null && File.Exists(tmpFile))
                    using (FileStream fs = File.OpenRead(tmpFile))
                    {
                        fs.CopyTo(cs);
                    }

                // Closing the DeflateStream writes its final block; leaveOpen true keeps the
                // MemoryStream usable for ToArray below.
                cs.Close();

                // The copy is deleted before uploading, so it is removed whether or not the upload
                // succeeds.
                File.Delete(tmpFile);

                try
                {
                    // Any upload exception is logged and turned into NotFound rather than
                    // propagated.
                    client.UploadData(FEEDBACK_LOCATION, "POST", ms.ToArray());
                    Log.Information("Feedback submitted");
                }
                catch (Exception err)
                {
                    Log.Error(err, "Error submitting feedback");
                    return NotFound();
                }
            }

            return Ok();
        }
    }
}
