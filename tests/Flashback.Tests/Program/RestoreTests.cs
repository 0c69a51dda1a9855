using System;
using System.IO;
using System.Linq;
using System.Threading;
using Flashback.Application;
using Flashback.Application.Restorers;
using Flashback.Contexts.Applications;
using Flashback.Entities.DataContext;
using ManagedWinapi.Windows;
using Xunit;

namespace Flashback.Tests.Program
{
    [Collection("Desktop")]
    public class RestoreTests
    {
        private static Snapshot Capture(ProgramFixture program)
        {
            // Blocks twice: once for the capture and once for its processing stage, so the
            // snapshot returned is fully processed.
            return program.Resolve<ISnapshotRecorder>().CaptureFullSnapshotToCaptureTargetSpace(false).Result.ProcessingStage.Task.Result;
        }

        [Fact]
        public void RestoresAPageThroughThePluginAndScrollsBackOnceItIsInFront()
        {
            using (var program = new ProgramFixture())
            {
                program.ShowPage("https://example.org/long", "Long page", "--scroll", "0,900");
                var snapshot = Capture(program);
                program.ShowPage("https://example.org/other", "Other page");

                program.Resolve<ISnapshotRestorer>().Restore(snapshot);

                // The plug-in opened the page; the browser's title follows it.
                SystemWindow.ForegroundWindow.Title = "Long page - Google Chrome";
                // Scrolling is expected only after the restored page is the active document, so
                // this waits for it first.
                program.WaitForActiveDocument("https://example.org/long");
                // The plug-in reports asynchronously, so this waits until the scroll line appears
                // before checking the output.
                var output = Application.SpaceFixture.WaitFor(() => program.PluginOutput.ToString(), o => o.Contains("scrolled to"));
                Assert.Contains("opened https://example.org/long", output);
                Assert.Contains("scrolled to ScrollPosition(X: 0, Y: 900, Unit: Pixel)", output);
            }
        }

        [Fact]
        public void EachKindOfDocumentGoesToItsRestorer()
        {
            using (var program = new ProgramFixture())
            {
                var restorer = program.Resolve<ISnapshotRestorer>();
                var file = Path.Combine(program.Root, "doc.txt");
                File.WriteAllText(file, "text");
                // A snapshot holding a single locator for the given URI.
                Snapshot At(string uri)
                {
                    var s = new Snapshot();
                    s.Locators.Add(new Locator(uri, 0));
                    return s;
                }

                Assert.False(restorer.CanRestore(At("app://editor/Untitled")));
                restorer.Restore(At(new Uri(file).AbsoluteUri));
                restorer.Restore(At("email://thunderbird/Quarterly%20report"));
                restorer.Restore(At("https://example.org/without-plugin"));
                // A file URI whose file does not exist throws instead of reaching the shell.
                Assert.Throws<FileNotFoundException>(() => restorer.Restore(At(new Uri(Path.Combine(program.Root, "gone.txt")).AbsoluteUri)));

                var opened = StandInShell.Shell.OpenedSoFar;
                Assert.Contains(file, opened);
                Assert.Contains("thunderbird", opened);
                Assert.Contains("https://example.org/without-plugin", opened);
            }
        }

        [Fact]
        public void OpensTheSavedCopyAndRefusesWhatCouldRunAProgram()
        {
            using (var program = new ProgramFixture())
            {
                var file = Path.Combine(program.Root, "page.html");
                File.WriteAllText(file, "<p>saved</p>");
                program.Window("editor", file + " - Editor");
                program.WaitForActiveDocument(new Uri(file).AbsoluteUri);
                var snapshot = Capture(program);
                var space = program.Spaces.PersonalSpace;
                var restorer = program.Resolve<ISavedSnapshotRestorer>();

                Assert.True(restorer.CanRestore(snapshot, space));
                restorer.Restore(snapshot, space);
                var copy = StandInShell.Shell.OpenedSoFar.Last();
                // The copy is named by the document's content hash plus the original extension.
                Assert.Equal(snapshot.DocumentContentHash + ".html", Path.GetFileName(copy));
                Assert.Equal("<p>saved</p>", File.ReadAllText(copy));
                // The copy is opened read-only, so changes cannot reach the stored content.
                Assert.True(File.GetAttributes(copy).HasFlag(FileAttributes.ReadOnly));

                // Only the "bat" extension matters here; the one-byte content does not, and
                // Restore must refuse it.
                var script = new Snapshot { DocumentContentHash = space.DataStore.SaveFileAsync(new MemoryStream(new byte[] { 1 }), "bat", CancellationToken.None).Result };
                Assert.Throws<InvalidOperationException>(() => restorer.Restore(script, space));
            }
        }
    }
}
