/*
 * Records snapshots: it streams capture plans for manual captures and captures a full snapshot
 * into the capture target space, with an optional callback before saving.
 */
using System;
using System.Threading.Tasks;
using Flashback.Common;
using Flashback.Contexts.Applications;
using Flashback.Entities.DataContext;
using Flashback.Entities.Old;

namespace Flashback.Application
{
	public interface ISnapshotRecorder : IService
	{
		IObservable<SnapshotCapturePlan> SnapshotManuallyCapturingObservable { get; }

		Task<SnapshotCaptureAndSavePlan> CaptureFullSnapshotToCaptureTargetSpace(bool useExistingClipboardContent, Action<SnapshotWithLinks> onBeforeSave = null);
	}
}
