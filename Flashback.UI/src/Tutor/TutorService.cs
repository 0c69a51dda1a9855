/*
 * Shows one-time tray balloon tips. One says the app keeps running when its dock panel is closed
 * with the cross; two others follow the first two manual snapshots. Start seeds a counter from the
 * stored manual snapshots, subscribes to manual captures and hooks the dock panel's Hidden event,
 * and Stop undoes both. Only the closing tip is saved as shown, in TipsConfiguration.
 */
using System.Linq;
using NLog;
using System;
using System.Reactive.Disposables;
using Flashback.Application;
using Flashback.Application.Spaces;
using Flashback.Common;
using Flashback.Contexts.Applications;
using Flashback.UI.Controls;

namespace Flashback.UI.Tutor
{
	public class TutorService : ITutorService
	{
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();
		private readonly IConfigurationManager configurationManager;
		private readonly CompositeDisposable subscriptions = new CompositeDisposable();
		private readonly ISnapshotRecorder snapshotRecorder;
		private readonly ISpaceManager spaceManager;
		private readonly IUiManager uiManager;
		private int manualSnapshotCount;
		private TipsConfiguration tipsConfiguration;
		public TutorService(ISpaceManager spaceManager,
			IUiManager uiManager,
			ISnapshotRecorder snapshotRecorder, IConfigurationManager configurationManager)
		{
			this.spaceManager = spaceManager;
			this.uiManager = uiManager;
			this.snapshotRecorder = snapshotRecorder;
			this.configurationManager = configurationManager;
		}

		public void Start()
		{
			using (var dataContext = spaceManager.PersonalSpace.GetReadOnlyDataContext())
			{
				// Counting the existing manual snapshots means a user who already has one gets the
				// second tip, not the first, on the next capture.
				manualSnapshotCount = dataContext.Snapshots.Count(s => !s.IsAutoRecorded);
			}
			snapshotRecorder.SnapshotManuallyCapturingObservable.ObserveOnUiThreadDispatcher()
				.SubscribeWithExceptionLog(Log, OnSnapshotManuallyRecorded).DisposeWith(subscriptions);
			// Must be loaded before the Hidden handler is attached, because that handler reads it.
			tipsConfiguration = configurationManager.GetOrCreateSettings<TipsConfiguration>();
			uiManager.DockPanel.Hidden += DockPanelOnHidden;
		}

		public void Stop()
		{
			// Start subscribes both again.
			subscriptions.Clear();
			uiManager.DockPanel.Hidden -= DockPanelOnHidden;
		}

		private void DockPanelOnHidden(object sender, Controls.DockPanel.EventArgsWithReason eventArgsWithReason)
		{
			if (!tipsConfiguration.ShowedAppClosingTip && eventArgsWithReason.Reason == "Cross")
			{
				uiManager.ShowTrayInfoBalloon("Torrador is still running. Right-click the icon in tray if you want to exit.",null);
				tipsConfiguration.ShowedAppClosingTip = true;
				configurationManager.SaveSettings(tipsConfiguration);
			}
		}

		private void OnSnapshotManuallyRecorded(SnapshotCapturePlan plan)
		{
			// Only a successful processing stage counts, so failed or canceled captures change
			// neither the counter nor the tips. A successful one still waits two more seconds
			// before the tip.
			plan.ProcessingStage.Task.ContinueWith(t =>
			{
				if (t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
				{
					System.Threading.Tasks.Task.Delay(2000).ContinueWith(d =>
					{
						manualSnapshotCount++;
						string message = null;
						// Counts 1 and 2 pick a message; from 3 on the message stays null and
						// nothing is shown, though the counter keeps growing.
						if (manualSnapshotCount == 1)
							message = "You've made a snapshot! Click my icon to see it.";
						else if (manualSnapshotCount == 2)
							message = "You've made another snapshot. Nice! \r\nClick my icon to see it.";
						if (message != null)
						{
							// An important capture problem suppresses the tip after the counter
							// has already advanced, so that tip is not offered again.
							if (plan.CaptureStage.GetProblems().Any(p => p.IsImportant))
								Log.Debug("Not showing a tip, because there was a problem in capture. Tip: {0}", message);
							else
								uiManager.ShowTrayInfoBalloon(message, null);
						}
					});
				}
			});
		}
	}
}
