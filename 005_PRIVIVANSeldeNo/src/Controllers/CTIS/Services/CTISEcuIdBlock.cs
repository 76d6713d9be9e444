/*
 * Supplies the fixed catalogue of ECU identification fields a CTIS controller can report. The
 * catalogue is one static dictionary shared by every instance and keyed by the same text as each
 * field's Name. EcuIdService uses those keys to pick the template for each value it fills in.
 */
using System;
using System.Collections.Generic;
using PRIVIVAN.AlbeRix.Controllers;
using PRIVIVAN.AlbeRix.Service.EcuId;

namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Services
{
    public class CTISEcuIdBlock : EcuIdBlock
    {
        /// <summary>
        /// Each entry is a template: EcuIdService copies its Name, Description and AccessLevel into
        /// a new field rather than changing it, so these shared entries stay as declared. Looking
        /// up a key that isn't here throws KeyNotFoundException.
        /// </summary>
        private static Dictionary<string, EcuIdField> _availableFields = new Dictionary<string, EcuIdField>()
        {
            {"Model", new EcuIdField {Name = "Model", Description = "Model"}},
            {"Configuration", new EcuIdField {Name = "Configuration", Description = "Configuration"}},
            {"SerialNumber", new EcuIdField {Name = "SerialNumber", Description = "Component Serial Number"}},
            {"SoftwareVersion", new EcuIdField {Name = "SoftwareVersion", Description = "Software Version"}},
            {"DateCode", new EcuIdField {Name = "DateCode", Description = "Date Code"}},
            {"ResetCount", new EcuIdField {Name = "ResetCount", Description = "Reset Counter"}},
            {"ECUPartNumber", new EcuIdField {Name = "ECUPartNumber", Description = "ECU Part Number"}},
            {"ECUHardwareSerialNumber", new EcuIdField {Name = "ECUHardwareSerialNumber", Description = "ECU HW Serial Number"}},
            
            {"SoftwareBuild", new EcuIdField {Name = "SoftwareBuild", Description = "Software Build"}},
            {"SoftwareVariant", new EcuIdField {Name = "SoftwareVariant", Description = "Software Variant"}},
            {"EcuType", new EcuIdField {Name = "EcuType", Description = "ECU Type"}},
            {"EcuLocation", new EcuIdField {Name = "EcuLocation", Description = "ECU Location"}},
            {"EcuManufacturerName", new EcuIdField {Name = "EcuManufacturerName", Description = "ECU Manufacturer"}},
            {"EcuHardwareId", new EcuIdField {Name = "EcuHardwareId", Description = "ECU Hardware ID"}},
        };

        public override IReadOnlyDictionary<string, EcuIdField> AvailableFields
        {
            get { return _availableFields; }
        }
    }
}
