/*
 * Central view model of the dock panel. The constructor builds a view model per space, subscribes
 * to the space, active-document, snapshot-info, capture, progress and search streams, and starts
 * two dispatcher timers. Every stream is observed on the UI dispatcher and held in one
 * CompositeDisposable. Properties raise change notifications only when the value differs;
 * IsVisible, IsInCompactMode and ShowStripe also call UpdateWindowState, and
 * IsWindowInExtendedMode redoes the window layout. InsertSnapshotEvent messages from the event
 * aggregator become reference inserts.
 */
namespace Flashback.UI.Controls.DockPanel
{
using System;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Shell;
using Caliburn.Micro;
using Flashback.Application;
using Flashback.Application.Spaces;
using Flashback.Common;
using Flashback.Common.Logging;
using Flashback.Contexts.Applications.Interaction;
using Flashback.Entities.DataContext;
using Flashback.UI.Configuration;
using Flashback.UI.Controls.Balloon;
using Flashback.UI.CommonViewModels;
using Flashback.UI.Controls.SnapshotList;
using Flashback.UI.Utils;
using JetBrains.Annotations;
using ManagedWinapi.Windows;
using Ookii.Dialogs.Wpf;
using Clipboard = System.Windows.Clipboard;
using Timer = System.Threading.Timer;
using WindowState = System.Windows.WindowState;

public partial class DockPanelViewModel : PropertyChangedBase, IHandle<InsertSnapshotEvent>
{
	private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();
	private readonly IActiveDocumentManager activeDocumentManager;
	private readonly Controls.Balloon.ActiveSnapshotBalloonViewModel activeSnapshotBalloonViewModel;
	private readonly IActiveSnapshotInfoProvider activeSnapshotInfoProvider;
	private readonly IClipboardMonitor clipboardMonitor;
	private readonly IConfigurationManager configurationManager;
	private readonly System.Windows.Threading.Dispatcher dispatcher;
	private readonly IEventAggregator eventAggregator;
	private readonly System.Windows.Threading.DispatcherTimer fullScreenCheckTimer;
	private readonly IInteractionManager interactionManager;
	private readonly IProgressManager progressManager;
	private readonly System.Windows.Threading.DispatcherTimer resetUiTimer;
	private readonly ISnapshotRecorder snapshotRecorder;
	private readonly ISpaceManager spaceManager;
	private readonly IUiManager uiManager;
	private readonly IViewModelFactory viewModelFactory;
	/// <summary>
	/// Receives every SearchText change; the throttled subscription turns them into searches.
	/// </summary>
	private readonly System.Reactive.Subjects.Subject<string> searchTextSubject = new System.Reactive.Subjects.Subject<string>();
	private readonly System.Reactive.Disposables.CompositeDisposable subscriptions = new System.Reactive.Disposables.CompositeDisposable();
	private System.Threading.CancellationTokenSource activeDocumentTaskCancellation;
	private ActiveSnapshotInfoViewModel activeSnapshotInfo;
	private SpaceViewModel activeSpace;
	/// <summary>
	/// Set on each hide; read by RecentlyHidden and the UI reset timer.
	/// </summary>
	private System.DateTime deactivationTime;
	private bool highlightActiveDocument = true;
	private Window dockPanelWindow;
	private ManagedWinapi.Windows.SystemWindow foregroundWindow;
	private bool hasActiveOperations;
	/// <summary>
	/// Null until first read; the getter fills it lazily, and a manual capture forces it to true.
	/// </summary>
	private bool? hasAnySnapshotsAnywhere;
	private SnapshotViewModel highlightedSnapshot;
	private int highlightedSnapshotIndex;
	private bool isInCompactMode;
	private bool isInReferenceInsertMode;
	private bool isVisible;
	private bool isWindowInExtendedMode;
	/// <summary>
	/// Null until the first manual capture has been processed; true means that capture was the
	/// user's first snapshot.
	/// </summary>
	private bool? justCapturedFirstSnapshot;
	private Flashback.Contexts.Applications.IDesktopWindowAdapter lastDesktopWindowAdapter;
	private ActiveSnapshotInfoViewModel lastShownSnapshotInfo;
	private Window miniDockPanelWindow;
	/// <summary>
	/// Read once when the view model is created and used for all later layout.
	/// </summary>
	private Rect screenWorkArea = SystemParameters.WorkArea;
	/// <summary>
	/// Snapshot from the latest manual capture, waiting to be selected on activation.
	/// </summary>
	private Snapshot scrollToSnapshotOnActivation;
	private string searchText;
	/// <summary>
	/// Counts elevation warnings shown, capping them at two.
	/// </summary>
	private int showingUacWarningCount;
	private bool showMiniDockPanel;
	private bool showStripe;
	private bool stayOpenOnDeactivate;
	private TaskbarItemProgressState taskBarProgressState;

	public DockPanelViewModel(
	  SnapshotCapturerViewModel snapshotCapturer,
	  ISpaceManager spaceManager,
	  ISnapshotRecorder snapshotRecorder,
	  IActiveSnapshotInfoProvider activeSnapshotInfoProvider,
	  IActiveDocumentManager activeDocumentManager,
	  IViewModelFactory viewModelFactory,
	  IUiManager uiManager,
	  IInteractionManager interactionManager,
	  IEventAggregator eventAggregator,
	  IConfigurationManager configurationManager,
	  IProgressManager progressManager,
	  IClipboardMonitor clipboardMonitor,
	  ActiveSnapshotBalloonViewModel activeSnapshotBalloonViewModel)
	{
		this.SnapshotCapturer = snapshotCapturer;
		this.spaceManager = spaceManager;
		this.snapshotRecorder = snapshotRecorder;
		this.activeSnapshotInfoProvider = activeSnapshotInfoProvider;
		this.activeDocumentManager = activeDocumentManager;
		this.viewModelFactory = viewModelFactory;
		this.uiManager = uiManager;
		this.eventAggregator = eventAggregator;
		this.configurationManager = configurationManager;
		this.progressManager = progressManager;
		this.clipboardMonitor = clipboardMonitor;
		this.activeSnapshotBalloonViewModel = activeSnapshotBalloonViewModel;
		this.interactionManager = interactionManager;

		// Captures the constructing thread's dispatcher, so construction has to happen on the UI
		// thread for BeginInvoke to reach the windows.
		this.dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

		// Starts compact, so UpdateWindowState keeps the main window hidden until compact mode is
		// turned off.
		this.isInCompactMode = true;

		this.Spaces = new BatchObservableCollection<SpaceViewModel>();

		foreach (var space in spaceManager.Spaces)
		{
			this.Spaces.Add(viewModelFactory
				.GetSpaceViewModelFactory(space)
				.GetSpaceViewModel());
		}

		spaceManager.SpaceOpened += this.SpaceManagerOnSpaceOpened;
		spaceManager.SpaceClosing += this.SpaceManagerOnSpaceClosing;

		// The personal space starts active; the setter also pushes it to the space manager and
		// updates the tray overlay.
		this.ActiveSpace = this.Spaces.FirstOrDefault(s => s.Id == spaceManager.PersonalSpace.Id);

		// Clears ActiveSnapshotInfo whenever the active application or the active snapshot becomes
		// null.
		this.activeDocumentManager.ActiveApplicationObservable
			.Where(a => a == null)
			.ObserveOnUiThreadDispatcher()
			.SubscribeWithExceptionLog(Log, (a) => this.OnNoActiveSnapshotOrApp())
			.DisposeWith(this.subscriptions);

		this.activeDocumentManager.ActiveSnapshotObservable
			.Where(s => s == null)
			.ObserveOnUiThreadDispatcher()
			.SubscribeWithExceptionLog(Log, (a) => this.OnNoActiveSnapshotOrApp())
			.DisposeWith(this.subscriptions);

		// Keeps the latest application adapter, null included, for deciding file insertion.
		this.activeDocumentManager.ActiveApplicationObservable
			.ObserveOnUiThreadDispatcher()
			.SubscribeWithExceptionLog(Log, (a) => lastDesktopWindowAdapter = a)
			.DisposeWith(this.subscriptions);

		this.activeSnapshotInfoProvider.ActiveSnapshotInfoObservable
			.ObserveOnUiThreadDispatcher()
			.SubscribeWithExceptionLog(Log, this.OnActiveSnapshotInfoChanged)
			.DisposeWith(this.subscriptions);

		this.snapshotRecorder.SnapshotManuallyCapturingObservable
			  .ObserveOnUiThreadDispatcher()
			  .SubscribeWithExceptionLog(Log, this.SnapshotRecorderOnSnapshotManuallyCapturing)
			  .DisposeWith(this.subscriptions);

		this.progressManager.ActiveOperationCountObservable
			  .ObserveOnUiThreadDispatcher()
			  .SubscribeWithExceptionLog(Log, (c) => this.HasActiveOperations = c != 0)
			  .DisposeWith(this.subscriptions);

		this.interactionManager.InsertReferenceRequested += this.OnInsertReferenceHotkey;

		// Registers for InsertSnapshotEvent messages handled by Handle.
		eventAggregator.Subscribe(this);

		// Checks every two seconds whether a full-screen app should hide the stripe.
		this.fullScreenCheckTimer = new System.Windows.Threading.DispatcherTimer();
		this.fullScreenCheckTimer.Interval = TimeSpan.FromSeconds(2);
		this.fullScreenCheckTimer.Tick += this.OnFullScreenCheckTimer;
		this.fullScreenCheckTimer.IsEnabled = true;

		// Checks once a minute whether the UI should be reset after a long hide.
		this.resetUiTimer = new System.Windows.Threading.DispatcherTimer();
		this.resetUiTimer.Interval = TimeSpan.FromMinutes(1);
		this.resetUiTimer.Tick += this.OnResetUiTimer;
		this.resetUiTimer.IsEnabled = true;

		// Typing "abc" with under 500 ms between keys triggers a single search for "abc", half a
		// second after the last key.
		this.searchTextSubject
			// only start search once user stopped typing for a brief period
			.Throttle(TimeSpan.FromMilliseconds(500))
			.ObserveOnUiThreadDispatcher()
			.SubscribeWithExceptionLog(Log, c => this.StartSearchInSpaces())
			.DisposeWith(this.subscriptions);

		configurationManager.SettingsChanged +=
			ConfigurationManager_SettingsChanged;
	}

	private void ConfigurationManager_SettingsChanged(
		object sender,
		ValueChangedEventArgs<ISettingsBase> e)
	{
		// Only UI settings changes refresh all bindings, so values such as CaptureHotKey are read
		// again.
		if (e.NewValue is UiSettings)
		{
			this.Refresh();
		}
	}

	public bool IsWindowInExtendedMode
	{
		get
		{
			return this.isWindowInExtendedMode;
		}

		set
		{
			if (value.Equals(this.isWindowInExtendedMode))
			{
				return;
			}

			this.isWindowInExtendedMode = value;
			this.NotifyOfPropertyChange(() => this.IsWindowInExtendedMode);

			this.UpdateDockPanelWindowLocation();
		}
	}

	public bool IsVisible
	{
		get
		{
			return this.isVisible;
		}

		set
		{
			if (value.Equals(this.isVisible))
			{
				return;
			}

			this.isVisible = value;

			this.UpdateWindowState();

			this.NotifyOfPropertyChange(() => this.IsVisible);
		}
	}

	public bool HasActiveOperations
	{
		get
		{
			return this.hasActiveOperations;
		}

		set
		{
			if (value.Equals(this.hasActiveOperations))
			{
				return;
			}

			this.hasActiveOperations = value;

			this.NotifyOfPropertyChange(() => this.HasActiveOperations);
		}
	}

	public bool IsInCompactMode
	{
		get
		{
			return this.isInCompactMode;
		}

		set
		{
			if (value.Equals(this.isInCompactMode))
			{
				return;
			}

			this.isInCompactMode = value;
			this.NotifyOfPropertyChange(() => IsInCompactMode);

			this.UpdateWindowState();
		}
	}

	/// <summary>
	/// Read from settings on every get; null when no silent capture hotkey is set.
	/// </summary>
	[UsedImplicitly]
	public string CaptureHotKey => 
		configurationManager
		.GetOrCreateSettings<UiSettings>()
		.CaptureSilentHotKey?.GetDisplayStringForCulture(CultureInfo.InvariantCulture);

	public ActiveSnapshotInfoViewModel ActiveSnapshotInfo
	{
		get
		{
			return this.activeSnapshotInfo;
		}

		private set
		{
			if (Equals(value, this.activeSnapshotInfo))
			{
				return;
			}

			this.activeSnapshotInfo = value;

			this.NotifyOfPropertyChange(() => this.ActiveSnapshotInfo);
			// CanHighlightActiveDocument depends on this value, so it is notified too.
			this.NotifyOfPropertyChange(() => this.CanHighlightActiveDocument);
		}
	}

	public BatchObservableCollection<SpaceViewModel> Spaces { get; }

	public SpaceViewModel ActiveSpace
	{
		get
		{
			return this.activeSpace;
		}

		set
		{
			if (Equals(value, this.activeSpace))
			{
				return;
			}

			// The switch is logged only between two spaces, not when the first space is set.
			if (this.activeSpace != null && value != null)
			{
				EventLogger.Log("UI.ChangeActiveSpace", 
					new { SpaceType = value.Model.SpaceType.ToString() });
			}

			this.activeSpace = value;
			// Keeps the space manager's active space in step with the view model.
			this.spaceManager.ActiveSpace = value.Model;
			this.NotifyOfPropertyChange("ActiveSpace");
			// The tray overlay letter comes from the manager's capture target space, not directly
			// from the value just set.
			var spaceViewModel = this.viewModelFactory
				.GetSpaceViewModelFactory(this.spaceManager.CaptureTargetSpace)
				.GetSpaceViewModel();
			uiManager.SetTrayIconOverlayText(spaceViewModel.Letter);
		}
	}

	public bool ShowMiniDockPanel
	{
		get
		{
			return this.showMiniDockPanel;
		}

		set
		{
			if (value.Equals(this.showMiniDockPanel))
			{
				return;
			}

			this.showMiniDockPanel = value;
			this.NotifyOfPropertyChange(() => this.ShowMiniDockPanel);
		}
	}

	public bool HasAnySnapshotsAnywhere
	{
		get
		{
			// Counts only the personal space, and queries it once; later reads return the cached
			// value.
			if (this.hasAnySnapshotsAnywhere == null)
			{
				using (var personalSpaceDataContext =
					this.spaceManager
						.PersonalSpace
						.GetReadOnlyDataContext())
				{
					this.hasAnySnapshotsAnywhere = personalSpaceDataContext
						.Snapshots
						.Any();
				}
			}

			return this.hasAnySnapshotsAnywhere.Value;
		}
	}

	public SnapshotCapturerViewModel SnapshotCapturer { get; private set; }

	public bool IsInReferenceInsertMode
	{
		get
		{
			return this.isInReferenceInsertMode;
		}

		private set
		{
			if (value.Equals(this.isInReferenceInsertMode))
			{
				return;
			}

			this.isInReferenceInsertMode = value;
			this.NotifyOfPropertyChange(() => this.IsInReferenceInsertMode);
		}
	}

	public bool ShowStripe
	{
		get
		{
			return this.showStripe;
		}
		set
		{
			if (value == this.showStripe)
			{
				return;
			}

			this.showStripe = value;
			this.NotifyOfPropertyChange(() => this.ShowStripe);

			this.UpdateWindowState();
		}
	}

	public bool ShowInTaskBar
	{
		get
		{
			// Backed by the window itself, so SetWindows must have run first.
			return this.dockPanelWindow.ShowInTaskbar;
		}
		set
		{
			if (value == ShowInTaskBar)
				return;

			this.dockPanelWindow.ShowInTaskbar = value;

			// Any change made while the window is hidden shows it minimized.
			if (!this.dockPanelWindow.IsVisible)
			{
				this.dockPanelWindow.WindowState = WindowState.Minimized;
				this.dockPanelWindow.Show();
			}
		}
	}

	public string SearchText
	{
		get
		{
			return this.searchText;
		}
		set
		{
			if (value == this.searchText)
				return;

			this.searchText = value;
			this.NotifyOfPropertyChange(() => this.SearchText);

			// Every distinct value, null and empty included, goes to the throttled search subject.
			this.searchTextSubject.OnNext(value);
		}
	}

	public bool RecentlyHidden
	{
		get
		{
			// True within one second of the last hide.
			return DateTime.Now - this.deactivationTime < TimeSpan.FromSeconds(1);
		}
	}

	public bool CanHighlightActiveDocument
	{
		get
		{
			// True only when there is active snapshot info and it is present in the active space.
			return 
				this.ActiveSnapshotInfo != null &&
				this.ActiveSnapshotInfo.IsPresentInSpace(this.activeSpace.Id);
		}
	}

	public TaskbarItemProgressState TaskBarProgressState
	{
		get
		{
			return this.taskBarProgressState;
		}
		set
		{
			if (value == this.taskBarProgressState)
				return;

			this.taskBarProgressState = value;
			this.NotifyOfPropertyChange(() => this.TaskBarProgressState);
		}
	}

	private bool IsShowingDockPanel
	{
		get
		{
			// A visible but minimized window counts as not showing.
			return this.dockPanelWindow.IsVisible &&
				   this.dockPanelWindow.WindowState != WindowState.Minimized;
		}
	}

	public void Handle(InsertSnapshotEvent message)
	{
		// Called by the event aggregator; inserts using the message's display style.
		this.InsertSelectedReferencesAndHide(message.Style);
	}
}
}
