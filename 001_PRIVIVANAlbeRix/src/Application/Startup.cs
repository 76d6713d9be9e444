/*
 * Entry point that sets startup options and logging, then hands off to App in single- or
 * multi-instance mode. The action passed to App forces creation of the application object before
 * running the caller's start function, and start's result decides whether App raises shutdown.
 */
using System;
using PRIVIVAN.AlbeRix.Base;
using PRIVIVAN.AlbeRix.Logging;

namespace PRIVIVAN.AlbeRix.Application {
  public static class Startup {

    public static StartupOptions Options { get; private set; }

    public class StartupOptions {

      public bool CrashDumpOnFail { get; set; }
      public string LogConfigFileName { get; set; }
      public StartupOptions() {
        CrashDumpOnFail = false;
      }
    }
    
    /// <summary>
    /// Options and logging are set up before App.RunSingleInstance, so the crash handler it
    /// installs can read Options.
    /// </summary>
    public static void GoSingleInstance(string uniqueId, Func<bool> start, StartupOptions options = null, object[] configArgs = null) {

      Initialize(options);

      App.RunSingleInstance(uniqueId, configArgs, () => {
        if (options == null) options = new StartupOptions();
        return Go(start);
      });

    }

    public static void GoMultiInstance(string uniqueId, Func<bool> start, StartupOptions options = null, object[] configArgs = null) {

      Initialize(options);

      App.RunMultiInstance(uniqueId, configArgs, () => {
        if (options == null) options = new StartupOptions();
        return Go(start);
      });

    }

    /// <summary>
    /// Reading App.Instance builds the application object. On failure, Error.End reports it and
    /// false is returned, so App skips Shutdown.
    /// </summary>
    private static bool Go(Func<bool> start) {

      bool success = false;
      Exception e = null;
      string msg = "";
      try {
        var app = App.Instance;
        success = true;
      } catch (Exception exception) {
        e = exception;
        msg = "Failed to create application instance.";
      }

      if (!success) {
        Error.End(msg, e, false);
        return false;
      }

      return start();

    }

    private static void Initialize(StartupOptions options) {

      Options = options;

      if (Options == null) {
        Options = new StartupOptions();
      }

      InitLogging(Options);

      Log.AppLog.Trace("Initializing application.");
    }

    /// <summary>
    /// Without a file name, logging keeps its existing configuration.
    /// </summary>
    private static void InitLogging(StartupOptions options) {
      if (!string.IsNullOrEmpty(options.LogConfigFileName)) {
        Log.SetLogConfiguration(options.LogConfigFileName);
      }
    }

  }
}
