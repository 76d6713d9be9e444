/*
 * Event data for a change of endpoint state: the state before and after and, optionally, the error
 * behind the change, all fixed at construction.
 */
using System;

namespace PRIVIVAN.AlbeRix.EndPoints
{
    public class EndPointStateChangedArgs : EventArgs
    {
        public EndPointState OldState { get; private set; }

        public EndPointState NewState { get; private set; }

        /// <summary>
        /// The error that caused the change, if any.
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        /// Used for a change with no error behind it; Exception stays null.
        /// </summary>
        public EndPointStateChangedArgs(EndPointState oldState, EndPointState newState)
            : this(oldState, newState, null)
        {
        }

        public EndPointStateChangedArgs(EndPointState oldState, EndPointState newState, Exception exception)
        {
            OldState = oldState;
            NewState = newState;
            Exception = exception;
        }
    }
}
