using System;
using Flashback.Entities.DataContext;

namespace Flashback.Contexts.Applications.EMail
{
    /// <summary>
    /// Reopens an e-mail: the client it was read in is started, to show the message with that
    /// subject.
    /// </summary>
    public class EmailItemRestorer : ISnapshotRestorer
    {
        public bool CanRestore(Snapshot snapshot)
        {
            var uri = snapshot.PrimaryUri;
            return uri != null && uri.IsAbsoluteUri && uri.Scheme == EmailClientAdapter.Scheme;
        }

        public void Restore(Snapshot snapshot)
        {
            Shell.Open(Uri.UnescapeDataString(snapshot.PrimaryUri.Host));
        }
    }
}
