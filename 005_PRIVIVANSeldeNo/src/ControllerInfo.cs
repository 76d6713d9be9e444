/*
 * Pairs a CTIS controller with a Time.Tick stamp of when it was last heard from, first set at
 * construction.
 */
using PRIVIVAN.SeldeNo.Controllers.CTIS;
using PRIVIVAN.AlbeRix.Base;

namespace PRIVIVAN.SeldeNo
{
    public class ControllerInfo    
    {
        public CTISController Controller { get; private set; }
        public long LastHeardFrom { get; set; }

        public ControllerInfo(CTISController controller)
        {
            Controller = controller;
            LastHeardFrom = Time.Tick;
        }
    }
}
