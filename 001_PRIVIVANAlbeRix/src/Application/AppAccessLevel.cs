/*
 * Declares a public class with no state, whose constructor does nothing.
 */
using PRIVIVAN.AlbeRix.Logging;

namespace PRIVIVAN.AlbeRix.Application
{
    public class AppAccessLevel
    {
        public AppAccessLevel()
        {
            
        }
    }
}
