using System;
using System.IO;
using System.Linq;
using System.Threading;
using Flashback.Application;
using Flashback.Contexts.Applications;
using Flashback.Entities.DataContext;
using Xunit;

namespace Flashback.Tests.Program
{
    [Collection("Desktop")]
    public class CaptureTests
    {
        [Fact]
        public void CapturesThePageInFrontIntoTheCaptureTargetSpace()
        {
            using (var program = new ProgramFixture())
            {
                // The plug-in arguments supply the selection, text, link and scroll that are
                // checked on the saved snapshot below.
                program.ShowPage("https://example.org/article", "An article", "--selection", "the selected words", "--text", "Body text about otters", "--link", "https://example.org/next=Next", "--scroll", "0,640");
                var recorder = program.Resolve<ISnapshotRecorder>();
                SnapshotCapturePlan announced = null;
                // The subscription comes before the capture so the announced plan can be compared
                // with the returned one.
                recorder.SnapshotManuallyCapturingObservable.Subscribe(p => announced = p);
                // History is active, yet the capture lands in Personal, because History is never
                // the capture target.
                program.Spaces.ActiveSpace = program.Spaces.HistorySpace;

                var plan = recorder.CaptureFullSnapshotToCaptureTargetSpace(false).Result;
                var stages = new[] { plan.ScreenAndSelectionCaptureStage, plan.CaptureStage, plan.SaveStage, plan.ProcessingStage };
                // Each stage is waited on in order. A faulted stage throws here, and the last
                // result is the processing stage's snapshot.
                var snapshot = stages.Select(s => s.Task.Result).Last();

                Assert.Same(plan, announced);
                Assert.Null(plan.GetFirstImportantProblem());
                var saved = program.SnapshotsIn(program.Spaces.PersonalSpace).Single();
                Assert.Equal(snapshot.Id, saved.Id);
                Assert.Equal("https://example.org/article", saved.PrimaryUriString);
                Assert.Equal("An article", saved.Title);
                Assert.Equal(SnapshotType.BrowserPage, saved.Type);
                Assert.False(saved.IsAutoRecorded);
                Assert.Equal(20, saved.CaptureLevel);
                Assert.Equal("the selected words", saved.SelectionText);
                Assert.Equal(640, saved.WindowScroll.Y);
                // The application comes from the window's process name, "chrome".
                Assert.Equal("chrome", saved.ApplicationInfo.ExeName);
                Assert.True(program.Spaces.PersonalSpace.DataStore.FileWithHashExists(saved.ScreenshotImageHash));
                Assert.Contains("otters", File.ReadAllText(program.Spaces.PersonalSpace.DataStore.GetFilePath(saved.DocumentContentHash)));
                using (var context = program.Spaces.PersonalSpace.GetReadOnlyDataContext())
                {
                    Assert.Equal("https://example.org/next", context.Links.Single().TargetUriText);
                }
            }
        }

        [Fact]
        public void CapturesAFileWithANoteSetBeforeSaving()
        {
            // The document statistics cannot start (their database's name is taken by a folder):
            // capturing goes on without them.
            using (var program = new ProgramFixture(c => Directory.CreateDirectory(Path.Combine(c.DataFolder, "history.db"))))
            {
                var file = Path.Combine(program.Root, "notes.txt");
                File.WriteAllText(file, "file body");
                program.Window("editor", file + " - Editor");
                program.WaitForActiveDocument(new Uri(file).AbsoluteUri);
                // The callback runs off the test thread and before saving, since the note it sets
                // is saved.
                var callbackThread = -1;

                var plan = program.Resolve<ISnapshotRecorder>().CaptureFullSnapshotToCaptureTargetSpace(false, s =>
                    {
                        callbackThread = Thread.CurrentThread.ManagedThreadId;
                        s.Notes = "my note";
                    }).Result;
                plan.ProcessingStage.Task.Wait();

                Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, callbackThread);
                var saved = program.SnapshotsIn(program.Spaces.PersonalSpace).Single();
                Assert.Equal("my note", saved.Notes);
                Assert.Equal(SnapshotType.FileExplorer, saved.Type);
                Assert.Equal(new Uri(file), saved.PrimaryUri);
                Assert.Equal("txt", saved.DocumentContentExtension);
                Assert.Equal("file body", File.ReadAllText(program.Spaces.PersonalSpace.DataStore.GetFilePath(saved.DocumentContentHash)));
            }
        }

        [Fact]
        public void CaptureWithoutADocumentInFrontFailsWithAProblem()
        {
            using (var program = new ProgramFixture())
            {
                var plan = program.Resolve<ISnapshotRecorder>().CaptureFullSnapshotToCaptureTargetSpace(false).Result;

                // With no document in front, the first stage faults, the save is canceled, and
                // waiting on processing throws AggregateException.
                Assert.Throws<AggregateException>(() => plan.ProcessingStage.Task.Wait());
                Assert.True(plan.ScreenAndSelectionCaptureStage.Task.IsFaulted);
                Assert.True(plan.SaveStage.Task.IsCanceled);
                Assert.Equal("No application is in front", plan.GetFirstImportantProblem().ShortMessage);
                Assert.Empty(program.SnapshotsIn(program.Spaces.PersonalSpace));
            }
        }
    }
}
