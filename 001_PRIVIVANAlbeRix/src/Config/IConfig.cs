/*
 * Central configuration contract. It holds whether the RP1210 INI is case sensitive and the tool
 * address. It binds screen interfaces to screen types, optionally under a binding key, and binds
 * logic types to screen types. It also returns named configuration sections, the platform and a
 * database instance.
 */
using System;
using PRIVIVAN.AlbeRix.Data.AppDatabase;
using PRIVIVAN.AlbeRix.Platform;
using PRIVIVAN.AlbeRix.UI.Screen;

namespace PRIVIVAN.AlbeRix.Config {
    public interface IConfig {
        bool Rp1210IniIsCaseSensitive { get; set; }

        int ToolAddress { get; set; }

        /// <summary>
        /// Both type parameters only have to implement IScreen; the constraint does not require
        /// ScreenType to implement ScreenInterface.
        /// </summary>
        void BindScreen<ScreenInterface, ScreenType>()
            where ScreenInterface : IScreen where ScreenType : IScreen;

        void BindScreen<ScreenInterface, ScreenType>( object bindingKey )
            where ScreenInterface : IScreen where ScreenType : IScreen;

        void ClearScreenBindings();

        IScreen GetScreen<T>() where T : IScreen;

        IScreen GetScreen( Type t );

        IScreen GetScreen( Type t, object bindingKey );

        IScreen GetScreen<T>( object bindingKey ) where T : IScreen;

        /// <summary>
        /// params lets one call register the logic binding under zero or more keys.
        /// </summary>
        void BindLogic<LogicInterface, LogicType, ScreenType>( params object[] bindingKeys )
            where LogicInterface : IScreenLogic where LogicType : IScreenLogic where ScreenType : IScreen;

        void ClearLogicBindings();

        IScreenLogic GetLogic<ScreenType>() where ScreenType : IScreen;

        IScreenLogic GetLogic( Type screenType );

        ConfigSection GetConfigSection( string name );
        IPlatform GetPlatform();
        IAppData CreateDatabaseInstance();
    }
}
