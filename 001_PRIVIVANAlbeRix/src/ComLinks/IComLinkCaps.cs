/*
 * Exposes a link's capabilities as a dictionary of untyped values keyed by string.
 */
using System.Collections.Generic;

namespace PRIVIVAN.AlbeRix.ComLinks {
    public interface IComLinkCaps {
        IDictionary<string, object> Capabilities { get; }
    }
}
