using System;
using System.Linq;
using Flashback.Entities.DataContext;

namespace Flashback.Contexts.Applications
{
    /// <summary>
    /// The stages of one capture, in the order they complete: the screenshot and selection are
    /// taken, then the document; ProcessingStage ends with the snapshot as it is kept.
    /// </summary>
    public class SnapshotCapturePlan
    {
        public SnapshotCapturePlan()
            : this(new CaptureStage<SnapshotWithLinks>(), new CaptureStage<SnapshotWithLinks>())
        {
        }

        protected SnapshotCapturePlan(CaptureStage<SnapshotWithLinks> screenAndSelectionCaptureStage, CaptureStage<SnapshotWithLinks> captureStage)
        {
            this.ScreenAndSelectionCaptureStage = screenAndSelectionCaptureStage;
            this.CaptureStage = captureStage;
        }

        public CaptureStage<SnapshotWithLinks> ScreenAndSelectionCaptureStage { get; }

        public CaptureStage<SnapshotWithLinks> CaptureStage { get; }

        public CaptureStage<SnapshotWithLinks> ProcessingStage { get; } = new CaptureStage<SnapshotWithLinks>();

        public CaptureProblem GetFirstImportantProblem()
        {
            return this.GetStages().SelectMany(s => s.GetProblems()).FirstOrDefault(p => p.IsImportant);
        }

        /// <summary>Fails the stages that have not completed yet: the first with the exception, the later ones as cancelled.</summary>
        public void Fail(Exception exception)
        {
            foreach (var stage in this.GetStages().Where(s => !s.Task.IsCompleted))
            {
                stage.Fail(exception);
                exception = new OperationCanceledException("An earlier stage failed", exception);
            }
        }

        protected virtual CaptureStage<SnapshotWithLinks>[] GetStages()
        {
            return new[] { this.ScreenAndSelectionCaptureStage, this.CaptureStage, this.ProcessingStage };
        }
    }

    /// <summary>
    /// A capture that is also saved into a space: it shares the capture's first two stages, and
    /// SaveStage completes once the snapshot is stored.
    /// </summary>
    public class SnapshotCaptureAndSavePlan : SnapshotCapturePlan
    {
        public SnapshotCaptureAndSavePlan(SnapshotCapturePlan capture)
            : base(capture.ScreenAndSelectionCaptureStage, capture.CaptureStage)
        {
        }

        public CaptureStage<SnapshotWithLinks> SaveStage { get; } = new CaptureStage<SnapshotWithLinks>();

        protected override CaptureStage<SnapshotWithLinks>[] GetStages()
        {
            return new[] { this.ScreenAndSelectionCaptureStage, this.CaptureStage, this.SaveStage, this.ProcessingStage };
        }
    }
}
