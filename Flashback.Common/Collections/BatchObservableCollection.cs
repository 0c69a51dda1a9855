using System.Collections.ObjectModel;

namespace Flashback.Common
{
    /// <summary>
    /// The observable collection the view models bind lists to.
    /// </summary>
    public class BatchObservableCollection<T> : ObservableCollection<T>
    {
    }
}
