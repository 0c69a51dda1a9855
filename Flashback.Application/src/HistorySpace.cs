/*
 * Keeps history snapshots in a space whose data store merges its own file store with the stores of
 * every other non-history space the manager lists. Space manager events rebuild that merged store
 * when a space opens or is about to close. An old-snapshot deletion transform is placed ahead of
 * the inherited transforms.
 */
using System.Linq;
using System.IO;
using System.Reactive;
using Flashback.Application.Spaces;
using Flashback.Entities.DataContext;
using NLog;
using Lucene.Net.Index;
using Lucene.Net.Store;
using Lucene.Net.Documents;
using Lucene.Net.Search;
using Snapshot=Flashback.Entities.DataContext.Snapshot;
using Flashback.Contexts;
using Flashback.Common;
using Flashback.Application.SpaceDataContextTransforms;

namespace Flashback.Application
{
    public class HistorySpace:Space
    {
        readonly ISpaceManager spaceManager;
        private SpaceDataContext dataContext;

        FileDataStore primaryHistoryDataStore;

    
        public HistorySpace(string localPath, string indexPath, IConfigurationManager configurationManager, ISpaceManager spaceManager)
            : base(localPath, indexPath, configurationManager)
        {
            this.spaceManager = spaceManager;
            // History keeps about CaptureHistoryCount snapshots: at that count the oldest fifth goes.
            var count = configurationManager.GetOrCreateSettings<HistoryRecordingSettings>().CaptureHistoryCount;
            // For a count of 50 the transform gets 40 and 50; integer division makes a count of 7
            // give 5 and 7. It is placed first in the transform array.
            dataContextTransforms = new ISpaceDataContextTransform[] { new OldSnapshotDeletionTransform(count * 4 / 5, count) }.Concat(dataContextTransforms).ToArray();
        }

        public override void Initialize()
        {
            // These handlers replace DataStore whenever the manager opens a space or starts
            // closing one.
            spaceManager.SpaceOpened += SpaceManager_SpaceOpened;
            spaceManager.SpaceClosing += SpaceManager_SpaceClosing;
            base.Initialize();
            dataContext = GetReadOnlyDataContext();
            // Runs one query on the read-only context right after it is created; the result is
            // discarded.
            dataContext.Snapshots.Any();
        }


        private void SpaceManager_SpaceOpened(object sender, ValueEventArgs<ISpace> e)
        {
            CreateMultiSourceDataStore();
        }

        private void SpaceManager_SpaceClosing(object sender, ValueEventArgs<ISpace> e)
        {
            // The closing space is still listed until it is disposed, so it is left out here.
            CreateMultiSourceDataStore(e.Value);
        }

        protected override void CreateAndInitializeDataStore()
        {
            // The history's own snapshots live in a Data subfolder of LocalPath; this store is the
            // primary source of the merged store.
            primaryHistoryDataStore = new FileDataStore(Path.Combine(LocalPath, "Data"));
            primaryHistoryDataStore.Initialize();
            CreateMultiSourceDataStore();
        }

        void CreateMultiSourceDataStore(ISpace closingSpace = null)
        {
            // A new merged store replaces DataStore on each call. History spaces are excluded, and
            // so is the closing space when one is passed.
            DataStore = new MultiSourceFileDataStore(
                primaryHistoryDataStore,
                spaceManager.Spaces.Where(s => s.SpaceType != SpaceType.History && s != closingSpace).Select(s=>s.DataStore).ToArray());
        }
    }
}
