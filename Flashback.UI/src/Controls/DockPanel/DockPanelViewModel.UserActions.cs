/*
 * Handles the panel's user commands: showing, hiding and toggling it, capturing, searching,
 * managing spaces and pasting snapshot references. ShowDockPanel and HidePrivate are the two state
 * changes the other commands route through. On activation, OnDockPanelActivated reselects the
 * relevant snapshot and remembers the window that InsertSelectedReferencesAndHide later pastes
 * into. Insertion puts the data on the clipboard, returns focus to that window, then waits on a
 * pool thread until the window is in front and sends Ctrl+V.
 */
namespace Flashback.UI.Controls.DockPanel
{
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Flashback.Application;
using Flashback.Application.Spaces;
using Flashback.Common;
using Flashback.UI.CommonViewModels;
using Flashback.UI.Controls.SnapshotList;
using Flashback.UI.Utils;
using ManagedWinapi.Windows;
using Ookii.Dialogs.Wpf;

public partial class DockPanelViewModel
{
	public void MakeSnapshot()
	{
		this.interactionManager.CaptureSnapshotSilently("DockPanelButton");
	}

	public void ShowMiniDockPanelUsageToolTip()
	{
		// A left click on the stripe only logs and shows a tray hint; the balloon has no action
		// attached.
		EventLogger.Log("UI.StripeLeftClick");

		this.uiManager.ShowTrayInfoBalloon(
		"Right-click the stripe to open Torrador",
		null);
	}

	public void ShowRelevantSnapshotInfo()
	{
		// Once the first processed capture found at most one snapshot, this returns before either
		// branch on every activation.
		if (this.justCapturedFirstSnapshot == true)
		{
			return;
		}

		if (this.scrollToSnapshotOnActivation != null)
		{
			// The pending snapshot is consumed only when a space is active; otherwise it waits for
			// a later activation.
			if (this.ActiveSpace != null)
			{
				this.ActiveSpace.GoToHistoryListStart();

				var viewModel = this.viewModelFactory.GetSpaceViewModelFactory(this.ActiveSpace.Model.Id)
					.GetViewModel(this.scrollToSnapshotOnActivation);

				this.ActiveSpace.SnapshotListStack.CurrentList.ViewModel.SelectedSnapshot = viewModel;
				this.ActiveSpace.SnapshotListStack.CurrentList.ViewModel.HoveredSnapshot = viewModel;

				this.scrollToSnapshotOnActivation = null;
			}
		}
		else if (this.ActiveSnapshotInfo != null)
		{
			// Skips the same snapshot on repeated activations, so navigation the user did since
			// then survives reopening the panel.
			if (this.lastShownSnapshotInfo != null &&
				this.lastShownSnapshotInfo.Snapshot == this.ActiveSnapshotInfo.Snapshot)
			{
				DockPanelViewModel.Log.Debug("Snapshot info was already shown last time, skipping re-highlighting");
				return;
			}

			if (this.ActiveSnapshotInfo.HasSearchResults)
			{
				// Search results are shown through the search text, which reaches every space
				// after the 500 ms throttle.
				this.SearchText = this.ActiveSnapshotInfo.SearchString;
			}
			else
			{
				// Spaces switch only when the current one lacks the snapshot; the first matching
				// space in Spaces order then becomes active, and later matches leave it alone.
				var currentSpaceContainsTargetSnapshot = this.activeSpace != null && this.ActiveSnapshotInfo.IsPresentInSpace(this.activeSpace.Id);

				foreach (var space in this.Spaces)
				{
					if (this.ActiveSnapshotInfo.IsPresentInSpace(space.Id))
					{
						// switch to the first space containing the snapshot
						if (!currentSpaceContainsTargetSnapshot)
						{
							this.ActiveSpace = space;
							currentSpaceContainsTargetSnapshot = true;
						}

						// Each space holding the snapshot goes to its history start. A topic
						// snapshot is focused through its topic; any other is selected, centred
						// and hovered.
						var viewModelInSpace = this.ActiveSnapshotInfo.GetNextViewModelInSpace(space.Id);
						space.GoToHistoryListStart();

						if (viewModelInSpace.HasTopic)
						{
							space.SetFocusedTopicFromSnapshot(viewModelInSpace);
						}
						else
						{
							var snapshotListControl = space.SnapshotListStack.CurrentList;
							snapshotListControl.ViewModel.SelectedSnapshot = null;

							snapshotListControl.ViewModel.SelectedSnapshot = viewModelInSpace;
							snapshotListControl.ViewModel.CenteredSnapshot = viewModelInSpace;

							snapshotListControl.ViewModel.HoveredSnapshot = viewModelInSpace;
						}
					}
					else
					{
						// go to history list and deselect everything
						space.GoToHistoryListStart();
						space.SnapshotListStack.CurrentList.ViewModel.SelectedSnapshot = null;
					}
				}
			}

			// Remembered on both paths, so the duplicate check above covers search results too.
			this.lastShownSnapshotInfo = this.ActiveSnapshotInfo;
		}
	}

	public void ClearSearchText()
	{
		EventLogger.Log("UI.ClearSearch");

		// An empty string differs from null, so this still passes through the throttled search.
		this.SearchText = "";
	}

	public void GoToHistoryTop()
	{
		if (this.ActiveSpace == null)
		{
			return;
		}

		var viewModel = this.ActiveSpace.SnapshotListStack.CurrentList.ViewModel;
		// Takes the first SnapshotViewModel and skips other item types; the selection becomes null
		// when there are none.
		viewModel.SelectedSnapshot = viewModel
			.Snapshots
			.OfType<SnapshotViewModel>()
			.FirstOrDefault();
	}

	public void ShowSettings()
	{
		// close the dock panel to improve responsiveness when showing the Settings window.

		this.HidePrivate("ShowSettings");

		this.uiManager.ShowSettingsDialog();
	}

	public void ToggleExtendedMode()
	{
		// The setter also resizes the window to 1600 or 1200 pixels wide.
		this.IsWindowInExtendedMode = !this.IsWindowInExtendedMode;
	}

	public void CreateNewSpace()
	{
		VistaFolderBrowserDialog folderBrowserDialog =
			new VistaFolderBrowserDialog()
			{
				Description = "Choose folder for the space",
				ShowNewFolderButton = true
			};

		bool? userClickedOk = folderBrowserDialog.ShowDialog();

		// ShowDialog gives null or false on cancel; only an explicit OK goes on.
		if (userClickedOk != true)
		{
			return;
		}

		var selectedFolder = folderBrowserDialog.SelectedPath;

		this.spaceManager.CreateLocalSpace(selectedFolder);
	}

	public void OpenSpace()
	{
		VistaFolderBrowserDialog folderBrowserDialog =
		   new VistaFolderBrowserDialog()
		   {
			   Description = "Choose space folder",
			   ShowNewFolderButton = true
		   };

		bool? userClickedOk = folderBrowserDialog.ShowDialog();

		if (userClickedOk != true)
		{
			return;
		}

		this.spaceManager.OpenLocalSpace(folderBrowserDialog.SelectedPath);
	}

	public void CloseActiveSpace()
	{
		this.ActiveSpace.CloseSpace();
	}

	public void InsertSelectedReferencesAndHide(ReferenceDisplayStyle displayStyle)
	{
		this.EnsureHoveredItemsIsSelected();

		bool insertAsFile = false;

		// insertAsFile stays false until an application adapter has been seen.
		if (this.lastDesktopWindowAdapter != null)
		{
			insertAsFile =
				this.lastDesktopWindowAdapter.InsertSnapshotAsFile;
		}

		System.Windows.Forms.IDataObject draggableData =
			this.ActiveSpace.SnapshotListStack.CurrentList.ViewModel.GetDraggableData(displayStyle, false, insertAsFile);

		// Hidden before the null check, so a request with nothing to insert still closes the
		// panel.
		this.HidePrivate(null);

		if (draggableData == null)
		{
			return;
		}

		this.clipboardMonitor.PauseFor(TimeSpan.FromSeconds(5));

		// Data is not kept after this process exits (copy is false); the write is retried up to 20
		// times, 100 ms apart.
		System.Windows.Forms.Clipboard.SetDataObject(draggableData, false, 20, 100);

		if (this.foregroundWindow == null)
		{
			// Thrown after the clipboard is filled, so a manual paste still works, as the message
			// says.
			throw new InvalidOperationException(
				"Cannot switch back to the other app. Press Ctrl+V to paste manually.");
		}

		// switch back to the destination foregroundWindow
		SystemWindow.ForegroundWindow = this.foregroundWindow;

		Task.Run(() =>
		{
			// Polls up to 50 times at 100 ms, about five seconds. On timeout iterationCount ends
			// at 50 and no keys are sent.
			int iterationCount = 0;
			while (SystemWindow.ForegroundWindow != this.foregroundWindow && iterationCount < 50)
			{
				Thread.Sleep(100);
				iterationCount++;
			}

			// Stays true when the handle check fails for any other reason, since that failure is
			// only logged.
			bool elevationSucceeded = true;

			try
			{
				// this will throw if a target window is elevated, because
				// our process won't have access to the window handle
				var processHandle = this.lastDesktopWindowAdapter.Window.Process.Handle;
			}
			catch (Win32Exception ex) when (ex.HResult == -2147467259)
			{
				elevationSucceeded = false;
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Cannot check process elevation level");
			}

			if (iterationCount < 50)
			{
				// continue only once the foregroundWindow is in the foreground
				Thread.Sleep(100);

				// Ctrl+V goes to whatever window is in front, which the loop above has waited to
				// be the target.
				System.Windows.Forms.SendKeys.SendWait("^v");

				// The elevation warning is shown at most twice per view model instance.
				if (!elevationSucceeded && this.showingUacWarningCount < 2)
				{
					EventLogger.Log("UI.SnapshotPasteError", new { Error = "Elevation" });

					this.uiManager.ShowTrayWarningBalloon(
						"Cannot insert snapshot, because target app is running as administrator. Press Ctrl+V to insert it manually.",
					null);

					this.showingUacWarningCount++;
				}
			}
			else
			{
				Log.Error("Failed to insert references. Was waiting for window for too long.");
			}

			// Logged whether the paste was sent or timed out.
			EventLogger.Log("UI.InsertSnapshot",
				new { Style = displayStyle.ToString(), ElevationOk = elevationSucceeded });
		});
	}

	public void ToggleVisibility(string source)
	{
		// A minimized panel doesn't count as showing, so a toggle restores it rather than hiding
		// it.
		if (this.IsShowingDockPanel)
		{
			this.HidePrivate(source);
		}
		else
		{
			this.ShowDockPanel(false, source);
		}
	}

	public void PreloadOnStart()
	{
		// show and then immediately hide the dock panel window to avoid
		// lag when first showing it
		this.ShowDockPanel(false, "", false, preRender: true);
		// The hide in between also stamps deactivationTime before the final minimized show.
		this.HidePrivate("");

		this.ShowDockPanel(false, "", true);
	}

	public void ShowDockPanel(
		bool referenceInsertMode, 
		string source, 
		bool showMinimized = false, 
		bool preRender = false)
	{
		DockPanelViewModel.Log.Debug("Dock panel showing requested. Reference insert mode: {0}", referenceInsertMode);

		// No-op when the window is already visible and not minimized.
		if (!this.IsShowingDockPanel)
		{
			// align window with the monitor
			// do this before showing the window to avoid flicker
			this.stayOpenOnDeactivate = Keyboard.IsKeyDown(Key.LeftShift);
			this.IsInReferenceInsertMode = referenceInsertMode;

			// this allows to avoid restoring window location to default
			// when showing the panel for the first time
			if (!preRender)
			{
				this.UpdateDockPanelWindowLocation();
			}

			// Minimized before Show, so the window first appears minimized.
			if (showMinimized)
			{
				this.dockPanelWindow.WindowState = WindowState.Minimized;
			}

			this.dockPanelWindow.Show();

			if (!showMinimized)
			{
				this.dockPanelWindow.WindowState = WindowState.Normal;

				if (!preRender)
				{
					this.dockPanelWindow.Activate();
					this.dockPanelWindow.Focus();

					DockPanelViewModel.Log.Debug("Showed dock panel. Reference insert mode: {0}", referenceInsertMode);

					// A null source skips the usage event; an empty one is still logged.
					if (source != null)
					{
						EventLogger.Log("UI.ShowDockPanel", new { Source = source, ReferenceInsertMode = referenceInsertMode });
					}
				}
			}
		}
	}

	public void Hide()
	{
		this.Hide("Cross");
	}

	public void Minimize()
	{
		this.Hide("Minimize");
	}

	public void Hide(string reason)
	{
		DockPanelViewModel.Log.Debug("Hiding the dock panel: " + reason);

		this.HidePrivate(reason);
	}

	public async void OnDockPanelDeactivated()
	{
		DockPanelViewModel.Log.Debug("Dock panel deactivated");

		try
		{
			// Focus moving to another window of this process keeps the panel open.
			if (SystemWindow.ForegroundWindow.Process.Id == Process.GetCurrentProcess().Id)
			{
				DockPanelViewModel.Log.Debug("Focus lost to own window");
				return;
			}
		}
		catch (Exception ex)
		{
			// If the check fails, the deactivation is treated as focus leaving the app.
			DockPanelViewModel.Log.Trace(ex, "Cannot detect foreground window");
		}

		// this is needed to avoid collapsing window when it's been deactivated
		// momentarily due to losing focus
		if (!this.stayOpenOnDeactivate)
		{
			// Waits 200 ms on the UI context and then hides only if the window wasn't reactivated
			// or minimized meanwhile.
			await Task.Delay(TimeSpan.FromMilliseconds(200)).ConfigureAwait(true);

			if (!this.dockPanelWindow.IsActive && this.dockPanelWindow.WindowState != WindowState.Minimized)
			{
				this.HidePrivate("Deactivated");
			}
		}
	}

	public void OnDockPanelActivated()
	{
		// Order here: balloon hidden, window laid out, relevant snapshot shown, then the paste
		// target recorded.
		this.activeSnapshotBalloonViewModel.Hide();

		this.UpdateDockPanelWindowLocation();

		this.ShowRelevantSnapshotInfo();

		try
		{
			var desktopWindowAdapter = this.activeDocumentManager.ActiveApplicationManager.ActiveDesktopWindowAdapter;

			if (desktopWindowAdapter != null)
			{
				// The previous target is kept when no adapter is active.
				this.foregroundWindow = desktopWindowAdapter.Window;
			}
		}
		catch (Exception ex)
		{
			Log.Warn(ex, "Failed to get foreground window");
		}
	}

	public void OnDockPanelClosing()
	{
		// With a taskbar button, closing the panel window shuts down the whole application.
		if (this.ShowInTaskBar)
		{
			EventLogger.Log("UI.ClosingAppOnWindowClose");
			Application.Current.Shutdown();
		}
	}

	public void SetWindows(
		Window dockPanelWindow,
		Window miniDockPanelWindow)
	{
		// Must run before any show, hide, layout or ShowInTaskBar use, since those use both
		// windows.
		this.dockPanelWindow = dockPanelWindow;
		this.miniDockPanelWindow = miniDockPanelWindow;
	}

	public void UpdateDockPanelWindowLocation()
	{
		// width is set here instead of XAML to avoid main window flickering at startup
		// when a user changes window size
		this.dockPanelWindow.Width = this.IsWindowInExtendedMode ? 1600 : 1200;

		// Height and top come from the primary work area read when the view model was created.
		this.dockPanelWindow.Height = screenWorkArea.Height;
		this.dockPanelWindow.Top = screenWorkArea.Top;
		// Right-aligned on the primary work area. With a 1920-wide area from x = 0 in normal mode,
		// Left = 1920 - 1200 = 720.
		this.dockPanelWindow.Left = screenWorkArea.Right - dockPanelWindow.Width;
	}
}
}
