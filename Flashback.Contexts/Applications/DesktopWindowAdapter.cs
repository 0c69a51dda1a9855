using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Flashback.Common;
using Flashback.Contexts.LinkDetectors;
using Flashback.Contexts.TextContent;
using Flashback.Entities.DataContext;
using ManagedWinapi.Windows;

namespace Flashback.Contexts.Applications
{
    /// <summary>
    /// The adapter of any window without an adapter of its own. A window whose title names a file
    /// (as editors show it) shows that file; any other window is a passing document, known by its
    /// application and title.
    /// </summary>
    public class DesktopWindowAdapter : IDesktopWindowAdapter
    {
        public DesktopWindowAdapter(SystemWindow window)
        {
            this.Window = window;
        }

        public SystemWindow Window { get; }

        public virtual bool InsertSnapshotAsFile => false;

        public Rect GetWindowBounds()
        {
            var bounds = this.Window.Rectangle;
            return new Rect(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
        }

        public virtual void RestoreScroll(WindowScroll windowScroll)
        {
            throw new NotSupportedException("The window of " + this.Window.Process.ProcessName + " cannot be scrolled");
        }

        public SnapshotWithLinks GetQuickSnapshot()
        {
            var snapshot = new SnapshotWithLinks
                {
                    Title = this.Window.Title,
                    ApplicationInfo = new ApplicationInfo { ExeName = this.Window.Process.ProcessName, Version = GetVersion(this.Window.Process) }
                };
            return this.DescribeDocument(snapshot) ? snapshot : null;
        }

        public virtual void CaptureDocument(SnapshotWithLinks snapshot, CaptureParameters parameters, IFileDataStore dataStore, CancellationToken ct)
        {
            if (parameters.UseExistingClipboardContent)
            {
                snapshot.SelectionText = ClipboardText.GetText();
                AddLinks(snapshot, TextLinkDetector.GetLinks(snapshot.SelectionText));
            }

            var uri = snapshot.PrimaryUri;
            if (uri.IsFile && File.Exists(uri.LocalPath))
            {
                snapshot.DocumentContentHash = ContentFiles.SaveFile(uri.LocalPath, dataStore, ct);
                snapshot.DocumentContentExtension = PathUtils.GetExtensionWithoutDot(uri.LocalPath);
            }
        }

        /// <summary>Sets the locators and the type of the document the window shows; false when it shows none.</summary>
        protected virtual bool DescribeDocument(SnapshotWithLinks snapshot)
        {
            if (string.IsNullOrWhiteSpace(this.Window.Title))
            {
                return false;
            }

            var path = this.Window.Title.Split(new[] { " - " }, StringSplitOptions.None).Select(p => p.Trim()).FirstOrDefault(p => Path.IsPathRooted(p) && (File.Exists(p) || Directory.Exists(p)));
            if (path != null)
            {
                SetFile(snapshot, path);
            }
            else
            {
                snapshot.Type = SnapshotType.Temp;
                snapshot.Locators.Add(new Locator("app://" + Uri.EscapeDataString(this.Window.Process.ProcessName.ToLowerInvariant()) + "/" + Uri.EscapeDataString(this.Window.Title), 0));
            }

            return true;
        }

        protected static void SetFile(SnapshotWithLinks snapshot, string path)
        {
            snapshot.Type = SnapshotType.FileExplorer;
            var name = Path.GetFileName(path.TrimEnd('\\', '/'));
            snapshot.Title = name.Length > 0 ? name : path;
            snapshot.Locators.Add(new Locator(new Uri(path).AbsoluteUri, 0));
        }

        protected static void AddLinks(SnapshotWithLinks snapshot, IEnumerable<string> targets)
        {
            foreach (var target in targets)
            {
                snapshot.Links.Add(new Link(snapshot.PrimaryUriString, target, false));
            }
        }

        private static string GetVersion(System.Diagnostics.Process process)
        {
            try
            {
                return process.MainModule?.FileVersionInfo.FileVersion;
            }
            catch (Exception)
            {
                // The modules of another user's or an elevated process cannot be read.
                return null;
            }
        }
    }
}
