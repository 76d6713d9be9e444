/*
 * Carries the new ControllerState; the parameterless constructor leaves State at its default until
 * it is set.
 */
using System;

namespace PRIVIVAN.AlbeRix.Controllers
{
    public class ControllerStateChangedEventArgs : EventArgs
    {
        public ControllerState State { get; set; }

        public ControllerStateChangedEventArgs()
        {
        }

        public ControllerStateChangedEventArgs(ControllerState state)
        {
            State = state;
        }
    }
}
