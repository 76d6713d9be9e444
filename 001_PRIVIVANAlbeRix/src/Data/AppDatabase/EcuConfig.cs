/*
 * Holds one stored setting of a unit, read from a database field map; the value stays a raw string
 * until Ecu.GetParameter evaluates it against the parameter's type.
 */
using System.Collections.Generic;

namespace PRIVIVAN.AlbeRix.Data.AppDatabase
{
  public class EcuConfig
  {
    public long EcuId { get; set; }

    public long ParameterId { get; set; }

    public string ParameterValue { get; set; }



    public static EcuConfig Create(IDictionary<string, object> fields)
    {
      return new EcuConfig
      {
        EcuId = DBField.Get<long>(fields, "EcudId"),
        ParameterId= DBField.Get<long>(fields, "ParameterId"),
        ParameterValue = DBField.Get<string>(fields, "ParameterValue")
      };

    }
  }
}
