using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using PRIVIVAN.AlbeRix.Base;
using PRIVIVAN.AlbeRix.Logging;

namespace PRIVIVAN.AlbeRix
{
    /// <summary>
    /// App creates this when the assembly loads and calls OnLoad, which runs the static
    /// constructors of the assembly's [AlbeRixStaticInit] classes so that what they register
    /// exists before the application is ready. Each assembly is handled once per process;
    /// Loaded tells whether this library's own assembly has been.
    /// </summary>
    public class Module : IModule
    {
        private static readonly HashSet<Assembly> _loaded = new HashSet<Assembly>();

        public string Name
        {
            get { return "PRIVIVAN.AlbeRix"; }
        }

        public bool Loaded
        {
            get
            {
                lock (_loaded)
                    return _loaded.Contains(typeof(Module).Assembly);
            }
        }

        public void OnLoad(Assembly assembly)
        {
            lock (_loaded)
            {
                if (!_loaded.Add(assembly))
                    return;
            }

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
