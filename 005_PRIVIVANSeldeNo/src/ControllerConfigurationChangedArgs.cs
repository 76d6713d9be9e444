/*
 * Event argument data carrying a new controller and the active navigation and main screen types.
 */
using System;
using PRIVIVAN.AlbeRix.Controllers;

namespace PRIVIVAN.SeldeNo
{
    public class ControllerConfigurationChangedArgs
    {
        public IController NewController { get; set; }
        public Type ActiveNavScreen { get; set; }
        public Type ActiveScreen { get; set; }
    }
}
