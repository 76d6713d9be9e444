using System;
using System.Threading;

namespace PRIVIVAN.AlbeRix.Base
{
    /// <summary>
    /// Provides a wait object for splitting an operation into two parts.
    /// </summary>
    public class Waitable<T>
    {
        #region Constants

        /// <summary>
        /// Defines the results of a Waitable task
        /// </summary>
        public enum WaitableResult
        {
            Incomplete = 0,
            Complete = 1,
            Failed = 2
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="signal">The signal that notifies that an operation has completed.</param>
        /// <param name="cancel">The cancel that notifies that an operation has been cancelled.</param>
        public Waitable(WaitableSignal<T> signal, WaitableSignal<T> cancel)
        {
            Result = WaitableResult.Incomplete;
            _signal = signal;
            _cancel = cancel;
        }

        #endregion

        #region Properties

        public WaitableResult Result { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Waits for the completion of the operation.
        /// </summary>
        /// <param name="timeout">The time in milliseconds to wait before timing out.</param>
        /// <param name="callback">The callback fired when the signal has completed.</param>
        public void Wait(int timeout, Action<Waitable<T>, T> callback)
        {
            ThreadPool.QueueUserWorkItem(delegate(object s)
            {
                T results = default(T);

                if (_signal.Signal.WaitOne(timeout))
                    results = _signal.Result;

                callback(this, results);
            });
        }

        /// <summary>
        /// Waits for the completion of the operation and returns its result.
        /// </summary>
        /// <param name="timeout">The time in milliseconds to wait before timing out.</param>
        public T Wait(int timeout)
        {
            T results = default(T);

            if (_signal.Signal.WaitOne(timeout))
                results = _signal.Result;
            else throw new TimeoutException();

            return results;
        }

        public void Cancel()
        {
        }

        #endregion

        #region Private/Protected Methods

        private WaitableSignal<T> _signal;
        private WaitableSignal<T> _cancel;

        #endregion
    }

    /// <summary>
    /// Contains a signal and results. Used in conjunction with the Waitable class.
    /// </summary>
    public class WaitableSignal<T>
    {
        #region Constructors

        public WaitableSignal(T results)
        {
            Result = results;
            Signal = new AutoResetEvent(false);
        }

        #endregion

        #region Properties

        public T Result { get; set; }
        public AutoResetEvent Signal { get; }

        #endregion
    }
}
