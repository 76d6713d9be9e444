/*
 * Common contract for settings: string-keyed value access plus four persistence operations,
 * implemented by wrapper and backends.
 */
namespace PRIVIVAN.AlbeRix.Config
{
    /// <summary>
    /// Summary description for IDAppLSettings
    /// </summary>
    public interface IDAppLSettings
    {
        object this[string prop] { get; set; }
              
        void Save();
               
        void Reset();
      
        void Reload();
     
        void Upgrade();
    }
}
