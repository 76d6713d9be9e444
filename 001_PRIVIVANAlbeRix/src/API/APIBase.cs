/*
 * Wraps a native library for subclasses. The constructor only records the path. Load opens the
 * library through the application's platform layer and then has the subclass bind its functions in
 * LoadFunctions, which calls LoadExportedFunction to turn each exported name into a typed
 * delegate. The shared handle is zero before Load and again after Dispose, so functions can only
 * be bound while it is open.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

using PRIVIVAN.AlbeRix.Application;

namespace PRIVIVAN.AlbeRix.API
{
    public abstract class APIBase : IDisposable
    {
        #region Member Variables
        /// <summary>
        /// The driver 
        /// </summary>
        private IntPtr _driver;

        /// <summary>
        /// Disposed
        /// </summary>
        private bool _disposed;
        #endregion

        #region Constructors (1)

        /// <summary>
        /// Initializes a new instance of <see cref="APIBase"/> class
        /// </summary>
        /// <param name="dllName">Name of the dll</param>
        public APIBase(string dllName)
        {
            DriverPath = dllName;
        }

        #endregion Constructors

        #region Public Properties

        /// <summary>
        /// Gets the name of the dll
        /// </summary>
        public string DriverPath { get; private set; }

        #endregion
       
        #region Implementation of IDisposable

        /// <summary>
        /// Disposes this instance 
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
        #region Public Methods (1) 
        public void Load()
        {
            // A nonzero handle means the library is already open, so repeated Load calls neither
            // reopen it nor rebind the functions.
            if (_driver == IntPtr.Zero)
            {
                LoadDriver(DriverPath);
                // reopened after a Dispose: the next Dispose frees it again
                _disposed = false;
            }
        }
        #endregion Public Methods

        #region Protected Methods
        /// <summary>
        /// Loads the specified dll and initilizes <see cref="_driver"/>
        /// </summary>
        protected void LoadDriver(String dllFileName)
        {
            // The handle is stored before LoadFunctions runs, so overrides can rely on it when
            // calling LoadExportedFunction.
            _driver = App.Instance.Platform.LoadLibrary(dllFileName);
            LoadFunctions();
        }

        /// <summary>
        /// Called to load all the dll functions
        /// </summary>
        protected abstract void LoadFunctions();





        /// <summary>
        /// Returns the specified function delegate
        /// </summary>
        /// <typeparam name="ProxyType">Type of the proxy</typeparam>
        /// <param name="functionName">Name of the function</param>
        protected ProxyType LoadExportedFunction<ProxyType>(string functionName) where ProxyType : class
        {
            
            // retrieve the function pointer based on its name
            var functionPointer = App.Instance.Platform.GetProcAddress(_driver, functionName);

            // if we received a null pointer we failed to retrieve the function, throw!
            if (functionPointer != IntPtr.Zero)
            {
                // ProxyType must be a delegate type matching the native function's signature,
                // since the marshaller builds a delegate of exactly that type.
                return Marshal.GetDelegateForFunctionPointer(functionPointer, typeof(ProxyType)) as ProxyType;
            }

            // The last system error is read so the caller gets an exception carrying the error
            // code rather than a null delegate.
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        #endregion
        #region Private Methods

        /// <summary>
        /// Disposes the instance
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_driver != IntPtr.Zero)
                    {
                        App.Instance.Platform.FreeLibrary(_driver);
                        // Resetting the handle to zero means a later Load call would open the
                        // library again.
                        _driver = IntPtr.Zero;
                    }
                }
                _disposed = true;
            }
        }
        #endregion
    }
}
