/*
 * Lets the user send an email address and comments, optionally with the application log, in one
 * HTTP POST, then reports the outcome in a message dialog and closes. The submit handler awaits
 * UploadAsync, which puts the form fields in the query string and the deflate-compressed log bytes
 * in the request body. The static Shown flag is true from construction until OnClosed, so other
 * code can tell whether a feedback window is open.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using GateKeeper.Common;
using GateKeeper.Common.UI;
using log4net;

namespace GateKeeper.Retail
{
    /// <summary>
    /// Interaction logic for FeedbackWindow.xaml
    /// </summary>
    public partial class FeedbackWindow : Window
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string FEEDBACK_LOCATION = "https://vendor-site.example/php/f.php";

        /// <summary>
        /// Log folder under the all-users application data folder; LOG_FILENAME is the file read
        /// for upload.
        /// </summary>
        private static readonly string LOG_LOCATION = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GateKeeper", "logs");
        private static readonly string LOG_FILENAME = Path.Combine(LOG_LOCATION, "retail-log.txt");

        public static bool Shown { get; private set; }

        public FeedbackWindow()
        {
            InitializeComponent();

            cancelButton.Click += (sender, e) => { Close(); };
            submitButton.Click += async (sender, e) =>
            {
                // Disabling the button keeps a second click from starting another upload while
                // this one is awaited.
                submitButton.IsEnabled = false;
                submitButton.Content = "Sending...";

                if (await UploadAsync(new Uri(FEEDBACK_LOCATION), logsCheckbox.IsChecked.Value))
                    new MessageDialog("Success", "Your feedback has been submitted. Thank you.", DialogType.Success, false).Show();
                else
                    new MessageDialog("Error", "Could not submit feedback. Please check your internet connection.", DialogType.Error, false).Show();
                Close();
            };

            companyLabel.Content = "© Example Devices Inc.";

            Shown = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            Shown = false;
            base.OnClosed(e);
        }

        private async Task<bool> UploadAsync(Uri destination, bool includeLog)
        {
            // Asking for the log when the file is missing fails early, before any request is
            // built.
            if (includeLog && !File.Exists(LOG_FILENAME)) { log.Error("Log file not found: " + LOG_FILENAME); return false; }

            Uri postUrl = destination;
            WebClient client = new WebClient();
            NameValueCollection postValues = new NameValueCollection();
            postValues["email"] = emailText.Text;
            postValues["comments"] = commentsText.Text;
            postValues["machinename"] = Environment.MachineName;
            postValues["osversion"] = Environment.OSVersion.Version.ToString();
            postValues["programversion"] = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            client.Headers.Add("Accept", "plain/text");
            client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
            // The fields travel in the URL query string; the body carries only the compressed log.
            client.QueryString.Add(postValues);

            using (var compressStream = new MemoryStream())
            using (var compressor = new DeflateStream(compressStream, CompressionMode.Compress, true))
            {
                if (includeLog && File.Exists(LOG_FILENAME))
                {
                    try
                    {
                        // FileShare.ReadWrite lets the file open while the logger still has it
                        // open for writing.
                        using (var logStream = new FileStream(LOG_FILENAME, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            logStream.CopyTo(compressor);
                        }
                    }
                    catch (IOException ex)
                    {
                        log.Error("Could not read log file: " + LOG_FILENAME, ex);
                        return false;
                    }
                }
                // Closing the compressor flushes its last block into compressStream, so ToArray
                // must come after it. The compressor was created with leaveOpen true, so
                // compressStream is still readable.
                compressor.Close();

                try
                {
                    // Without a log, the body is just the output of an empty deflate stream. Any
                    // failure here, network or HTTP, is logged and reported as false.
                    await client.UploadDataTaskAsync(postUrl, "POST", compressStream.ToArray());
                    log.Info("Feedback submitted");
                }
                catch (Exception ex)
                {
                    log.Error(GetType().ToString() + " error", ex);
                    return false;
                }
            }
            return true;
        }
    }
}
