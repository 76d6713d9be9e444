/*
 * Forwards the string indexer and the Save, Reset, Reload and Upgrade calls to a platform backend
 * without change. The constructor wires the backend to this object, so that one backend instance
 * serves this wrapper.
 */
namespace PRIVIVAN.AlbeRix.Config
{
    /// <summary>
    /// Summary description for AlbeRixPlatformSettings
    /// </summary>
    public class AlbeRixPlatformSettings<T> : IDAppLSettings
        where T : AlbeRixSettingsBase
    {
        private readonly T _baseSettings;
        
       
        public  object this[string prop]
            {
                get
                {
                    return this._baseSettings[prop];
                }
                set
                {
                    this._baseSettings[prop] = value;
                }
            }

        public AlbeRixPlatformSettings(T baseSettings)
        {           
            this._baseSettings = baseSettings;
            // This wrapper is passed rather than the backend, so Init reads the properties and
            // attributes declared on the concrete subclass of this wrapper.
            this._baseSettings.Init(this);
        }        
        public void Save()
        {
            this._baseSettings.Save();
        }

        public void Reset()
        {
            this._baseSettings.Reset();
        }

        public void Reload()
        {
            this._baseSettings.Reload();
        }

        public void Upgrade()
        {
            this._baseSettings.Upgrade();
        }
    }
}
