using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Flashback.Common
{
    /// <summary>
    /// A ring of fixed capacity. With overflow allowed the oldest item drops out when a new one
    /// is put into a full buffer; otherwise a full buffer refuses it.
    /// </summary>
    public class CircularBuffer<T> : IEnumerable<T>
    {
        private readonly Queue<T> items;

        private readonly int capacity;

        private readonly bool allowOverflow;

        public CircularBuffer(int capacity, bool allowOverflow)
        {
            this.capacity = capacity;
            this.allowOverflow = allowOverflow;
            this.items = new Queue<T>(capacity);
        }

        public void Put(T item)
        {
            if (this.items.Count == this.capacity)
            {
                if (!this.allowOverflow)
                {
                    throw new InvalidOperationException("The buffer is full");
                }

                this.items.Dequeue();
            }

            this.items.Enqueue(item);
        }

        /// <summary>A copy with the same capacity that holds only the items matching the predicate, in order.</summary>
        public CircularBuffer<T> CopyWhere(Func<T, bool> predicate)
        {
            var copy = new CircularBuffer<T>(this.capacity, this.allowOverflow);
            foreach (var item in this.items.Where(predicate))
            {
                copy.Put(item);
            }

            return copy;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
