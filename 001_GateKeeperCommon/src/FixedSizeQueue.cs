/*
 * Keeps at most Limit items, discarding the oldest when an Enqueue pushes past the limit. Items
 * live in a ConcurrentQueue, while a separate interlocked counter supplies Count, and enumeration
 * walks the queue's snapshot.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace GateKeeper.Common
{
    public class FixedSizeQueue<T> : IReadOnlyCollection<T>
    {
        private int _count;
        private ConcurrentQueue<T> _queue = new ConcurrentQueue<T>();

        public int Limit { get; private set; }

        public FixedSizeQueue(int limit)
        {
            Limit = limit;
        }

        public void Enqueue(T obj)
        {
            _queue.Enqueue(obj);
            Interlocked.Increment(ref _count);

            int current;
            int trimmed;
            // Clamps the counter to Limit with compare-and-swap, retrying if another thread
            // changed it in between; current keeps how far over it was. Example: with Limit 10, a
            // count of 11 becomes 10 and one item is dequeued below.
            do
            {
                current = _count;
                trimmed = Math.Min(current, Limit);
            } while (current != Interlocked.CompareExchange(ref _count, trimmed, current));

            T discarded;
            while (current > trimmed && _queue.TryDequeue(out discarded))
            {
                current--;
            }
        }

        public int Count
        {
            get
            {
                return _count;
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _queue.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _queue.GetEnumerator();
        }
    }
}
