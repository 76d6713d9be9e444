namespace PRIVIVAN.AlbeRix.Collections
{
    public static class ArraySegmentW<T>
    {
        /// <summary>
        /// An array of no elements, shared.
        /// </summary>
        public static readonly T[] Empty = new T[0];
    }
}
