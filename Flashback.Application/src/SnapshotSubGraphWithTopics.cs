/*
 * Plain holders for a set of snapshots and the links between them, optionally with topics.
 */
using Flashback.Entities.DataContext;

namespace Flashback.Application
{
    public class SnapshotSubGraph
    {
        public Snapshot[] Snapshots { get; set; }
        public Link[] Links { get; set; }
    }

    public class SnapshotSubGraphWithTopics : SnapshotSubGraph
    {
        public Topic[] Topics { get; set; }
    }
}
