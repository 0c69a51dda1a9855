/*
 * Immutable result holders: ActiveSnapshotInfo carries a snapshot, the spaces that hold it, a
 * search string and whether that search matched, and SpaceMention pairs one space id with the
 * snapshot found in that space. Every property is set only through the constructors.
 */
using System;
using Flashback.Entities.DataContext;

namespace Flashback.Application
{
    public class ActiveSnapshotInfo
    {
        public ActiveSnapshotInfo(Snapshot activeSnapshot, SpaceMention[] spacePresence, string searchString, bool hasSearchResults)
        {
            this.ActiveSnapshot = activeSnapshot;
            this.SpacePresence = spacePresence;
            this.SearchString = searchString;
            this.HasSearchResults = hasSearchResults;
        }

        public Snapshot ActiveSnapshot { get; private set; }

        public SpaceMention[] SpacePresence { get; private set; }

        public string SearchString { get; private set; }

        public bool HasSearchResults { get; private set; }
    }

    public class SpaceMention
    {
        public SpaceMention(Guid spaceId, Snapshot snapshot)
        {
            this.SpaceId = spaceId;
            this.Snapshot = snapshot;
        }

        public Guid SpaceId { get; private set; }

        public Snapshot Snapshot { get; private set; }
    }
}
