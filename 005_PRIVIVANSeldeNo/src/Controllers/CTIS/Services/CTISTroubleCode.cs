/*
 * Represents one CTIS trouble code whose identity is a hash fixed at construction and returned
 * unchanged by GetHash. TroubleCodeService builds that hash from an A or H prefix plus SPN and
 * FMI. The same fault reported as active and as previously active therefore yields two distinct
 * codes.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using PRIVIVAN.AlbeRix.Service.TroubleCode;

namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Services
{
    public class CTISTroubleCode : TroubleCode
    {
        private string _hash;

        /// <summary>
        /// Static and shared by all instances; TroubleCodeService reads these templates by key and
        /// copies their name and description into new fields.
        /// </summary>
        private static Dictionary<string, TroubleCodeField> _availableFields = new Dictionary<string, TroubleCodeField>()
        {
            {"Active", new TroubleCodeField { Name = "Active", Description = "Active"}},
            {"Description", new TroubleCodeField {Name = "Description", Description = "Description"}},
            {"ShortDescription", new TroubleCodeField {Name = "ShortDescription", Description = "ShortDescription"}},
            {"ControllerPosition", new TroubleCodeField {Name = "ControllerPosition", Description = "Controller Position"}},
            {"SPN", new TroubleCodeField {Name = "SPN", Description = "SPN"}},
            {"FMI", new TroubleCodeField {Name = "FMI", Description = "FMI"}},
            {"ManualLink", new TroubleCodeField {Name = "ManualLink", Description = "Manual Link"}},
        };

        public override IReadOnlyDictionary<string, TroubleCodeField> AvailableFields
        {
            get { return _availableFields; }
        }

        public CTISTroubleCode(string uniqueHash)
        {
            _hash = uniqueHash;
        }

        public override string GetHash()
        {
            return _hash;
        }
    }
}
