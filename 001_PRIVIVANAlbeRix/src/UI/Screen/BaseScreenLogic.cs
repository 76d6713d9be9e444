/*
 * Counts the callers that hold a screen active. Activate records each caller once and calls
 * OnActivated only when the list was empty before. Deactivate calls OnDeactivated only when a
 * removal leaves the list empty. The shutdown handler and Dispose(true) call OnDeactivated without
 * checking the list. Screen stays null until Initialize runs.
 */
using System;
using System.Collections.Generic;

using static PRIVIVAN.AlbeRix.UI.Screen.ScreenManager;

using PRIVIVAN.AlbeRix.Application;

namespace PRIVIVAN.AlbeRix.UI.Screen
{
    public class BaseScreenLogic : IScreenLogic, IDisposable
    {
        #region Properties

        public ScreenRef Screen { get; private set; }

        protected bool Disposed { get; private set; }

        #endregion

        #region Fields

        /// <summary>
        /// Callers that currently hold the screen active; each object appears at most once, matched
        /// by Equals.
        /// </summary>
        List<object> _activators;

        #endregion

        #region Constructors

        /// <summary>
        /// Subscribing to the static App.AppShuttingDown keeps this instance reachable until
        /// Dispose(true) unsubscribes it.
        /// </summary>
        public BaseScreenLogic()
        {
            _activators = new List<object>();

            // register for shutdown processing
            App.AppShuttingDown += App_AppShuttingDown;
        }

        ~BaseScreenLogic()
        {
            // The finalizer path only sets Disposed; it skips the event and OnDeactivated because
            // other objects may already be finalized.
            Dispose(false);
        }

        #endregion

        #region Public Methods

        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public virtual void Initialize(Type screenType)
        {
            Screen = App.Instance.ScreenManager.FindScreen(screenType);
        }

        public void Activate(Object caller)
        {
            // Example: with an empty list, Activate(a) fires OnActivated; a later Activate(b) or a
            // repeated Activate(a) fires nothing.
            bool performActivateFirstTime = false;

            // check if we have any activators
            if (_activators.Count == 0)
            {
                // we don't, so lets do an activate the first time
                performActivateFirstTime = true;
            }

            if (!_activators.Contains(caller))
            {
                _activators.Add(caller);
            }

            if (performActivateFirstTime)
            {
                OnActivated();
            }
        }

        public void Deactivate(object caller)
        {
            // With only a registered, Deactivate(c) leaves the count at 1 and fires nothing;
            // Deactivate on an empty list never fires OnDeactivated.
            if (_activators.Count > 0)
            {
                if (_activators.Contains(caller))
                {
                    _activators.Remove(caller);
                }

                if (_activators.Count == 0)
                {
                    // no activators, so deactivate this screen
                    OnDeactivated();
                }
            }
        }

        #endregion

        #region Protected Methods

        protected virtual void OnActivated()
        {
            // allowed to override
        }

        protected virtual void OnDeactivated()
        {
            // allowed to override
        }

        #endregion

        #region Private Event Handlers

        /// <summary>
        /// Clearing the list first means a later Activate fires OnActivated again.
        /// </summary>
        void App_AppShuttingDown(App.ShutdownEventArgs args)
        {
            // clear activators
            _activators.Clear();
            // simulate deactivation
            OnDeactivated();
        }

        #endregion

        protected virtual void Dispose(bool disposing)
        {
            // This guard makes repeated Dispose calls do nothing.
            if (!Disposed)
            {
                if (disposing)
                {
                    // unregister shutdown processing
                    App.AppShuttingDown -= App_AppShuttingDown;

                    // deactivate and release the screen
                    OnDeactivated();
                    Screen = null;
                }

                Disposed = true;
            }
        }
    }
}
