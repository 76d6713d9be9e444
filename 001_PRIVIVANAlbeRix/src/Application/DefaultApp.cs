/*
 * Default application object that builds its services from the configuration as the App lifecycle
 * events arrive. The constructor subscribes to those events; AppReady creates the screen manager
 * and platform, and AppInitialized creates and refreshes the database. On shutdown, screens are
 * disposed and the platform exits. Subclasses extend behaviour through the protected virtual
 * hooks, each called from the matching internal handler.
 */
using System;
using PRIVIVAN.AlbeRix.Config;
using PRIVIVAN.AlbeRix.Base;
using PRIVIVAN.AlbeRix.UI.Screen;
using PRIVIVAN.AlbeRix.Data.AppDatabase;
using PRIVIVAN.AlbeRix.Logging;
using PRIVIVAN.AlbeRix.Platform;
using PRIVIVAN.AlbeRix.Service;

namespace PRIVIVAN.AlbeRix.Application {
  public class DefaultApp : IApplication {

    public IConfig Configuration { get; set; }

    public ScreenManager ScreenManager { get; private set; }

    public IPlatform Platform { get; private set; }

    public ServiceManager ServiceManager { get; private set; }

    public IAppData Data { get; private set; }

    public IAppContext AppContext { get; private set; } = null;

    /// <summary>
    /// Subscribing in the constructor matters because App raises AppLoaded right after constructing
    /// this object; a handler attached later would miss it.
    /// </summary>
    public DefaultApp() {
      ServiceManager = new ServiceManager();
      Error.ShuttingDown += OnErrorShutdownInternal;
      App.AppShuttingDown += OnShuttingDownInternal;
      App.AppReady += OnAppReadyInternal;
      App.AppInitialized += OnAppInitializedInternal;
      App.AppLoaded += OnAppLoadedInternal;
    }

    protected virtual void OnErrorShutdown(Error.ShutdownType type, Exception e) {
    }

    protected virtual void OnShuttingDown(App.ShutdownEventArgs args) {
    }

    protected virtual void OnAppReady() {
    }

    /// <summary>
    /// Runs after AppReady has set the platform, because SignalAppReady raises AppReady first. If
    /// the configuration returns a null Data, setting ToolAddress and refreshing are skipped.
    /// </summary>
    protected virtual void OnAppInitialized() {
      try {
        Data = Configuration.CreateDatabaseInstance();
        if (Data != null) {
          Data.SetDataParameter("ToolAddress", Configuration.ToolAddress);
          Data.RefreshData();
        }
      } catch (Exception e) {
        // The application still starts, but the failure is reported.
        Log.AppLog.ErrorException("Failed to create or load the application database.", e);
      }
    }

    protected virtual void OnAppLoaded() {

    }

    /// <summary>
    /// App sets Configuration before raising any of these events. ScreenManager stays null when no
    /// containers are given.
    /// </summary>
    private void OnAppReadyInternal(App.AppReadyEventArgs appArgs) {
      AppContext = appArgs.AppContext;
      var containers = appArgs.ScreenContainers;
      if (containers != null) {
        ScreenManager = new ScreenManager(containers, Configuration);
      }

      Platform = Configuration.GetPlatform();
      Platform.GetSystemInfo(false).LogInfo(Log.AppLog, false);
      OnAppReady();
    }

    private void OnAppInitializedInternal(App.AppLoadedEventArgs args) {
      OnAppInitialized();
    }

    private void OnAppLoadedInternal(App.AppLoadedEventArgs args) {
      OnAppLoaded();
    }



    private void OnErrorShutdownInternal(Error.ShutdownType type, Exception e) {
      OnErrorShutdown(type, e);
    }

    /// <summary>
    /// The subclass hook runs before the screens are disposed and the platform exits, so it can
    /// still use them.
    /// </summary>
    private void OnShuttingDownInternal(App.ShutdownEventArgs args) {
      OnShuttingDown(args);

      if (ScreenManager != null) ScreenManager.Dispose();
      Platform.Exit();
    }
  }
}
