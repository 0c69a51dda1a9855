using System;
using System.Linq;
using Flashback.Common;
using Xunit;

namespace Flashback.Tests.Common
{
    public class CollectionTests
    {
        [Fact]
        public void LookupsGroupValuesAndDropEmptyKeys()
        {
            var lookup = new EditableLookup<string, int>();
            var unique = new EditableLookupWithUniqueValues<string, int>();
            foreach (var value in new[] { 1, 1, 2 })
            {
                lookup.Add("a", value);
                unique.Add("a", value);
            }

            Assert.Equal(new[] { 1, 1, 2 }, lookup["a"]);
            Assert.Equal(new[] { 1, 2 }, unique["a"].OrderBy(v => v));
            Assert.Empty(lookup["unknown"]);
            Assert.Equal(new[] { 1, 1, 2 }, lookup.SelectMany(g => g));

            Assert.True(unique.Remove("a", 1));
            Assert.False(unique.Remove("a", 1));
            unique.Remove("a", 2);
            Assert.Empty(unique);
            lookup.Remove("a", 1);
            Assert.True(lookup.Contains("a"));
            Assert.Equal(new[] { 1, 2 }, lookup["a"]);
        }

        [Fact]
        public void CircularBufferDropsOldestAndCopiesWithSameCapacity()
        {
            var buffer = new CircularBuffer<int>(3, true);
            for (var i = 1; i <= 5; i++)
            {
                buffer.Put(i);
            }

            Assert.Equal(new[] { 3, 4, 5 }, buffer);

            var copy = buffer.CopyWhere(i => i != 4);
            Assert.Equal(new[] { 3, 5 }, copy);
            copy.Put(6);
            copy.Put(7);
            Assert.Equal(new[] { 5, 6, 7 }, copy);
            Assert.Equal(new[] { 3, 4, 5 }, buffer);

            var strict = new CircularBuffer<int>(1, false);
            strict.Put(1);
            Assert.Throws<InvalidOperationException>(() => strict.Put(2));
        }

        [Fact]
        public void DistinctKeepsTheFirstItemOfEachKey()
        {
            var items = new[] { Tuple.Create("a", 1), Tuple.Create("b", 2), Tuple.Create("a", 3) };
            var distinct = items.Distinct(t => t.Item1);

            Assert.Equal(new[] { 1, 2 }, distinct.Select(t => t.Item2));
            Assert.Equal(2, distinct.Count());
        }
    }
}
