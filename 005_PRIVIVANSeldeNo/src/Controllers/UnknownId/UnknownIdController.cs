/*
 * Stands in for a control unit that could not be identified, passing the work to a rebuilt copy of
 * the controller that was active before. On connect, it asks the application for the previously
 * active controller, passing the bootloader type in a list. It then builds a new controller from
 * that one's descriptor and location, gives it this controller's destination address and connects
 * it. That rebuilt controller lives in one field, which the ActualController property, Connect,
 * Disconnect and the fault-code lookup all share.
 */
using System;
using System.Collections.Generic;
using PRIVIVAN.AlbeRix.Controllers;
using PRIVIVAN.AlbeRix.Controllers.DataRequester;
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using PRIVIVAN.AlbeRix.ComEngine.CAN;
using PRIVIVAN.AlbeRix.ComEngine.J1939.Services;
using PRIVIVAN.AlbeRix.Helpers;
using PRIVIVAN.AlbeRix.Controllers.J1939;
using PRIVIVAN.SeldeNo.Controllers;
using PRIVIVAN.AlbeRix.ComEngine;
using PRIVIVAN.SeldeNo.Controllers.Bootloader;
using PRIVIVAN.AlbeRix;


namespace PRIVIVAN.SeldeNo.Controllers.UnknownId
{
    public class UnknownIdController : SeldelioController
    {
        #region Variables
        /// <summary>
        /// Stays null until Connect or the first ActualController read; GetCodeDescription checks
        /// it to choose between delegating and the default text.
        /// </summary>
        private IController mActualController = null;
        #endregion

        #region ReadOnly Properties
        public override string Description { get { return "Incorrect ID Resistor (" + this.NetworkLocation + ")"; } }
        public override IDataRequester Requester { get { return ActualController?.Requester; } }
        public IController ActualController
        { 
            get
            {
                // Built lazily on first read; if no previous controller is found it stays null, so
                // every later read tries again.
                if (mActualController == null)
                {
                    mActualController = InitActualController();
                }

                return mActualController;
            }
        }
        #endregion

        #region Constructor(s)
        public UnknownIdController(J1939Engine engine, byte destAddress, byte sourceAddress) : base(engine, destAddress, sourceAddress) { Init(); }
        public UnknownIdController(J1939Engine engine) : base(engine) { Init(); }
        #endregion

        #region IController Functions
        public override void Connect()
        {
            base.Connect();

            // Rebuilt on every connect, after the base connect; Connected is raised even when no
            // previous controller was found and the field is null.
            mActualController = InitActualController();
            OnStateChanged(new ControllerStateChangedEventArgs(ControllerState.Connected));
        }
        public override void Disconnect()
        {
            // The rebuilt controller is disconnected before the base, and only if one was found.
            if (mActualController != null)
            {
                mActualController.Disconnect();
            }

            base.Disconnect();
            OnStateChanged(new ControllerStateChangedEventArgs(ControllerState.NotActive));
        }
        #endregion
        #region DtcInfo lookup table functions
        public override DtcInfo GetCodeDescription(int spn, int fmi)
        {
            if(mActualController != null)
            {
                // The rebuilt controller's own fault-code table answers the lookup.
                return ((mActualController as BaseControllerJ1939).GetCodeDescription(spn, fmi));
            }

            // If there is no actual controller, then return a default message.
            DtcInfo localDtcInfo = new DtcInfo();
            // For example, spn 100 and fmi 1 give "No description available. (SPN=100/FMI=1)" in
            // both description fields.
            localDtcInfo.Spn = spn;
            localDtcInfo.Fmi = fmi;
            localDtcInfo.Description = String.Format("No description available. (SPN={0}/FMI={1})", spn.ToString(), fmi.ToString());
            localDtcInfo.ShortDescription = String.Format("No description available. (SPN={0}/FMI={1})", spn.ToString(), fmi.ToString());

            return (localDtcInfo);
        }
        #endregion

        #region Private Functions
        private void Init()
        {
            Name = "Incorrect ID Resistor";
        }


        private IController InitActualController()
        {
            IController actualController = null;

            //  Reset to the Previous Active Controller and give it our destination address.
            IController prevActive = SeldelioApp.Instance.CheckForOtherControllerTypes(this,
                new List<Type>()
                {
                    {typeof(BootloaderController)}
                });

            if (prevActive != null)
            {
                // Takes the previous controller's location, and the next line gives it this
                // controller's destination address before it connects.
                actualController = prevActive.EcuDescriptor.MakeController(prevActive.EcuLocation);
                (actualController as BaseControllerJ1939).DestAddress = DestAddress;
                actualController.Connect();
            }

            return actualController;
        }
        #endregion
    }
}
