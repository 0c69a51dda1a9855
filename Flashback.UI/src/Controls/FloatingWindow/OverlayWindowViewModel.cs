/*
 * Drives an overlay window that is laid over the active application's window while a snapshot is
 * captured manually. The constructor subscribes on the UI thread to capture requests and to
 * changes of the active application, keeping the latest window adapter, and Dispose ends both
 * subscriptions. AttachView must run before any capture, because it supplies the window that every
 * later step resizes. For each capture, the window is sized to the target window's bounds and made
 * visible once the screen and selection stage completes. It is then given the captured snapshot
 * and either kept open with focus on the notes box or hidden again after a short delay.
 */
using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Windows;
using Caliburn.Micro;
using LogManager = NLog.LogManager;
using NLog;
using Flashback.Application;
using Flashback.Common;
using Flashback.Contexts.Applications;
using Flashback.UI.CommonViewModels;
using IViewModelFactory = Flashback.UI.CommonViewModels.IViewModelFactory;

namespace Flashback.UI.Controls.FloatingWindow
{
    public class OverlayWindowViewModel : PropertyChangedBase, IViewAware, IDisposable
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();
        private readonly IUiManager uiManager;
        private readonly IViewModelFactory viewModelFactory;
        /// <summary>
        /// Last bounds read from the active window, in WPF coordinates; overlayWindowBounds is
        /// derived from it in ActiveApplicationWindowBounds.
        /// </summary>
        private Rect activeWindowBounds;
        private IApplicationManager applicationManager;
        /// <summary>
        /// Set by the active-application subscription; while it is still null, no bounds are read.
        /// </summary>
        private IDesktopWindowAdapter desktopWindowAdapter;
        private bool isHighlightFrameVisible;
        private OverlayWindow overlayWindow;
        private Rect overlayWindowBounds;
        private SnapshotViewModel recentlyCapturedSnapshotViewModel;
        private ISnapshotRecorder snapshotRecorder;
        private string notes;
        private bool showNoteBox;
        /// <summary>
        /// Selects the longer auto-hide delay for the first capture that reaches the point of
        /// showing a snapshot; a failed capture leaves it unchanged.
        /// </summary>
        private bool firstRender = true;

        public OverlayWindowViewModel(ISnapshotRecorder snapshotRecorder, IApplicationManager applicationManager, 
            IViewModelFactory viewModelFactory, IUiManager uiManager)
        {
            this.applicationManager = applicationManager;
            this.viewModelFactory = viewModelFactory;
            this.uiManager = uiManager;
            this.snapshotRecorder = snapshotRecorder;

            snapshotRecorder.SnapshotManuallyCapturingObservable.ObserveOnUiThreadDispatcher()
                .SubscribeWithExceptionLog(Log, s =>
                {
                    OnSnapshotManuallyCapturing(s);
                })
                .DisposeWith(subscriptions);

            applicationManager.ActiveDocumentManager.ActiveApplicationObservable.ObserveOnUiThreadDispatcher()
                .SubscribeWithExceptionLog(Log, a =>
                {
                    desktopWindowAdapter = a;
                })
                .DisposeWith(subscriptions);
        }

        #region Properties

        /// <summary>
        /// The four overlay properties only expose overlayWindowBounds, and any assignment to them
        /// is ignored.
        /// </summary>
        public double OverlayWindowTop
        {
            get { return overlayWindowBounds.Top; }
            set { }
        }

        public double OverlayWindowLeft
        {
            get { return overlayWindowBounds.Left; }
            set { }
        }

        public double OverlayWindowWidth
        {
            get { return overlayWindowBounds.Width; }
            set { }
        }

        public double OverlayWindowHeight
        {
            get { return overlayWindowBounds.Height; }
            set { }
        }

        public Rect ActiveApplicationWindowBounds
        {
            get { return activeWindowBounds; }
            private set
            {
                // Identical bounds return early, so neither overlayWindowBounds nor the Refresh
                // notification changes.
                if (activeWindowBounds == value)
                    return;
                activeWindowBounds = value;

                // A window at or past the top or left screen edge gets the overlay pulled in by 8
                // on every side. For example, bounds at (-8, -8) sized 1936 x 1096 give an overlay
                // at (0, 0) sized 1920 x 1080.
                var offset = 0;
                if (activeWindowBounds.Top <= 0 || activeWindowBounds.Left <= 0)
                    offset = 8;

                overlayWindowBounds = new Rect(activeWindowBounds.Left + offset, activeWindowBounds.Top + offset, activeWindowBounds.Width - 2*offset, activeWindowBounds.Height - 2*offset);
                // Refresh raises change notification for every property, which covers the four
                // overlay properties derived here.
                Refresh();
            }
        }

        public string Notes
        {
            get { return notes; }
            set
            {
                if (value == notes)
                    return;
                notes = value;
                NotifyOfPropertyChange(() => Notes);
            }
        }

        public bool ShowNoteBox
        {
            get { return showNoteBox; }
            set
            {
                if (value == showNoteBox)
                    return;
                showNoteBox = value;
                NotifyOfPropertyChange(() => ShowNoteBox);
            }
        }


        public SnapshotViewModel RecentlyCapturedSnapshotViewModel
        {
            get { return recentlyCapturedSnapshotViewModel; }
            private set
            {
                if (Equals(value, recentlyCapturedSnapshotViewModel)) return;
                recentlyCapturedSnapshotViewModel = value;
                NotifyOfPropertyChange(() => RecentlyCapturedSnapshotViewModel);
            }
        }

        #endregion

        public void Dispose()
        {
            subscriptions.Dispose();
        }

        #region Interface implementations


        #region IViewAware

        public void AttachView(object view, object context = null)
        {
            // Parks the window invisible, at zero size, in the top-left corner until a capture
            // positions it.
            overlayWindow = (OverlayWindow) view;
            overlayWindow.Width = 0;
            overlayWindow.Height = 0;
            overlayWindow.Top = 0;
            overlayWindow.Left = 0;
            overlayWindow.Opacity = 0;
        }

        public object GetView(object context = null)
        {
            return overlayWindow;
        }

        public event EventHandler<ViewAttachedEventArgs> ViewAttached;

        #endregion

        #endregion

        public event EventHandler Hidden;
        
        private async Task OnSnapshotManuallyCapturing(SnapshotCapturePlan capture)
        {
            Log.Trace("OnSnapshotManuallyCaptured");

            var spaceViewModelFactory = viewModelFactory.GetCaptureTargetSpaceViewModelFactory();
            // Cleared both before and after the first stage, so that no snapshot from an earlier
            // capture is held while this one is pending.
            RecentlyCapturedSnapshotViewModel = null;
            
            // Must come before the sizing below, which reads the overlay properties derived from
            // the bounds set here; if reading fails, the previous bounds are reused.
            ReadForegroundWindowPosition();

            overlayWindow.Width = OverlayWindowWidth;
            overlayWindow.Height = OverlayWindowHeight;
            overlayWindow.Top = OverlayWindowTop;
            overlayWindow.Left = OverlayWindowLeft;

            Log.Debug("Showing capture overlay at ({0:N0}; {1:N0}; {2:N0}; {3:N0})", overlayWindowBounds.Left, overlayWindowBounds.Top, overlayWindowBounds.Right, overlayWindowBounds.Bottom);
            
            // The window stays fully transparent until this stage completes, and only then becomes
            // opaque and topmost.
            await capture.ScreenAndSelectionCaptureStage.Task;
            RecentlyCapturedSnapshotViewModel = null;
            overlayWindow.Topmost = false;

            overlayWindow.Opacity = 1;
            overlayWindow.Topmost = true;
            
            try
            {
                RecentlyCapturedSnapshotViewModel = spaceViewModelFactory.GetViewModel(await capture.CaptureStage.Task);
            }
            catch (Exception ex)
            {
                // A capture that fails or is cancelled takes down the overlay made visible above; the
                // capturer reports the failure itself.
                Log.Debug(ex, "Capture failed, hiding the overlay");
                HideWindow();
                return;
            }
            // With the note box shown, the overlay stays up and takes keyboard focus for the
            // notes. Otherwise it hides itself after 2 seconds for the first shown capture and
            // after 0.8 seconds for later ones.
            if (ShowNoteBox)
            {
                overlayWindow.Activate();
                overlayWindow.notesTextBox.Focus();
            }
            else
            {
                await Task.Delay(firstRender ? 2000 : 800);
                HideWindow();
            }
            firstRender = false;
            Log.Debug("Showed capture overlay. With notes: {0}", (object)ShowNoteBox);
        }

        /// <summary>
        /// Returns the window to an invisible 1 x 1 size at the origin and raises Hidden; failed
        /// captures also end here.
        /// </summary>
        public void HideWindow()
        {
            overlayWindow.Opacity = 0;
            overlayWindow.Width = 1;
            overlayWindow.Height = 1;
            overlayWindow.Top = 0;
            overlayWindow.Left = 0;
            Hidden?.Invoke(this, EventArgs.Empty);
        }

        private void ReadForegroundWindowPosition()
        {
            try
            {
                if (desktopWindowAdapter == null)
                    return;
                var rect = desktopWindowAdapter.GetWindowBounds();
                // The two corners are translated separately, and the Rect is spanned between them.
                ActiveApplicationWindowBounds = new Rect(uiManager.TranslateToWpfCoords(rect.TopLeft), uiManager.TranslateToWpfCoords(rect.BottomRight));
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Failed to get window coords");
            }
        }
    }
}
