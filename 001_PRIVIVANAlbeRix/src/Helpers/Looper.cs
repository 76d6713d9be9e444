using System;
using System.Threading;

namespace PRIVIVAN.AlbeRix.Helpers
{
    /// <summary>
    /// Retries an action up to a number of times until it returns true.
    /// </summary>
    public static class Looper
    {
        /// <summary>
        /// Calls action up to count times, waiting delay ms between tries, until it returns true.
        /// An exception ends a try; the exception of the last try is rethrown. Returns false when
        /// no try returned true.
        /// </summary>
        public static bool Loop(int count, Func<bool> action, int delay)
        {
            return Loop<object>(count, null, s => action(), delay);
        }

        public static bool Loop<TState>(int count, TState state, Func<TState, bool> action, int delay)
        {
            for (int i = 1; i <= count; i++)
            {
                try
                {
                    if (action(state))
                        return true;
                }
                catch (Exception)
                {
                    if (i >= count)
                        throw;
                }

                if (i < count && delay > 0)
                    Thread.Sleep(delay);
            }

            return false;
        }
    }
}
