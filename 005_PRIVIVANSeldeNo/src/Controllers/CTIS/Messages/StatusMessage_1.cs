/*
 * Unpacks the controller's main status payload: terrain and load, four two-bit flags, a pressure
 * state for each of four channels, harness and ECU identifiers, supply pressure, per-channel
 * supply-grab bits, fault lamp bits and a status summary. The constructor allocates the arrays and
 * the fault display so that Create can fill them by index. Lookup helpers turn nibble codes into
 * CTISController enums and map codes they do not list to NotAvailable or Error.
 */
using static PRIVIVAN.SeldeNo.SeldelioApp;

namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Messages
{
    public class StatusMessage_1
    {
        #region Public Constants

        public const int PGN = 0xFF00;

        #endregion

        #region Public Properties

        public CTISController.Terrain Terrain { get; set; }
        public CTISController.Load Load { get; set; }
        public QuadBool RunFlat { get; set; }
        public QuadBool OverSpeed { get; set; }
        public QuadBool CTISEnabled { get; set; }

        public CTISController.PressureStatus[] Status { get; }

        public float SupplyPressure { get; set; }
        public CTISController.StatusSummary StatusSummary { get; set; }

        public byte HarnessConfig { get; set; }
        public ECU_IDTypes ECU_ID { get; set; }

        public UIFaultDisplay FaultDisplay { get; private set; }
        public QuadBool CompressorFlag { get; set; }
        public bool[] ChannelSupplyGrab { get; private set; }

        #endregion

        #region Private Constructors

        /// <summary>
        /// Status and ChannelSupplyGrab each have four slots, one per channel. CompressorFlag
        /// starts as NotAvailable, but Create always overwrites it.
        /// </summary>
        private StatusMessage_1()
        {
            Status = new CTISController.PressureStatus[4];
            FaultDisplay = new UIFaultDisplay();
            CompressorFlag = QuadBool.NotAvailable;
            ChannelSupplyGrab = new bool[4];
        }

        #endregion

        #region Public Methods

        public static StatusMessage_1 Create(byte[] data)
        {
            StatusMessage_1 msg = new StatusMessage_1();

            // Byte 0 packs terrain in its low nibble and load in its high nibble, so 0x23 gives
            // Highway and Full.
            msg.Terrain = GetTerrain(data[0] & 0x0F);
            msg.Load = GetLoad((data[0] & 0xF0) >> 4);
            // Byte 1 holds four two-bit fields from bit 0 upward: RunFlat, OverSpeed, CTISEnabled
            // and CompressorFlag. For example, 0x4D gives the raw values 1, 3, 0 and 1, which are
            // cast to QuadBool without any range check.
            msg.RunFlat = (QuadBool)((data[1] & 0x03) >> 0);
            msg.OverSpeed = (QuadBool)((data[1] & 0x0C) >> 2);
            msg.CTISEnabled = (QuadBool)((data[1] & 0x30) >> 4);
            msg.CompressorFlag = (QuadBool)((data[1] & 0xC0) >> 6);

            // Bytes 2 and 3 each carry two channel states, low nibble first. Byte 2 = 0x31 gives
            // PressureCheck for channel 1 and Inflate for channel 2.
            msg.Status[0] = GetPressureStatus((data[2] & 0x0F) >> 0);
            msg.Status[1] = GetPressureStatus((data[2] & 0xF0) >> 4);
            msg.Status[2] = GetPressureStatus((data[3] & 0x0F) >> 0);
            msg.Status[3] = GetPressureStatus((data[3] & 0xF0) >> 4);

            msg.HarnessConfig = data[4];

            // Supply pressure is the raw byte with no scaling, so 0xFF arrives as 255.
            msg.SupplyPressure = data[5];

            msg.StatusSummary = GetStatusSummary((data[7] & 0x0F) >> 0);

            // The ECU identifier is the high nibble of byte 6. Codes 3 and 5, and any code without
            // a case such as 8, leave ECU_ID at its default, ID_4x4.
            switch ((data[6] & 0xF0) >> 4)
            {
                case 0x00: { msg.ECU_ID = ECU_IDTypes.ID_4x4; break; }
                case 0x01: { msg.ECU_ID = ECU_IDTypes.ID_4x4Ag; break; }
                case 0x02: { msg.ECU_ID = ECU_IDTypes.ID_6x6F; break; }
                case 0x04: { msg.ECU_ID = ECU_IDTypes.ID_8x8F; break; }
                case 0x06: { msg.ECU_ID = ECU_IDTypes.ID_6x6R; break; }
                case 0x07: { msg.ECU_ID = ECU_IDTypes.ID_8x8R; break; }
                case 0x0E: { msg.ECU_ID = ECU_IDTypes.Error; break; }
                case 0x0F: { msg.ECU_ID = ECU_IDTypes.NotAvailable; break; }
                case 0x05:
                case 0x03: { break; }
            }

            // The low four bits of byte 6 mark supply grab for channels 1 to 4. A byte of 0x25
            // sets channels 1 and 3, and its high nibble 2 gives ID_6x6F.
            if ((data[6] & 0x01) == 0x01)
            {
                msg.ChannelSupplyGrab[0] = true;
            }

            if ((data[6] & 0x02) == 0x02)
            {
                msg.ChannelSupplyGrab[1] = true;
            }

            if ((data[6] & 0x04) == 0x04)
            {
                msg.ChannelSupplyGrab[2] = true;
            }

            if ((data[6] & 0x08) == 0x08)
            {
                msg.ChannelSupplyGrab[3] = true;
            }

            // Each lamp flag is one bit of byte 7, and bit 6 is not read. A byte of 0x82 sets only
            // HighwayRedLEDOn and ActiveSPN.
            msg.FaultDisplay.AllLEDsOff = ((data[7] & 0x01) == 0x01);
            msg.FaultDisplay.HighwayRedLEDOn = ((data[7] & 0x02) == 0x02);
            msg.FaultDisplay.CrossCountryRedLEDOn = ((data[7] & 0x04) == 0x04);
            msg.FaultDisplay.MudSandSnowRedLEDOn = ((data[7] & 0x08) == 0x08);
            msg.FaultDisplay.EmergencyRedLEDOn = ((data[7] & 0x10) == 0x10);
            msg.FaultDisplay.RunFlatLEDFlashes = ((data[7] & 0x20) == 0x20);
            msg.FaultDisplay.ActiveSPN = ((data[7] & 0x80) == 0x80);

            return msg;
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Codes 0 to 3 are the four terrains and 15 is NotAvailable; codes 4 to 14 give Error.
        /// </summary>
        private static CTISController.Terrain GetTerrain(int b)
        {
            switch (b)
            {
                case (0x00): { return CTISController.Terrain.Emergency; }
                case (0x01): { return CTISController.Terrain.MudSandSnow; }
                case (0x02): { return CTISController.Terrain.CrossCountry; }
                case (0x03): { return CTISController.Terrain.Highway; }
                case (0x0F): { return CTISController.Terrain.NotAvailable; }
                default:
                    return CTISController.Terrain.Error;
            }
        }

        /// <summary>
        /// Load codes 0 to 2 name a load, and every other nibble, including 3, gives NotAvailable.
        /// </summary>
        private static CTISController.Load GetLoad(int b)
        {
            switch (b)
            {
                case (0x00): { return CTISController.Load.Empty; }
                case (0x01): { return CTISController.Load.Partial; }
                case (0x02): { return CTISController.Load.Full; }
                case (0x03): { return CTISController.Load.NotAvailable; }
                default:
                    return CTISController.Load.NotAvailable;
            }
        }

        /// <summary>
        /// Codes 7, 8, 9 and 15 have no case and give NotAvailable.
        /// </summary>
        private static CTISController.PressureStatus GetPressureStatus(int b)
        {
            switch (b)
            {
                case (0x00): { return CTISController.PressureStatus.Maintain; }
                case (0x01): { return CTISController.PressureStatus.PressureCheck; }
                case (0x02): { return CTISController.PressureStatus.InflateWait; }
                case (0x03): { return CTISController.PressureStatus.Inflate; }
                case (0x04): { return CTISController.PressureStatus.DeflateWait; }
                case (0x05): { return CTISController.PressureStatus.Deflate; }
                case (0x06): { return CTISController.PressureStatus.Dump; }
                case (0x0A): { return CTISController.PressureStatus.Diagnostic; }
                case (0x0B): { return CTISController.PressureStatus.CycleTest; }
                case (0x0C): { return CTISController.PressureStatus.Shutdown; }
                case (0x0D): { return CTISController.PressureStatus.CSO; }
                case (0x0E): { return CTISController.PressureStatus.NoOp; }
                default:
                    return CTISController.PressureStatus.NotAvailable;
            }
        }

        /// <summary>
        /// Only codes 0, 1, 3, 5 and 6 have a summary, matching the numbering used by
        /// GetPressureStatus; 2, 4 and 7 upward give NotAvailable.
        /// </summary>
        private static CTISController.StatusSummary GetStatusSummary(int b)
        {
            switch (b)
            {
                case (0x00): { return CTISController.StatusSummary.Maintain; }
                case (0x01): { return CTISController.StatusSummary.PressureCheck; }
                case (0x03): { return CTISController.StatusSummary.Inflate; }
                case (0x05): { return CTISController.StatusSummary.Deflate; }
                case (0x06): { return CTISController.StatusSummary.Dump; }
                default:
                    return CTISController.StatusSummary.NotAvailable;
            }

        }

        #endregion

        #region Public Enums

        /// <summary>
        /// Declaration order makes ID_4x4 equal to 0, the value ECU_ID holds when Create finds no
        /// matching case.
        /// </summary>
        public enum ECU_IDTypes
        {
            ID_4x4,
            ID_4x4Ag,
            ID_6x6F,
            ID_8x8F,
            ID_6x6R,
            ID_8x8R,
            Error,
            NotAvailable
        }

        #endregion

        #region Public Classes

        /// <summary>
        /// Holder for the lamp bits of byte 7. FaultDisplay has only a private setter, so callers
        /// change these flags rather than replace the object.
        /// </summary>
        public class UIFaultDisplay
        {
            public bool AllLEDsOff { get; set; }
            public bool HighwayRedLEDOn { get; set; }
            public bool CrossCountryRedLEDOn { get; set; }
            public bool MudSandSnowRedLEDOn { get; set; }
            public bool EmergencyRedLEDOn { get; set; }
            public bool RunFlatLEDFlashes { get; set; }
            public bool ActiveSPN { get; set; }
        }

        #endregion
    }
}
