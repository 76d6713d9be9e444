namespace PRIVIVAN.AlbeRix.Config {
    public interface IConfigManager {
        /// <summary>
        /// Gets the ConfigSetion value associated with the specificed key
        /// </summary>
        /// <param name="name">The key specifying the desired configuration section</param>
        /// <returns>The ConfigSection value associated with the specified key</returns>
        ConfigSection GetConfigSection( string name );
    }
}
