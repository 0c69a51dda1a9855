/*
 * Captures snapshots when the interaction manager asks for one (silently or with a note) or when
 * the clipboard monitor reports a double copy, and reports progress, warnings and timings for each
 * capture. CaptureSnapshot pauses the clipboard monitor and prepares the overlay's note state. It
 * then has the snapshot recorder build a staged capture plan and awaits its screen-and-selection,
 * capture and save stages in that order. For a note capture the recorder gets OnBeforeSave, which
 * blocks on a reset event until the overlay's Hidden handler sets it, then copies the typed notes
 * into the snapshot. Errors are logged rather than rethrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Flashback.Application;
using Flashback.Common;
using Flashback.Entities.DataContext;
using Flashback.UI.Framework;
using Flashback.UI.Configuration;
using Caliburn.Micro;
using LogManager = NLog.LogManager;
using Flashback.UI.Controls.DockPanel;
using Flashback.Contexts.Applications;
using Flashback.UI.Controls.FloatingWindow;
using NLog;

namespace Flashback.UI.CommonViewModels
{
	public class SnapshotCapturerViewModel : PropertyChangedBase
	{
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();
		private readonly IApplicationManager applicationManager;
		private readonly IProgressManager progressManager;
		private readonly AutoRefreshedSettings<UiSettings> settings;
		private readonly ISnapshotRecorder snapshotRecorder;
		private readonly IUiManager uiManager;
		private readonly IClipboardMonitor clipboardMonitor;
		private DockPanelViewModel dockPanelViewModel;
		private IInteractionManager interactionManager;

		private readonly OverlayWindowViewModel overlayWindowViewModel;
		/// <summary>
		/// Reset at the start of every capture and set by the overlay's Hidden handler;
		/// OnBeforeSave waits on it so notes are read only after the overlay has closed.
		/// </summary>
		private readonly ManualResetEvent overlayWindowHiddenEvent = new ManualResetEvent(false);


		public SnapshotCapturerViewModel(IApplicationManager applicationManager, IInteractionManager interactionManager,
			IClipboardMonitor clipboardMonitor, ISnapshotRecorder snapshotRecorder,
			IProgressManager progressManager, IUiManager uiManager,
			IConfigurationManager configurationManager,
			OverlayWindowViewModel overlayWindowViewModel)
		{
			this.applicationManager = applicationManager;
			this.interactionManager = interactionManager;
			this.clipboardMonitor = clipboardMonitor;
			this.snapshotRecorder = snapshotRecorder;
			this.progressManager = progressManager;
			this.uiManager = uiManager;
			this.overlayWindowViewModel = overlayWindowViewModel;
			settings = configurationManager.GetAutoRefreshedSettings<UiSettings>();
			// Both requests capture new content rather than existing clipboard content; they
			// differ only in whether the note box is shown and OnBeforeSave is passed to the
			// recorder.
			interactionManager.CaptureSnapshotSilentlyRequested += (sender, args) =>
			{
				CaptureSnapshot(false, args.Source, false);
			};
			interactionManager.CaptureWithNoteRequested += (sender, args) =>
			{
				CaptureSnapshot(false, args.Source, true);
			};
			clipboardMonitor.DoubleCapture += ClipboardMonitorOnDoubleCapture;
			overlayWindowViewModel.Hidden += OverlayWindowViewModelOnHidden;

		}

		public event EventHandler<ValueEventArgs<Snapshot>> ShowNotesForSnapshot;


		/// <summary>
		/// Being async void, callers cannot await or observe failures; the outer catch logs any
		/// exception, including one thrown while logging the capture event.
		/// </summary>
		public async void CaptureSnapshot(bool useExistingClipboardContent, string source, bool withNote = false)
		{

			try
			{
				// Minus one second marks a stage that was never reached; for example, if the
				// capture stage throws, CaptureTimeMS and SaveTimeMS are logged as -1000.
				var screenCaptureTime = TimeSpan.FromSeconds(-1);
				var captureTime = TimeSpan.FromSeconds(-1);
				var saveTime = TimeSpan.FromSeconds(-1);
				var hasWarnings = false;

				var successfulCapture = false;
				progressManager.ReportOperationStarted();
				try
				{
					using (var tm = new TimeMeasurement())
					{
						
						clipboardMonitor.PauseFor(TimeSpan.FromSeconds(5));
						overlayWindowViewModel.Notes = "";
						overlayWindowViewModel.ShowNoteBox = withNote;
						// Must be reset before the recorder starts, or a Hidden signal left from
						// an earlier capture would let OnBeforeSave read the notes at once.
						overlayWindowHiddenEvent.Reset();
						var capturePlan = await snapshotRecorder.CaptureFullSnapshotToCaptureTargetSpace(useExistingClipboardContent,
							withNote ? OnBeforeSave : (Action<SnapshotWithLinks>)null);
						await capturePlan.ScreenAndSelectionCaptureStage.Task;
						screenCaptureTime = tm.Elapsed;
						await capturePlan.CaptureStage.Task;
						captureTime = tm.Elapsed;

						// A problem found after capture raises a warning balloon; the plan is
						// checked again after saving only if none was shown, so a capture shows at
						// most one balloon.
						var firstImportantProblem = capturePlan.GetFirstImportantProblem();
						if (firstImportantProblem != null)
						{
							uiManager.ShowTrayWarningBalloon(firstImportantProblem.ShortMessage);
							hasWarnings = true;
						}

						await capturePlan.SaveStage.Task;
						if (firstImportantProblem == null)
						{
							firstImportantProblem = capturePlan.GetFirstImportantProblem();
							if (firstImportantProblem != null)
							{
								uiManager.ShowTrayWarningBalloon(firstImportantProblem.ShortMessage);
								hasWarnings = true;
							}
						}
						// Screen and capture times are cumulative from the start, while save time
						// is only the save stage: capture done at 800 ms and save at 1100 ms log
						// 800 and 300.
						saveTime = tm.Elapsed - captureTime;
						successfulCapture = true;
					}
				}
				finally
				{
					// Runs on failure as well, so a capture that threw is logged with Result
					// "Error" and the progress operation is always closed.
					progressManager.ReportOperationFinished();

					EventLogger.Log("UI.SnapshotCapture", new
					{
						TriggeredBy = source,
						WithNote = withNote,
						Result = !successfulCapture ? "Error" : hasWarnings ? "Warning" : "Success",
						ScreenCaptureTimeMS = (int)screenCaptureTime.TotalMilliseconds,
						CaptureTimeMS = (int)captureTime.TotalMilliseconds,
						SaveTimeMS = (int)saveTime.TotalMilliseconds
					});
				}
			}
			catch (Exception e)
			{
				Log.Error(e, "Exception during snapshot capture");
			}

		}

		private void OverlayWindowViewModelOnHidden(object sender, EventArgs eventArgs)
		{
			overlayWindowHiddenEvent.Set();
		}

		private void OnBeforeSave(SnapshotWithLinks snapshotWithLinks)
		{
			// Blocks the recorder's calling thread for up to 15 minutes; on timeout the error is
			// logged and whatever the overlay holds in Notes is still copied.
			if(!overlayWindowHiddenEvent.WaitOne(TimeSpan.FromMinutes(15)))
				Log.Error("Failed to wait for overlay window to close");
			snapshotWithLinks.Notes = overlayWindowViewModel.Notes;
		}



		private void ClipboardMonitorOnDoubleCapture(object sender, EventArgs eventArgs)
		{
			// The setting is read on every double copy, so a change takes effect without
			// re-subscribing.
			if (settings.Value.MakeSnapshotOnClipboardDoubleCopy)
			{
				CaptureSnapshot(true, "Clipboard");
			}
		}

		

	}
}
