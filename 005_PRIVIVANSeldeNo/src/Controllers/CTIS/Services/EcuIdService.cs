/*
 * Assembles an ECU identification block for a CTIS controller from four reads on it: ECU id,
 * component id, misc config 1 and software id. Their values are copied into a CTISEcuIdBlock. Each
 * value is paired with a template from CTISEcuIdBlock.AvailableFields and given an explicit Order,
 * so the listed order follows those numbers rather than the order of the AddField calls.
 */
using System;
using PRIVIVAN.AlbeRix.ComEngine.J1939.Messages;
using PRIVIVAN.AlbeRix.Controllers;
using PRIVIVAN.AlbeRix.Service.EcuId;
using PRIVIVAN.SeldeNo.Controllers.CTIS.Messages;

namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Services
{
    public class EcuIdService : IEcuIdService
    {
        /// <inheritdoc />
        public string Name
        {
            get { return "Ecu ID service for CTIS controllers."; }
        }

        /// <inheritdoc />
        public EcuIdBlock GetEcuId(IController controller, Action<EcuIdBlock> onFieldReceived = null)
        {
            // The controller must be a CTISController; anything else makes ctis null and the next
            // line throws NullReferenceException.
            var ctis = controller as CTISController;

            var ecuId = ctis.GetEcuId(2000);
            var componentId = ctis.GetComponentId(2000);
            var miscConfig1 = ctis.GetMiscConfig1(2000);
            var softwareId = ctis.GetSoftwareId(2000);

            // Software id fields are read by position: build at 0, variant at 1, version at 2,
            // each falling back to "Unknown" when the list is too short. With two fields, for
            // example, build and variant are filled and version stays "Unknown".
            string version = "Unknown";
            if (softwareId.Fields.Count >= 3)
            {
                version = softwareId.Fields[2];
            }

            string variant = "Unknown";
            if (softwareId.Fields.Count >= 2)
            {
                variant = softwareId.Fields[1];
            }

            string build = "Unknown";
            if (softwareId.Fields.Count >= 1)
            {
                build = softwareId.Fields[0];
            }

            var ecuidBlock = new CTISEcuIdBlock();
            // As mapped here, the Model field takes the component id's Make, and the Configuration
            // field takes its Model.
            ecuidBlock.AddField(MakeField(ecuidBlock.AvailableFields["Model"], 0, componentId.Make, null));
            ecuidBlock.AddField(MakeField(ecuidBlock.AvailableFields["Configuration"], 3, componentId.Model, null));
            ecuidBlock.AddField(MakeField(ecuidBlock.AvailableFields["SerialNumber"], 2, componentId.SerialNumber, null));
            ecuidBlock.AddField(MakeField(ecuidBlock.AvailableFields["SoftwareVersion"], 1, version, null));
            ecuidBlock.AddField(MakeField(ecuidBlock.AvailableFields["ResetCount"], 4, miscConfig1.ResetCounter.ToString(), null));
            ecuidBlock.AddField(MakeField(ecuidBlock.AvailableFields["ECUPartNumber"], 5, ecuId.EcuPartNumber, null));
            ecuidBlock.AddField(MakeField(ecuidBlock.AvailableFields["ECUHardwareSerialNumber"], 6, ecuId.EcuSerialNumber, null));
            ecuidBlock.AddField(MakeField(ecuidBlock.AvailableFields["SoftwareBuild"], 7, build, null));
            ecuidBlock.AddField(MakeField(ecuidBlock.AvailableFields["SoftwareVariant"], 8, variant, null));
            ecuidBlock.AddField(MakeField(ecuidBlock.AvailableFields["EcuType"], 9, ecuId.EcuType, null));
            ecuidBlock.AddField(MakeField(ecuidBlock.AvailableFields["EcuLocation"], 10, ecuId.EcuLocation, null));
            ecuidBlock.AddField(MakeField(ecuidBlock.AvailableFields["EcuManufacturerName"], 11, ecuId.EcuManufacturerName, null));
            ecuidBlock.AddField(MakeField(ecuidBlock.AvailableFields["EcuHardwareId"], 12, ecuId.EcuHardwareId, null));

            return ecuidBlock;
        }

        /// <summary>
        /// Returns a new field built from the template's name, description and access level plus
        /// the given value and order, so the shared static templates are not modified.
        /// </summary>
        private EcuIdField MakeField(EcuIdField fieldTemplate, int order, string value, byte[] rawValue)
        {
            return new EcuIdField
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
