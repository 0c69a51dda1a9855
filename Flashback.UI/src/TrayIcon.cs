/*
 * Shows the tray icon, its context menu and balloon tips, and turns left clicks into single-click
 * or double-click events. Callers subscribe to the public menu events, which forward straight to
 * the menu items. Callers also set OverlayText, ShowErrorStyle and IsRecordingHistory, and each of
 * those setters calls UpdateIcon, which draws or reuses a cached icon for the current combination
 * of the three values. Left mouse-downs either raise SingleLeftClick directly or, when
 * TrackDoubleClicks is set, go through a shared double-click detector whose callbacks raise
 * SingleLeftClick or DoubleLeftClick. A clicked balloon runs the action passed to the last
 * ShowBalloon call, or else counts as a mouse-down for that detector.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.IconLib;
using System.IO;
using System.Windows.Forms;
using Flashback.Application;
using Flashback.Common;
using Flashback.UI.Properties;
using MenuItem = System.Windows.Forms.MenuItem;

namespace Flashback.UI
{
    public class TrayIcon
    {
        private readonly MenuItem aboutMenuItem;
        private readonly MenuItem captureMenuItem;
        private readonly MenuItem captureWithNoteMenuItem;
        private readonly MenuItem sendFeedbackMenuItem;
        private readonly MenuItem settingsMenuItem;
        private readonly MenuItem toggleHistoryRecordingMenuItem;
        private readonly MenuItem helpMenuItem;
        private readonly NotifyIcon trayIcon;
        /// <summary>
        /// Every ShowBalloon call sets this, including to null, so a balloon click only ever runs
        /// the action of the most recent balloon.
        /// </summary>
        private Action balloonClickAction;
        private bool isRecordingHistory;
        private bool showErrorStyle;
        private string text;

        /// <summary>
        /// Shown only until the first UpdateIcon; the constructor itself replaces it when it sets
        /// IsRecordingHistory.
        /// </summary>
        private readonly Icon baseIcon = new Icon(AppResources.AppIco, 16, 16);
        /// <summary>
        /// Holds rendered icons keyed by text, error style and recording state, so repeated
        /// property changes reuse an icon instead of drawing and decoding it again. Entries are
        /// never removed, so the dictionary grows with each distinct overlay text.
        /// </summary>
        private readonly Dictionary<string, Icon> renderedIcons = new Dictionary<string, Icon>();
        private readonly Utils.DoubleClickDetector trayIconDoubleClickDetector = new Utils.DoubleClickDetector();
        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        public TrayIcon()
        {
            trayIcon = new NotifyIcon();
            trayIcon.Icon = baseIcon;
            trayIcon.BalloonTipClicked += TrayIconOnBalloonTipClicked;
            renderedIcons.Add("", baseIcon);

            var exitMenuItem = new MenuItem {Text = "Exit"};
            exitMenuItem.Click += (sender, args) =>
            {
                EventLogger.Log("UI.AppShutdownClick");
                System.Windows.Application.Current.Shutdown();
            };
            captureMenuItem = new MenuItem {Text = "Make Snapshot"};
            captureWithNoteMenuItem = new MenuItem {Text = "Make Snapshot with Note"};
            settingsMenuItem = new MenuItem {Text = "Settings"};
            aboutMenuItem = new MenuItem {Text = "About"};
            sendFeedbackMenuItem = new MenuItem {Text = "Send Feedback"};
            helpMenuItem = new MenuItem {Text = "Help"};
            toggleHistoryRecordingMenuItem = new MenuItem();

            // Set before the menu is built so the toggle item already has its text when shown; the
            // setter also calls UpdateIcon, which swaps the base icon for a rendered one with the
            // recording spot.
            IsRecordingHistory = true;

            trayIcon.ContextMenu =
                new ContextMenu(new[]
                {
                    captureMenuItem,
                    captureWithNoteMenuItem,
                    new MenuItem("-"),
                    toggleHistoryRecordingMenuItem,
                    new MenuItem("-"),
                    settingsMenuItem,
                    aboutMenuItem,
                    helpMenuItem,
                    sendFeedbackMenuItem,
                    new MenuItem("-"),
                    exitMenuItem
                });

            // Mouse-downs, not clicks, feed the click logic, so double-click timing is measured
            // between presses.
            trayIcon.MouseDown += OnTrayIconMouseDown;
            trayIconDoubleClickDetector.SingleClick += TrayIconDoubleClickDetectorOnSingleClick;
            trayIconDoubleClickDetector.DoubleClick += TrayIconDoubleClickDetectorOnDoubleClick;
        }

        public bool Visible
        {
            get { return trayIcon.Visible; }
            set { trayIcon.Visible = value; }
        }

        public string OverlayText
        {
            get { return text; }
            set
            {
                // Skipping unchanged values avoids a needless cache lookup and icon reassignment.
                if (text == value)
                    return;

                text = value;
                UpdateIcon();
            }
        }

        public bool ShowErrorStyle
        {
            get { return showErrorStyle; }
            set
            {
                if (showErrorStyle == value)
                    return;

                showErrorStyle = value;
                UpdateIcon();
            }
        }

        public bool IsRecordingHistory
        {
            get { return isRecordingHistory; }
            set
            {
                // Unlike the other setters, this one has no equality check, so the menu text and
                // icon are refreshed even when the value is unchanged.
                isRecordingHistory = value;
                toggleHistoryRecordingMenuItem.Text = value ? "Disable History Recording" : "Enable History Recording";
                UpdateIcon();
            }
        }

        /// <summary>
        /// When false, each left mouse-down raises SingleLeftClick at once and DoubleLeftClick is
        /// never raised from the tray icon.
        /// </summary>
        public bool TrackDoubleClicks { get; set; }

        public event EventHandler SingleLeftClick;
        public event EventHandler DoubleLeftClick;

        /// <summary>
        /// The menu events add and remove handlers directly on the menu items, so handlers receive
        /// the MenuItem as sender.
        /// </summary>
        public event EventHandler SettingsMenuItemClick
        {
            add { settingsMenuItem.Click += value; }
            remove { settingsMenuItem.Click -= value; }
        }

        public event EventHandler AboutMenuItemClick
        {
            add { aboutMenuItem.Click += value; }
            remove { aboutMenuItem.Click -= value; }
        }

        public event EventHandler SendFeedbackMenuItemClick
        {
            add { sendFeedbackMenuItem.Click += value; }
            remove { sendFeedbackMenuItem.Click -= value; }
        }

        public event EventHandler CaptureMenuItemClick
        {
            add { captureMenuItem.Click += value; }
            remove { captureMenuItem.Click -= value; }
        }

        public event EventHandler CaptureWithNoteMenuItemClick
        {
            add { captureWithNoteMenuItem.Click += value; }
            remove { captureWithNoteMenuItem.Click -= value; }
        }

        public event EventHandler HelpMenuItemClick
        {
            add { helpMenuItem.Click += value; }
            remove { helpMenuItem.Click -= value; }
        }

        public event EventHandler ToggleHistoryRecordingMenuItemClick
        {
            add { toggleHistoryRecordingMenuItem.Click += value; }
            remove { toggleHistoryRecordingMenuItem.Click -= value; }
        }

        private void UpdateIcon()
        {
            var icon = GetIconForText();
            trayIcon.Icon = icon;
        }

        private Icon GetIconForText()
        {
            // Example: text "3", no error style and recording on give the key "3#False#True"; any
            // change to one of the three makes a new key and a new rendering.
            var cacheKey = $"{text}#{showErrorStyle}#{IsRecordingHistory}";
            if (!renderedIcons.TryGetValue(cacheKey, out var icon))
            {
                // Error style changes only the background circle colour; the foreground text stays
                // white.
                var background = showErrorStyle ? Color.DimGray : Color.FromArgb(255, 0, 160, 240);
                var foreground = Color.White;

                // Two image sizes are drawn into one icon. Font sizes are in pixels, and FontPoint
                // is the top-left point where the text starts.
                var sizes = new[]
                {
                    new {BitmapSize = 16, FontSize = 14, FontPoint = new Point(2, 0)},
                    new {BitmapSize = 24, FontSize = 20, FontPoint = new Point(4, 1)}
                };


                var icons = new MultiIcon();
                var singleIcon = icons.Add("Icon");
                foreach (var sizeItem in sizes)
                {
                    var bitmap = new Bitmap(sizeItem.BitmapSize, sizeItem.BitmapSize);
                    using (var gfx = Graphics.FromImage(bitmap))
                    {
                        gfx.SmoothingMode = SmoothingMode.AntiAlias;
                        gfx.FillEllipse(new SolidBrush(background),
                            new Rectangle(0, 0, sizeItem.BitmapSize, sizeItem.BitmapSize));

                        var format = new StringFormat();
                        format.Alignment = StringAlignment.Center;
                        format.LineAlignment = StringAlignment.Center;
                        gfx.DrawString(text, new Font("Consolas", sizeItem.FontSize, FontStyle.Regular, GraphicsUnit.Pixel),
                            new SolidBrush(foreground), sizeItem.FontPoint);

                        if (IsRecordingHistory)
                        {
                            var recordSize = sizeItem.BitmapSize;
                            // The spot is half the bitmap wide and starts two thirds of the way
                            // in. For 16 px, spotSize is 8 and off is 16 - 5 = 11, so 5 px of it
                            // lands on the bitmap; for 24 px, spotSize is 12 and off is 16,
                            // leaving 8 px visible.
                            var spotSize = recordSize/2;
                            var off = recordSize - recordSize/3;

                            gfx.FillEllipse(new SolidBrush(Color.FromArgb(255, 0x7F, 0xBA, 0x00)),
                                new Rectangle(off, off, spotSize, spotSize));
                        }
                    }
                    singleIcon.Add(bitmap);
                    // The icon keeps a copy of the bitmap.
                    bitmap.Dispose();
                }

                // The MultiIcon is written out as icon file bytes and read back as a
                // System.Drawing.Icon. Resetting Position to 0 is required, or the Icon
                // constructor would start reading at the end of the stream.
                var stream = new MemoryStream();
                singleIcon.Save(stream);
                stream.Position = 0;
                icon = new Icon(stream);
                renderedIcons[cacheKey] = icon;
            }
            return icon;
        }

        /// <summary>
        /// The balloon is shown for 3000 ms with a fixed title. Passing no action clears any action
        /// left from an earlier balloon.
        /// </summary>
        public void ShowBalloon(string text, ToolTipIcon icon, Action onClickAction = null)
        {
            balloonClickAction = onClickAction;
            trayIcon.ShowBalloonTip(3000, "Torrador", text, icon);
        }

        private void TrayIconOnBalloonTipClicked(object sender, EventArgs eventArgs)
        {
            Log.Debug("Tray balloon clicked. Has action: {0}", balloonClickAction != null);

            // Without an action, the balloon click is handed to the double-click detector like a
            // tray mouse-down, even when TrackDoubleClicks is false.
            if (balloonClickAction != null)
            {
                balloonClickAction();
            }
            else
            {
                trayIconDoubleClickDetector.NotifyOnMouseDown();
            }
        }

        private void OnTrayIconMouseDown(object sender, EventArgs e)
        {
            Log.Debug("Tray mouse down");

            // NotifyIcon.MouseDown supplies MouseEventArgs, so the cast holds; buttons other than
            // the left are ignored here.
            if (((MouseEventArgs) e).Button != MouseButtons.Left)
                return;

            if (TrackDoubleClicks)
            {
                trayIconDoubleClickDetector.NotifyOnMouseDown();
            }
            else
            {
                this.RaiseEvent(SingleLeftClick);
            }
        }

        /// <summary>
        /// The detector decides whether a press sequence was a double click; this handler only maps
        /// its result onto the public event.
        /// </summary>
        private void TrayIconDoubleClickDetectorOnDoubleClick(object sender, EventArgs eventArgs)
        {
            this.RaiseEvent(DoubleLeftClick);
        }

        /// <summary>
        /// Reached only through the detector, that is, with TrackDoubleClicks on or from a balloon
        /// click with no action.
        /// </summary>
        private void TrayIconDoubleClickDetectorOnSingleClick(object sender, EventArgs eventArgs)
        {
            this.RaiseEvent(SingleLeftClick);
        }
    }
}
