/*
 * Reacts to outside events and timers for the dock panel. It mirrors opened and closed spaces into
 * Spaces and turns active-snapshot changes into a view model, a taskbar progress state and a
 * balloon. It also stores each manually captured snapshot so the panel can select it on the next
 * activation. A one-minute reset timer unwinds every space's back history and clears the search
 * text once the panel has been hidden for over ten minutes. UpdateWindowState brings the stripe
 * window and the main window in line with ShowStripe, IsVisible and IsInCompactMode on the
 * dispatcher, and HidePrivate stamps deactivationTime and raises Hidden.
 */
namespace Flashback.UI.Controls.DockPanel
{
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Shell;
using Flashback.Application;
using Flashback.Application.Spaces;
using Flashback.Common;
using Flashback.Common.Logging;
using Flashback.Contexts.Applications;
using Flashback.Contexts.Applications.Interaction;
using Flashback.Entities.DataContext;
using Flashback.UI.Controls.SnapshotList;
using Flashback.UI.CommonViewModels;
using Flashback.UI.Utils;
using Ookii.Dialogs.Wpf;
using Snapshot = Flashback.Entities.DataContext.Snapshot;
using Timer = System.Threading.Timer;

public partial class DockPanelViewModel
{
	/// <summary>
	/// Raised by HidePrivate only when the window was visible, carrying the hide reason, which can
	/// be null or empty.
	/// </summary>
	public event EventHandler<EventArgsWithReason> Hidden;

	private void OnResetUiTimer(object sender, EventArgs e)
	{
		// Nothing is reset while the panel is on screen.
		if (this.dockPanelWindow.IsVisible)
		{
			return;
		}

		try
		{
			// this is same as moving the mouse away from window
			if (DateTime.Now - this.deactivationTime > TimeSpan.FromMinutes(10))
			{
				foreach (var model in this.Spaces)
				{
					// Keeps going back until the space reports no more history, leaving each space
					// at its root list.
					while (model.GoBackEnabled)
					{
						Log.Debug("Going back in space {0}", model);
						model.GoBack();
					}
				}

				if (!string.IsNullOrEmpty(this.SearchText))
				{
					Log.Debug("Resetting search string");
					this.SearchText = null;
				}
			}
		}
		catch (Exception ex)
		{
			// Failures are logged and swallowed so a timer tick never throws.
			Log.Error(ex, "Failed to reset UI to default state");
		}
	}

	private void OnActiveSnapshotInfoChanged(ActiveSnapshotInfo info)
	{
		if (info == null)
		{
			this.ActiveSnapshotInfo = null;
		}
		else
		{
			this.ActiveSnapshotInfo = new ActiveSnapshotInfoViewModel(info, this.viewModelFactory);
		}

		// The balloon is hidden before it is re-armed, so a stale snapshot is never left showing.
		this.activeSnapshotBalloonViewModel.Hide();

		Snapshot snapshotToShowBalloon = null;

		if (this.ActiveSnapshotInfo != null && 
			this.ActiveSnapshotInfo.HasRelevantInfo)
		{
			this.TaskBarProgressState = TaskbarItemProgressState.Normal;
			// Only relevant info produces a balloon snapshot; otherwise null is passed below.
			snapshotToShowBalloon = this.ActiveSnapshotInfo.GetLatestSnapshotWithNotes();
		}
		else
		{
			this.TaskBarProgressState = TaskbarItemProgressState.None;
		}

		// The null-conditional chain passes a null window when there is no active application or
		// adapter.
		this.activeSnapshotBalloonViewModel.SetActiveSnapshot(
			snapshotToShowBalloon,
			this
				.activeDocumentManager
				?.ActiveApplicationManager
				?.ActiveDesktopWindowAdapter
				?.Window);
	}

	private void OnFullScreenCheckTimer(object sender, EventArgs e)
	{
		bool isFullScreen = FullScreenDetector.HasFullScreenAppOnPrimaryScreen();
		// Polled every two seconds; the stripe is shown exactly when no full-screen app is on the
		// primary screen.
		this.ShowMiniDockPanel = !isFullScreen;
	}

	private void SnapshotRecorderOnSnapshotManuallyCapturing(SnapshotCapturePlan snapshotCapturePlan)
	{
		// Set at once, on the UI thread, so bindings update before the capture finishes
		// processing.
		this.hasAnySnapshotsAnywhere = true;
		this.NotifyOfPropertyChange(() => this.HasAnySnapshotsAnywhere);

		Task.Run(() =>
		{
			// Blocks a pool thread, not the UI thread, until the processing stage yields the
			// snapshot.
			var snapshot = snapshotCapturePlan.ProcessingStage.Task.Result;

			// Computed once: the first processed capture decides, with a count of 0 or 1 meaning
			// the user's first snapshot, and later captures keep that value.
			if (!this.justCapturedFirstSnapshot.HasValue)
			{
				using (var spaceDataContext = this.spaceManager.PersonalSpace
					.GetReadOnlyDataContext())
				{
					this.justCapturedFirstSnapshot =
						spaceDataContext.Snapshots
							.Count() <= 1;
				}
			}

			// Marshalled back to the dispatcher so ShowRelevantSnapshotInfo reads the field on the
			// UI thread.
			this.dispatcher.BeginInvoke((Action)(() =>
			{
				this.scrollToSnapshotOnActivation = snapshot;
			}));
		});
	}

	private void OnInsertReferenceHotkey(object sender, EventArgs e)
	{
		this.ShowDockPanel(true, "Hotkey");
	}

	private void EnsureHoveredItemsIsSelected()
	{
		var currentList = this.ActiveSpace.SnapshotListStack.CurrentList;

		// If the hovered item isn't among the selection, the selection is replaced by it. With A
		// selected and B hovered, B alone is used, so an insert acts on what is under the mouse.
		if (!currentList.ViewModel.SelectedSnapshots.Contains(currentList.ViewModel.HoveredSnapshot))
		{
			currentList.ViewModel.SelectedSnapshot = currentList.ViewModel.HoveredSnapshot;
		}
	}

	private void SpaceManagerOnSpaceClosing(object sender, ValueEventArgs<ISpace> valueEventArgs)
	{
		var viewModel = this.Spaces.FirstOrDefault(s => s.Id == valueEventArgs.Value.Id);

		if (viewModel != null)
		{
			this.Spaces.Remove(viewModel);
		}

		// Checked after removal: if the closed space was active, the first remaining space takes
		// over.
		if (viewModel == this.ActiveSpace)
		{
			this.ActiveSpace = this.Spaces.FirstOrDefault();
		}
	}

	private void SpaceManagerOnSpaceOpened(object sender, ValueEventArgs<ISpace> valueEventArgs)
	{
		this.Spaces.Add(
			this.viewModelFactory.GetSpaceViewModelFactory(valueEventArgs.Value).GetSpaceViewModel());
	}

	/// <summary>
	/// No-op unless the window is visible. With a taskbar button the window is minimized rather
	/// than hidden, so the button stays.
	/// </summary>
	private void HidePrivate(string reason)
	{
		if (this.dockPanelWindow.IsVisible)
		{
			if (this.ShowInTaskBar)
			{
				this.dockPanelWindow.WindowState = WindowState.Minimized;
			}
			else
			{
				this.dockPanelWindow.Hide();
			}

			// Used by RecentlyHidden and by the ten-minute UI reset.
			this.deactivationTime = DateTime.Now;

			// A null reason skips the usage event, but Hidden is still raised.
			if (reason != null)
			{
				EventLogger.Log("UI.HideDockPanel", new { Reason = reason });
			}

			this.Hidden?.Invoke(this, new EventArgsWithReason(reason));
		}
	}

	private void OnNoActiveSnapshotOrApp()
	{
		this.ActiveSnapshotInfo = null;
	}

	private void UpdateWindowState()
	{
		// Posted to the dispatcher, so calls from property setters run later and read the flag
		// values current at that time.
		this.dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
			{
				if (this.ShowStripe)
				{
					if (!this.miniDockPanelWindow.IsVisible)
					{
						this.miniDockPanelWindow.Height = 1;
						this.miniDockPanelWindow.Left = 0;
						this.miniDockPanelWindow.Height = 0;

						this.miniDockPanelWindow.Show();

						AppBarFunctions.SetAppBar(this.miniDockPanelWindow, ABEdge.Right);
					}
				}
				else
				{
					if (this.miniDockPanelWindow.IsVisible)
					{
						this.miniDockPanelWindow.Hide();
						AppBarFunctions.SetAppBar(this.miniDockPanelWindow, ABEdge.None);
					}
				}

				// isVisible gates the main window. When it is set, compact mode keeps the window
				// hidden, and full mode shows it minimized and registers it as a right-edge app
				// bar.
				if (this.isVisible)
				{
					if (this.IsInCompactMode)
					{
						if (this.dockPanelWindow.IsVisible)
						{
							this.HidePrivate("StateUpdate");
							AppBarFunctions.SetAppBar(this.dockPanelWindow, ABEdge.None);
						}
					}
					else
					{
						if (!this.dockPanelWindow.IsVisible)
						{
							this.ShowDockPanel(false, "", true);
							AppBarFunctions.SetAppBar(this.dockPanelWindow, ABEdge.Right);
						}
					}
				}
				else
				{
					this.HidePrivate("StateUpdate");
					AppBarFunctions.SetAppBar(this.dockPanelWindow, ABEdge.None);
				}
			}));
	}
}
}
