using System;
using System.Threading;

namespace PRIVIVAN.AlbeRix.Base
{
    /// <summary>
    /// A re-entrant lock taken with Acquire and released by disposing the handle it returns, so
    /// it is held for the extent of a using block. The thread that holds it may take it again.
    /// </summary>
    public class Lock
    {
        private readonly object _sync = new object();

        public LockHandle Acquire()
        {
            Monitor.Enter(_sync);
            return new LockHandle(this);
        }

        private void Release()
        {
            Monitor.Exit(_sync);
        }

        /// <summary>
        /// Releases the lock once, on the first Dispose.
        /// </summary>
        public class LockHandle : IDisposable
        {
            private Lock _owner;

            internal LockHandle(Lock owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                var owner = Interlocked.Exchange(ref _owner, null);
                if (owner != null)
                    owner.Release();
            }
        }
    }
}
