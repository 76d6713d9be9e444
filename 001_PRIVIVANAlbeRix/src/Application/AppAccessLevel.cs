using PRIVIVAN.AlbeRix.Logging;
using PRIVIVAN.AlbeRix.Utilities;

namespace PRIVIVAN.AlbeRix.Application
{
    public class AppAccessLevel
    {
        public AppAccessLevel()
        {
            
        }
    }
}
