using System;

namespace PRIVIVAN.AlbeRix.Base
{
    /// <summary>
    /// Timeout constants.
    /// </summary>
    public class AlbeRixTimeout
    {
        /// <summary>
        /// Infinite timeout.
        /// </summary>
        public const Int32 INFINITE = -1;
    }
}
