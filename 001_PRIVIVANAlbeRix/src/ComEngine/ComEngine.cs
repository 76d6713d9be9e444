/*
 * Keeps at most one protocol engine per concrete engine type in a process-wide dictionary, so
 * callers can look up an existing engine by its Type before building a new one. CacheEngine stores
 * an engine under its runtime type and replaces any earlier entry for that type, and TryFindEngine
 * returns the engine or null. The static constructor creates the dictionary and subscribes to
 * ComLink state changes. Any link that reports Disconnected empties the whole cache, whichever
 * link it was.
 */
using PRIVIVAN.AlbeRix.ComLinks;
using System;
using System.Collections.Generic;

namespace PRIVIVAN.AlbeRix.ComEngine
{
    public static class ComEngine
    {
        public class ComEngineCacheItem
        {
            public IComEngine Engine { get; }

            public ComEngineCacheItem(IComEngine engine)
            {
                Engine = engine;
            }
        }

        /// <summary>
        /// Private wrapper around the public cache item; only the wrapped ComEngineCacheItem's
        /// engine is ever handed out.
        /// </summary>
        private class ComEngineCacheItemInternal
        {
            public ComEngineCacheItem CacheItem { get; set; }
        }

        private static IDictionary<Type, ComEngineCacheItemInternal> _engineCache;

        static ComEngine()
        {
            _engineCache = new Dictionary<Type, ComEngineCacheItemInternal>();
            ComLink.ComLinkStateChanged += ComLink_ComLinkStateChanged;
        }

        public static IComEngine TryFindEngine(Type t)
        {
            var engineIntern = TryFindEngineInternal(t);
            if (engineIntern != null)
                return engineIntern.CacheItem.Engine;
            return null;
        }

        public static void CacheEngine(IComEngine engine)
        {
            // The key is the runtime type, so a derived engine is stored under its own type, and a
            // lookup by a base or interface type will not find it.
            var t = engine.GetType();
            // Evicting first keeps Dictionary.Add from throwing on a duplicate key, so the newest
            // engine of a type replaces the older one.
            EvictEngine(t);
            _engineCache.Add(t, new ComEngineCacheItemInternal
            {
                CacheItem = new ComEngineCacheItem(engine)
            });
        }

        private static ComEngineCacheItemInternal TryFindEngineInternal(Type t)
        {
            // A missing type gives null rather than the KeyNotFoundException the indexer would
            // throw.
            if (_engineCache.ContainsKey(t))
                return _engineCache[t];
            return null;
        }

        private static ComEngineCacheItemInternal EvictEngine(Type t)
        {
            var cachedEngine = TryFindEngineInternal(t);
            if (cachedEngine != null)
                _engineCache.Remove(t);

            return cachedEngine;
        }

        private static void ComLink_ComLinkStateChanged(object sender, ComLink.ComLinkStateChangedEventArg e)
        {
            // Other states leave the cache as it is.
            if(e.State == DeviceState.Connected)
                OnLinkConnected(e.Link);
            else if (e.State == DeviceState.Disconnected)
                OnLinkDisconnected(e.Link);
        }

        private static void OnLinkConnected(IComLink link)
        {
        }

        private static void OnLinkDisconnected(IComLink link)
        {
            // When a link is disconnected, the cached engines are dropped.
            _engineCache.Clear();
        }
    }
}
