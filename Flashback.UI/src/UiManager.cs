/*
 * Builds and wires the desktop shell: an overlay window, a tray icon with its menu handlers, one
 * dock panel view model shared by the full and mini dock windows, and a taskbar jump list.
 * Initialize must run before Start, because Start passes the stored view-model factory into the
 * view models it builds. Start must also run before the tray icon or dock panel members are used,
 * since it assigns them. Settings changes and active-document observations flow back into the tray
 * icon and dock panel, and Stop disposes the document subscriptions.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Resources;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using Application = System.Windows.Application;
using Point = System.Windows.Point;
using Flashback.Application;
using Flashback.Common;
using Flashback.Entities.DataContext;
using Flashback.UI.CommonViewModels;
using Flashback.UI.Configuration;
using Flashback.UI.Controls;
using Flashback.UI.Controls.FloatingWindow;
using Flashback.UI.Controls.SnapshotInfo;
using Flashback.UI.Diagnostics;
using Flashback.UI.Utils;
using Flashback.UI.Services;
using NLog;
using System.Reflection;
using Caliburn.Micro;
using LogManager = NLog.LogManager;
using Flashback.UI.Controls.Balloon;
using Flashback.UI.Controls.DockPanel;
using Flashback.UI.Settings;
using Flashback.UI.Windows;
using MessageBox = System.Windows.MessageBox;

namespace Flashback.UI
{
    public class UiManager : IUiManager, IService
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly IActiveDocumentManager activeDocumentManager;
        private readonly IApplicationManager applicationManager;
        private readonly IClipboardMonitor clipboardMonitor;
        private readonly IConfigurationManager configurationManager;
        private readonly IEventAggregator eventAggregator;
        private readonly IFeedbackSender feedbackSender;
        private readonly IInteractionManager interactionManager;
        private readonly IProgressManager progressManager;
        private readonly ISnapshotRecorder snapshotRecorder;
        private readonly IWindowManager windowManager;
        private AboutWindow aboutWindow;
        private DockPanelWindow dockPanelWindow;
        private MiniDockPanelWindow miniDockPanelWindow;
        private OverlayWindow overlayWindow;
        /// <summary>
        /// Holds the two active-document subscriptions made in SubscribeToFailedDocumentChanges;
        /// disposing it in Stop ends both.
        /// </summary>
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();
        /// <summary>
        /// Device transforms read once in Start from the helper window's composition target. At
        /// 150% scaling the to-screen matrix scales by 1.5, so WPF point (100,40) becomes pixel
        /// (150,60), and the to-WPF matrix maps it back.
        /// </summary>
        private Matrix toScreenCoordsTransform;
        private Matrix toWpfCoordsTransform;
        /// <summary>
        /// Set by Initialize and handed to the settings, overlay and dock panel view models, so it
        /// has to be set before those are built.
        /// </summary>
        private IViewModelFactory viewModelFactory;

        public UiManager(IApplicationManager applicationManager,
            ISnapshotRecorder snapshotRecorder,
            IInteractionManager interactionManager,
            IClipboardMonitor clipboardMonitor,
            IActiveDocumentManager activeDocumentManager,
            IEventAggregator eventAggregator,
            IConfigurationManager configurationManager,
            IWindowManager windowManager,
            IProgressManager progressManager, IFeedbackSender feedbackSender)
        {
            this.applicationManager = applicationManager;
            this.snapshotRecorder = snapshotRecorder;
            this.interactionManager = interactionManager;
            this.clipboardMonitor = clipboardMonitor;
            this.activeDocumentManager = activeDocumentManager;
            this.eventAggregator = eventAggregator;

            this.configurationManager = configurationManager;
            this.windowManager = windowManager;
            this.progressManager = progressManager;
            this.feedbackSender = feedbackSender;
        }

        /// <summary>
        /// Assigned only in Start and null before it; the same instance backs both dock windows.
        /// </summary>
        public DockPanelViewModel DockPanel { get; private set; }

        public TrayIcon TrayIcon { get; private set; }

        public void ShowFloatingWindow()
        {
        }

        public void ToggleFloatingWindowActivation()
        {
        }

        /// <summary>
        /// The usage event records only the level and whether a click action exists, not the text.
        /// Before Start creates the tray icon, the call only logs.
        /// </summary>
        public void ShowTrayInfoBalloon(string text, Action onClickAction = null)
        {
            Log.Debug("Showing info balloon: " + text);
            EventLogger.Log("UI.ShowBalloon", new {Level = "Info", HasOnClickAction=onClickAction != null});

            if (TrayIcon != null)
            {
                TrayIcon.ShowBalloon(text, ToolTipIcon.Info, onClickAction);
            }
        }

        public void ShowTrayWarningBalloon(string text, Action onClickAction = null)
        {
            // Warnings go to the log at Error level, unlike info balloons, which log at Debug.
            Log.Error("Showing warning balloon: " + text);
            EventLogger.Log("UI.ShowBalloon", new { Level = "Warning", HasOnClickAction = onClickAction != null });

            if (TrayIcon != null)
            {
                TrayIcon.ShowBalloon(text, ToolTipIcon.Warning, onClickAction);
            }
        }


        /// <summary>
        /// Each call opens a new non-modal window, so repeated calls leave several windows open.
        /// </summary>
        public void ShowSnapshotInfoWindow(SnapshotViewModel snapshotViewModel)
        {
            var w = new SnapshotInfoWindow();
            w.ViewModel = snapshotViewModel;
            w.Show();
        }

        public void Initialize(IViewModelFactory viewModelFactory)
        {
            this.viewModelFactory = viewModelFactory;
        }

        /// <summary>
        /// Turns a physical-pixel point into device-independent WPF units; TranslateToScreenCoords
        /// does the reverse.
        /// </summary>
        public Point TranslateToWpfCoords(Point p)
        {
            return toWpfCoordsTransform.Transform(p);
        }

        public Point TranslateToScreenCoords(Point p)
        {
            return toScreenCoordsTransform.Transform(p);
        }

        public void ShowSettingsDialog()
        {
            // Global hotkeys are switched off before the settings window opens, and a new
            // SettingsViewModel is built on every call.
            interactionManager.DisableHotkeys();
            Log.Debug("Showing settings window");
            EventLogger.Log("UI.ShowSettingsWindow", null);
            var vm = new SettingsViewModel(applicationManager.SpaceManager, this, viewModelFactory, configurationManager, interactionManager);
            windowManager.ShowWindow(vm);
        }

        public void ShowFeedbackSubmissionWindow(string problemDescription = "")
        {
            Log.Debug("Showing feedback window");
            EventLogger.Log("UI.ShowFeedbackWindow", null);
            var vm = new SendReportWindowViewModel(feedbackSender);
            vm.Description = problemDescription;
            var w = new SendReportWindow();
            w.DataContext = vm;
            // ShowDialog blocks until the window closes, so the second debug line marks the close.
            // The default empty description leaves the text empty.
            w.ShowDialog();
            Log.Debug("Feedback window closed");
        }


        public void Start()
        {
            // The interaction manager gets this instance first, because the view models built
            // below call back into both of them.
            interactionManager.Initialize(this);

            overlayWindow = new OverlayWindow();
            miniDockPanelWindow = new MiniDockPanelWindow();
            dockPanelWindow = new DockPanelWindow();
            overlayWindow.ViewModel = new OverlayWindowViewModel(snapshotRecorder, applicationManager, viewModelFactory,
                this);
            // The view model gets its view before the window is first shown.
            overlayWindow.ViewModel.AttachView(overlayWindow);
            overlayWindow.WindowState = System.Windows.WindowState.Minimized;
            overlayWindow.Show();
            overlayWindow.WindowState = System.Windows.WindowState.Normal;


            TrayIcon = new TrayIcon();
            TrayIcon.Visible = true;
            TrayIcon.SingleLeftClick += TrayIconClicked;
            // Capture handlers pass a source tag ("TrayDoubleClick" or "ContextMenu") that tells
            // the interaction manager where the request came from.
            TrayIcon.DoubleLeftClick += (s, e) => interactionManager.CaptureSnapshotSilently("TrayDoubleClick");
            TrayIcon.SettingsMenuItemClick += SettingsMenuItemClick;
            TrayIcon.AboutMenuItemClick += AboutMenuItemClick;
            TrayIcon.SendFeedbackMenuItemClick += (s, e) => ShowFeedbackSubmissionWindow("");
            TrayIcon.CaptureMenuItemClick += (s, e) => interactionManager.CaptureSnapshotSilently("ContextMenu");
            TrayIcon.CaptureWithNoteMenuItemClick += (s, e) => interactionManager.CaptureSnapshotWithNote("ContextMenu");
            TrayIcon.ToggleHistoryRecordingMenuItemClick += TrayIconOnToggleHistoryRecording;
            TrayIcon.HelpMenuItemClick += TrayIconOnHelpMenuItemClick;
            var snapshotCapturerViewModel =
                new SnapshotCapturerViewModel(applicationManager, interactionManager, clipboardMonitor, snapshotRecorder, progressManager, this, configurationManager, overlayWindow.ViewModel);
            var w=new ActiveSnapshotBalloonWindow();
            // The balloon view model is built before the dock panel that takes it, then given the
            // dock panel through Initialize. The two-step setup resolves their mutual reference.
            var vm = new ActiveSnapshotBalloonViewModel(this, configurationManager);
            vm.AttachView(w);
            w.DataContext = vm;
            DockPanel = new DockPanelViewModel(snapshotCapturerViewModel, applicationManager.SpaceManager, snapshotRecorder,
                applicationManager.ActiveSnapshotInfoProvider, applicationManager.ActiveDocumentManager, viewModelFactory,
                this, interactionManager, eventAggregator, configurationManager, progressManager, clipboardMonitor, vm);
            vm.Initialize(DockPanel);
            dockPanelWindow.ViewModel = DockPanel;
            miniDockPanelWindow.ViewModel = DockPanel;
            // Both dock windows share the one view model; SetWindows gives it both views before
            // PreloadOnStart runs.
            DockPanel.SetWindows(dockPanelWindow, miniDockPanelWindow);
            DockPanel.PreloadOnStart();
            // With the mini dock window as MainWindow and OnMainWindowClose, closing that window
            // shuts down the application.
            System.Windows.Application.Current.MainWindow = miniDockPanelWindow;
            System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;

            // A 1x1, minimized, non-activating helper window, shown only long enough to get a
            // PresentationSource and hidden right after.
            var pseudoMainWindow = new Window()
            {
                Height = 1,
                Width = 1,
                WindowState = System.Windows.WindowState.Minimized,
                ShowActivated = false
            };

            pseudoMainWindow.Show();
            var presentationSource = PresentationSource.FromVisual(pseudoMainWindow);
            pseudoMainWindow.Hide();


            // The transforms are read from the source captured before Hide.
            toScreenCoordsTransform = presentationSource.CompositionTarget.TransformToDevice;
            toWpfCoordsTransform = presentationSource.CompositionTarget.TransformFromDevice;
            SubscribeToFailedDocumentChanges();
            configurationManager.SettingsChanged += ConfigurationManager_SettingsChanged;
            // ApplyUiSettings needs TrayIcon and DockPanel, so it runs only after both exist.
            ApplyUiSettings();
            SetupJumpList();

        }

        private void TrayIconOnHelpMenuItemClick(object sender, EventArgs eventArgs)
        {
            // Opens the help page with the default handler and appends the running assembly
            // version as a query value.
            System.Diagnostics.Process.Start("https://help.example/r/help?version=" + typeof(App).Assembly.GetName().Version.ToString());
        }

        private void ConfigurationManager_SettingsChanged(object sender, ValueChangedEventArgs<ISettingsBase> e)
        {
            // The event args are not inspected, so any settings change reapplies all UI settings.
            ApplyUiSettings();
        }

        private void ApplyUiSettings()
        {
            // GetOrCreateSettings supplies both settings objects, and their values are copied onto
            // the tray icon and dock panel. The method runs at start and after every settings
            // change.
            var recordingSettings = configurationManager.GetOrCreateSettings<HistoryRecordingSettings>();
            TrayIcon.IsRecordingHistory = recordingSettings.RecordHistory;

            var uiSettings = configurationManager.GetOrCreateSettings<UiSettings>();
            DockPanel.ShowInTaskBar = uiSettings.ShowIconInTaskBar;
            DockPanel.ShowStripe = uiSettings.ShowStripe;
            TrayIcon.TrackDoubleClicks = uiSettings.MakeSnapshotOnTrayDoubleClick;
        }

        private void SetupJumpList()
        {
            var jumpList = new JumpList();

            // CodeBase is a URI, so it is converted to a local file path. The same path serves as
            // the program to launch and as the icon source, where index 0 is its first icon
            // resource.
            string executablePath = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
            var takeSnapshotTask = new JumpTask()
            {
                ApplicationPath = executablePath,
                Arguments = App.CreateSnapshotArgument,
                Title = "Make snapshot",
                IconResourceIndex = 0,
                IconResourcePath = executablePath
            };
            jumpList.JumpItems.Add(takeSnapshotTask);
            JumpList.SetJumpList(System.Windows.Application.Current, jumpList);
        }

        private void TrayIconOnToggleHistoryRecording(object sender, EventArgs eventArgs)
        {
            var recordingSettings = configurationManager.GetOrCreateSettings<HistoryRecordingSettings>();
            // Flips the stored flag and mirrors it on the tray icon before logging and saving it.
            recordingSettings.RecordHistory = !recordingSettings.RecordHistory;
            TrayIcon.IsRecordingHistory = recordingSettings.RecordHistory;

            EventLogger.Log("UI.ToggleHistoryRecording", new { RecordingEnabled = recordingSettings.RecordHistory });
            configurationManager.SaveSettings(recordingSettings);
        }

        private void AboutMenuItemClick(object sender, EventArgs e)
        {
            EventLogger.Log("UI.ShowAboutWindow", null);
            // The window is cached only while its dialog is open. Once ShowDialog returns, the
            // field is reset, so the next click builds a fresh window and view model.
            if (aboutWindow == null)
            {
                var vm = new AboutWindowViewModel(this);
                aboutWindow = new AboutWindow();
                aboutWindow.DataContext = vm;
            }
            // A click that reaches this handler while the dialog is still open finds it visible
            // and only focuses it, so no second copy opens.
            if (aboutWindow.IsVisible)
            {
                aboutWindow.Focus();
            }
            else
            {
                Log.Debug("Showing about window");
                aboutWindow.ShowDialog();
                aboutWindow = null;
                Log.Debug("Closed about window");
            }
        }

        private void SettingsMenuItemClick(object sender, EventArgs e)
        {
            ShowSettingsDialog();
        }

        private void TrayIconClicked(object sender, EventArgs e)
        {
            // A single left click opens the dock panel with "TrayIcon" as its source tag.
            DockPanel.ShowDockPanel(false, "TrayIcon", false, false);
        }

        /// <summary>
        /// Provide visual feedback for failed document changes via ShowErrorStyle of TrayIcon
        /// </summary>
        private void SubscribeToFailedDocumentChanges()
        {
            // Both streams are marshalled to the UI thread before touching the tray icon, and
            // handler exceptions are logged. A retrieval failure turns on the error style.
            activeDocumentManager.SnapshotRetrievalFailedObservable
                .ObserveOnUiThreadDispatcher()
                .SubscribeWithExceptionLog(Log, u =>
                {
                    TrayIcon.ShowErrorStyle = true;
                })
                .DisposeWith(subscriptions);

            activeDocumentManager.ActiveSnapshotObservable
                .Where(s => s != null)
                .ObserveOnUiThreadDispatcher()
                .SubscribeWithExceptionLog(Log, u =>
                {
                    
                    TrayIcon.ShowErrorStyle = false;
                })
                .DisposeWith(subscriptions);
        }

        public void Stop()
        {
            // Ends only the document subscriptions; the other handlers wired in Start are not
            // touched here.
            subscriptions.Dispose();
        }

        public void SetTrayIconOverlayText(string text)
        {
            // Needs the tray icon that Start creates.
            TrayIcon.OverlayText = text;
        }

        /// <summary>
        /// Does the same as the tray toggle but sets an explicit value and records no usage event.
        /// </summary>
        public void SetHistoryRecording(bool enabled)
        {
            var recordingSettings = configurationManager.GetOrCreateSettings<HistoryRecordingSettings>();
            recordingSettings.RecordHistory = enabled;
            TrayIcon.IsRecordingHistory = recordingSettings.RecordHistory;
            configurationManager.SaveSettings(recordingSettings);
        }
    }
}
