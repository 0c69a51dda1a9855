using System.IO;
using System.Linq;
using System.Threading;
using Flashback.Common;
using Flashback.Contexts.TextContent;
using Flashback.Entities.DataContext;
using ManagedWinapi.Windows;

namespace Flashback.Contexts.Applications.FileBrowsers
{
    /// <summary>
    /// A file browser window, whose title is the folder it shows. A file the user copied there
    /// (a double copy) is the captured document, kept with a copy of its content.
    /// </summary>
    public class FileBrowserAdapter : DesktopWindowAdapter
    {
        public FileBrowserAdapter(SystemWindow window)
            : base(window)
        {
        }

        public override bool InsertSnapshotAsFile => true;

        public override void CaptureDocument(SnapshotWithLinks snapshot, CaptureParameters parameters, IFileDataStore dataStore, CancellationToken ct)
        {
            var copied = parameters.UseExistingClipboardContent ? ClipboardText.GetFileDropList()?.Cast<string>().FirstOrDefault() : null;
            if (copied != null)
            {
                var folderLocators = snapshot.Locators.ToArray();
                snapshot.Locators.Clear();
                SetFile(snapshot, copied);
                foreach (var locator in folderLocators)
                {
                    snapshot.Locators.Add(new Locator(locator.UriText, 10));
                }
            }

            base.CaptureDocument(snapshot, new CaptureParameters { IsAutoRecorded = parameters.IsAutoRecorded }, dataStore, ct);
        }

        protected override bool DescribeDocument(SnapshotWithLinks snapshot)
        {
            var folder = this.Window.Title?.Trim();
            if (string.IsNullOrEmpty(folder) || !Path.IsPathRooted(folder) || !Directory.Exists(folder))
            {
                return false;
            }

            SetFile(snapshot, folder);
            return true;
        }
    }
}
