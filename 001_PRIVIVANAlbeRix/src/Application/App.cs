/*
 * Runs the application lifecycle as a static hub. The Run methods install a crash handler,
 * optionally guard against a second process with a named mutex, record version, name, location and
 * command line, load module types from every assembly, and then run the caller's action. The
 * application object is created lazily on the first read of Instance: a PrimaryAppAttribute is
 * found in the loaded assemblies, the named application and configuration types are built by
 * reflection, and AppLoaded is raised. Later, SignalAppReady raises AppReady, AppInitialized and
 * AppInitializedCompleted in that order, and Shutdown raises AppShuttingDown then AppShutdown at
 * most once. Platform-specific values come from static methods invoked by name on a Windows
 * platform type.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using PRIVIVAN.AlbeRix.Base;
using PRIVIVAN.AlbeRix.Config;
using PRIVIVAN.AlbeRix.Helpers;
using PRIVIVAN.AlbeRix.Logging;
using PRIVIVAN.AlbeRix.UI.Screen;

namespace PRIVIVAN.AlbeRix.Application {
  public static class App {

    /// <summary>
    /// Raised by Shutdown before AppShutdown. Any handler exception is passed to the logging
    /// callback supplied there.
    /// </summary>
    public static event AppShuttingDownDelegate AppShuttingDown;

    public delegate void AppShuttingDownDelegate(ShutdownEventArgs args);

    public class ShutdownEventArgs : EventArgs {}

    public static event AppShutdownDelegate AppShutdown;

    public delegate void AppShutdownDelegate(ShutdownEventArgs args);

    public class AppReadyEventArgs : EventArgs {
      public IAppContext AppContext { get; }
      public IList<IScreenContainerCtrl> ScreenContainers { get; }

      public AppReadyEventArgs(IAppContext appContext, IList<IScreenContainerCtrl> screenContainers) {
        this.AppContext = appContext;
        ScreenContainers = screenContainers;
      }
    }

    public static event AppReadyDelegate AppReady;

    public delegate void AppReadyDelegate(AppReadyEventArgs args);

    public class AppLoadedEventArgs : EventArgs {
      public IApplication Application { get; private set; }

      public AppLoadedEventArgs(IApplication app) {
        this.Application = app;
      }
    }

    public static event AppLoadedDelegate AppLoaded;

    public delegate void AppLoadedDelegate(AppLoadedEventArgs args);


    public class AppInitializedEventArgs : EventArgs { }

    public static event AppInitializedDelegate AppInitialized;

    /// <summary>
    /// AppInitialized and AppInitializedCompleted use AppLoadedEventArgs rather than
    /// AppInitializedEventArgs, so handlers receive the application object.
    /// </summary>
    public delegate void AppInitializedDelegate(AppLoadedEventArgs args);

    public static event AppInitializedCompletedDelegate AppInitializedCompleted;

    public delegate void AppInitializedCompletedDelegate(AppLoadedEventArgs args);

    /// <summary>
    /// Backing field for Instance. It stays null until the first Instance read succeeds, and
    /// HasStarted tests exactly this field.
    /// </summary>
    private static IApplication _this;
    /// <summary>
    /// Set by InitApp before any Instance read, so the configuration object built in
    /// createApplicationObject receives the caller's arguments. It is an empty array by default.
    /// </summary>
    private static object[] _startupConfigArgs = { };
    public static IApplication Instance {
      get {
        // Creation happens on the first read. If createApplicationObject throws, _this stays null
        // and the next read tries again.
        if (_this == null) {
          _this = createApplicationObject();
        }
        return _this;
      }
    }

    public static string AppName { get; private set; } = "";

    public static string AppLocation { get; private set; }

    public static AlbeRixVersion AppVersion { get; private set; }

    public static AlbeRixVersion LibVersion { get; private set; }

    public static IReadOnlyDictionary<string, string> CommandLine { get; private set; }

    /// <summary>
    /// True only once the application object exists, not merely after InitApp has run.
    /// </summary>
    public static bool HasStarted { get { return _this != null; } }

    /// <summary>
    /// Guards Shutdown so the two shutdown events and the optional exit run at most once, even if
    /// several paths call it.
    /// </summary>
    private static bool _shutdownPerformed = false;

    public static bool IsReady { get; private set; } = false;

    public static IAppContext AppContext { get; private set; } = null;

    /// <summary>
    /// Startup.Options should be set before this runs, because the unhandled-exception handler
    /// registered here reads Startup.Options.CrashDumpOnFail.
    /// </summary>
    public static void RunSingleInstance(string uniqueId, object[] configArgs, Func<bool> runAction) {

      AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

      bool instanceFlag;
      // The mutex is created already owned. instanceFlag is false when another process created the
      // same name first. The mutex stays held for the whole run because runAction executes inside
      // the using block.
      using (var mutex = new Mutex(true, uniqueId, out instanceFlag)) {
        if (!instanceFlag) {
          // Do as windows does - just bring the previous execution into focus instead of starting up a second 
          FocusApplication();
          // The second process returns without calling InitApp, so no version info, command line
          // or modules are processed for it.
          return; // Abort --> exiting application
        }

        // OK to start the application
        InitApp(configArgs);
        // When runAction returns false, this method returns without raising the shutdown events.
        if (runAction.Invoke()) {
          Shutdown(false);
        }
      }
    }

    /// <summary>
    /// Same as RunSingleInstance without the mutex, so uniqueId is not used and any number of
    /// processes may run.
    /// </summary>
    public static void RunMultiInstance(string uniqueId, object[] configArgs, Func<bool> runAction) {

      AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

      InitApp(configArgs);
      if (runAction.Invoke()) {
        Shutdown(false);
      }
    }

    /// <summary>
    /// With invokeExit true, the process ends with code 0 after both events. With false, the events
    /// are only raised and control returns to the caller.
    /// </summary>
    public static void Shutdown(bool invokeExit) {
      if (_shutdownPerformed) {
        return;
      }

      _shutdownPerformed = true;

      Log.AppLog.Info("Shutting down application.");
      AppShuttingDown?.InvokeAll(
        e => { Log.AppLog.ErrorException("Error invoking an AppShuttingDown event handler.", e); },
        new ShutdownEventArgs());

      AppShutdown?.InvokeAll(e => { Log.AppLog.ErrorException("Error invoking an AppShutdown event handler.", e); },
        new ShutdownEventArgs());

      if (invokeExit) {
        Environment.Exit(0);
      }
    }

    /// <summary>
    /// Throws AlbeRixException when no application object can be built. The message names the step
    /// that failed, or the reason is empty and the inner exception is attached if reflection threw.
    /// </summary>
    private static IApplication createApplicationObject() {


      CustomAttributeData primaryAppAttributeData = null;
      IApplication appInstance = null;
      IConfig configInstance = null;
      Exception ex = null;
      var msg = "";
      try {
        //Find the PrimaryApp Attribute by scanning all assemblies
        foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) {
          if (a.IsDynamic) continue; // Mono's AssemblyBuilder throws NotImplementedException for CustomAttributes
          // break leaves only this inner loop, so scanning continues and the last assembly
          // carrying PrimaryAppAttribute wins.
          foreach (var attr in a.CustomAttributes) {
            if (attr.AttributeType == typeof(PrimaryAppAttribute)) {
              primaryAppAttributeData = attr;
              break;
            }
          }
        }

        if (primaryAppAttributeData != null) {
          // The attribute is rebuilt from its constructor arguments only; values given as named
          // properties in the attribute usage are not applied to attr.
          var consArgs = primaryAppAttributeData.ConstructorArguments.Select(x => x.Value).ToArray();
          var attr = Activator.CreateInstance(typeof(PrimaryAppAttribute), consArgs) as PrimaryAppAttribute;
          if (attr != null) {
            appInstance = CreateType<IApplication>(attr.AppClassName);
            if (appInstance != null) {
              if (string.IsNullOrEmpty(attr.ConfigClassName)) {
                Log.AppLog.Info("No configuration object specified. Using default configuration.");
                // The default configuration receives the same startup arguments a named
                // configuration type would.
                configInstance = new DefaultConfig(_startupConfigArgs);
              } else {
                configInstance = CreateType<IConfig>(attr.ConfigClassName, _startupConfigArgs);
                if (configInstance == null) {
                  Log.AppLog.Info($"The config type specified ({attr.ConfigClassName}) does not exist or does not implement required interface: {typeof(IConfig).Name}. Using default configuration.");
                  configInstance = new DefaultConfig(_startupConfigArgs);
                }
              }
              // Configuration is assigned before AppLoaded is raised, so handlers can read it. The
              // event fires while _this is still null, so HasStarted is false inside those
              // handlers.
              appInstance.Configuration = configInstance;
              OnAppLoaded(new AppLoadedEventArgs(appInstance));
            } else {
              msg = $"The application type specified ({attr.AppClassName}) does not exist or does not implement required interface: {typeof(IApplication).Name}.";
            }
          } else {
            msg = "Failed to create PrimaryAppAttribute. Incorrect type or arguments?";
          }
        } else {
          msg = "Could not find an assembly that defines the PrimaryApp attribute.";
        }

      }
      catch (Exception e) {
        ex = e;
      }

      if (appInstance == null) {
        throw new AlbeRixException("Failed to create application object. " + msg, ex);
      }

      return appInstance;

    }


    /// <summary>
    /// Resolves name with Type.GetType. From a plain full name, that call finds types only in the
    /// calling assembly or the core library, so other types need an assembly-qualified name.
    /// Returns null when the type is missing, does not implement T, or construction throws; that
    /// last case is logged.
    /// </summary>
    private static T CreateType<T>(string name, object[] args = null) where T : class {

      T item = null;
      try {
        var appType = Type.GetType(name);
        if (appType == null) return null;
        if (!typeof(T).IsAssignableFrom(appType)) return null;
        if (args == null) {
          item = Activator.CreateInstance(appType) as T;
        } else {
          // args is wrapped as a single element, so the type needs a constructor taking one
          // object[] parameter. For example, args {"x", 5} calls ctor(object[]) with that array,
          // not ctor(string, int).
          item = Activator.CreateInstance(appType, new[] { args }) as T;
        }
        
      } catch (Exception e) {
        Log.AppLog.ErrorException($"Failed to create type: {name}", e);
      }

      return item;

    }

    /// <summary>
    /// Turns each process argument into a key/value entry. If parsing fails, the failure is logged
    /// and whatever was parsed so far is returned.
    /// </summary>
    private static IDictionary<string, string> ParseCommandLine() {
      IDictionary<string, string> dictionary = new Dictionary<string, string>();

      try {
        // GetCommandLineArgs includes the program path as its first element, which therefore
        // becomes a key with a null value.
        var args = Environment.GetCommandLineArgs();
        foreach (var arg in args) {
          var tokens = arg.Split('=');
          var key = "";
          string value = null;
          // Only arguments with exactly one '=' are split. "Port= COM3" gives key "port" and value
          // "COM3", while "a=b=c" or "-v" become the whole untrimmed, case-preserved key with a
          // null value.
          if (tokens.Length != 2) {
            key = arg;
          } else {
            key = tokens[0].Trim().ToLower();
            value = tokens[1].Trim();
          }
          // The first occurrence of a key wins, and later duplicates are logged and dropped. For
          // example, "port=1" then "PORT=2" both map to "port", so 1 is kept.
          if (dictionary.ContainsKey(key)) {
            Log.AppLog.Info($"Ignoring duplicate command line argument:{arg}.");
          } else {
            dictionary.Add(key, value);
          }
        }
      } catch (Exception e) {
        Log.AppLog.ErrorException("Failed to parse command line.", e);
      }

      return dictionary;

    }

    /// <summary>
    /// Must run before the application object is created, since it stores the configArgs that
    /// createApplicationObject uses. A null configArgs keeps the previous array.
    /// </summary>
    private static void InitApp(object[] configArgs) {

      if (configArgs != null) _startupConfigArgs = configArgs;

      AppVersion = GetApplicationVersion();
      AppName = GetApplicationName();
      AppLocation = GetApplicationLocation();
      LibVersion = GetLibVersion();
      Log.AppLog.Info($"Application: {AppName}");
      Log.AppLog.Info($"Version: {AppVersion}");
      Log.AppLog.Info($"AlbeRix Version: {LibVersion}");
      Log.AppLog.Info($"Invoked with: {Environment.CommandLine}");
      CommandLine = new ReadOnlyDictionary<string, string>(ParseCommandLine());

      // Subscribing before enumerating the current assemblies means assemblies loaded later also
      // have their module handled.
      AppDomain.CurrentDomain.AssemblyLoad += CurrentDomain_AssemblyLoad;
      foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) {
        LoadModule(a);
      }

    }

    /// <summary>
    /// Returns the executing assembly's version together with the ChangesetId attribute value. If
    /// several such attributes exist, the last one found is used; if none exists, the value is "NOT
    /// SPECIFIED".
    /// </summary>
    private static AlbeRixVersion GetLibVersion() {
      //Get this lib version info
      var vers = Assembly.GetExecutingAssembly().GetName().Version;
      var id = "NOT SPECIFIED";
      foreach (var a in Reflect.FindAssemblyAttribute<AlbeRixAssemblyAttribute>(Assembly.GetExecutingAssembly())) {
        if (a.Name == "ChangesetId") {
          id = a.Value;
        }
      }

      return new AlbeRixVersion(vers, id);

    }


    /// <summary>
    /// Marks the app ready and stores the context before raising events. Unlike AppLoaded, these
    /// invocations are not wrapped, so a handler exception propagates to the caller and stops the
    /// later events. Reading Instance here creates the application object if it does not yet exist.
    /// </summary>
    internal static void SignalAppReady(AppReadyEventArgs args) {
      IsReady = true;
      AppContext = args.AppContext;
      AppReady?.Invoke(args);
      AppInitialized?.Invoke(new AppLoadedEventArgs(Instance));
      AppInitializedCompleted?.Invoke(new AppLoadedEventArgs(Instance));
    }

    /// <summary>
    /// A throwing AppLoaded handler is logged and stops only the remaining handlers of that event;
    /// application object creation continues.
    /// </summary>
    private static void OnAppLoaded(AppLoadedEventArgs args) {
      try {
        AppLoaded?.Invoke(args);
      } catch (Exception e) {
        Log.AppLog.ErrorException("Error handling AppLoaded.", e);
      }
    }

    private static void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args) {
      LoadModule(args.LoadedAssembly);
    }

    /// <summary>
    /// Looks for a type with the exact full name PRIVIVAN.AlbeRix.Module, creates it with its
    /// parameterless constructor, and calls OnLoad unless Loaded already reports true. Any failure
    /// is logged, including a type that is not an IModule.
    /// </summary>
    private static void LoadModule(Assembly assembly) {
      var moduleType = assembly.GetType("PRIVIVAN.AlbeRix.Module");
      if (moduleType != null) {
        try {
          var module = Activator.CreateInstance(moduleType) as IModule;
          if (!module.Loaded) {
            ModuleLoaded(module, assembly);
          }
        } catch (Exception e) {
          Log.AppLog.ErrorException("Failed to execute module load.", e);
        }
      }
    }

    /// <summary>
    /// Each property returns a new descriptor that names an assembly, a type and a static method as
    /// strings, which Invoker uses to reach platform code.
    /// </summary>
    private static class PlatformInvokeInfo {
      public static Invoker.InvokeInfo FocusApplication {
        get {
          return new Invoker.InvokeInfo("PRIVIVAN.AlbeRix.Windows", "PRIVIVAN.AlbeRix.Platform.Windows.PlatformWindows",
            "FocusAppStatic", true);
        }
      }

      public static Invoker.InvokeInfo Message {
        get {
          return new Invoker.InvokeInfo("PRIVIVAN.AlbeRix.Windows", "PRIVIVAN.AlbeRix.Platform.Windows.PlatformWindows",
            "MessageStatic", true);
        }
      }

      public static Invoker.InvokeInfo GetApplicationVersion {
        get {
          return new Invoker.InvokeInfo("PRIVIVAN.AlbeRix.Windows", "PRIVIVAN.AlbeRix.Platform.Windows.PlatformWindows",
            "GetApplicationVersionStatic", true);
        }
      }

      public static Invoker.InvokeInfo GetApplicationName {
        get {
          return new Invoker.InvokeInfo("PRIVIVAN.AlbeRix.Windows", "PRIVIVAN.AlbeRix.Platform.Windows.PlatformWindows",
            "GetApplicationNameStatic", true);
        }
      }

      public static Invoker.InvokeInfo GetApplicationLocation {
        get {
          return new Invoker.InvokeInfo("PRIVIVAN.AlbeRix.Windows", "PRIVIVAN.AlbeRix.Platform.Windows.PlatformWindows",
            "GetApplicationLocationStatic", true);
        }
      }

      public static Invoker.InvokeInfo GetTickCount {
        get {
          return new Invoker.InvokeInfo("PRIVIVAN.AlbeRix.Windows", "PRIVIVAN.AlbeRix.Platform.Windows.PlatformWindows",
            "GetTickCountStatic", true);
        }
      }
    }


    /// <summary>
    /// Routes any unhandled exception to Error.Fatal, requesting a crash dump when
    /// Startup.Options.CrashDumpOnFail is set. An ExceptionObject that is not an Exception arrives
    /// as null.
    /// </summary>
    private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
      Error.Fatal("A Fatal Error Has Occurred And This Application Must Close.", e.ExceptionObject as Exception, Startup.Options.CrashDumpOnFail, true);
    }


    private static void FocusApplication() {
      Invoker.Invoke(null, PlatformInvokeInfo.FocusApplication);
    }

    internal static void Message(string text) {
      Invoker.Invoke(new[] { text }, PlatformInvokeInfo.Message);
    }

    private static AlbeRixVersion GetApplicationVersion() {
      return new AlbeRixVersion(Invoker.Invoke<Version>(null, PlatformInvokeInfo.GetApplicationVersion));
    }

    private static string GetApplicationName() {
      return Invoker.Invoke<string>(null, PlatformInvokeInfo.GetApplicationName);
    }

    private static string GetApplicationLocation() {
      return Invoker.Invoke<string>(null, PlatformInvokeInfo.GetApplicationLocation);
    }

    /// <summary>
    /// Returns the result of the platform GetTickCountStatic method as a long.
    /// </summary>
    internal static long GetTickCount() {

      return Invoker.Invoke<long>(null, PlatformInvokeInfo.GetTickCount);
    }


    /// <summary>
    /// OnLoad failures are logged here, so a throwing module does not propagate out of LoadModule.
    /// </summary>
    private static void ModuleLoaded(IModule module, Assembly assembly) {
      try {
        module.OnLoad(assembly);
      } catch (Exception e) {
        Log.AppLog.ErrorException("Module OnLoad failed.", e);
      }
    }

  }

}
