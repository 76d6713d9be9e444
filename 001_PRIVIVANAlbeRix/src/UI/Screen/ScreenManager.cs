/*
 * Keeps a registry of screen types, each tied to one container category and a list of activator
 * objects, and switches which screen is shown in each container. Containers are keyed by category
 * and each remembers its active ScreenRef. Screens are keyed by type and found from any activator
 * by a linear search. A ScreenRef either wraps a given instance or creates one from the
 * configuration service on its first GetScreen call, and that instance is then added as an extra
 * activator. ActivateScreen drives navigation: it checks the lock, the current screen's AllowClose
 * flag and a cancellable request event before it hides, swaps and shows screens, while Dispose and
 * UnregisterAllScreens close every screen already created.
 */
namespace PRIVIVAN.AlbeRix.UI.Screen
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using Base;
	using Config;
	using static Logging.Log;

	/// <summary>
	/// Definition of the screen manager
	/// </summary>
	public class ScreenManager : IEnumerable<ScreenManager.ScreenRef>, IDisposable
	{
		/// <summary>
		/// The default screen container category.
		/// </summary>
		public const string DEFAULT_CATEGORY = "";

		/// <summary>
		/// The existing screen containers.
		/// </summary>
		private IDictionary<string, ContainerDescriptor> _containers = null;

		/// <summary>
		/// The existing screens.
		/// </summary>
		private IDictionary<Type, ScreenDescriptor> _screens = null;

		/// <summary>
		/// True if already disposed.
		/// </summary>
		private bool _disposed = false;

		/// <summary>
		/// Delegate for screen changed events.
		/// </summary>
		public delegate void ScreenChangedDelegate(object sender, ScreenChangedEventArgs args);

		/// <summary>
		/// Delegate for screen change request event.
		/// </summary>
		public delegate void ScreenChangeReqDelegate(object sender, ScreenChangedEventArgs args);

		/// <summary>
		/// Event that fires whenever the current screen has changed.
		/// </summary>
		public event ScreenChangedDelegate ScreenChanged;

		/// <summary>
		/// Event that fires before the current screen is about to change.
		/// </summary>
		public event ScreenChangeReqDelegate ScreenChangeRequest;

		/// <summary>
		/// Event that fires when the states of the screen manage has changed,
		/// i.e. screen added or removed.
		/// </summary>
		public event StateChangedDelegate StateChanged;

		/// <summary>
		/// Event that fires when the current screens are enabled or disabled.
		/// </summary>
		public event Action<object, ScreensEnabledEventArgs> ScreensEnabled;

		/// <summary>
		/// Gets or sets a value indicating whether screen navigation is enabled.
		/// </summary>
		public bool NavigationEnabled { get; set; } = true;

		/// <summary>
		/// Initialises a new instance of the ScreenManager class.
		/// </summary>
		/// <param name="containers">The screen containers.</param>
		/// <param name="config">The configuration service.</param> 
		public ScreenManager(IList<IScreenContainerCtrl> containers, IConfig config)
		{
			// Both dictionaries must exist before AddContainer runs below, because it reads and
			// writes _containers.
			_containers = new Dictionary<string, ContainerDescriptor>();
			_screens = new Dictionary<Type, ScreenDescriptor>();

			// A duplicate category among the supplied containers makes AddContainer throw, so
			// construction fails instead of keeping either container.
			foreach (var container in containers)
			{
				AddContainer(container);
			}

			// Configuration is read only later, when a ScreenRef creates its screen on demand, so
			// setting it after the containers are added is enough.
			Configuration = config;
		}

		/// <summary>
		/// Destructor.
		/// </summary>
		~ScreenManager()
		{
			// On the finalizer path, passing false skips hiding and closing screens, because those
			// are other managed objects that may already be finalised.
			Dispose(false);
		}

		/// <summary>
		/// The configuration interface.
		/// </summary>
		private IConfig Configuration { get; set; }

		/// <summary>
		/// Gets all screen refs that are associated with a container category.
		/// </summary>
		/// <param name="category">The category to get refs for.</param>
		/// <returns>All refs that belong to the specified category.</returns>
		public IList<ScreenRef> this[string category]
		{
			// Returns null rather than an empty list when no container has the category, while a
			// known category with no screens gives an empty list. Each call builds a new list from
			// the registered screens, so changing the result does not change the registration.
			get
			{
				IList<ScreenRef> refs = null;
				if(_containers.ContainsKey(category))
				{
					refs = new List<ScreenRef>();
					foreach (var screen in _screens.Values)
					{
						if (screen.ContainerCategory == category)
						{
							refs.Add(screen.ScreenRef);
						}
					}
				}
				return refs;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether screens will be kept loaded when
		/// other screens are activated.
		/// </summary>
		public bool KeepInactiveScreens { get; set; }

		/// <summary>
		/// Gets or sets the binding key.
		/// </summary>
		/// <value>The binding key.</value>
		public object BindingKey { get; set; } = null;

		/// <summary>
		/// Dispose resources.
		/// </summary>
		public void Dispose()
		{
			// Runs the full cleanup, then stops the finalizer from running Dispose(false) later.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Is the specified screen type registered.
		/// </summary>
		/// <param name="screenType">The screen type to check if registered.</param>
		/// <returns>True if the specified screen type is registered.</returns>
		public bool IsScreenRegistered(Type screenType)
		{
			// Only the exact type used as the dictionary key matches; base types or interfaces of
			// a registered screen do not.
			return _screens.ContainsKey(screenType);
		}

		/// <summary>
		/// Adds a container.
		/// </summary>
		/// <param name="container">Container to be added.</param>
		public void AddContainer(IScreenContainerCtrl container)
		{
			// Category is the unique key, so two containers with the same category, for example
			// two with the default empty string, cannot both be added.
			if (!_containers.ContainsKey(container.Category))
			{
				_containers.Add(container.Category, new ContainerDescriptor(container));
			}
			else
			{
				throw new AlbeRixException(string.Format("The screen manager already contains a container that has the category:{0}.", container.Category));
			}
		}

		/// <summary>
		/// Add a screen activator.
		/// </summary>
		/// <param name="type">The screen type in question.</param>
		/// <param name="activator">The screen activator, i.e. menu button.</param>
		public void AddScreenActivator(Type type, object activator)
		{
			// Activators for a type that is not registered yet are dropped without notice. List
			// Contains compares with Equals, so each activator, or an object equal to it, appears
			// at most once.
			if (_screens.ContainsKey(type))
			{
				if (!_screens[type].Activators.Contains(activator))
				{
					_screens[type].Activators.Add(activator);
				}
			}
		}

		/// <summary>
		/// Registers a screen with the manager.
		/// </summary>
		/// <param name="screenType">The type of the page to register.</param>
		/// <param name="screen">A screen instance.</param>
		/// <param name="name">The unique name of the screen.</param>
		/// <param name="containerCategory">The name of the container category this screen will be associated with.</param>
		/// <param name="activators">The activator objects for activating this screen.</param>
		public void RegisterScreen(Type screenType, IScreen screen, string name, string containerCategory, 
            bool engRequired, params object[] activators)
		{
			// The new entry is keyed by screenRef.ScreenType, which this ScreenRef constructor
			// reads from screen.GetType() rather than from screenType.
			if (!_screens.ContainsKey(screenType))
			{
				var screenRef = new ScreenRef(screenType, screen, name, engRequired, this);
				RegisterScreenRef(screenRef, containerCategory, activators);
			}
			else
			{
				throw new AlbeRixException("Screen already registered with type: " + screenType.ToString());
			}
		}

		/// <summary>
		/// Registers a screen with the manager.
		/// </summary>
		/// <param name="screenType">The type of the page to register.</param>
		/// <param name="name">The name of the screen.</param>
		/// <param name="containerCategory">The name of the container category this screen will be associated with.</param>
		/// <param name="activators">The activator objects for activating this screen.</param>
		public void RegisterScreen(Type screenType, string name, string containerCategory, bool engRequired, params object[] activators)
		{
			// No instance is created here: the screen is built from Configuration on the first
			// GetScreen call, so ScreenAvailable stays false until then.
			if (!_screens.ContainsKey(screenType))
			{
				var screenRef = new ScreenRef(screenType, name, engRequired, this);
				RegisterScreenRef(screenRef, containerCategory, activators);
			}
			else
			{
				throw new AlbeRixException("Screen already registered with type: " + screenType.ToString());
			}
		}

		/// <summary>
		/// Registers a screen with the manager.
		/// </summary>
		/// <param name="screen">The screen to register.</param>
		/// <param name="screenType">The screen type to register as.</param>
		/// <param name="name">The name of the screen.</param>
		/// <param name="containerCategory">The name of the container category this screen will be associated with.</param>
		/// <param name="activators">The activator objects for activating this screen.</param>
		public void RegisterScreen(IScreen screen, Type screenType, string name, bool engRequired, string containerCategory, params object[] activators)
		{
			if (!_screens.ContainsKey(screenType))
			{
				// The back-reference is set directly because this path already has an instance and
				// never goes through GetScreen's on-demand creation, which is where created
				// screens get theirs.
				screen.Manager = this;
				AddScreenActivator(screenType, screen);
				var screenRef = new ScreenRef(screenType, screen, name, engRequired, this);
				RegisterScreenRef(screenRef, containerCategory, activators);
			}
			else
			{
				throw new AlbeRixException("Screen already registered with type: " + screenType.ToString());
			}
		}

		/// <summary>
		/// Registers a screen with the manager in the default category.
		/// </summary>
		/// <param name="screenType">The type of the screen to register as.</param>
		/// <param name="activators">The activator objects for activating this screen.</param>
		public void RegisterScreen(Type screenType,
            bool engRequired, params object[] activators)
		{
			// Uses the type's short name as the screen name and the empty default category, so a
			// container whose Category equals DEFAULT_CATEGORY must exist for ActivateScreen to
			// show this screen.
			RegisterScreen(screenType, screenType.Name, DEFAULT_CATEGORY, engRequired, activators);
		}

		/// <summary>
		/// Removes all screens.
		/// </summary>
		public void UnregisterAllScreens()
		{
			// Each container control is emptied first and its active screen forgotten, so no
			// container still points at a screen that is about to be closed.
			foreach (var container in _containers)
			{
				container.Value.Container.RemoveAll();
				container.Value.ActiveScreenRef = null;
			}

			foreach (var screen in _screens)
			{
				// Only screens already created are touched, since calling GetScreen on an
				// uncreated one would build it just to close it.
				if (screen.Value.ScreenRef.ScreenAvailable)
				{
					var instance = screen.Value.ScreenRef.GetScreen();
					// The screen's logic object, if there is one, is disposed before the screen
					// itself is closed.
					instance.Logic?.Dispose();
					instance.Close();
				}
			}

			// Activators go with the descriptors, so until screens are registered again every
			// FindScreen and ActivateScreen call finds nothing; the containers stay registered.
			_screens.Clear();
			StateChanged?.Invoke(this, new StateChangedEventArgs(EventType.ScreensCleared));
		}

		/// <summary>
		/// Returns the existing active screen for a give category.
		/// </summary>
		/// <param name="category">The category of the screen to fetch.</param>
		/// <returns>Returns the active screen.</returns>
		public ScreenRef GetActiveScreenRef(string category)
		{
			// Null means either an unknown category or a container that has not shown a screen
			// yet.
			if (_containers.ContainsKey(category))
			{
				return _containers[category].ActiveScreenRef;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Returns the existing active screen for the default category.
		/// </summary>
		/// <returns>Returns the active screen for the default category.</returns>
		public ScreenRef GetActiveScreenRef()
		{
			return GetActiveScreenRef(DEFAULT_CATEGORY);
		}

		/// <summary>
		/// Check to see if the activator is for the active screen.
		/// </summary>
		/// <param name="activator">The activator to check.</param>
		/// <returns>Does the activator belong to the active screen.</returns>
		public bool IsActiveScreen(object activator)
		{
			// Matches the first registered screen whose activator list contains the object.
			var screen = FindScreenDesc(activator);
			if (screen == null)
			{
				return false;
			}
			var container = FindScreenContainer(screen);

			return container.ActiveScreenRef == screen.ScreenRef;
		}

		/// <summary>
		/// Activates the screen belonging to the given activator.
		/// </summary>
		/// <param name="activator">The activator in question.</param>
		/// <param name="forceUpdate">True if you want the screen forced on even when Navigation is Disabled.</param>
        /// <param name="screenOnClose">Screen to use for the ScreenOnClose value, will use current active screen if null.</param>
		public void ActivateScreen(object activator, bool forceUpdate = false, object screenOnClose = null)
        {
            // forceUpdate lets a caller bypass the NavigationEnabled lock, but every later check
            // still applies.
            if (!NavigationEnabled && !forceUpdate)
            {
                return;
            }

            // An unknown activator is ignored without logging; only a screen whose category has no
            // container reaches the warning at the end.
            var screen = FindScreenDesc(activator);

			if (screen == null)
			{
				return;
			}

			var container = FindScreenContainer(screen);

			if (container != null)
			{
				var screenContainer = container.Container;
				var active = container.ActiveScreenRef;

				// Activating the screen that is already current does nothing and raises no events.
				if (screen.ScreenRef == active)
				{
					return;
				}

				IScreen activeScreen = null;
				var drawingSuspended = false;
				if (active != null)
				{
					// This does not create a new instance, since a ref becomes active only after
					// GetScreen has been called on it further down.
					activeScreen = active.GetScreen();
				}

				if (activeScreen != null)
				{
					// If the current acrive screen is not allowed to close don't allow activation of
					// other screen.
					if (!activeScreen.AllowClose)
					{
						// A screen that refuses to close blocks the change without notice, and no
						// request event fires.
						return;
					}
				}

				try
				{
					// Send pre-change event and allow for screen change cancellation.
					bool cancel = false;
					// All handlers receive one shared args object and Cancel is read after they
					// have all run, so with several subscribers the last one to set Cancel
					// decides.
					if (ScreenChangeRequest != null)
					{
						ScreenChangedEventArgs changeArgs = new ScreenChangedEventArgs(active, screen.ScreenRef);
						ScreenChangeRequest(this, changeArgs);

						cancel = changeArgs.Cancel;
					}

					if (cancel)
					{
						return;
					}

					// Drawing of this container stays suspended from here until ResumeDrawing in
					// the finally block, so the hide, remove, add and show steps are painted as
					// one change, and it is resumed when one of them fails.
					screenContainer.SuspendDrawing();
					drawingSuspended = true;

					if (activeScreen != null)
					{
						activeScreen.Hide();
						// With KeepInactiveScreens false the old screen control is taken out of
						// the container. With true it stays in the container, only hidden, and is
						// reused on its next activation.
						if (!KeepInactiveScreens)
						{
							if (screenContainer.Contains(activeScreen))
							{
								screenContainer.Remove(activeScreen);
							}
						}
					}

					// The screen may be created here on its first activation; it is hidden first
					// so it does not appear before it becomes the active screen.
					var newActiveScreen = screen.ScreenRef.GetScreen();
					newActiveScreen.Hide();

					// A screen kept from an earlier activation is already in the container and is
					// not added twice.
					if (!screenContainer.Contains(newActiveScreen))
					{
						screenContainer.Add(newActiveScreen);
					}

                    // By default the changed event reports the previously active screen as the old
                    // screen. A caller-supplied screenOnClose activator replaces it, and an
                    // unknown activator gives null.
                    var newScreenOnClose = active;

                    if (screenOnClose != null)
                    {
                        newScreenOnClose = FindScreen(screenOnClose);
                    }

					container.ActiveScreenRef = screen.ScreenRef;

					// Need to invoke the show after setting the active screen
					// so that the screen can refer to the correct active screen
					// during it's show method.
					container.ActiveScreenRef.GetScreen().Show();

					// Send screen changed  event.
					try
					{
						// A failure in a handler is logged and does not undo the switch: the new
						// screen stays active and drawing is still resumed.
						ScreenChanged?.Invoke(this, new ScreenChangedEventArgs(newScreenOnClose, container.ActiveScreenRef));
					}
					catch (Exception changeException)
					{
						AppLog.ErrorException("Error changing screen. Screen = " + container.ActiveScreenRef.Name + " Type = " + container.ActiveScreenRef.ScreenType.ToString(), changeException);
					}
				}
				catch (Exception e)
				{
					// Any other failure, including one thrown by a request handler, is only
					// logged, and the steps done before it are not undone.
					AppLog.ErrorException("Failed to activate screen.", e);
				}
				finally
				{
					if (drawingSuspended)
					{
						screenContainer.ResumeDrawing();
					}
				}
            }
            else
            {
				// Reached when the screen exists but its category has no registered container.
				AppLog.Warn($"Cannot activate screen. Nothing associated with activator: {activator?.ToString()}");
            }
        }

		/// <summary>
		/// Resets the screen belonging to the given acitvator
		/// </summary>
		/// <param name="activator">The screen activator</param>
		public void ResetScreen(object activator)
        {
			// Unlike in ActivateScreen, a null or unknown activator here is logged as an error.
			if (activator != null)
			{
				var screenRef = FindScreen(activator);
				// A screen that was never created is not created just to reset it; that case also
				// produces the unknown-activator message.
				if (screenRef != null && screenRef.ScreenAvailable)
				{
					var screen = screenRef.GetScreen();
					AppLog.Trace($"Reseting screen: {screen.ScreenName}");
					screen.Reset();
				}
				else
				{
					AppLog.Error($"Cannot reset the screen because the activator is unknown: {activator.ToString()}.");
				}
			}
			else
			{
				AppLog.Error("Cannot reset the screen because the activator is null.");
			}
		}

        /// <summary>
        /// Reset all active screens.
        /// </summary>
        public void ResetScreen()
        {
            // Resets only the screen shown in each container, leaving inactive and never-created
            // screens alone.
            foreach (var container in _containers.Values)
            {
                if (container.ActiveScreenRef != null)
                {
                    container.ActiveScreenRef.GetScreen().Reset();
                }
            }
        }

		/// <summary>
		/// Enables or disables all active screens.
		/// </summary>
		/// <param name="enable">True if active screens are to be enabled.</param>
		public void EnableActiveScreens(bool enable)
        {
            // Applies the flag to the active screen of every container that has shown one, then
            // raises ScreensEnabled once with the same flag.
            foreach (var container in _containers.Values)
            {
                container.ActiveScreenRef?.GetScreen().SetEnabled(enable);
            }

			OnScreensEnabled(enable);
		}

		/// <summary>
		/// Finds a screen from an activator.
		/// </summary>
		/// <param name="activator">The activator.</param>
		/// <returns>The screen reference if found or null.</returns>
		public ScreenRef FindScreen(object activator)
		{
			// Null when no registered screen lists the activator.
			return FindScreenDesc(activator)?.ScreenRef;
		}

		/// <summary>
		/// Gets the screen category from its activator.
		/// </summary>
		/// <param name="activator">Tbe screen activator.</param>
		/// <returns>The screen category.</returns>
		public string GetScreenCategory(object activator)
		{
			var screen = FindScreenDesc(activator);
			if (screen != null)
			{
				return screen.ContainerCategory;
			}

			// Unlike FindScreen, an unknown activator is treated as an error here.
			throw new AlbeRixException(string.Format("Unknown screen activator: {0}.", activator.ToString()));
		}

        /// <summary>
        /// Get en enumerator for screens.
        /// </summary>
        /// <returns>An enumerator for screens.</returns>
        public IEnumerator<ScreenRef> GetEnumerator()
		{
			// Yields from the live dictionary, so registering or unregistering screens while
			// enumerating makes the next MoveNext throw.
			foreach (var screen in _screens)
			{
				yield return screen.Value.ScreenRef;
			}
		}

		/// <summary>
		/// Suspend drawing.
		/// </summary>
		public void SuspendDrawing()
		{
		    // Works on the application's main window handle through the platform service, not on a
		    // single container like the per-container suspend in ActivateScreen.
		    AlbeRix.Application.App.Instance.Platform.SuspendDrawing(AlbeRix.Application.App.Instance.AppContext.MainWindowHandle);
		}

		/// <summary>
		/// Enable drawing.
		/// </summary>
		public void ResumeDrawing()
		{
		    AlbeRix.Application.App.Instance.Platform.ResumeDrawing(AlbeRix.Application.App.Instance.AppContext.MainWindowHandle);
		}

        /// <summary>
        /// Get en enumerator for screens.
        /// </summary>
        /// <returns>An enumerator for screens.</returns>
        IEnumerator IEnumerable.GetEnumerator()
		{
			return _screens.GetEnumerator();
		}

		/// <summary>
		/// Dispose resources.
		/// </summary>
		/// <param name="disposing">True if disposing.</param>
		protected virtual void Dispose(bool disposing)
		{
			// The flag makes every Dispose call after the first do nothing.
			if (!_disposed)
			{
				if (disposing)
				{
					// Send screen changed event with the old screen and null as the new screen.
					foreach (var container in _containers.Values)
					{
						// Containers that never showed a screen skip the hide, but the event below
						// still fires for them, with null as both the old and the new screen.
						if (container.ActiveScreenRef != null)
						{
							container.ActiveScreenRef.GetScreen().Hide();
						}

						if (ScreenChanged != null)
						{
							ScreenChanged(this, new ScreenChangedEventArgs(container.ActiveScreenRef, null));
						}
					}

					// Only screens already created are closed. Unlike UnregisterAllScreens, this
					// does not dispose logic objects, empty containers or clear the registry.
					foreach (var screen in _screens)
					{
						if (screen.Value.ScreenRef.ScreenAvailable)
						{
							screen.Value.ScreenRef.GetScreen().Close();
						}
					}
				}

				_disposed = true;
			}
		}

		/// <summary>
		/// Finds the screen.
		/// </summary>
		/// <param name="activator">The activator.</param>
		/// <returns>The screen if found or else null.</returns>
		private ScreenDescriptor FindScreenDesc(object activator)
		{
			// A linear search over all screens and their activator lists in dictionary order, so
			// if two screens share an activator, this code does not fix which one is returned.
			ScreenDescriptor screen = null;
			foreach (var s in _screens)
			{
				if (s.Value.Activators.Contains(activator))
				{
					screen = s.Value;
					break;
				}
			}

			return screen;
		}

		/// <summary>
		/// Finds the screen container for a screen.
		/// </summary>
		/// <param name="screen">The screen descriptor.</param>
		/// <returns>The container if found.</returns>
		private ContainerDescriptor FindScreenContainer(ScreenDescriptor screen)
		{
			// A screen may be registered under a category that has no container, in which case
			// this returns null.
			if (_containers.ContainsKey(screen.ContainerCategory))
			{
				return _containers[screen.ContainerCategory];
			}

			return null;
		}

		/// <summary>
		/// Fires when screens are enabled.
		/// </summary>
		/// <param name="enabled">True if enabled.</param>
		private void OnScreensEnabled(bool enabled)
		{
			ScreensEnabled?.Invoke(this, new ScreensEnabledEventArgs(enabled));
		}

		/// <summary>
		/// Registers a screen with the manager.
		/// </summary>
		/// <param name="screenRef">The reference for the page to register.</param>
		/// <param name="containerCategory">The name of the container category this screen will be associated with.</param>
		/// <param name="activators">The activator objects for activating this screen.</param>
		private void RegisterScreenRef(ScreenRef screenRef, string containerCategory, params object[] activators)
		{
			// Dictionary.Add throws for a key that is already present, which backs up the
			// ContainsKey checks in the public overloads.
			_screens.Add(screenRef.ScreenType, new ScreenDescriptor(screenRef, containerCategory, activators));
			// The ScreenRef itself is added as an activator, so a caller can pass a ScreenRef to
			// ActivateScreen or FindScreen.
			AddScreenActivator(screenRef.ScreenType, screenRef);

			// Raised after the entry exists, so handlers can already find and activate the new
			// screen.
			StateChanged?.Invoke(this, new StateChangedEventArgs(EventType.ScreenAdded) { Screen = screenRef });
		}

		/// <summary>
		/// Reference to an instance of a screen.
		/// </summary>
		public class ScreenRef
        {
			/// <summary>
			/// Gets the screen name.
			/// </summary>
			public string Name { get; private set; }

			/// <summary>
			/// Gets a value indicating whether the screen is already instantiated.
			/// </summary>
			public bool ScreenAvailable { get; private set; }

			/// <summary>
			/// Gets a value indicating whether ENG password is required to access the screen.
			/// </summary>
			public bool EngRequired { get; private set; }

			/// <summary>
			/// Gets the screen type.
			/// </summary>
			public Type ScreenType { get; private set; }

			/// <summary>
			/// Gets or sets an instance of the screen.
			/// </summary>
			private IScreen Screen { get; set; } = null;

			/// <summary>
			/// Gets or sets the screen manager.
			/// </summary>
			private ScreenManager Manager { get; set; }

			/// <summary>
			/// Initialises a new instance of the ScreenRef class.
			/// </summary>
			/// <param name="screenType">The screen type for the reference.</param>
			/// <param name="name">The name to identify this reference.</param>
			/// <param name="engRequired">True if the screen requires eng login.</param>
			/// <param name="manager">The owning manager.</param>
			internal ScreenRef(Type screenType, string name, bool engRequired, ScreenManager manager)
			{
				// Screen stays null and ScreenAvailable stays false until GetScreen builds the
				// instance.
				ScreenType = screenType;
				Manager = manager;
				Name = name;
				EngRequired = engRequired;
			}

			/// <summary>
			/// Initialises a new instance of the ScreenRef class.
			/// </summary>
			/// <param name="screenType">The screen type for the reference.</param>
			/// <param name="screen">An instance of the screen.</param>
			/// <param name="name">The name to identify this reference.</param>
			/// <param name="manager">The owning manager</param>
			internal ScreenRef(Type screenType, IScreen screen, string name, bool engRequired, ScreenManager manager)
			{
				// Wraps an existing instance, so ScreenAvailable is true at once, and ScreenType
				// comes from the instance's runtime type rather than from the screenType argument.
				Screen = screen;
				ScreenType = screen.GetType();
				Manager = manager;
				Name = name;
				ScreenAvailable = true;
				EngRequired = engRequired;
			}

			/// <summary>
			/// Returns an instance of the screen.
			/// If the screen didn't previously exist it will be instantiated.
			/// </summary>
			/// <returns>An instance of the screen.</returns>
			public IScreen GetScreen()
			{
				if (Screen == null)
				{
					// Asks the configuration service for an instance of ScreenType, passing
					// BindingKey when the manager has one, so a key set after registration still
					// applies to screens not yet created.
					Screen = Manager.BindingKey == null ? Manager.Configuration.GetScreen(ScreenType) : Manager.Configuration.GetScreen(ScreenType, Manager.BindingKey);
					// The new instance gets its manager and is added as an activator of its own
					// type, so FindScreen and ActivateScreen also accept the screen object itself.
					Screen.Manager = Manager;
					ScreenAvailable = true;
					Manager.AddScreenActivator(ScreenType, Screen);
				}

				// Later calls return the same instance, which is never released by this class.
				return Screen;
			}
		}

		/// <summary>
		/// Enabled or disables args
		/// </summary>
		public class ScreensEnabledEventArgs : EventArgs
		{
			/// <summary>
			/// Gets a value indicating whether the screens are enabled.
			/// </summary>
			public bool Enabled { get; }

			/// <summary>
			/// Initialises a new instance of the ScreensEnabledEventArgs class.
			/// </summary>
			/// <param name="enabled">True if the screens are enabled.</param>
			public ScreensEnabledEventArgs(bool enabled)
			{
				Enabled = enabled;
			}
		}

		/// <summary>
		/// Describes a registered screen.
		/// </summary>
		private class ScreenDescriptor
        {
			/// <summary>
			/// Gets or sets the screen reference.
			/// </summary>
			public ScreenRef ScreenRef { get; set; }

			/// <summary>
			/// Gets a list of objects that can be used to activate the screen.
			/// </summary>
			public IList<object> Activators { get; set; }

			/// <summary>
			/// Gets or sets screen container category.
			/// </summary>
			public string ContainerCategory { get; set; }

			/// <summary>
			/// Initialises a new instance of the ScreenDescriptor class.
			/// </summary>
			/// <param name="screenRef">The screen reference.</param>
			/// <param name="containerCategory">The screen container category.</param>
			/// <param name="activators">The activator objects.</param>
			public ScreenDescriptor(ScreenRef screenRef, string containerCategory, IList<object> activators)
			{
				ScreenRef = screenRef;
				ContainerCategory = containerCategory;
				// The activators are copied into a new list, so AddScreenActivator can grow it
				// without touching the caller's params array.
				Activators = new List<object>(activators);
			}
		}

		/// <summary>
		/// Describes a registered screen container.
		/// </summary>
		private class ContainerDescriptor
        {
			/// <summary>
			/// Gets the screen container.
			/// </summary>
			public IScreenContainerCtrl Container { get; }

			/// <summary>
			/// Gets or sets the active screen on the container.
			/// </summary>
			public ScreenRef ActiveScreenRef { get; set; }

			/// <summary>
			/// Initialises a new instance of the Container class.
			/// </summary>
			/// <param name="container">The screen container.</param>
			public ContainerDescriptor(IScreenContainerCtrl container)
			{
				Container = container;
				// No screen is active until ActivateScreen records one here.
				ActiveScreenRef = null;
			}
		}

		/// <summary>
		/// Possible manager events types.
		/// </summary>
		public enum EventType
		{
			ScreensCleared,
			ScreenAdded,
			ScreenRemoved
		}

		/// <summary>
		/// Screen changed event args.
		/// </summary>
		public class ScreenChangedEventArgs : EventArgs
		{
			/// <summary>
			/// Gets the old screen.
			/// </summary>
			public ScreenRef OldScreen { get; private set; }

			/// <summary>
			/// Gets the new screen.
			/// </summary>
			public ScreenRef NewScreen { get; private set; }

			/// <summary>
			/// Gets or sets a value indicating whether to cancel the decision process.
			/// Only applies to the ScreenChangeReq event.
			/// </summary>
			public bool Cancel { get; set; }

			/// <summary>
			/// Initialises a new instance of the ScreenChangedEventArgs class.
			/// </summary>
			/// <param name="oldScreen">The screen being changed from.</param>
			/// <param name="newScreen">The screen being changed to.</param>
			public ScreenChangedEventArgs(ScreenRef oldScreen, ScreenRef newScreen)
			{
				// Cancel starts false, so a change request goes ahead unless a handler sets it.
				Cancel = false;
				OldScreen = oldScreen;
				NewScreen = newScreen;
			}
		}

		/// <summary>
		/// Delegate for screen manager state changed events.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="args">The event args.</param>
		public delegate void StateChangedDelegate(object sender, StateChangedEventArgs args);

		/// <summary>
		/// Manager state changed event args.
		/// </summary>
		public class StateChangedEventArgs
		{
			/// <summary>
			/// Gets the event that caused the state change.
			/// </summary>
			public EventType Event { get; }

			/// <summary>
			/// Gets or sets the associated screen.
			/// </summary>
			public ScreenRef Screen { get; set; }

			/// <summary>
			/// Initialises a new instance of the StateChangesEventArgs class.
			/// </summary>
			/// <param name="e">The event that caused the state change.</param>
			public StateChangedEventArgs(EventType e)
			{
				// Screen is left null unless the raiser sets it: ScreenAdded sets it and
				// ScreensCleared does not.
				Event = e;
			}
		}
	}
}
