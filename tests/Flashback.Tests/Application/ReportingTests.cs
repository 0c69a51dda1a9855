using System;
using System.IO;
using System.Linq;
using Flashback.Application;
using Flashback.Common;
using Flashback.Entities.DataContext;
using FeedbackServer;
using Ionic.Zip;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Targets;
using Xunit;

namespace Flashback.Tests.Application
{
    public class ReportingTests
    {
        /// <summary>The program's log file, as its NLog configuration names it.</summary>
        private static string LogFile => ((FileTarget)LogManager.Configuration.FindTargetByName("file")).FileName.Render(LogEventInfo.CreateNullEvent());

        /// <summary>The program's folder: the data folder and the logs folder are in it.</summary>
        private static string ProgramFolder => Path.GetDirectoryName(Path.GetDirectoryName(LogFile));

        internal static string ReadLog()
        {
            // ReadWrite sharing lets the log be read while the logger may still hold it open for
            // writing.
            using (var reader = new StreamReader(new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void StatisticsReportCountsTheSpacesSnapshots()
        {
            using (var fixture = new SpaceFixture())
            {
                fixture.SaveSnapshot(fixture.Manager.PersonalSpace, "http://example.com/a", "A", "text");
                var service = new StatisticsReportingService(fixture.Manager, fixture.Configuration);
                service.Start();
                // The report goes to the log, and the assertions read it from there.
                service.Stop();

                var clientId = fixture.Configuration.GetOrCreateSettings<AppSettings>().ClientId.ToString();
                // Only a line carrying this client's id counts, so reports written by other runs
                // into the same log are skipped.
                var line = ReadLog().Split('\n').Last(l => l.Contains("StatReport4") && l.Contains(clientId));
                // 12 is the length of "StatReport4 " (11 characters and the space). The JSON
                // starts right after it.
                var report = JObject.Parse(line.Substring(line.IndexOf("StatReport4 ", StringComparison.Ordinal) + 12));
                Assert.Equal(2, (int)report["sc"]);
                Assert.Equal(1, (int)report["s1"]["sc"]);
                Assert.Equal(1, (int)report["s1"]["msc"]);
                Assert.Equal("BrowserPage", (string)report["s1"]["st"][0]["t"]);
                Assert.Equal(0, (int)report["s2"]["sc"]);
            }
        }

        [Fact]
        public void SendsFeedbackAndADiagnosticReportToTheFeedbackService()
        {
            using (var received = new TempFolder())
            using (var server = new FeedbackStandInServer(received.Path))
            {
                // The diagnostic report takes settings, updater.ini and logs from the program
                // folder, so this test writes there instead of into a temporary folder.
                var configuration = new ConfigurationManager(ProgramFolder);
                var settings = configuration.GetOrCreateSettings<AppSettings>();
                settings.FeedbackServiceUri = server.FeedbackUri.ToString();
                configuration.SaveSettings(settings);
                // This gives the report an updater.ini to pack, as asserted below.
                File.WriteAllText(Path.Combine(ProgramFolder, "updater.ini"), "[updater]");
                // This entry must turn up in the zipped log.
                EventLogger.Log("Test.Feedback", new { Sent = true });
                var sender = new FeedbackSender(configuration);

                sender.SendFeedback("idea", "user@example.org", "More otters").Wait();
                var reportId = sender.SendDiagnosticReport("problem", "user@example.org", "It broke").Result;

                // Reports are listed in the order they arrived: the feedback first, then the
                // diagnostic report.
                var feedback = server.Reports[0];
                Assert.Equal("idea", File.ReadAllText(Path.Combine(feedback, "tag")));
                Assert.Equal("More otters", File.ReadAllText(Path.Combine(feedback, "description")));
                Assert.Equal("user@example.org", File.ReadAllText(Path.Combine(feedback, "email")));
                Assert.Equal(typeof(FeedbackSender).Assembly.GetName().Version.ToString(), File.ReadAllText(Path.Combine(feedback, "version")));
                var report = server.Reports[1];
                Assert.Equal(reportId.ToString(), File.ReadAllText(Path.Combine(report, "id")));
                using (var zip = ZipFile.Read(Directory.GetFiles(report, "Report-*.zip").Single()))
                {
                    var names = zip.EntryFileNames.ToArray();
                    Assert.Contains("app.settings", names);
                    Assert.Contains("updater.ini", names);
                    Assert.Contains("SystemReportFL.txt", names);
                    var log = zip.Entries.Single(e => e.FileName == "logs/" + Path.GetFileName(LogFile));
                    using (var reader = new StreamReader(log.OpenReader()))
                    {
                        Assert.Contains("Test.Feedback", reader.ReadToEnd());
                    }
                }
            }
        }

        [Fact]
        public void AFailedPostThrows()
        {
            using (var received = new TempFolder())
            using (var server = new FeedbackStandInServer(received.Path))
            using (var folder = new TempFolder())
            {
                var configuration = new ConfigurationManager(folder.Path);
                configuration.GetOrCreateSettings<AppSettings>().FeedbackServiceUri = new Uri(server.FeedbackUri, "/elsewhere").ToString();

                // Wait wraps the sender's InvalidOperationException in an AggregateException.
                var error = Assert.Throws<AggregateException>(() => new FeedbackSender(configuration).SendFeedback("idea", "", "text").Wait());
                Assert.IsType<InvalidOperationException>(error.InnerException);
                Assert.Empty(server.Reports);
            }
        }
    }
}
