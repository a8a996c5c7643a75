// Stand-in for Agilent.Common.MemoryManager, an outside library that can't be had here: a small
// working replacement with only the members this library calls.
using System;

namespace Agilent.Common.MemoryManager
{
    /// <summary>
    /// A view of part of an array.
    /// </summary>
    public class ArraySegmentEx<T>
    {
        private T[] m_array;
        private int m_offset;
        private int m_count;

        /// <summary>
        /// A view of a whole array.
        /// </summary>
        public ArraySegmentEx(T[] array) : this(array, 0, array.Length)
        {
        }

        /// <summary>
        /// A view of count elements of an array, from offset.
        /// </summary>
        public ArraySegmentEx(T[] array, int offset, int count)
        {
            m_array = array;
            m_offset = offset;
            m_count = count;
        }

        /// <summary>
        /// The number of elements in the view.
        /// </summary>
        public int Count { get { return m_count; } }

        /// <summary>
        /// The number of elements in the view.
        /// </summary>
        public int Length { get { return m_count; } }

        /// <summary>
        /// The element at index, counted from the start of the view.
        /// </summary>
        public T this[int index]
        {
            get { return m_array[m_offset + index]; }
            set { m_array[m_offset + index] = value; }
        }

        /// <summary>
        /// Where the view starts in the underlying array.
        /// </summary>
        public int InnerLowerBound { get { return m_offset; } }

        /// <summary>
        /// The underlying array.
        /// </summary>
        public T[] InnerArray()
        {
            return m_array;
        }
    }

    /// <summary>
    /// Hands out working buffers.
    /// </summary>
    public static class MemoryManager
    {
        /// <summary>
        /// A zeroed segment of count doubles.
        /// </summary>
        public static ArraySegmentEx<double> GetSegmentDouble(int count)
        {
            return new ArraySegmentEx<double>(new double[count]);
        }

        /// <summary>
        /// Clears a segment once the caller is done with it.
        /// </summary>
        public static void ClearSegment(ArraySegmentEx<double> segment)
        {
            Array.Clear(segment.InnerArray(), segment.InnerLowerBound, segment.Count);
        }
    }
}
