/*
 * A module reports its name and whether it is loaded, and receives an Assembly in OnLoad.
 */
using System.Reflection;

namespace PRIVIVAN.AlbeRix {
    public interface IModule {
        string Name { get; }
        bool Loaded { get; }
        void OnLoad( Assembly assembly );
    }
}
