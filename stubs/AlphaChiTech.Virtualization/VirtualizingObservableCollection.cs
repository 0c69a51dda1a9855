// Replacement of the unserved AlphaChiTech.Virtualization library: called members only, real work. A list for WPF items
// controls (IList, INotifyCollectionChanged) whose items come from a page provider on demand: it asks the provider for the
// count, and for a page of items only when an index of that page is first read. Everything runs on the calling (UI)
// thread, pages are kept until ResetAsync, and the library's reclaimer and expiry comparer are not supported (pass null).
namespace AlphaChiTech.Virtualization
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Threading.Tasks;

    /// <summary>The items of one page, as a provider returns them.</summary>
    public class PagedSourceItemsPacket<T>
    {
        public IEnumerable<T> Items { get; set; }
    }

    /// <summary>Where a VirtualizingObservableCollection gets its items.</summary>
    public interface IPagedSourceProvider<T>
    {
        /// <summary>How many items the source has now.</summary>
        int Count { get; }

        /// <summary>
        /// The items from index <paramref name="pageoffset"/> on, at most <paramref name="count"/> (the page size); fewer at the
        /// end of the source. <paramref name="usePlaceholder"/> is always false here.
        /// </summary>
        PagedSourceItemsPacket<T> GetItemsAt(int pageoffset, int count, bool usePlaceholder);

        /// <summary>The index of the item in the source, or -1 (asked for items of pages not loaded yet).</summary>
        int IndexOf(T item);
    }

    public class VirtualizingObservableCollection<T> : IList, IEnumerable<T>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        private readonly IPagedSourceProvider<T> provider;

        private readonly int pageSize;

        // One slot per index; a slot is filled when its page is loaded.
        private List<T> items;

        private List<bool> loaded;

        private int version;

        /// <param name="provider">The page provider.</param>
        /// <param name="reclaimer">Not supported: must be null.</param>
        /// <param name="expiryComparer">Not supported: must be null.</param>
        /// <param name="pageSize">How many items one page has.</param>
        public VirtualizingObservableCollection(
            IPagedSourceProvider<T> provider,
            object reclaimer = null,
            object expiryComparer = null,
            int pageSize = 100)
        {
            if (reclaimer != null || expiryComparer != null)
            {
                throw new NotSupportedException("Page reclaimers and expiry comparers are not supported; pass null.");
            }

            if (pageSize < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(pageSize));
            }

            this.provider = provider ?? throw new ArgumentNullException(nameof(provider));
            this.pageSize = pageSize;
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The count the provider gave (read on first use and at each reset), less the items removed since.</summary>
        public int Count
        {
            get
            {
                EnsureCounted();
                return items.Count;
            }
        }

        /// <summary>The item at the index; reading it loads its page when that is not loaded yet.</summary>
        public T this[int index]
        {
            get
            {
                EnsureCounted();
                if (index < 0 || index >= items.Count)
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }

                if (!loaded[index])
                {
                    LoadPage(index / pageSize);
                }

                return items[index];
            }
        }

        bool IList.IsFixedSize => false;

        bool IList.IsReadOnly => false;

        bool ICollection.IsSynchronized => false;

        object ICollection.SyncRoot => this;

        object IList.this[int index]
        {
            get => this[index];
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Drops every loaded page and reads the count from the provider again, and says Reset to the
        /// bound controls. It runs at once on the calling thread; the task is complete when it returns.
        /// </summary>
        public Task ResetAsync()
        {
            var count = provider.Count;
            items = new List<T>(new T[count]);
            loaded = new List<bool>(new bool[count]);
            version++;
            OnPropertyChanged(nameof(Count));
            OnPropertyChanged("Item[]");
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            return Task.CompletedTask;
        }

        /// <summary>
        /// The index of the item: among the loaded pages, else the provider's answer (-1 when it is not there). An index
        /// from the provider is taken as it is, so removals not yet made in the source shift it.
        /// </summary>
        public int IndexOf(T item)
        {
            EnsureCounted();
            var comparer = EqualityComparer<T>.Default;
            for (var i = 0; i < items.Count; i++)
            {
                if (loaded[i] && comparer.Equals(items[i], item))
                {
                    return i;
                }
            }

            var index = provider.IndexOf(item);
            return index >= 0 && index < items.Count ? index : -1;
        }

        public bool Contains(T item) => IndexOf(item) >= 0;

        /// <summary>
        /// Takes the item out of this list (not out of the source: a later page read or reset asks the source again) and
        /// says Remove. False when it is not there.
        /// </summary>
        public bool Remove(T item)
        {
            var index = IndexOf(item);
            if (index < 0)
            {
                return false;
            }

            RemoveAt(index);
            return true;
        }

        public void RemoveAt(int index)
        {
            var item = this[index];
            items.RemoveAt(index);
            loaded.RemoveAt(index);
            version++;
            OnPropertyChanged(nameof(Count));
            OnPropertyChanged("Item[]");
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index));
        }

        /// <summary>Reads every item, loading the pages in turn.</summary>
        public IEnumerator<T> GetEnumerator()
        {
            var startVersion = version;
            for (var i = 0; i < Count; i++)
            {
                var item = this[i];
                if (version != startVersion)
                {
                    throw new InvalidOperationException("The collection was changed while it was enumerated.");
                }

                yield return item;
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        int IList.Add(object value) => throw new NotSupportedException();

        void IList.Clear() => throw new NotSupportedException();

        bool IList.Contains(object value) => value is T item && Contains(item);

        int IList.IndexOf(object value) => value is T item ? IndexOf(item) : -1;

        void IList.Insert(int index, object value) => throw new NotSupportedException();

        void IList.Remove(object value)
        {
            if (value is T item)
            {
                Remove(item);
            }
        }

        void ICollection.CopyTo(Array array, int index)
        {
            foreach (var item in this)
            {
                array.SetValue(item, index++);
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void EnsureCounted()
        {
            if (items == null)
            {
                var count = provider.Count;
                items = new List<T>(new T[count]);
                loaded = new List<bool>(new bool[count]);
            }
        }

        private void LoadPage(int page)
        {
            var index = page * pageSize;
            var packet = provider.GetItemsAt(index, pageSize, false);
            if (packet?.Items == null)
            {
                return;
            }

            // A source that has fewer items than counted leaves the rest unloaded (they read as default); one that has more
            // gives only what fits.
            foreach (var item in packet.Items)
            {
                if (index >= items.Count || index >= (page + 1) * pageSize)
                {
                    break;
                }

                if (!loaded[index])
                {
                    items[index] = item;
                    loaded[index] = true;
                }

                index++;
            }
        }
    }
}
