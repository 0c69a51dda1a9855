/*
 * Collects diagnostics and user feedback and posts them as a multipart form to the feedback
 * service URI read from AppSettings at construction. A diagnostic report first builds a BZip2 zip
 * in the runtime temp folder. The zip holds the logs folder, the settings and updater files, and a
 * freshly written text file of display settings and recent Application and System event log
 * entries. It then uploads that zip with the form fields, while plain feedback posts only the
 * fields. Each call picks a random four-digit id that is logged, and SendDiagnosticReport returns
 * it so a report can be matched to the log. Failures while gathering files are logged and
 * swallowed, while a failed upload throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;
using Flashback.Common;
using Ionic.Zip;
using NLog;
using NLog.Targets;
using Screen = System.Windows.Forms.Screen;

namespace Flashback.Application
{
    public class FeedbackSender : IFeedbackSender
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly IConfigurationManager configurationManager;
        private readonly Uri feedbackServiceUri;


        /// <summary>
        /// The URI is read once here, so a null or malformed setting makes the Uri constructor
        /// throw and no sender is created.
        /// </summary>
        public FeedbackSender(IConfigurationManager configurationManager)
        {
            this.configurationManager = configurationManager;
            this.feedbackServiceUri = new Uri(configurationManager.GetOrCreateSettings<AppSettings>().FeedbackServiceUri);
        }


        /// <summary>
        /// Builds the archive before sending, so the upload always carries a file. The upper bound
        /// of Next is exclusive, giving ids 1000 to 9998. The id is returned only after the upload
        /// succeeds; an exception from either step propagates instead.
        /// </summary>
        public async Task<int> SendDiagnosticReport(string tag, string email = "", string description = "")
        {
            int reportId = new Random().Next(1000, 9999);
            string reportFile = await BuildReport(tag, reportId);
            await Send(tag, email, description, reportId, reportFile);
            return reportId;
        }

        /// <summary>
        /// Uses the same id scheme as a diagnostic report but passes a null report file, so Send
        /// adds no attachment part.
        /// </summary>
        public Task SendFeedback(string tag, string email, string text)
        {
            int reportId = new Random().Next(1000, 9999);
            return Send(tag, email, text, reportId, null);
        }

        private async Task Send(string tag, string email, string description, int reportId, string reportFile)
        {
            using (HttpClient client = new HttpClient())
            using (MultipartFormDataContent content = new MultipartFormDataContent())
            {
                // Null tag, description or email become empty strings, so the service always
                // receives all five fields. The version is the assembly version of this class.
                var contentValues = new[]
                                        {
                                            new KeyValuePair<string, string>("tag", tag ?? ""),
                                            new KeyValuePair<string, string>("description", description ?? ""),
                                            new KeyValuePair<string, string>("email", email ?? ""),
                                            new KeyValuePair<string, string>("id", reportId.ToString()),
                                            new KeyValuePair<string, string>("version", (typeof(FeedbackSender).Assembly.GetName().Version).ToString()),
                                        };
                foreach (var v in contentValues)
                {
                    // Each field becomes its own form part, named by its key.
                    content.Add(new StringContent(v.Value), v.Key);
                }

                // The file is read fully into memory. Its part is marked "attachment" and carries
                // only the file name, not the full path.
                if (reportFile != null)
                {
                    ByteArrayContent fileContent = new ByteArrayContent(File.ReadAllBytes(reportFile));
                    fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                                                                 {
                                                                     FileName = Path.GetFileName(reportFile)
                                                                 };
                    content.Add(fileContent);
                }

                Log.Info("Sending report. Id: {0}. Tag: {1}. Description: {2}", reportId, tag, description);
                var response = await client.PostAsync(feedbackServiceUri, content);
                // A non-success status becomes an InvalidOperationException carrying the status
                // code; transport errors from PostAsync propagate as they are.
                if (response.IsSuccessStatusCode)
                {
                    Log.Info("Report sent. Id: {0}.", reportId);
                }
                else
                {
                    throw new InvalidOperationException("Failed to send report. Status code: " + response.StatusCode);
                }
            }
        }

        /// <summary>
        /// Writes to a fixed name in the user temp folder, overwriting any earlier copy. System
        /// info and event logs sit in separate try blocks, so a failure in one is logged and the
        /// other is still written. The writers are disposed before the path is returned, so the
        /// text is flushed to disk before the zip reads it.
        /// </summary>
        private string SaveSystemReportToFile()
        {
            string filePath = Path.Combine(Path.GetTempPath(), "SystemReportFL.txt");
            using (FileStream stream = new FileStream(filePath, FileMode.Create))
            using (StreamWriter sw = new StreamWriter(stream))
            {
                try
                {
                    sw.WriteLine("====== System Info ======");
                    SaveSystemInfo(sw);
                }
                catch (Exception ex)
                {
                    Log.ErrorException("Cannot save system info", ex);
                }

                try
                {
                    SaveEventLogs(sw);
                }
                catch (Exception ex)
                {
                    Log.ErrorException("Cannot save event logs", ex);
                }
            }
            return filePath;
        }

        private void SaveSystemInfo(StreamWriter sw)
        {
            // Captures only these display values and the primary Screen object; Json.NET writes
            // the anonymous object's property names as keys, indented.
            var systemInfo = new
                        {
                            SystemInformation.MenuFont,
                            SystemInformation.ScreenOrientation,
                            SystemInformation.VirtualScreen,
                            SystemInformation.PrimaryMonitorMaximizedWindowSize,
                            SystemInformation.PrimaryMonitorSize,
                            SystemInformation.WorkingArea,
                            PrimaryScreen = Screen.PrimaryScreen
                        };

            string json = Newtonsoft.Json.JsonConvert.SerializeObject(systemInfo, Newtonsoft.Json.Formatting.Indented);
            sw.WriteLine(json);
        }

        /// <summary>
        /// Only the logs named Application and System are read. For each, the 100 entries with the
        /// latest TimeWritten are reduced to a few fields and written as indented JSON under a
        /// header.
        /// </summary>
        private static void SaveEventLogs(StreamWriter sw)
        {
            var logs = EventLog.GetEventLogs();
            foreach (var l in logs.Where(l => l.Log == "Application" || l.Log == "System"))
            {
                try
                {
                    var events = l.Entries.OfType<EventLogEntry>().OrderByDescending(e => e.TimeWritten).Take(100)
                        .Select(
                            e =>
                            new
                                {
                                    EntryType = e.EntryType.ToString(),
                                    e.Source,
                                    e.Message,
                                    e.TimeWritten,
                                    e.Category,
                                    e.InstanceId
                                }).ToArray();
                    // The header is written only after the query succeeds, so a log that cannot be
                    // read shows just the "Cannot get log" line, and the loop moves on to the next
                    // log.
                    sw.WriteLine("=========== " + l.Log + " Log ===========");
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(events, Newtonsoft.Json.Formatting.Indented);
                    sw.WriteLine(json);
                }
                catch (Exception ex)
                {
                    sw.WriteLine("Cannot get log: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Names the zip from the UTC time, the cleaned tag, the assembly version and the id. The
        /// "u" format "yyyy-MM-dd HH:mm:ssZ" becomes "yyyy-MM-dd_HH-mm-ss".
        /// </summary>
        private async Task<string> BuildReport(string tag, int reportId)
        {
            // Because we don't want any special symbols in file names
            string reportFilePath =
                Path.Combine(
                    configurationManager.RuntimeTempFolder,
                    string.Format(
                        "Report-{0}-{1}-{2}-{3}.zip", DateTime.UtcNow.ToString("u").Replace(":", "-").Replace(" ", "_").Replace("Z", ""),
                        FileUtils.CleanFileName(tag),
                        (typeof(FeedbackSender).Assembly.GetName().Version).ToString(),
                        reportId));

            Log.Info("Building report. Id: {0}. Path: {1}", reportId, reportFilePath);
            // The folder must exist before the zip is saved into it.
            Directory.CreateDirectory(Path.GetDirectoryName(reportFilePath));

            // The logs folder and updater.ini are one level above DataFolder, while app.settings
            // is inside it.
            var logsFolder = Path.Combine(configurationManager.DataFolder, "..", "logs");
            var settingsFile = Path.Combine(configurationManager.DataFolder, "app.settings");
            var updatesIniFile = Path.Combine(configurationManager.DataFolder, "..", "updater.ini");

            // Zipping runs on a thread-pool task, so the caller's thread is not held while files
            // are read and compressed.
            await Task.Run(
                () =>
                    {
                        using (ZipFile zip = new ZipFile(reportFilePath))
                        {
                            zip.CompressionLevel = Ionic.Zlib.CompressionLevel.BestCompression;
                            zip.CompressionMethod = CompressionMethod.BZip2;

                            // If any step throws, the remaining files are skipped and the error is
                            // only logged.
                            try
                            {
                                var diagnosticFile = SaveSystemReportToFile();
                                // Log files go under a "logs" folder in the archive; the other
                                // files go to its root.
                                zip.AddSelectedFiles("*.*", logsFolder,"logs" );
                                if (File.Exists(settingsFile))
                                {
                                    zip.AddFile(settingsFile, "");
                                }
                                if (File.Exists(updatesIniFile))
                                {
                                    zip.AddFile(updatesIniFile, "");
                                }
                                if (File.Exists(diagnosticFile))
                                {
                                    zip.AddFile(diagnosticFile, "");
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.ErrorException("Cannot build report", ex);
                            }
                           
                            // Save runs even after a failure, so an archive, possibly missing
                            // entries, exists at the returned path for Send to read.
                            zip.Save();
                        }
                    });
            Log.Info("Report built. Id: {0}. Path: {1}", reportId, reportFilePath);
            return reportFilePath;
        }
    }
}
