/*
 * Pairs a section name with its parameter dictionary; the one-argument constructor starts with an
 * empty dictionary, while the two-argument one stores the given dictionary itself, so later
 * changes to that dictionary show through Parameters.
 */
using System.Collections.Generic;

namespace PRIVIVAN.AlbeRix.Config {
    /// <summary>
    /// A named section of key/value configuration parameters.
    /// </summary>
    public class ConfigSection {
        public string Name { get; private set; }

        public IDictionary<string, string> Parameters { get; private set; }

        public ConfigSection( string name ) : this( name, new Dictionary<string, string>() ) {
        }

        public ConfigSection( string name, IDictionary<string, string> parameters ) {
            Name = name;
            Parameters = parameters;
        }
    }
}
