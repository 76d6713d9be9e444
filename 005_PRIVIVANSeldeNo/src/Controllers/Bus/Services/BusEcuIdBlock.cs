/*
 * Defines the fixed catalog of ECU identification fields that bus controllers can display. The
 * static dictionary holds twelve entries, each keyed by the same string as its Name, with
 * Description as the display label. Every BusEcuIdBlock instance shares this one catalog rather
 * than building its own, so adding or renaming an entry changes it for all blocks at once.
 */
using System.Collections.Generic;
using PRIVIVAN.AlbeRix.Service.EcuId;

namespace PRIVIVAN.SeldeNo.Controllers.Bus.Services
{
    /// <summary>
    /// Represents an ecu id block for bus controllers.
    /// </summary>
    public class BusEcuIdBlock : EcuIdBlock
    {
        /// <summary>
        /// Available fields to display.
        /// </summary>
        public override IReadOnlyDictionary<string, EcuIdField> AvailableFields
        {
            // Every instance returns the same static dictionary, so the result is a shared set of
            // field definitions, not values read from any particular controller.
            get { return _availableFields; }
        }

        /// <summary>
        /// Create a new instance of the <see cref="BusEcuIdBlock" /> class.
        /// </summary>
        public BusEcuIdBlock()
        {
        }

        /// <summary>
        /// Available field templates.
        /// </summary>
        private static Dictionary<string, EcuIdField> _availableFields = new Dictionary<string, EcuIdField>
        {
            {"Model", new EcuIdField {Name = "Model", Description = "Model"}},
            {"Configuration", new EcuIdField {Name = "Configuration", Description = "Configuration"}},
            {"SerialNumber", new EcuIdField {Name = "SerialNumber", Description = "Component Serial Number"}},
            {"SoftwareVersion", new EcuIdField {Name = "SoftwareVersion", Description = "Software Version"}},
            {"ECUPartNumber", new EcuIdField {Name = "ECUPartNumber", Description = "ECU Part Number"}},
            {"ECUHardwareSerialNumber", new EcuIdField {Name = "ECUHardwareSerialNumber", Description = "ECU HW Serial Number"}},
            {"SoftwareBuild", new EcuIdField {Name = "SoftwareBuild", Description = "Software Build"}},
            {"SoftwareVariant", new EcuIdField {Name = "SoftwareVariant", Description = "Software Variant"}},
            {"EcuType", new EcuIdField {Name = "EcuType", Description = "ECU Type"}},
            {"EcuLocation", new EcuIdField {Name = "EcuLocation", Description = "ECU Location"}},
            {"EcuManufacturerName", new EcuIdField {Name = "EcuManufacturerName", Description = "ECU Manufacturer"}},
            {"EcuHardwareId", new EcuIdField {Name = "EcuHardwareId", Description = "ECU Hardware ID"}}
        };
    }
}
