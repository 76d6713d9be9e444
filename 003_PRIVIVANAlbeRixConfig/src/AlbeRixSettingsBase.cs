/*
 * Defines the backend contract: persistence operations, GetValue and SetValue hooks behind a
 * public indexer, and an internal Init that receives the object whose properties describe the
 * settings.
 */
namespace PRIVIVAN.AlbeRix.Config
{
    /// <summary>
    /// Summary description for AlbeRixSettingsBase
    /// </summary>
    public abstract class AlbeRixSettingsBase : IDAppLSettings
    {
             
        public abstract void Save();
       
        public abstract void Reset();
      
        public abstract void Reload();
    

        public abstract void Upgrade();     
       
        protected abstract void SetValue(string prop,object value);

        protected abstract object GetValue(string prop);
  

        /// <summary>
        /// The wrapper's constructor calls this before any indexer access. The Windows backend has
        /// no store until it runs.
        /// </summary>
        internal abstract void Init(object target);
        public virtual object this[string prop]
        {
            get
            {
                return this.GetValue(prop);
            }
            set
            {
                this.SetValue(prop, value);
            }
        }
    }
}
