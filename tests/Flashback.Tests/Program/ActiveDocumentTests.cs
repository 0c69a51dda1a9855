using System;
using System.IO;
using System.Linq;
using Flashback.Application;
using Flashback.Entities.DataContext;
using ManagedWinapi.Windows;
using Xunit;

namespace Flashback.Tests.Program
{
    /// <summary>
    /// Tests in the "Desktop" collection run one at a time because they share the desktop and the
    /// plug-in port.
    /// </summary>
    [Collection("Desktop")]
    public class ActiveDocumentTests
    {
        [Fact]
        public void DoubleCopyInAFileBrowserCapturesTheCopiedFile()
        {
            using (var program = new ProgramFixture())
            {
                var file = Path.Combine(program.Root, "report.txt");
                File.WriteAllText(file, "report body");
                program.Window("explorer", program.Root);
                // The folder must be the active document before copying, so that the copied file
                // is tied to it.
                program.WaitForActiveDocument(new Uri(program.Root).AbsoluteUri);
                var monitor = program.Resolve<IClipboardMonitor>();
                var doubleCopies = 0;
                monitor.DoubleCapture += (s, e) => doubleCopies++;

                // Two copies in a row make one double capture. After PauseFor, the next two copies
                // are not counted, so the total is 1.
                StandInDesktop.Copy(null, file);
                StandInDesktop.Copy(null, file);
                monitor.PauseFor(TimeSpan.FromSeconds(5));
                StandInDesktop.Copy(null, file);
                StandInDesktop.Copy(null, file);
                Assert.Equal(1, doubleCopies);

                // Capturing from a file browser saves the copied file as the primary URI and keeps
                // the folder among the locators.
                var plan = program.Resolve<ISnapshotRecorder>().CaptureFullSnapshotToCaptureTargetSpace(true).Result;
                plan.ProcessingStage.Task.Wait();
                var saved = program.SnapshotsIn(program.Spaces.PersonalSpace).Single();
                Assert.Equal(new Uri(file), saved.PrimaryUri);
                Assert.Contains(saved.Locators, l => l.Uri == new Uri(program.Root));
                Assert.Equal("report.txt", saved.Title);
                Assert.Equal("report body", File.ReadAllText(program.Spaces.PersonalSpace.DataStore.GetFilePath(saved.DocumentContentHash)));
            }
        }

        [Fact]
        public void ActiveDocumentInfoTellsOfEarlierSnapshotsAndSearchResults()
        {
            using (var program = new ProgramFixture())
            {
                ActiveSnapshotInfo info = null;
                // The subscription comes before any page is shown so no update is missed. info
                // always holds the latest one.
                program.Resolve<IActiveSnapshotInfoProvider>().ActiveSnapshotInfoObservable.Subscribe(i => info = i);
                program.ShowPage("https://example.org/otters", "Otters", "--text", "All about otters");
                var plan = program.Resolve<ISnapshotRecorder>().CaptureFullSnapshotToCaptureTargetSpace(false).Result;
                var snapshot = plan.ProcessingStage.Task.Result;
                // The page must be searchable before the search page is shown, or HasSearchResults
                // could still be false.
                Application.SpaceFixture.WaitFor(() => program.Spaces.PersonalSpace.Searcher.HasSearchResults("otters"), found => found);

                program.ShowPage("https://www.google.com/search?q=otters", "otters - Google Search");
                var search = Application.SpaceFixture.WaitFor(() => info, i => i?.SearchString != null);
                Assert.Equal("otters", search.SearchString);
                Assert.True(search.HasSearchResults);
                Assert.Equal(SnapshotType.BrowserSearch, search.ActiveSnapshot.Type);

                program.ShowPage("https://example.org/otters", "Otters again");
                // Showing the same URL again reports the earlier Personal snapshot as present in
                // that space.
                var again = Application.SpaceFixture.WaitFor(() => info, i => i?.ActiveSnapshot.PrimaryUriString == "https://example.org/otters");
                var mention = again.SpacePresence.Single();
                Assert.Equal(program.Spaces.PersonalSpace.Id, mention.SpaceId);
                Assert.Equal(snapshot.Id, mention.Snapshot.Id);
            }
        }
    }
}
