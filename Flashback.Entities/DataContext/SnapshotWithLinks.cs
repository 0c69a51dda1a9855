namespace Flashback.Entities.DataContext
{
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// A snapshot as captured, with the links found in the document. Not mapped: it cannot be
    /// added to a context; save <see cref="Snapshot.CloneWithoutTopic"/> and the links instead.
    /// </summary>
    [NotMapped]
    public class SnapshotWithLinks : Snapshot
    {
        public SnapshotWithLinks()
        {
            this.Links = new List<Link>();
        }

        /// <summary>
        /// Outgoing links; may be null.
        /// </summary>
        public ICollection<Link> Links { get; set; }
    }
}
