/*
 * Describes one unit as read from a database field map: its identity, the controller type to
 * instantiate, which protocol engine configuration to use and whether that engine may be shared
 * with other units.
 */
using System;
using System.Collections.Generic;

namespace PRIVIVAN.AlbeRix.Data.AppDatabase
{
  public class EcuDescriptor
    {

    #region Properties

    public Int64 Id { get; set; }

    public String Name { get; set; }

    public String Description { get; set; }

    public String Category { get; set; }

    /// <summary>
    /// Resolved by name with Type.GetType, so a null name or one that cannot be resolved leaves it
    /// null.
    /// </summary>
    public Type ControllerDataType { get; set; }

    public int ComEngineId { get; set; }

    /// <summary>
    /// Selects both the engine descriptor and its configuration rows; it is filled from the
    /// ComEngineConfig field.
    /// </summary>
    public int ComEngineConfigId { get; set; }

    /// <summary>
    /// When true, Ecu reuses a cached engine of the same type instead of creating and configuring a
    /// new one.
    /// </summary>
    public bool ComEngineShared { get; set; }

    public bool AutoDiscover { get; set; }

    public Int32 Customer { get; set; }

    public String Database { get; set; }

    public Boolean MonitorDisconnect { get; set; }

    #endregion

    #region Creation

    public EcuDescriptor()
    { 
    }

    public static EcuDescriptor Create(IDictionary<string, object> fields)
    {
      string controllerDataType = DBField.Get<string>(fields, "ControllerDataType");

      return new EcuDescriptor
      {
        Id = DBField.Get<Int64>(fields, "Id"),
        Name = DBField.Get<string>(fields, "Name"),
        Description = DBField.Get<string>(fields, "Description"),
        Category = DBField.Get<string>(fields, "Category"),
        ControllerDataType = controllerDataType == null ? null : Type.GetType(controllerDataType),
        ComEngineId = DBField.Get<int>(fields, "ComEngineId"),
        ComEngineConfigId = DBField.Get<int>(fields, "ComEngineConfig"),
        ComEngineShared = DBField.Get<Boolean>(fields, "ComEngineShared"),
        AutoDiscover  =DBField.Get<Boolean>(fields, "AutoDiscover"),
        Customer = DBField.Get<int>(fields, "Customer"),
        Database = DBField.Get<string>(fields, "Database"),
        MonitorDisconnect =DBField.Get<Boolean>(fields, "MonitorDisconnect"),
      };

    }

    #endregion

   }


  
}
