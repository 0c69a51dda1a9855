namespace Flashback.Entities.DataContext
{
    using System;
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// Records that the entity with <see cref="ItemId"/> was deleted, and when.
    /// </summary>
    public class Tombstone
    {
        [Key]
        public Guid ItemId { get; set; }

        public ChangeInfo DeletionInfo { get; set; }
    }
}
