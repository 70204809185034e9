using GateKeeper.Common;
using GateKeeper.Common.UI;
using log4net;
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Net;

namespace GateKeeper.Retail.UI
{
    /// <summary>
    /// Interaction logic for FeedbackWindow.xaml
    /// </summary>
    public partial class FeedbackWindow : Window
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Folder and file path of the service's log file.
        /// </summary>
        private static readonly string LOG_LOCATION = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GateKeeper", "logs");
        private static readonly string LOG_FILENAME = Path.Combine(LOG_LOCATION, "retail-service-log.txt");

        /// <summary>
        /// URL of the feedback application.
        /// </summary>
        private const string FEEDBACK_LOCATION = "https://feedback.example/php/f.php";

        /// <summary>
        /// A static boolean property indicating whether this window is currently showing.
        /// </summary>
        public static bool Shown { get; private set; }

        /// <summary>
        /// Create an instance of <see cref="FeedbackWindow"/> and initializes its components and associated event handlers.
        /// </summary>
        public FeedbackWindow()
        {
            InitializeComponent();

            //When the cancel button is pressed, the window closes
            cancelButton.Click += (sender, e) =>
            {
                Close();
            };

            //When the submit button is pressed...
            submitButton.Click += async (sender, e) =>
            {
                // Disabling the button stops repeat clicks from sending the same feedback twice
                // while the upload is awaited.
                submitButton.IsEnabled = false;
                submitButton.Content = "Sending...";

                //Send the comments
                Uri feedBackLocation = new Uri(FEEDBACK_LOCATION);

                // IsChecked is a nullable bool; .Value assumes the checkbox is never left in the
                // indeterminate state.
                if (await UploadAsync(feedBackLocation, logsCheckbox.IsChecked.Value))
                {
                    new MessageDialog("Success", "Your feedback has been submitted. Thank you.", DialogType.INFORMATION).Show();
                }
                else
                {
                    new MessageDialog("Error", "Could not submit feedback. Please check your internet connection.", DialogType.ERROR).Show();
                }

                //Close the window
                Close();
            };

            //Add copyright
            companyLabel.Content = "© Sample Company";

            //Set the window state
            Shown = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Cleared on close so the owner can open a fresh instance next time.
            Shown = false;
            base.OnClosed(e);
        }

        /// <summary>
        /// Upload the completed form to the GateKeeper server
        /// </summary>
        /// <returns>true if successful, or false otherwise</returns>
        private async Task<bool> UploadAsync(Uri destination, bool includeLog)
        {
            // The upload is refused when the user asked to include the service log but that file
            // is missing.
            if (includeLog && !File.Exists(LOG_FILENAME))
            {
                log.Error("Log file not found: " + LOG_FILENAME);
                return false;
            }

            Uri uri = destination;
            
            var client = new WebClient();
            NameValueCollection parameters = new NameValueCollection();

            parameters["email"] = emailText.Text;
            parameters["comments"] = commentsText.Text;
            parameters["machinename"] = Environment.MachineName;
            parameters["osversion"] = Environment.OSVersion.Version.ToString();
            parameters["programversion"] = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            // Form fields travel in the query string, not the body; the body carries only the
            // deflated log bytes.
            client.Headers.Add("Accept", "plain/text");
            client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
            client.QueryString.Add(parameters);

            using (var compressStream = new MemoryStream())
            {
                // leaveOpen is true so compressStream stays readable after the compressor is
                // closed and its final block is flushed.
                using (var compressor = new DeflateStream(compressStream, CompressionMode.Compress, true))
                {
                    // With the box unticked the deflate stream is still closed, so the POST body
                    // is a near-empty deflate block rather than zero bytes.
                    if (includeLog && File.Exists(LOG_FILENAME))
                    {
                        try
                        {
                            using (var uncompressStream = new FileStream(LOG_FILENAME, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                uncompressStream.CopyTo(compressor);
                            }
                        }
                        catch (IOException e)
                        {
                            log.Error("Could not read log file: " + LOG_FILENAME, e);
                            return false;
                        }
                    }
                    // Closing here, before ToArray, flushes the remaining compressed data; reading
                    // earlier would send a truncated stream.
                    compressor.Close();

                    try
                    {
                        await client.UploadDataTaskAsync(uri, "POST", compressStream.ToArray());
                        log.Info("Feedback submitted");
                    }
                    catch (Exception e)
                    {
                        // Any network or server failure is logged and reported as false, which the
                        // caller shows as a connection error.
                        log.Error(GetType().ToString() + " error", e);
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
