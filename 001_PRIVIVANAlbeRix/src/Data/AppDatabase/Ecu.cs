/*
 * Builds a configured vehicle control unit from database rows. Create turns each stored setting
 * into a typed ParameterInfo, obtains a protocol engine from the link (reusing a cached one when
 * the descriptor marks it shared) and loads the unit's locations. MakeController then instantiates
 * the descriptor's controller type around that engine. It fills the controller by reflection,
 * copying in every parameter whose name matches an attributed property, the same way the engine is
 * configured.
 */
using PRIVIVAN.AlbeRix.ComEngine;
using PRIVIVAN.AlbeRix.ComLinks;
using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.AlbeRix.Controllers;
using PRIVIVAN.AlbeRix.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRIVIVAN.AlbeRix.Data.AppDatabase
{
  public class Ecu
  {
    #region Construction and Initialization

    /// <summary>
    /// Holds the unit's own parameters, filled once in Create and read again by every
    /// MakeController call.
    /// </summary>
    public ConfigInfo Config { get; private set; }
    public EcuDescriptor Descriptor { get; private set; }
    public IController Controller { get; set; }
    IComLink _link;

    private Ecu()
    {
      Config = new ConfigInfo();
    }

    public static Ecu Create(IComLink link, EcuDescriptor ecuDescriptor)
    {
      var instance = new Ecu();
      instance._link = link;
      instance.Descriptor = ecuDescriptor;

      // Each row holds a parameter id and its raw string value; GetParameter resolves the name and
      // type and evaluates the value.
      var ecuConfig = App.Instance.Data.GetEcuConfig(ecuDescriptor.Id);
      foreach (var config in ecuConfig)
      {
        instance.Config.Parameters.Add(GetParameter(config.ParameterId, config.ParameterValue));
      }

      instance.Engine = instance.MakeProtocolEngine(link, ecuDescriptor); 
      instance.Locations = EcuLocation.Create(App.Instance.Data, ecuDescriptor);

      return instance;
    }

    #endregion

    #region Methods

    public IController MakeController(EcuLocation selectedLocation)
    {
      IController controller = null;
      // Only a location from this unit's own list yields a controller; any other argument returns
      // null.
      var location = Locations.Where(x => x == selectedLocation).FirstOrDefault();

      if (location != null)
      {
        // The controller type needs a public constructor taking the engine as its only argument.
        controller = Activator.CreateInstance(Descriptor.ControllerDataType, new object[] { this.Engine }) as IController;

        var props = Reflect.GetPropertiesWithAttributeType<AppDataParameterAttribute>(controller.GetType());
        // The chosen location is passed through so that delegate-valued parameters can compute
        // their value for it.
        SetObjectProperties(controller, Config.Parameters, location);

        (controller as BaseController).EcuDescriptor = this;
        (controller as BaseController).EcuLocation = selectedLocation;
      }

      return controller;
    }

    private IComEngine MakeProtocolEngine(IComLink link, EcuDescriptor ecuDescriptor)
    {
      var comEngineDescriptor = App.Instance.Data.GetComEngineDescriptor(ecuDescriptor.ComEngineConfigId);
      var comEngineConfig = App.Instance.Data.GetComEngineConfig(comEngineDescriptor.ConfigTable, ecuDescriptor.ComEngineConfigId);

      IComEngine engine = null;
      bool cacheEngine = false;

      // Example: two units are marked shared and use the same engine type. For the first, nothing
      // is cached, so it builds, configures and caches an engine. The second gets that cached
      // engine and skips configuration, so both run with the first unit's engine settings.
      if (ecuDescriptor.ComEngineShared)
      {
        cacheEngine = true;
        engine = ComEngine.ComEngine.TryFindEngine(comEngineDescriptor.ComEngineDataType);
      }

      if (engine == null)
      {
        var comEngineParams = new List<ParameterInfo>();

        engine = link.GetProtocolEngine(comEngineDescriptor.ComEngineDataType);

        foreach (var config in comEngineConfig)
        {
          comEngineParams.Add(GetParameter(config.ParameterId, config.ParameterValue));
        }
        // Engine settings have no location, so delegate-valued parameters are called with null.
        SetObjectProperties(engine, comEngineParams, null);
      }

      if (cacheEngine)
      {
        ComEngine.ComEngine.CacheEngine(engine);
      }
      return engine;
    }

    private static void SetObjectProperties(object obj, List<ParameterInfo> parameters, Parameterized parameterizedObj)
    {
      var dataParams = Reflect.GetPropertiesWithAttributeType<AppDataParameterAttribute>(obj.GetType());
      foreach (var propInfo in dataParams)
      {
        // Names match ignoring case, and the first matching parameter wins; attributed properties
        // with no match keep their current value.
        var paramValue = parameters.Find(p=> p.ParameterName.ToLower() == propInfo.Attribute.ParameterName.ToLower());
        if (paramValue != null)
        {
          // A delegate value is first evaluated against the supplied object; its result, like a
          // plain value, is then converted to the property's type before assignment.
          if (paramValue.ParameterValue.GetType() == typeof(Parameterized.ParamDelegate))
          {
            propInfo.Property.SetValue(obj, DBField.ChangeType((paramValue.ParameterValue as Parameterized.ParamDelegate)(parameterizedObj), propInfo.Property.PropertyType));
          }
          else
          {
            propInfo.Property.SetValue(obj, DBField.ChangeType(paramValue.ParameterValue, propInfo.Property.PropertyType));
          }
        }
      }

    }

    private static ParameterInfo GetParameter(long parameterId, string parameterValue)
    {
      var parameter = App.Instance.Data.GetParameter(parameterId);
      return new ParameterInfo()
      {
        ParameterName = parameter.ParameterName,
        ParameterType = parameter.ParameterType,
        ParameterValue = Parameterized.EvalParamValue(parameterValue, parameter.ParameterType)
      };
    }

    #endregion

    #region Properties


    public IList<EcuLocation> Locations
    {
      get;
      private set;
    }
    public IComEngine Engine { get; private set; }
    #endregion

    #region ConfigInfo

    public class ConfigInfo
    {
      public List<ParameterInfo> Parameters { get; set; }

      public ConfigInfo()
      {
        Parameters = new List<ParameterInfo>();
      }
    }

    public class ParameterInfo
    {
      public string ParameterName { get; set; }
      public Type ParameterType { get; set; }
      public object ParameterValue { get; set; }
    }

    #endregion

  }
}
