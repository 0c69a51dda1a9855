/*
 * Wraps one Snapshot entity as a WPF-bindable view model that derives display values (titles,
 * URLs, preview text, icons, flags) from the entity and its stored content files. The screenshot,
 * its thumbnail and the markup canvas are each built on first request and held through weak
 * references, so they are rebuilt whenever the garbage collector has reclaimed them. Thumbnails
 * are rendered from the screenshot plus markup in deferred dispatcher work and cached as PNG files
 * named after the screenshot and markup. Edits to notes, selection text or markup set a per-field
 * flag and start a single auto-save timer. Either the timer tick or an insert request goes through
 * EnsureSaved, which cancels the timer and has Save write only the flagged fields. Insert requests
 * then publish an InsertSnapshotEvent on the event aggregator.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Caliburn.Micro;
using LogManager = NLog.LogManager;
using Flashback.Application;
using Flashback.Application.Restorers;
using Flashback.Application.Spaces;
using Flashback.Common;
using Flashback.Contexts.Applications;
using Flashback.Entities;
using Flashback.Entities.DataContext;
using NLog;
using DrawToolsLib;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Size = System.Drawing.Size;
using Bitmap = System.Drawing.Bitmap;
using Clipboard = System.Windows.Clipboard;
using FileAttributes = System.IO.FileAttributes;
using PixelFormat = System.Windows.Media.PixelFormat;
using Transform = System.Windows.Media.Transform;

namespace Flashback.UI.CommonViewModels
{
    /// <summary>
    /// View model for one snapshot; equality and hash code follow the wrapped Snapshot, so two view
    /// models over equal snapshots compare equal.
    /// </summary>
    public class SnapshotViewModel : PropertyChangedBase
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly IConfigurationManager configurationManager;
        private readonly IEventAggregator eventAggregator;
        private readonly ISavedSnapshotRestorer savedSnapshotRestorer;

        /// <summary>
        /// The entity is edited in place by the setters; Save copies the flagged fields from it
        /// into a freshly loaded database entity.
        /// </summary>
        private readonly Snapshot snapshot;
        private readonly ISnapshotRestorer snapshotRestorer;
        private readonly ISpace space;
        private readonly IUiManager uiManager;

        /// <summary>
        /// Placeholder returned by ThumbnailImageSource while the thumbnail file does not exist
        /// yet.
        /// </summary>
        private static readonly ImageSource blankImage;

        /// <summary>
        /// Non-null exactly while an auto-save is pending; EnsureSaved treats its presence as the
        /// sign that unsaved edits exist.
        /// </summary>
        private SmartDispatcherTimer autoSaveTimer;
        private string contentSearchHighlight;

        /// <summary>
        /// Keeps repeated getter calls from queueing more than one thumbnail generation; cleared in
        /// a finally block when the work ends.
        /// </summary>
        private bool generatingThumbnail;

        /// <summary>
        /// Weak references let large images be collected; each getter rebuilds its object when the
        /// target is gone.
        /// </summary>
        private WeakReference<BitmapImage> screenshotImage;

        private WeakReference<DrawToolsLib.DrawingCanvas> screenShotOverlayCanvas;
        /// <summary>
        /// Bounding box in pixels that thumbnails are scaled to fit, keeping the aspect ratio.
        /// </summary>
        private static readonly Size MaxThumbDimensions = new Size(300, 80);
        private WeakReference<ImageSource> thumbnailImageSource;

        /// <summary>
        /// Time of the last notes edit, used to throttle the notes usage event.
        /// </summary>
        private DateTime lastNotesChanged = DateTime.MinValue;

        /// <summary>
        /// Per-field dirty flags read and cleared by Save, so only edited fields are written back.
        /// </summary>
        private bool saveNotes;
        private bool saveScreenshotMarkup;
        private bool saveSelectionText;

        static SnapshotViewModel()
        {
            // 2x2 indexed image whose palette holds only transparent.
            blankImage = BitmapSource.Create(2, 2, 96, 96, PixelFormats.Indexed1,
                new BitmapPalette(new List<Color> {Colors.Transparent}), new byte[] {0, 0, 0, 0}, 1);
        }

        public SnapshotViewModel(Snapshot snapshot, ISpace space, ISnapshotRestorer snapshotRestorer,
            IUiManager uiManager, IConfigurationManager configurationManager, IEventAggregator eventAggregator,
            ISavedSnapshotRestorer savedSnapshotRestorer)
        {
            // Both are dereferenced throughout the class, so they are required to be non-null.
            Contract.Requires(snapshot != null);
            Contract.Requires(space != null);

            this.snapshot = snapshot;
            this.space = space;
            this.snapshotRestorer = snapshotRestorer;
            this.uiManager = uiManager;
            this.configurationManager = configurationManager;
            this.eventAggregator = eventAggregator;
            this.savedSnapshotRestorer = savedSnapshotRestorer;
        }

        public Guid SnapshotId
        {
            get { return snapshot.Id; }
        }

        public Snapshot Model
        {
            get { return snapshot; }
        }

        public string ShortUrlInfo
        {
            get
            {
                string url = Url;
                if (string.IsNullOrEmpty(url))
                    return null;

                var uri = new Uri(url);
                if (uri.IsFile)
                    return Path.GetFileName(uri.LocalPath);

                return uri.Host;
            }
        }

        public string Url
        {
            get { return snapshot.PrimaryUriString; }
        }

        public DateTime Created
        {
            get { return snapshot.CreationInfo.Date; }
        }

        [Browsable(false)]
        public string SelectionText
        {
            get { return snapshot.SelectionText; }
            set
            {
                // An unchanged value returns early, so it neither flags a save nor raises
                // notifications.
                if (SelectionText == value)
                    return;

                snapshot.SelectionText = value;
                saveSelectionText = true;

                // Preview text and its flags are derived from the selection, so they are
                // re-notified too.
                NotifyOfPropertyChange(() => SelectionText);
                NotifyOfPropertyChange(() => HasTextSelection);
                NotifyOfPropertyChange(() => TextForPreview);
                NotifyOfPropertyChange(() => HasTextForPreview);

                ScheduleAutoSave();
                EventLogger.Log("UI.SelectionTextChanged");
            }
        }

        [Browsable(false)]
        public string ScreenshotMarkup
        {
            get { return snapshot.ScreenshotMarkup; }
            set
            {
                if (ScreenshotMarkup == value)
                    return;

                snapshot.ScreenshotMarkup = value;
                saveScreenshotMarkup = true;

                NotifyOfPropertyChange(() => ScreenshotMarkup);
                // Dropping the cached thumbnail makes the getter recompute the file name, which
                // depends on the new markup.
                thumbnailImageSource = null;
                NotifyOfPropertyChange(() => ThumbnailImageSource);

                ScheduleAutoSave();
                EventLogger.Log("UI.ScreenshotMarkupChanged");
            }
        }

        /// <summary>
        /// Notes win over selection text when present. Either source is cut to its first 500
        /// characters, trimmed, and newlines turned into spaces; e.g. 800 characters of notes yield
        /// at most 500. Notes is already null for whitespace-only text.
        /// </summary>
        public string TextForPreview
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Notes))
                {
                    return
                        Notes.Substring(0, Math.Min(500, Notes.Length))
                            .Trim()
                            .Replace(Environment.NewLine, " ");
                }
                if (SelectionText == null)
                    return null;

                return
                    SelectionText.Substring(0, Math.Min(500, SelectionText.Length))
                        .Trim()
                        .Replace(Environment.NewLine, " ");
            }
        }

        public ApplicationInfo ApplicationInfo
        {
            get { return snapshot.ApplicationInfo; }
        }

        public Point? ScreenShotFocusPoint
        {
            get { return snapshot.ScreenShotFocusPoint; }
        }

        public bool IsAutoRecorded
        {
            get { return snapshot.IsAutoRecorded; }
        }

        /// <summary>
        /// Loads the screenshot from the data store by its content hash on first use or after
        /// collection. No hash gives null, and any failure is logged and also gives null.
        /// </summary>
        [Browsable(false)]
        public BitmapImage ScreenshotImage
        {
            get
            {
                try
                {
                    string screenshotHash = snapshot.ScreenshotImageHash;

                    BitmapImage image = null;
                    if (screenshotImage == null || !screenshotImage.TryGetTarget(out image))
                    {
                        if (screenshotHash != null)
                        {
                            image = new BitmapImage();
                            image.BeginInit();
                            // OnLoad reads the whole file in EndInit, so the stream is closed after it.
                            image.CacheOption = BitmapCacheOption.OnLoad;
                            using (var stream = space.DataStore.OpenReadOnlyFileByHash(screenshotHash))
                            {
                                image.StreamSource = stream;
                                image.EndInit();
                            }
                            screenshotImage = new WeakReference<BitmapImage>(image);
                        }
                    }

                    return image;
                }
                catch (Exception exception)
                {
                    Log.Error(exception, "Cannot get screenshot");
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns the cached thumbnail, or loads it from its PNG file. When that file is missing
        /// it queues generation and returns the blank placeholder; the generated file is picked up
        /// after the change notification.
        /// </summary>
        [Browsable(false)]
        public ImageSource ThumbnailImageSource
        {
            get
            {
                if (Model.ScreenshotImageHash == null)
                    return null;

                try
                {
                    ImageSource imageSource;
                    if (thumbnailImageSource != null && thumbnailImageSource.TryGetTarget(out imageSource))
                        return imageSource;

                    // Thumbnails live in DataFolder/thumbnails/<snapshot id without dashes>, one
                    // folder per snapshot.
                    string snapshotThumbnailsFolder = Path.Combine(Path.Combine(configurationManager.DataFolder,
                        "thumbnails"),
                        SnapshotId.ToString("N"));

                    // The name hashes the screenshot hash together with the markup, so any markup
                    // change points to a new file and older files become stale.
                    string snapshotThumbnailFile = Path.Combine(snapshotThumbnailsFolder,
                        SecurityUtils.GetHash256(Model.ScreenshotImageHash + ScreenshotMarkup) + ".png");

                    if (!File.Exists(snapshotThumbnailFile))
                    {
                        if (!generatingThumbnail)
                        {
                            generatingThumbnail = true;
                            // Runs later on the current dispatcher at Background priority, so the
                            // getter returns the placeholder first.
                            Dispatcher.CurrentDispatcher.BeginInvoke((Action) delegate
                            {
                                // Files are listed before the new thumbnail is written, so only
                                // older thumbnails are queued for deletion.
                                var oldThumbnails = new List<string>();
                                try
                                {
                                    if (!Directory.Exists(snapshotThumbnailsFolder))
                                        Directory.CreateDirectory(snapshotThumbnailsFolder);
                                    else
                                    {
                                        foreach (string file in Directory.GetFiles(snapshotThumbnailsFolder))
                                            oldThumbnails.Add(file);
                                    }

                                    // Renders screenshot plus markup into a GDI+ bitmap, which is
                                    // disposed after the thumbnail is saved.
                                    Bitmap bitmap = GetScreenshotWithOverlayBitmap();
                                    // E.g. a 1920x1080 screenshot fits 300x80 as about 142x80.
                                    Size thumbSize = ExpandToBound(bitmap.Size, MaxThumbDimensions);

                                    using (bitmap)
                                    using (var thumbnail = bitmap.GetThumbnailImage(thumbSize.Width, thumbSize.Height, () => true, IntPtr.Zero))
                                        thumbnail.Save(snapshotThumbnailFile);
                                    // Makes bindings call the getter again, which now finds the
                                    // file and loads it.
                                    NotifyOfPropertyChange(() => ThumbnailImageSource);
                                }
                                catch (Exception exception)
                                {
                                    Log.Error(exception, "Failed to update thumbnail");
                                }
                                finally
                                {
                                    generatingThumbnail = false;
                                }

                                // Old thumbnails are removed 10 seconds later on a pool thread;
                                // this runs even after a failed generation.
                                Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(t =>
                                {
                                    foreach (string file in oldThumbnails)
                                    {
                                        // A file still in use is logged and left; the others are
                                        // deleted all the same.
                                        try
                                        {
                                            File.Delete(file);
                                        }
                                        catch (Exception exception)
                                        {
                                            Log.Warn(exception, "Failed to delete old thumbnail");
                                        }
                                    }
                                });
                            }, DispatcherPriority.Background);
                        }

                        return blankImage;
                    }

                    // Only a successfully loaded thumbnail is cached, weakly.
                    imageSource = new BitmapImage(new Uri("file:///" + snapshotThumbnailFile));
                    thumbnailImageSource = new WeakReference<ImageSource>(imageSource);
                    return imageSource;
                }
                catch (Exception exception)
                {
                    Log.Error(exception, "Cannot get thumbnail");
                    return null;
                }
            }
        }

        public string Title
        {
            get { return Model.Title; }
        }

        public string ShortTitle
        {
            // Titles are cut to 50 characters with an ellipsis; a missing title gives an empty
            // string, not null.
            get { return Title != null ? Title.TruncateWithEllipsis(50) : ""; }
        }

        public bool HasUrl
        {
            get { return !string.IsNullOrEmpty(Url); }
        }

        /// <summary>
        /// Only http, https and file URIs count as insertable; a missing primary URI gives false.
        /// </summary>
        public bool HasInsertableUrl
        {
            get
            {
                if (Model.PrimaryUri == null)
                    return false;

                switch (Model.PrimaryUri.Scheme)
                {
                    case "http":
                    case "https":
                    case "file":
                        return true;
                    default:
                        return false;
                }
            }
        }

        public bool HasTextSelection
        {
            get { return !string.IsNullOrWhiteSpace(SelectionText); }
        }

        public bool HasTextForPreview
        {
            get { return !string.IsNullOrWhiteSpace(SelectionText) || !string.IsNullOrWhiteSpace(Notes); }
        }

        public bool HasContentSearchHighlight
        {
            get { return !string.IsNullOrEmpty(ContentSearchHighlight); }
        }

        /// <summary>
        /// True when any of the selection text, a search highlight or a screenshot exists.
        /// </summary>
        public bool HasExtendedContent
        {
            get { return HasTextSelection || HasContentSearchHighlight || HasScreenshotImage; }
        }

        /// <summary>
        /// Plain text needs stored content with a txt or log extension, compared
        /// case-insensitively; "LOG" counts as well.
        /// </summary>
        public bool HasDocumentText
        {
            get
            {
                if (snapshot.DocumentContentHash == null)
                    return false;

                string fileExtension = snapshot.DocumentContentExtension;
                if (fileExtension == null)
                    return false;

                fileExtension = fileExtension.ToLower();
                switch (fileExtension)
                {
                    case "txt":
                    case "log":
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Browser page and search snapshots with stored content count as HTML whatever their
        /// extension; others need html or htm.
        /// </summary>
        public bool HasDocumentHtml
        {
            get
            {
                if (snapshot.DocumentContentHash == null)
                    return false;

                if (snapshot.Type == SnapshotType.BrowserPage || snapshot.Type == SnapshotType.BrowserSearch)
                    return true;

                string fileExtension = snapshot.DocumentContentExtension;
                if (fileExtension == null)
                    return false;

                fileExtension = fileExtension.ToLower();
                switch (fileExtension)
                {
                    case "html":
                    case "htm":
                        return true;
                    default:
                        return false;
                }
            }
        }

        public bool ShowBrowserPreview
        {
            get { return HasDocumentHtml || ShowLargeWebpagePreview; }
        }

        public bool HasScreenshotImage
        {
            get { return !string.IsNullOrEmpty(snapshot.ScreenshotImageHash); }
        }

        public bool ShowLargeWebpagePreview
        {
            // Large web previews apply to browser page and search snapshots that have a URL.
            get { return (Model.Type == SnapshotType.BrowserPage || Model.Type == SnapshotType.BrowserSearch) && HasUrl; }
        }

        public string UrlForLargeWebpagePreview
        {
            get
            {
                if (!ShowLargeWebpagePreview)
                    return null;

                return Url;
            }
        }

        /// <summary>
        /// Combines the preview sources a view can show; false means no preview panel has content.
        /// </summary>
        public bool HasAnythingToPreview
        {
            get { return ShowBrowserPreview || HasScreenshotImage || ShowLargeWebpagePreview || HasDocumentText; }
        }

        /// <summary>
        /// Reads the whole text file and keeps its first 10000 characters plus "..."; e.g. 12000
        /// characters become a 10003-character string.
        /// </summary>
        [Browsable(false)]
        public string DocumentText
        {
            get
            {
                if (string.IsNullOrEmpty(snapshot.DocumentContentHash) || !HasDocumentText)
                    return null;

                using (var sr = new StreamReader(space.DataStore.OpenReadOnlyFileByHash(snapshot.DocumentContentHash)))
                {
                    string text = sr.ReadToEnd();
                    return text.Length > 10000 ? text.Substring(0, 10000) + "..." : text;
                }
            }
        }

        /// <summary>
        /// Whitespace-only notes read as null, so callers see either real text or nothing.
        /// </summary>
        [Browsable(false)]
        public string Notes
        {
            get
            {
                return string.IsNullOrWhiteSpace(snapshot.Notes) ? null : snapshot.Notes;
            }

            set
            {
                // The comparison uses the normalized getter, so setting null over stored
                // whitespace-only notes is a no-op.
                if (value == Notes)
                    return;

                snapshot.Notes = value;

                saveNotes = true;

                NotifyOfPropertyChange(() => Notes);
                NotifyOfPropertyChange(() => HasNotes);
                NotifyOfPropertyChange(() => TextForPreview);
                NotifyOfPropertyChange(() => HasTextForPreview);
                ScheduleAutoSave();

                // The event is logged only after more than a minute without edits. Every edit
                // moves the timestamp, so typing with pauses under a minute logs once.
                if (DateTime.Now - lastNotesChanged > TimeSpan.FromMinutes(1))
                    EventLogger.Log("UI.NotesChanged");

                lastNotesChanged = DateTime.Now;
            }
        }

        public bool HasNotes
        {
            get { return !string.IsNullOrWhiteSpace(Notes); }
        }

        [Browsable(false)]
        public string DocumentHtml
        {
            get
            {
                if (!HasDocumentHtml)
                    return null;

                // Unlike DocumentText, the HTML is returned whole, without truncation.
                using (var sr = new StreamReader(space.DataStore.OpenReadOnlyFileByHash(snapshot.DocumentContentHash)))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        [Browsable(false)]
        public string DocumentHtmlLocalUrl
        {
            get
            {
                if (!HasDocumentHtml)
                    return null;

                // Points at the stored content file itself, for views that load HTML from a local
                // URL.
                return new Uri("file:///" + space.DataStore.GetFilePath(snapshot.DocumentContentHash)).ToString();
            }
        }


        /// <summary>
        /// Picks a packaged 16-pixel icon by snapshot type. File explorer snapshots show a folder
        /// icon for a directory and the shell icon of an existing file, falling back to the generic
        /// icon otherwise.
        /// </summary>
        public ImageSource Icon
        {
            get
            {
                string basePath = "pack://application:,,,/Images/";

                switch (Model.Type)
                {
                    case SnapshotType.BrowserPage:
                        return new BitmapImage(new Uri(basePath + "application_browser_16.png"));
                    case SnapshotType.BrowserSearch:
                        return new BitmapImage(new Uri(basePath + "search_16.png"));
                    case SnapshotType.Email:
                        return new BitmapImage(new Uri(basePath + "mail_16.png"));
                    case SnapshotType.FileExplorer:
                        Uri uri = Model.PrimaryUri;
                        if (uri != null && uri.IsFile)
                        {
                            string path = uri.LocalPath;

                            try
                            {
                                if (Directory.Exists(path))
                                {
                                    return new BitmapImage(new Uri(basePath + "folder_16.png"));
                                }
                                // Any failure while probing or extracting the icon is swallowed
                                // and the generic icon is used.
                                if (File.Exists(path))
                                {
                                    // The bitmap source is a copy, so the extracted icon is released.
                                    using (var icon = System.Drawing.Icon.ExtractAssociatedIcon(path))
                                    {
                                        return
                                            Imaging.CreateBitmapSourceFromHIcon(
                                                icon.Handle,
                                                Int32Rect.Empty,
                                                BitmapSizeOptions.FromWidthAndHeight(16, 16));
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                        return new BitmapImage(new Uri(basePath + "app_color_16.png"));

                    default:
                        return new BitmapImage(new Uri(basePath + "app_color_16.png"));
                }
            }
        }

        public bool HasTopic
        {
            get { return Model.TopicId.HasValue; }
        }

        public bool IsRestorable
        {
            get { return snapshotRestorer.CanRestore(Model); }
        }

        public bool IsSavedCopyRestorable
        {
            get { return savedSnapshotRestorer.CanRestore(Model, space); }
        }

        /// <summary>
        /// The search highlight is view state only: it is neither flagged for saving nor does it
        /// schedule an auto-save.
        /// </summary>
        public string ContentSearchHighlight
        {
            get { return contentSearchHighlight; }
            set
            {
                if (value == contentSearchHighlight)
                    return;

                contentSearchHighlight = value;

                NotifyOfPropertyChange(() => ContentSearchHighlight);
                NotifyOfPropertyChange(() => HasContentSearchHighlight);
            }
        }


        /// <summary>
        /// Builds the markup canvas once per lifetime of the weak reference, sized from
        /// ScreenshotImage and filled from the stored markup, so a screenshot must be loadable
        /// before calling this.
        /// </summary>
        public DrawingCanvas GetOverlayDrawingCanvas()
        {
            DrawingCanvas canvas;
            if (screenShotOverlayCanvas == null || !screenShotOverlayCanvas.TryGetTarget(out canvas))
            {
                canvas = new DrawingCanvas();
                canvas.ObjectColor = Colors.Red;
                canvas.LineWidth = 3;
                canvas.TextFontSize = 16;
                canvas.Background = System.Windows.Media.Brushes.Transparent;
                canvas.Width = ScreenshotImage.Width;
                canvas.Height = ScreenshotImage.Height;
                screenShotOverlayCanvas = new WeakReference<DrawingCanvas>(canvas);
                canvas.LoadFromString(ScreenshotMarkup);
            }
            return canvas;
        }


        /// <summary>
        /// Markup is written back only when the canvas reports changes; the ScreenshotMarkup setter
        /// then flags the save, drops the thumbnail and schedules auto-save.
        /// </summary>
        public void SaveScreenshotOverlay()
        {
            var drawingCanvas = GetOverlayDrawingCanvas();
            if (drawingCanvas.IsDirty)
            {
                ScreenshotMarkup = drawingCanvas.SaveToString();
            }
        }

        /// <summary>
        /// Draws the screenshot at its pixel size, then the markup scaled by screen DPI / 96, and
        /// renders both into a 96-DPI bitmap of the screenshot's pixel size.
        /// </summary>
        public BitmapSource GetScreenshotWithOverlaySource()
        {
            var baseRect = new Rect(0, 0, ScreenshotImage.PixelWidth, ScreenshotImage.PixelHeight);
            var drawingCanvas = GetOverlayDrawingCanvas();

            double zoomX, zoomY;
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                // At 144 DPI both factors are 1.5, mapping canvas units onto screenshot pixels.
                zoomX = g.DpiX/96;
                zoomY = g.DpiY/96;
            }

            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawImage(ScreenshotImage, baseRect);
                dc.PushTransform(new ScaleTransform(zoomX, zoomY));
                drawingCanvas.Draw(dc);
            }

            var bitmap = new RenderTargetBitmap((int) baseRect.Width, (int) baseRect.Height, 96, 96, PixelFormats.Default);
            bitmap.Render(visual);

            // The crop rectangle is in canvas units, so it is scaled by the same factors and
            // clipped to the bitmap; e.g. (10,20,100,50) at 1.5 becomes (15,30,150,75).
            if (drawingCanvas.IsCropEnabled)
            {
                var rect = drawingCanvas.CropRectangle;
                var intersectRect = new Rect((int)(rect.X * zoomX), (int)(rect.Y * zoomY), (int)(rect.Width * zoomX), (int)(rect.Height * zoomY));
                intersectRect.Intersect(new Rect(0,0,bitmap.PixelWidth, bitmap.PixelHeight));
                var intRect = new Int32Rect((int)intersectRect.X, (int)intersectRect.Y, (int)intersectRect.Width, (int)intersectRect.Height);
                return new CroppedBitmap(bitmap, intRect);
            }
            
            return bitmap;
        }

        /// <summary>
        /// Returns a new GDI+ bitmap that the caller owns and must dispose.
        /// </summary>
        public System.Drawing.Bitmap GetScreenshotWithOverlayBitmap()
        {
            return ConvertBitmap(GetScreenshotWithOverlaySource());
        }



        /// <summary>
        /// Scales to fit inside the box with the aspect ratio kept, enlarging small images too:
        /// 100x20 into 300x80 gives zooms 3 and 4, so 300x60. A zero width or height gives a zoom
        /// of 0 and an empty size.
        /// </summary>
        private static Size ExpandToBound(Size image, Size boundingBox)
        {
            double hZoom = 0;
            double vZoom = 0;
            if (image.Width != 0)
            {
                hZoom = (double) boundingBox.Width/image.Width;
            }
            if (image.Height != 0)
            {
                vZoom = (double) boundingBox.Height/image.Height;
            }

            double zoom = Math.Min(hZoom, vZoom);

            return new Size((int) (image.Width*zoom), (int) (image.Height*zoom));
        }

        /// <summary>
        /// Does nothing when the restorer reports it cannot restore this snapshot; a usage event is
        /// logged only after a restore call.
        /// </summary>
        public void RestoreContext()
        {
            if (!IsRestorable)
                return;

            snapshotRestorer.Restore(Model);
            EventLogger.Log("UI.RestoreContext", new {snapshotType = Model.Type});
        }

        /// <summary>
        /// Same pattern as RestoreContext, but goes through the saved-copy restorer with the space.
        /// </summary>
        public void RestoreSaved()
        {
            if (!IsSavedCopyRestorable)
                return;

            savedSnapshotRestorer.Restore(Model, space);
            EventLogger.Log("UI.RestoreSaved", new {snapshotType = Model.Type});
        }

        public void ShowInfoWindow()
        {
            uiManager.ShowSnapshotInfoWindow(this);
            EventLogger.Log("UI.ShowInfoWindow");
        }

        public override string ToString()
        {
            Contract.Ensures(Contract.Result<string>() != null);
            return Model.ToString();
        }

        /// <summary>
        /// Each insert action differs only in the ReferenceDisplayStyle carried by the event.
        /// </summary>
        public void InsertLinkAndHide()
        {
            RaiseInsertEvent(ReferenceDisplayStyle.Title);
        }

        public void InsertImageAndHide()
        {
            RaiseInsertEvent(ReferenceDisplayStyle.Screenshot);
        }

        public void InsertSelectionAndHide()
        {
            RaiseInsertEvent(ReferenceDisplayStyle.Selection);
        }

        public void InsertDefaultAndHide()
        {
            RaiseInsertEvent(ReferenceDisplayStyle.Default);
        }

        public void InsertAllAndHide()
        {
            RaiseInsertEvent(ReferenceDisplayStyle.All);
        }

        /// <summary>
        /// Copies the WPF pixels row by row into a locked GDI+ buffer; the copy size is the locked
        /// height times its stride.
        /// </summary>
        private Bitmap ConvertBitmap(BitmapSource source)
        {
            var bitmap = new Bitmap(source.PixelWidth, source.PixelHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            System.Drawing.Imaging.BitmapData data = bitmap.LockBits(
                new System.Drawing.Rectangle(System.Drawing.Point.Empty, bitmap.Size),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            source.CopyPixels(Int32Rect.Empty, data.Scan0, data.Height*data.Stride, data.Stride);
            bitmap.UnlockBits(data);
            return bitmap;
        }


        /// <summary>
        /// Runs on a pool thread. It first waits for any pending save so receivers see stored data,
        /// then publishes on the UI thread. Any failure is logged and the event is then not
        /// published.
        /// </summary>
        private void RaiseInsertEvent(ReferenceDisplayStyle style)
        {
            Task.Run(() =>
            {
                try
                {
                    EnsureSaved().Wait();
                    eventAggregator.PublishOnUIThreadAsync(new InsertSnapshotEvent(this, style));
                }
                catch (Exception exception)
                {
                    Log.Error(exception, "Failed to save the snapshot before inserting it");
                }
            });
        }

        /// <summary>
        /// At most one timer exists; edits while a save is pending neither add a timer nor restart
        /// it, and it fires 5 seconds after being enabled.
        /// </summary>
        public void ScheduleAutoSave()
        {
            if (autoSaveTimer != null)
                return;

            autoSaveTimer = new SmartDispatcherTimer();
            autoSaveTimer.Interval = TimeSpan.FromSeconds(5);
            autoSaveTimer.TickTask = AutoSaveTimerOnTick;
            autoSaveTimer.IsEnabled = true;
        }

        /// <summary>
        /// Tick handler; EnsureSaved cancels the timer before saving, so each scheduled save runs
        /// once.
        /// </summary>
        private async Task AutoSaveTimerOnTick()
        {
            await EnsureSaved();
        }

        /// <summary>
        /// Compares the wrapped snapshots; other is dereferenced, so it must not be null.
        /// </summary>
        protected bool Equals(SnapshotViewModel other)
        {
            return Equals(snapshot, other.snapshot);
        }

        /// <summary>
        /// With no pending timer there is nothing unsaved and nothing is written. Cancelling before
        /// saving stops the timer from firing again during the save.
        /// </summary>
        private async Task EnsureSaved()
        {
            if (autoSaveTimer != null)
            {
                CancelAutoSave();
                await Save();
            }
        }

        /// <summary>
        /// Reloads the snapshot by id in a new read-write context (First throws if it is missing),
        /// copies only the flagged fields, clears their flags and saves.
        /// </summary>
        public async Task Save()
        {
            Log.Debug("Saving {0}", snapshot);

            using (var db = space.GetReadWriteDataContext())
            {
                Snapshot dbSnapshot = db.SnapshotWithLocators.First(s => s.Id == snapshot.Id);
                if (saveNotes)
                {
                    dbSnapshot.Notes = snapshot.Notes;
                    saveNotes = false;
                }
                if (saveScreenshotMarkup)
                {
                    dbSnapshot.ScreenshotMarkup = snapshot.ScreenshotMarkup;
                    saveScreenshotMarkup = false;
                }
                if (saveSelectionText)
                {
                    dbSnapshot.SelectionText = snapshot.SelectionText;
                    saveSelectionText = false;
                }
                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Safe to call repeatedly; clearing the field lets ScheduleAutoSave create a new timer.
        /// </summary>
        public void CancelAutoSave()
        {
            if (autoSaveTimer == null)
                return;

            autoSaveTimer.IsEnabled = false;
            autoSaveTimer = null;
        }

        #region equality & GetHashCode

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // Exact runtime type match, so a derived view model never equals a base one.
            if (obj.GetType() != GetType())
                return false;
            return Equals((SnapshotViewModel) obj);
        }

        public override int GetHashCode()
        {
            // Hashes the snapshot so the result agrees with Equals.
            return snapshot != null ? snapshot.GetHashCode() : 0;
        }

        public static bool operator ==(SnapshotViewModel left, SnapshotViewModel right)
        {
            // The static object.Equals handles null on either side before calling the override.
            return Equals(left, right);
        }

        public static bool operator !=(SnapshotViewModel left, SnapshotViewModel right)
        {
            return !Equals(left, right);
        }

        #endregion
    }

    /// <summary>
    /// Message published to the event aggregator with the view model to insert and the display
    /// style requested.
    /// </summary>
    public class InsertSnapshotEvent
    {
        public InsertSnapshotEvent(SnapshotViewModel snapshotViewModel, ReferenceDisplayStyle style)
        {
            SnapshotViewModel = snapshotViewModel;
            Style = style;
        }

        public SnapshotViewModel SnapshotViewModel { get; private set; }

        public ReferenceDisplayStyle Style { get; private set; }
    }
}
