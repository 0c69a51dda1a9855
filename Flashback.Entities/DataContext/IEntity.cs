namespace Flashback.Entities.DataContext
{
    using System;

    /// <summary>
    /// An entity with its own Guid identity; deleting one records a <see cref="Tombstone"/> with
    /// this Id.
    /// </summary>
    public interface IEntity
    {
        Guid Id { get; }
    }
}
