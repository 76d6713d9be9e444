using System;

namespace PRIVIVAN.AlbeRix.Collections
{
    /// <summary>
    /// A first-in first-out buffer of fixed capacity. Put appends, Get takes from the front.
    /// When allowOverflow is true a Put past the capacity drops the oldest items to make room;
    /// otherwise it throws. Not thread safe: callers lock around it.
    /// </summary>
    public class CircularBuffer<T>
    {
        private readonly T[] _buffer;
        private readonly bool _allowOverflow;
        private int _head;
        private int _size;

        public CircularBuffer(int capacity, bool allowOverflow)
        {
            _buffer = new T[capacity];
            _allowOverflow = allowOverflow;
        }

        public int Capacity { get { return _buffer.Length; } }

        /// <summary>
        /// The number of items held.
        /// </summary>
        public int Size { get { return _size; } }

        public void Clear()
        {
            _head = 0;
            _size = 0;
        }

        public void Put(T[] src)
        {
            Put(src, 0, src.Length);
        }

        public void Put(T[] src, int offset, int count)
        {
            if (!_allowOverflow && _size + count > _buffer.Length)
                throw new InvalidOperationException("CircularBuffer overflow.");

            if (count > _buffer.Length)
            {
                // Only the newest items fit.
                offset += count - _buffer.Length;
                count = _buffer.Length;
            }

            int drop = _size + count - _buffer.Length;
            if (drop > 0)
            {
                _head = (_head + drop) % _buffer.Length;
                _size -= drop;
            }

            int tail = (_head + _size) % _buffer.Length;
            int first = Math.Min(count, _buffer.Length - tail);
            Array.Copy(src, offset, _buffer, tail, first);
            Array.Copy(src, offset + first, _buffer, 0, count - first);
            _size += count;
        }

        /// <summary>
        /// Moves up to count items from the front into dst at offset and returns how many it moved.
        /// </summary>
        public int Get(T[] dst, int offset, int count)
        {
            count = Math.Min(count, _size);
            int first = Math.Min(count, _buffer.Length - _head);
            Array.Copy(_buffer, _head, dst, offset, first);
            Array.Copy(_buffer, 0, dst, offset + first, count - first);
            _head = (_head + count) % _buffer.Length;
            _size -= count;
            return count;
        }
    }
}
