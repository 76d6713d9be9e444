/*
 * Defines DtcInfo, a plain holder for a trouble code's description texts, FMI, SPN and manual
 * link. It also defines J1939TroubleCode, which takes its identity from a hash string given at
 * construction and shares one fixed set of five display fields across all its instances.
 */
using System.Collections.Generic;
using PRIVIVAN.AlbeRix.Service.TroubleCode;

namespace PRIVIVAN.AlbeRix.ComEngine.J1939.Services {
    public class DtcInfo {
        public string Description { get; set; }
        public string ShortDescription { get; set; }
        public int Fmi { get; set; }
        public int Spn { get; set; }
        public string ManualLink { get; set; }
    }

    public class J1939TroubleCode : TroubleCode {
        private string _hash;

        /// <summary>
        /// The dictionary is static, so every instance reports the same five fields, and each key
        /// equals its field's Name.
        /// </summary>
        private static Dictionary<string, TroubleCodeField> _availableFields = new Dictionary<string, TroubleCodeField> {
                { "Active", new TroubleCodeField { Name = "Active", Description = "Active" } },
                { "Description", new TroubleCodeField { Name = "Description", Description = "Description" } },
                { "ShortDescription", new TroubleCodeField { Name = "ShortDescription", Description = "ShortDescription" } },
                { "SPN", new TroubleCodeField { Name = "SPN", Description = "SPN" } },
                { "FMI", new TroubleCodeField { Name = "FMI", Description = "FMI" } }
            };

        public override IReadOnlyDictionary<string, TroubleCodeField> AvailableFields {
            get { return _availableFields; }
        }


        public J1939TroubleCode(string uniqueHash) {
            _hash = uniqueHash;
        }

        /// <summary>
        /// Returns the constructor's string unchanged, so a null given there comes back as null.
        /// </summary>
        public override string GetHash() {
            return _hash;
        }
    }
}
