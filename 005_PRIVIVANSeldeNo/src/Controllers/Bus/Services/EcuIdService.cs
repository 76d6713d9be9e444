/*
 * Builds an ECU identification block for a BusController by issuing three requests, each with the
 * argument 2000, for ECU, component and software identification, and copying their fields into a
 * BusEcuIdBlock. Software identification fields 0, 1 and 2 become build, variant and version, and
 * each falls back to "Unknown" when the list is too short. Each field is copied from a template in
 * AvailableFields and given a fixed display order.
 */
using PRIVIVAN.AlbeRix.Controllers;
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using PRIVIVAN.AlbeRix.ComEngine.J1939.Messages;
using PRIVIVAN.AlbeRix.Service.EcuId;
using PRIVIVAN.SeldeNo.Controllers.Bus;
using System;

namespace PRIVIVAN.SeldeNo.Controllers.Bus.Services
{
  public class EcuIdService : IEcuIdService
  {
    public string Name => "Ecu ID service for BUS controllers.";

    public EcuIdBlock GetEcuId(IController controller, Action<EcuIdBlock> onFieldReceived = null)
    {
      // The as cast yields null for any other controller type, and the next line dereferences the
      // result, so callers must pass a BusController.
      var busController = controller as BusController;
      var eid = busController.GetEcuId(2000);
      var compId = busController.GetComponentId(2000);
      var swId = busController.GetSoftwareId(2000);
      var version = "Unknown";

      if (swId.Fields.Count >= 3)
      {
        version = swId.Fields[2];
      }

      var variant = "Unknown";
      if (swId.Fields.Count >= 2)
      {
        variant = swId.Fields[1];
      }

      var build = "Unknown";
      if (swId.Fields.Count >= 1)
      {
        build = swId.Fields[0];
      }

      var result = new BusEcuIdBlock();

      // The order argument, not the call sequence, sets display order: Model 0, SoftwareVersion 1,
      // SerialNumber 2, Configuration 3, and then 4 to 11 in call order.
      result.AddField(MakeField(result.AvailableFields["Model"], 0, compId.Make, null));
      result.AddField(MakeField(result.AvailableFields["Configuration"], 3, compId.Model, null));
      result.AddField(MakeField(result.AvailableFields["SerialNumber"], 2, compId.SerialNumber, null));
      result.AddField(MakeField(result.AvailableFields["SoftwareVersion"], 1, version, null));
      result.AddField(MakeField(result.AvailableFields["ECUPartNumber"], 4, eid.EcuPartNumber, null));
      result.AddField(MakeField(result.AvailableFields["ECUHardwareSerialNumber"], 5, eid.EcuSerialNumber, null));
      result.AddField(MakeField(result.AvailableFields["SoftwareBuild"], 6, build, null));
      result.AddField(MakeField(result.AvailableFields["SoftwareVariant"], 7, variant, null));
      result.AddField(MakeField(result.AvailableFields["EcuType"], 8, eid.EcuType, null));
      result.AddField(MakeField(result.AvailableFields["EcuLocation"], 9, eid.EcuLocation, null));
      result.AddField(MakeField(result.AvailableFields["EcuManufacturerName"], 10, eid.EcuManufacturerName, null));
      result.AddField(MakeField(result.AvailableFields["EcuHardwareId"], 11, eid.EcuHardwareId, null));

      return result;
    }

    /// <summary>
    /// Copies name, description and access level from the template and takes value, raw value and
    /// order from the arguments, so the template itself is left unchanged.
    /// </summary>
    private EcuIdField MakeField(EcuIdField fieldTemplate, int order, string value, byte[] rawValue)
    {
      return new EcuIdField()
      {
        Name = fieldTemplate.Name,
        Description = fieldTemplate.Description,
        Value = value,
        RawValue = rawValue,
        AccessLevel = fieldTemplate.AccessLevel,
        Order = order
      };
    }
  }
}
