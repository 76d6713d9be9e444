using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using PRIVIVAN.AlbeRix.Base;
using PRIVIVAN.AlbeRix.Logging;

namespace PRIVIVAN.AlbeRix
{
    /// <summary>
    /// App creates this when the assembly loads and calls OnLoad, which runs the static
    /// constructors of the assembly's [AlbeRixStaticInit] classes so that what they register
    /// exists before the application is ready. It runs once per process.
    /// </summary>
    public class Module : IModule
    {
        private static bool _loaded;

        public string Name
        {
            get { return "PRIVIVAN.AlbeRix"; }
        }

        public bool Loaded
        {
            get { return _loaded; }
        }

        public void OnLoad(Assembly assembly)
        {
            if (_loaded)
                return;
            _loaded = true;

            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types;
            }

            foreach (var type in types)
            {
                if (type == null || !type.IsDefined(typeof(AlbeRixStaticInitAttribute), false))
                    continue;

                try
                {
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                }
                catch (Exception e)
                {
                    Log.AppLog.ErrorException("Static initialization failed: " + type.FullName, e);
                }
            }
        }
    }
}
