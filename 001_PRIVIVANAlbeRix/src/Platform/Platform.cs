/*
 * Static holder for the StorageType enum used when asking for storage paths.
 */
namespace PRIVIVAN.AlbeRix.Platform
{
    public static class Platform
    {
        public enum StorageType
        {
            Local,
            Private
        }
    }
}
