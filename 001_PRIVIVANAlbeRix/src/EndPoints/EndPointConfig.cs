using System;
using System.Collections.Generic;

namespace PRIVIVAN.AlbeRix.Config
{
    /// <summary>
    /// The settings of one endpoint type, read from its configuration section (for example "Baud").
    /// </summary>
    public class EndPointConfig
    {
        public string Name { get; private set; }

        public IDictionary<string, string> Parameters { get; private set; }

        public EndPointConfig(string name, IDictionary<string, string> parameters)
        {
            Name = name;
            Parameters = new Dictionary<string, string>(parameters, StringComparer.OrdinalIgnoreCase);
        }
    }
}
