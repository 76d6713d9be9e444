/*
 * A static registry of windows keyed by name, together with load and initialize events. A window
 * is added when its initialization is raised and removed when WindowClosed is called. Every lookup
 * and change locks one shared object. Raising the load event alone does not register a window.
 */
using System;
using System.Collections.Generic;

namespace PRIVIVAN.AlbeRix.UI.AppWindow
{
	public class AppWindow
	{
        /// <summary>
        /// The key is IWindow.Name, so only one window per name is held.
        /// </summary>
        private static Dictionary<string, IWindow> _windows;
        private static object _syncLock;

		public static event Action<WindowLoadedEventArgs> WindowLoaded;
		public static event Action<WindowInitializedEventArgs> WindowInitialized;

		/// <summary>
		/// Returns the internal dictionary itself, not a copy.
		/// </summary>
		public static IReadOnlyDictionary<string, IWindow> Windows { get { return _windows; } }

		static AppWindow()
		{
            _syncLock = new object();
            _windows = new Dictionary<string, IWindow>();
		}

        /// <summary>
        /// Returns null when no window is registered under the name.
        /// </summary>
        public static IWindow GetWindow(string name)
        {
            IWindow window = null;

            lock (_syncLock)
            {
                if (_windows.ContainsKey(name))
                {
                    window = _windows[name];
                }
            }

            return window;
        }

		internal static void RaiseWindowLoaded(WindowLoadedEventArgs args)
		{
			WindowLoaded?.Invoke(args);
		}

		internal static void RaiseWindowInitialized(WindowInitializedEventArgs args)
		{
            lock (_syncLock)
            {
                // When a window with this name is already registered, the existing entry is kept
                // and the new one is not stored.
                if (!_windows.ContainsKey(args.Window.Name))
                {
                    _windows.Add(args.Window.Name, args.Window);
                }
            }

			// Registration happens before the event is raised, so handlers can already find the
			// window through GetWindow.
			WindowInitialized?.Invoke(args);
		}

		/// <summary>
		/// Removal is by name, so whatever window is registered under that name is removed.
		/// </summary>
		internal static void WindowClosed(IWindow window)
		{
            lock (_syncLock)
            {
                if (_windows.ContainsKey(window.Name)) 
                {
                    _windows.Remove(window.Name);
                }
            }
		}
	}

	public class WindowInitializedEventArgs
	{
		public IWindow Window { get; private set; }
		public IDictionary<string, object> Params { get; private set; }

		public WindowInitializedEventArgs(IWindow window, IDictionary<string, object> initParams)
		{
			Window = window;
			Params = initParams;
		}
	}

	public class WindowLoadedEventArgs
	{
		public IWindow Window { get; private set; }
		public IDictionary<string, object> Params { get; private set; }

		public WindowLoadedEventArgs(IWindow window, IDictionary<string, object> loadParams)
		{
			Window = window;
			Params = loadParams;
		}
	}
}
