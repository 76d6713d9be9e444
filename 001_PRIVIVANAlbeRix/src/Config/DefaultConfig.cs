/*
 * Resolves screens and screen logic through two separate binders, turns .config sections into
 * ConfigSection objects, and loads the Windows platform by reflection on first request. A
 * GetScreen or GetLogic lookup can only find something after the matching Bind call, and the Clear
 * methods drop every binding in their binder. The platform is the one piece of state kept between
 * calls: it is cached once loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using PRIVIVAN.AlbeRix.Base;
using PRIVIVAN.AlbeRix.Data.AppDatabase;
using PRIVIVAN.AlbeRix.Platform;
using PRIVIVAN.AlbeRix.UI.Screen;

namespace PRIVIVAN.AlbeRix.Config {
    /// <summary>
    /// The configuration App uses when the application names none. Screens are bound to screen
    /// types through one NinjectBinder, optionally under a binding key; screen logic is bound
    /// through another, keyed by the screen type it serves. Sections are read from the
    /// application's .config file. Subclasses override GetPlatform and CreateDatabaseInstance.
    /// </summary>
    public class DefaultConfig : IConfig {
        /// <summary>
        /// Binding parameter names; keyed screen bindings and keyed lookups build the same
        /// BindingKey parameter through KeyParams, and logic bindings and lookups both tag the
        /// screen type under ScreenType.
        /// </summary>
        protected const string BindingKeyParam = "BindingKey";
        protected const string ScreenTypeParam = "ScreenType";

        /// <summary>
        /// Set by the first GetPlatform call that loads the type; while it stays null, each call
        /// tries the load again.
        /// </summary>
        private IPlatform _platform;

        protected object[] Args { get; private set; }

        protected NinjectBinder ScreenBinder { get; private set; }

        protected NinjectBinder LogicBinder { get; private set; }

        public virtual bool Rp1210IniIsCaseSensitive { get; set; } = false;

        public virtual int ToolAddress { get; set; } = 0xF9;

        public DefaultConfig( object[] args ) {
            // A null argument array becomes an empty one, so subclasses can read Args without a
            // null check.
            Args = args ?? new object[0];
            ScreenBinder = new NinjectBinder();
            LogicBinder = new NinjectBinder();
        }

        public virtual void BindScreen<ScreenInterface, ScreenType>()
            where ScreenInterface : IScreen where ScreenType : IScreen {
            ScreenBinder.Bind<ScreenInterface, ScreenType>();
        }

        public virtual void BindScreen<ScreenInterface, ScreenType>( object bindingKey )
            where ScreenInterface : IScreen where ScreenType : IScreen {
            // The key is wrapped as a one-item BindingKey parameter list, the same list
            // GetScreen(Type, object) builds for its lookup.
            ScreenBinder.Bind<ScreenInterface, ScreenType>( KeyParams( bindingKey ) );
        }

        public virtual void ClearScreenBindings() {
            ScreenBinder.ClearBindings();
        }

        public virtual IScreen GetScreen<T>() where T : IScreen {
            return GetScreen( typeof( T ) );
        }

        public virtual IScreen GetScreen( Type t ) {
            // The cast with "as" turns a resolved object that is not an IScreen into null instead
            // of throwing.
            return ScreenBinder.Get( t ) as IScreen;
        }

        public virtual IScreen GetScreen( Type t, object bindingKey ) {
            return ScreenBinder.Get( t, KeyParams( bindingKey ) ) as IScreen;
        }

        public virtual IScreen GetScreen<T>( object bindingKey ) where T : IScreen {
            return GetScreen( typeof( T ), bindingKey );
        }

        /// <summary>
        /// Binds the logic of screens of ScreenType, once per binding key when keys are given.
        /// </summary>
        public virtual void BindLogic<LogicInterface, LogicType, ScreenType>( params object[] bindingKeys )
            where LogicInterface : IScreenLogic where LogicType : IScreenLogic where ScreenType : IScreen {
            var screenParam = new BindingParam( ScreenTypeParam, typeof( ScreenType ) );
            // With no keys, one binding carries only the screen type; with keys, each key gets its
            // own binding, so BindLogic<I, L, S>("a", "b") registers two bindings tagged S plus
            // "a" and S plus "b".
            if( bindingKeys == null || bindingKeys.Length == 0 ) {
                // Registered under IScreenLogic, which is the service type GetLogic requests.
                LogicBinder.Bind<IScreenLogic, LogicType>( new List<BindingParam> { screenParam } );
                return;
            }

            foreach( var key in bindingKeys ) {
                LogicBinder.Bind<IScreenLogic, LogicType>( new List<BindingParam> { screenParam, new BindingParam( BindingKeyParam, key ) } );
            }
        }

        public virtual void ClearLogicBindings() {
            LogicBinder.ClearBindings();
        }

        public virtual IScreenLogic GetLogic<ScreenType>() where ScreenType : IScreen {
            return GetLogic( typeof( ScreenType ) );
        }

        public virtual IScreenLogic GetLogic( Type screenType ) {
            // The lookup passes only the screen-type parameter and no binding key.
            return LogicBinder.Get<IScreenLogic>( new List<BindingParam> { new BindingParam( ScreenTypeParam, screenType ) } );
        }

        /// <summary>
        /// The named section of the application's .config file (a NameValueSectionHandler or
        /// DictionarySectionHandler section), or null when there is none.
        /// </summary>
        public virtual ConfigSection GetConfigSection( string name ) {
            // ConfigurationManager.GetSection returns null for a section that does not exist,
            // which falls through to the final branch and returns null.
            var section = ConfigurationManager.GetSection( name );
            var parameters = new Dictionary<string, string>();
            if( section is NameValueCollection ) {
                var values = (NameValueCollection) section;
                foreach( string key in values.AllKeys ) {
                    // For a key that appears more than once, the NameValueCollection indexer
                    // returns its values joined by commas; for example values "1" and "2" become
                    // "1,2".
                    parameters[ key ] = values[ key ];
                }
            } else if( section is IDictionary ) {
                foreach( DictionaryEntry entry in (IDictionary) section ) {
                    // Null entry values are kept as null rather than turned into empty strings.
                    parameters[ entry.Key.ToString() ] = entry.Value == null ? null : entry.Value.ToString();
                }
            } else {
                // A section built by any other handler type is treated the same as a missing one.
                return null;
            }

            return new ConfigSection( name, parameters );
        }

        /// <summary>
        /// The platform of the PRIVIVAN.AlbeRix.Windows assembly when it can be loaded, else null.
        /// </summary>
        public virtual IPlatform GetPlatform() {
            if( _platform == null ) {
                // Type.GetType with an assembly-qualified name returns null when the type cannot
                // be found, and that case leaves _platform null.
                var type = Type.GetType( "PRIVIVAN.AlbeRix.Platform.Windows.PlatformWindows, PRIVIVAN.AlbeRix.Windows" );
                if( type != null ) {
                    // If the created object does not implement IPlatform, the cast yields null and
                    // the next call tries again.
                    _platform = Activator.CreateInstance( type ) as IPlatform;
                }
            }

            return _platform;
        }

        public virtual IAppData CreateDatabaseInstance() {
            // The base configuration returns no database, so callers get null unless a subclass
            // overrides this method.
            return null;
        }

        protected static IList<BindingParam> KeyParams( object bindingKey ) {
            // Each call builds a new one-item list, so a caller's list never reaches another
            // binding.
            return new List<BindingParam> { new BindingParam( BindingKeyParam, bindingKey ) };
        }
    }
}
