using System.Collections;
using System.Collections.Generic;

namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// A queue of at most the given number of items; enqueuing beyond it drops the oldest.
    /// </summary>
    public class FixedSizeQueue<T> : IEnumerable<T>
    {
        private readonly Queue<T> _queue = new Queue<T>();
        private readonly int _size;

        public FixedSizeQueue(int size)
        {
            _size = size;
        }

        public int Count
        {
            get { return _queue.Count; }
        }

        public void Enqueue(T item)
        {
            _queue.Enqueue(item);
            while (_queue.Count > _size)
            {
                _queue.Dequeue();
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _queue.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
