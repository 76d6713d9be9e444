/*
 * Carries a controller and whether it is present, as raised by Controller's ControllerPresence
 * event.
 */
using System;

namespace PRIVIVAN.AlbeRix.Controllers
{
    public class ControllerPresenceEventArgs : EventArgs
    {
        public IController Controller { get; }
        public bool IsPresent { get; }

        public ControllerPresenceEventArgs(IController controller, bool isPresent)
        {
            Controller = controller;
            IsPresent = isPresent;
        }
    }
}
