using System.IO;
using System.Linq;
using System.Threading;
using Flashback.Application;
using Flashback.Application.ContentFilter;
using Flashback.Application.Statistics;
using Flashback.Entities.DataContext;
using Xunit;

namespace Flashback.Tests.Program
{
    [Collection("Desktop")]
    public class HistoryTests
    {
        /// <summary>
        /// Waits for at least count snapshots, so the result may hold more.
        /// </summary>
        private static Snapshot[] WaitForHistory(ProgramFixture program, int count)
        {
            return Application.SpaceFixture.WaitFor(() => program.SnapshotsIn(program.Spaces.HistorySpace), s => s.Length >= count);
        }

        [Fact]
        public void RecordsWatchedPagesIntoHistoryAndJoinsLinkedOnesIntoATopic()
        {
            using (var program = new ProgramFixture())
            {
                // Page A links to B, so visiting both joins them into one topic.
                program.ShowPage("https://example.org/a", "Page A", "--text", "alpha", "--link", "https://example.org/b=B");
                var first = WaitForHistory(program, 1).Single();
                program.ShowPage("https://example.org/b", "Page B", "--text", "beta");
                var history = WaitForHistory(program, 2);

                Assert.Equal(new[] { "https://example.org/a", "https://example.org/b" }, history.Select(s => s.PrimaryUriString).OrderBy(u => u));
                Assert.All(history, s => Assert.True(s.IsAutoRecorded));
                Assert.All(history, s => Assert.Equal(0, s.CaptureLevel));
                // Auto-recorded history snapshots keep no screenshot and get no capture level.
                Assert.All(history, s => Assert.Null(s.ScreenshotImageHash));
                Assert.NotNull(history[0].TopicId);
                Assert.Equal(history[0].TopicId, history[1].TopicId);
                Assert.True(program.Spaces.HistorySpace.DataStore.FileWithHashExists(first.DocumentContentHash));
                // Recording history writes nothing into Personal.
                Assert.Empty(program.SnapshotsIn(program.Spaces.PersonalSpace));
                Assert.Equal(0.5, program.Resolve<IDocumentStatisticsManager>().GetRelevanceScore(first.Locators.ToArray()));
            }
        }

        [Fact]
        public void GoingBackAndForthBetweenTwoPagesJoinsThemIntoATopic()
        {
            using (var program = new ProgramFixture())
            {
                program.ShowPage("https://example.org/one", "One");
                WaitForHistory(program, 1);
                program.ShowPage("https://example.org/two", "Two");
                WaitForHistory(program, 2);
                // Going back to One adds no third snapshot. The wait below is for exactly two that
                // share a topic.
                program.ShowPage("https://example.org/one", "One again");

                var history = Application.SpaceFixture.WaitFor(() => program.SnapshotsIn(program.Spaces.HistorySpace), s => s.Length == 2 && s[0].TopicId != null);
                Assert.NotNull(history[0].TopicId);
                Assert.Equal(history[0].TopicId, history[1].TopicId);
            }
        }

        [Fact]
        public void TopicMembersJoinACapturedSpaceWithTheirContentAndMoveOnWithTheirTopic()
        {
            using (var program = new ProgramFixture())
            {
                // Three distinct files, with lake visited three times: history ends with three
                // snapshots in one topic.
                var files = new[] { "lake", "heron", "lake", "reeds", "lake" }.Select(name => Path.Combine(program.Root, name + ".txt")).ToArray();
                foreach (var file in files)
                {
                    File.WriteAllText(file, "the " + Path.GetFileNameWithoutExtension(file) + " by the shore");
                    program.Window("editor", file + " - Editor");
                    program.WaitForActiveDocument(new System.Uri(file).AbsoluteUri);
                    // Two watch delays keep each document in front long enough to be recorded.
                    Thread.Sleep(ActiveDocumentManager.WatchDelay + ActiveDocumentManager.WatchDelay);
                }

                Application.SpaceFixture.WaitFor(() => program.SnapshotsIn(program.Spaces.HistorySpace), s => s.Length == 3 && s.All(h => h.TopicId != null && h.TopicId == s[0].TopicId));
                program.Window("editor", files[1] + " - Editor");
                program.WaitForActiveDocument(new System.Uri(files[1]).AbsoluteUri);
                // Capturing heron brings the other topic members into Personal: three snapshots,
                // one of them not auto-recorded.
                program.Resolve<ISnapshotRecorder>().CaptureFullSnapshotToCaptureTargetSpace(false).Result.ProcessingStage.Task.Wait();

                var personal = program.Spaces.PersonalSpace;
                var members = Application.SpaceFixture.WaitFor(() => program.SnapshotsIn(personal), s => s.Length == 3);
                Assert.All(members, s => Assert.True(personal.DataStore.FileWithHashExists(s.DocumentContentHash)));
                var project = program.Spaces.CreateLocalSpace(Path.Combine(program.Root, "Project"));
                // Copying the manual snapshot brings the topic members along: three in the project
                // share the topic id.
                program.Spaces.CopySnapshot(members.Single(s => !s.IsAutoRecorded), personal, project, true);
                Assert.Equal(3, program.SnapshotsIn(project).Count(s => s.TopicId == members[0].TopicId));

                var lake = members.Single(s => s.PrimaryUriString.EndsWith("lake.txt"));
                using (var context = personal.GetReadWriteDataContext())
                {
                    context.Snapshots.Remove(context.Snapshots.Single(s => s.Id == lake.Id));
                    context.SaveChanges();
                }

                // Deleting lake removes its file from Personal's store, but History still has it
                // after the project is closed.
                Assert.False(Application.SpaceFixture.WaitFor(() => personal.DataStore.FileWithHashExists(lake.DocumentContentHash), exists => !exists));
                program.Spaces.CloseSpace(project);
                Assert.True(program.Spaces.HistorySpace.DataStore.FileWithHashExists(lake.DocumentContentHash));
            }
        }

        [Fact]
        public void FiltersAndSettingsKeepDocumentsOutOfHistory()
        {
            using (var program = new ProgramFixture(c =>
                {
                    var category = Path.Combine(c.DataFolder, "ContentFilter", "Categories", "blocked");
                    Directory.CreateDirectory(category);
                    File.WriteAllLines(Path.Combine(category, "domains"), new[] { "blocked.example" });
                }))
            {
                // A file under a dot-folder. The filter check below shows that at least one of the
                // two locators is forbidden.
                var secret = Path.Combine(program.Root, ".secret", "plan.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(secret));
                File.WriteAllText(secret, "hidden");
                program.Window("editor", secret + " - Editor");
                program.WaitForActiveDocument(new System.Uri(secret).AbsoluteUri);
                Thread.Sleep(ActiveDocumentManager.WatchDelay + ActiveDocumentManager.WatchDelay);
                var allowed = Path.Combine(Path.GetDirectoryName(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData)), "notes.txt");
                Assert.True(program.Resolve<SettingsBasedContentFilter>().IsAnyOfTheLocatorsForbidden(new Locator(new System.Uri(allowed).AbsoluteUri, 0), new Locator(new System.Uri(secret).AbsoluteUri, 0)));
                program.ShowPage("https://www.blocked.example/page", "Blocked");
                Thread.Sleep(ActiveDocumentManager.WatchDelay + ActiveDocumentManager.WatchDelay);

                // Saved settings take effect without a restart. RecordWebPages off stops web
                // pages, and RecordHistory off stops all recording.
                var settings = program.Configuration.GetOrCreateSettings<HistoryRecordingSettings>();
                settings.RecordWebPages = false;
                program.Configuration.SaveSettings(settings);
                program.ShowPage("https://example.org/not-a-web-page-now", "Not recorded");
                Thread.Sleep(ActiveDocumentManager.WatchDelay + ActiveDocumentManager.WatchDelay);

                settings.RecordWebPages = true;
                settings.RecordHistory = false;
                program.Configuration.SaveSettings(settings);
                program.ShowPage("https://example.org/history-off", "History off");
                Thread.Sleep(ActiveDocumentManager.WatchDelay + ActiveDocumentManager.WatchDelay);
                // Nothing was recorded so far: the dot-folder file, the blocked domain, and the
                // two pages shown under the off settings.
                Assert.Empty(program.SnapshotsIn(program.Spaces.HistorySpace));

                settings.RecordHistory = true;
                program.Configuration.SaveSettings(settings);
                program.ShowPage("https://example.org/recorded", "Recorded");
                // Single shows that none of the earlier documents were recorded later either.
                Assert.Equal("https://example.org/recorded", WaitForHistory(program, 1).Single().PrimaryUriString);
            }
        }
    }
}
