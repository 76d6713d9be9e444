using System;

using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.AlbeRix.Logging;

namespace PRIVIVAN.AlbeRix.Base
{
    /// <summary>
    /// Provides methods for handling exceptions and errors.
    /// </summary>
    public static class Error
    {
        #region Delegates

        /// <summary>
        /// The delegate for OnErrorShutdown events.
        /// </summary>
        /// <param name="type">The type of shutdown.</param>
        /// <param name="e">The optional exception associated with this error.</param>
        public delegate void ErrorShutdownDelegate(ShutdownType type, System.Exception e);

        #endregion

        #region Constants

        /// <summary>
        /// Defines the handling of a fatal exception.
        /// </summary>
        public enum ShutdownType
        {
            Fatal = 0,
            Standard = 1
        }

        #endregion

        #region Events

        /// <summary>
        /// Called when the system shuts down due to an error.
        /// </summary>
        public static ErrorShutdownDelegate ShuttingDown;

        #endregion

        #region Public Static Methods

        /// <summary>
        /// Fatal error handler. Use this method for errors that must result in the immediate shutdown of the entire process.
        /// </summary>
        /// <param name="message">The message used to describe this error.</param>
        /// <param name="e">The optional exception associated with the error.</param>
        /// <param name="createWERCrashDump">Define if a crash dump should be sent to Microsoft.</param>
        /// <param name="notify">Defines if the system should notify that an error has occured.</param>
        public static void Fatal(string message, Exception e, bool createWERCrashDump, bool notify)
        {
            try
            {
                if (message != null)
                {
                    // Log
                    LogErrorMessage(message, e);

                    // Inform the user
                    if (message != string.Empty)
                        DisplayMessage(message);

                    // Callbacks
                    if (notify == true)
                        OnErrorShutdown(ShutdownType.Fatal, e);
                }
            }
            finally
            {
                // Kill the process
                if (createWERCrashDump == true)
                    Environment.FailFast(message);
                else
                    Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Use this method for errors that must stop execution but not take down the entire process.
        /// </summary>
        /// <param name="message">The message used to describe this error.</param>
        /// <param name="e">The optional exception associated with the error.</param>
        /// <param name="notify">Defines if the system should notify that an error has occured.</param>
        public static void End(string message, Exception e, bool notify)
        {
            try
            {
                // Log
                if (message != null)
                {
                    // Log
                    LogErrorMessage(message, e);

                    // Inform the user
                    if (message != string.Empty)
                        DisplayMessage(message);
                }

                // Callbacks
                if (notify == true)
                    OnErrorShutdown(ShutdownType.Standard, e);

                // End process execution
                if (App.HasStarted == true)
                    App.Instance.Platform.Exit();
            }
            finally
            {
                // End the process if this fails
                Environment.Exit(-2);
            }
        }

        #endregion

        #region Private Static Methods

        private static void LogErrorMessage(string message, Exception e)
        {
            if (e != null)
                Log.AppLog.ErrorException(message, e);
            else Log.AppLog.Error(message);
        }

        private static void DisplayMessage(string message)
        {
            // Inform the person that there was an error processing a request to the local element
            try
            {
                App.Message(message);
            }
            catch (Exception e)
            {
                Log.AppLog.ErrorException("Unable to display message.", e);
            }
        }

        private static void OnErrorShutdown(ShutdownType type, Exception e)
        {
            // Tell applications we're about to crash
            try
            {
                if (ShuttingDown != null)
                    ShuttingDown(type, e);
            }
            catch (Exception ex)
            {
                Log.AppLog.ErrorException("Application shutdown event failed.", ex);
            }
        }

        #endregion
    }
}
