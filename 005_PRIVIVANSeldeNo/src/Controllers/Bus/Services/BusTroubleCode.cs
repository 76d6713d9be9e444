using System.Collections.Generic;
using PRIVIVAN.AlbeRix.Service.TroubleCode;

namespace PRIVIVAN.SeldeNo.Controllers.Bus.Services
{
    /// <summary>
    /// Represents a trouble code that occurs on bus controllers.
    /// </summary>
    public class BusTroubleCode : TroubleCode
    {
        private string _hash;
        
        /// <summary>
        /// Available fields to display.
        /// </summary>
        public override IReadOnlyDictionary<string, TroubleCodeField> AvailableFields { get { return _availableFields; } }

        /// <summary>
        /// Initialize a new instance of the <see cref="BusTroubleCode" /> class.
        /// </summary>
        /// <param name="uniqueHash"></param>
        public BusTroubleCode(string uniqueHash)
        {
            _hash = uniqueHash;
        }

        /// <summary>
        /// Returns the unique hash string for the data in the instance.
        /// </summary>
        /// <returns></returns>
        public override string GetHash()
        {
            return _hash;
        }

        /// <summary>
        /// Available fields templates.
        /// </summary>
        private static Dictionary<string, TroubleCodeField> _availableFields = new Dictionary<string, TroubleCodeField>
        {
            {"Active", new TroubleCodeField {Name = "Active", Description = "Active"}},
            {"Description", new TroubleCodeField {Name = "Description", Description = "Description"}},
            {"ShortDescription", new TroubleCodeField {Name = "ShortDescription", Description = "ShortDescription"}},
            {"ControllerPosition", new TroubleCodeField {Name = "ControllerPosition", Description = "Controller Position"}},
            {"SPN", new TroubleCodeField {Name = "SPN", Description = "SPN"}},
            {"FMI", new TroubleCodeField {Name = "FMI", Description = "FMI"}},
            {"ManualLink", new TroubleCodeField {Name = "ManualLink", Description = "Manual Link"}},
        };
    }
}
