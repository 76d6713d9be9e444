/*
 * Declares what an application host supplies: storage paths, the application database, demo-mode
 * settings, registration of default and per-controller screens and services, controller and system
 * configuration setters, and an event for controller configuration changes.
 */
using PRIVIVAN.AlbeRix;
using PRIVIVAN.AlbeRix.Controllers;
using System;
using System.Collections.Generic;

namespace PRIVIVAN.SeldeNo
{
  public interface ISeldelioConfig
  {
    event Action<ControllerConfigurationChangedArgs> ControllerConfigurationChanged;

    string UserSharedDataPath { get; }
    string ManualsPath { get; }
    string DataPath { get; }
    string ApplicationDatabase { get; }
    bool DemoModeEnabled { get; }

    IReadOnlyCollection<DemoModeConfig> DemoModes { get; }

    void RegisterDefaultScreens();

    void RegisterDefaultServices();

    void RegisterControllerScreens(IController controller);

    void RegisterControllerServices(IController controller);

    void SetControllerConfiguration(IController controller);

    void SetSystemConfiguration(SystemType sysType);
  }
}
