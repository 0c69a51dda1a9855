using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Flashback.Common
{
    /// <summary>
    /// A lookup that can be changed: keys map to groups of values; an unknown key gives an empty
    /// group and a group that becomes empty is dropped.
    /// </summary>
    public abstract class EditableLookupBase<TKey, TValue, TGroup> : IEnumerable<IGrouping<TKey, TValue>>
        where TGroup : ICollection<TValue>, new()
    {
        private readonly Dictionary<TKey, TGroup> groups = new Dictionary<TKey, TGroup>();

        public IEnumerable<TValue> this[TKey key] => this.groups.TryGetValue(key, out var group) ? group : Enumerable.Empty<TValue>();

        public void Add(TKey key, TValue value)
        {
            if (!this.groups.TryGetValue(key, out var group))
            {
                this.groups[key] = group = new TGroup();
            }

            group.Add(value);
        }

        public bool Remove(TKey key, TValue value)
        {
            if (!this.groups.TryGetValue(key, out var group) || !group.Remove(value))
            {
                return false;
            }

            if (group.Count == 0)
            {
                this.groups.Remove(key);
            }

            return true;
        }

        public bool Contains(TKey key)
        {
            return this.groups.ContainsKey(key);
        }

        public IEnumerator<IGrouping<TKey, TValue>> GetEnumerator()
        {
            return this.groups.SelectMany(g => g.Value, (g, v) => new { g.Key, Value = v }).GroupBy(p => p.Key, p => p.Value).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    /// <summary>A key may hold the same value more than once.</summary>
    public class EditableLookup<TKey, TValue> : EditableLookupBase<TKey, TValue, List<TValue>>
    {
    }

    /// <summary>A key holds each value at most once.</summary>
    public class EditableLookupWithUniqueValues<TKey, TValue> : EditableLookupBase<TKey, TValue, HashSet<TValue>>
    {
    }
}
