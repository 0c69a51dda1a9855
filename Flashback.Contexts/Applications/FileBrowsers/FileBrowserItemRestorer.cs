using System;
using System.IO;
using Flashback.Entities.DataContext;

namespace Flashback.Contexts.Applications.FileBrowsers
{
    /// <summary>
    /// Reopens a local file or folder.
    /// </summary>
    public class FileBrowserItemRestorer : ISnapshotRestorer
    {
        public bool CanRestore(Snapshot snapshot)
        {
            var uri = snapshot.PrimaryUri;
            return uri != null && uri.IsAbsoluteUri && uri.IsFile;
        }

        public void Restore(Snapshot snapshot)
        {
            // Variable-relative locators (file:///%USERPROFILE%/...) open on this machine's folders.
            var path = Environment.ExpandEnvironmentVariables(snapshot.PrimaryUri.LocalPath);
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                throw new FileNotFoundException("The file is no longer there", path);
            }

            Shell.Open(path);
        }
    }
}
