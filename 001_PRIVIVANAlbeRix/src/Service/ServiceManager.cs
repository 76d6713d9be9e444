using System;
using System.Collections.Generic;

namespace PRIVIVAN.AlbeRix.Service
{
    /// <summary>
    /// Holds one service instance per service interface and controller type. A service is
    /// created when it is first fetched and the same instance is returned from then on. A
    /// controller type with no service of its own gets the one registered for its nearest base
    /// type.
    /// </summary>
    public class ServiceManager
    {
        private class Entry
        {
            public Type ImplType;
            public object Instance;
        }

        private readonly Dictionary<Tuple<Type, Type>, Entry> _services = new Dictionary<Tuple<Type, Type>, Entry>();
        private readonly object _sync = new object();

        /// <summary>
        /// Registers TImpl as the TSvc service of controllerType. Registering the same
        /// implementation again keeps the instance already made.
        /// </summary>
        public void RegisterService<TSvc, TImpl>(Type controllerType) where TImpl : TSvc
        {
            var key = Tuple.Create(typeof(TSvc), controllerType);
            lock (_sync)
            {
                Entry entry;
                if (_services.TryGetValue(key, out entry) && entry.ImplType == typeof(TImpl))
                    return;

                _services[key] = new Entry { ImplType = typeof(TImpl) };
            }
        }

        /// <summary>
        /// The TSvc service of controllerType or of its nearest base type; default when none.
        /// </summary>
        public TSvc GetService<TSvc>(Type controllerType)
        {
            lock (_sync)
            {
                for (var type = controllerType; type != null; type = type.BaseType)
                {
                    Entry entry;
                    if (_services.TryGetValue(Tuple.Create(typeof(TSvc), type), out entry))
                    {
                        if (entry.Instance == null)
                            entry.Instance = Activator.CreateInstance(entry.ImplType);
                        return (TSvc)entry.Instance;
                    }
                }
            }

            return default(TSvc);
        }
    }
}
