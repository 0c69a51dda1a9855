using Flashback.Entities.DataContext;

namespace Flashback.Application.EventProcessors
{
    /// <summary>
    /// Emits the links it infers between the documents the user watches.
    /// </summary>
    public interface ISnapshotRelationProvider : IObservableProvider<Link>
    {
    }
}
