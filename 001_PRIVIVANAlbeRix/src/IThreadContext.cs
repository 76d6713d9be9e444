/*
 * Runs an action on a given context, either waiting for it with Invoke or without waiting with
 * BeginInvoke.
 */
using System;

namespace PRIVIVAN.AlbeRix {
    public interface IThreadContext {
        bool IsSynchronized { get; }

        void Invoke( Action action );
        void BeginInvoke( Action action );
    }
}
