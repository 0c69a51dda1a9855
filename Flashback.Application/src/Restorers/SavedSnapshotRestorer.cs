/*
 * Restores a snapshot from its stored document content: the content hash selects a file path in
 * the space's data store, and that file is handed to LocalFileRestoreUtils.
 */
using System.IO;
using Flashback.Contexts.Applications;
using Flashback.Entities.DataContext;
using NLog;

namespace Flashback.Application.Restorers
{
    public class SavedSnapshotRestorer : ISavedSnapshotRestorer
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public bool CanRestore(Snapshot snapshot, ISpace space)
        {
            // Only the presence of the hash is checked; whether the data store actually has the
            // file is found out in Restore.
            return snapshot.DocumentContentHash != null;
        }

        public void Restore(Snapshot snapshot, ISpace space)
        {
            Log.Debug("Restoring saved snapshot: {0}", snapshot);
            var filePath = space.DataStore.GetFilePath(snapshot.DocumentContentHash);
            if (filePath == null)
                throw new FileNotFoundException("File not found");

            LocalFileRestoreUtils.RestoreWithSafetyChecks(filePath);
        }
    }
}
