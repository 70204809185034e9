using System.Collections.Generic;
using System.Linq;

namespace GateKeeper.Common
{
    /// <summary>
    /// A FixedSizeQueue read as a history: Push adds the newest item, dropping the oldest past the
    /// limit, and Peek(n) returns the first n items, oldest first, without removing them.
    /// </summary>
    public class FixedQueue<T> : FixedSizeQueue<T>
    {
        public FixedQueue(int limit) : base(limit)
        {
        }

        public void Push(T item)
        {
            Enqueue(item);
        }

        public List<T> Peek(int count)
        {
            return this.Take(count).ToList();
        }
    }
}
