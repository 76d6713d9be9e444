/*
 * Decodes the controller's second status payload: system mode, diagnostic state, left and right
 * diagnostic selections for four channels, battery voltage, vehicle speed, engine RPM and a
 * terrain speed limit. It derives from J1939Message, so it can be built empty, built from data, or
 * refilled later through InitFromData. All three paths run the same static Init, which reads bytes
 * 0 to 6. Raw values 0xFE and 0xFF in the voltage, speed and RPM fields are left unscaled.
 */
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using System;

namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Messages
{
    public class StatusMessage_2 : J1939Message
    {
        #region Public Constants

        public const int PGN = 0xFF01;

        #endregion

        #region Public Properties

        public CTISController.SystemModeStatus SystemMode { get; set; }
        public CTISController.DiagnosticStateStatus DiagnosticState { get; set; }

        public CTISController.DiagnosticStatus[] DiagnosticStatusLeft { get; set; }
        public CTISController.DiagnosticStatus[] DiagnosticStatusRight { get; set; }

        public float BatteryVoltage { get; set; }
        public float VehicleSpeed { get; set; }
        public float EngineRPM { get; set; }

        public int TerrainSpeedLimit { get; set; }

        /// <summary>
        /// Reports 0xFF01 to the base class.
        /// </summary>
        public override int MessagePgn { get { return PGN; } }

        #endregion

        #region Public Constructors

        /// <summary>
        /// Passes null to the base and leaves the scalar fields at their defaults. The diagnostic
        /// arrays are still allocated so that a later Init can write into them by index.
        /// </summary>
        public StatusMessage_2()
            : base(null)
        {
            DiagnosticStatusLeft = new CTISController.DiagnosticStatus[4];
            DiagnosticStatusRight = new CTISController.DiagnosticStatus[4];
        }

        /// <summary>
        /// The arrays are allocated before Init because Init writes into them; in the other order
        /// it would throw NullReferenceException.
        /// </summary>
        public StatusMessage_2(byte[] data)
            : base(data)
        {
            DiagnosticStatusLeft = new CTISController.DiagnosticStatus[4];
            DiagnosticStatusRight = new CTISController.DiagnosticStatus[4];
            Init(this, data);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Create a message instance from the data array.
        /// </summary>
        /// <param name="data">Composite data array.</param>
        /// <returns>Message instance.</returns>
        public static StatusMessage_2 Create(byte[] data)
        {
            // Goes through the empty constructor, so the base receives null rather than the data,
            // unlike new StatusMessage_2(data).
            StatusMessage_2 msg = new StatusMessage_2();
            Init(msg, data);
            return msg;
        }

        public override void InitFromData(byte[] data)
        {
            Init(this, data);
        }

        #endregion

        #region Private Functions

        private static void Init(StatusMessage_2 msg, byte[] data)
        {
            // GetSystemStatus throws for low-nibble codes 4 to 15, so decoding stops here before
            // any other field is set.
            msg.SystemMode = GetSystemStatus((data[0] & 0x0F));
            msg.DiagnosticState = GetDiagnosticState((data[0] & 0xF0) >> 4);
            // Bytes 1 and 2 each hold two channels as four two-bit fields, alternating left then
            // right. Byte 1 = 0x06 gives Error for channel 1 left and Selected for channel 1
            // right.
            msg.DiagnosticStatusLeft[0] = GetDiagnosticStatus((data[1] & 0x03));
            msg.DiagnosticStatusRight[0] = GetDiagnosticStatus((data[1] & 0x0C) >> 2);
            msg.DiagnosticStatusLeft[1] = GetDiagnosticStatus((data[1] & 0x30) >> 4);
            msg.DiagnosticStatusRight[1] = GetDiagnosticStatus((data[1] & 0xC0) >> 6);
            msg.DiagnosticStatusLeft[2] = GetDiagnosticStatus((data[2] & 0x03));
            msg.DiagnosticStatusRight[2] = GetDiagnosticStatus((data[2] & 0x0C) >> 2);
            msg.DiagnosticStatusLeft[3] = GetDiagnosticStatus((data[2] & 0x30) >> 4);
            msg.DiagnosticStatusRight[3] = GetDiagnosticStatus((data[2] & 0xC0) >> 6);
            // Scaled before the int cast, so an odd raw value loses its half: 101 gives 50.5 and
            // then 50. A raw 0xFF gives 127, with no special case.
            msg.TerrainSpeedLimit = (int)(data[5] * 0.5f);
            // Each of these three fields first takes the raw byte and is scaled only when that
            // byte is not 0xFE or 0xFF. Raw 60 gives 12.0, while 0xFF stays 255.
            msg.BatteryVoltage = data[3];
            if (data[3] != 0xFF && data[3] != 0xFE)
            {
                msg.BatteryVoltage *= 0.2f;
            }
            // Speed uses half steps, so raw 80 gives 40.0.
            msg.VehicleSpeed = data[4];
            if (data[4] != 0xFF && data[4] != 0xFE)
            {
                msg.VehicleSpeed *= 0.5f;
            }
            // Engine speed uses steps of 20, so raw 90 gives 1800.
            msg.EngineRPM = data[6];
            if (data[6] != 0xFF && data[6] != 0xFE)
            {
                msg.EngineRPM *= 20;
            }
        }

        private static CTISController.SystemModeStatus GetSystemStatus(int b)
        {
            switch (b)
            {
                case 0x00: { return CTISController.SystemModeStatus.Normal; }
                case 0x01: { return CTISController.SystemModeStatus.Diagnostic; }
                case 0x02: { return CTISController.SystemModeStatus.CycleTest; }
                case 0x03: { return CTISController.SystemModeStatus.Shutdown; }
                default:
                    {
                        throw new Exception("Unknown value for system status: " + b);
                    }
            }
        }

        /// <summary>
        /// Codes 0 to 8 are defined states, and 9 to 15 give NotAvailable instead of throwing the
        /// way GetSystemStatus does.
        /// </summary>
        private static CTISController.DiagnosticStateStatus GetDiagnosticState(int b)
        {
            switch (b)
            {
                case (0x00): { return CTISController.DiagnosticStateStatus.AllMaintain; }
                case (0x01): { return CTISController.DiagnosticStateStatus.AllOff; }
                case (0x02): { return CTISController.DiagnosticStateStatus.Supply; }
                case (0x03): { return CTISController.DiagnosticStateStatus.Hold; }
                case (0x04): { return CTISController.DiagnosticStateStatus.Vent; }
                case (0x05): { return CTISController.DiagnosticStateStatus.PressureCheck; }
                case (0x06): { return CTISController.DiagnosticStateStatus.Inflate; }
                case (0x07): { return CTISController.DiagnosticStateStatus.Deflate; }
                case (0x08): { return CTISController.DiagnosticStateStatus.SupplyHold; }
                default:
                    return CTISController.DiagnosticStateStatus.NotAvailable;
            }
        }

        /// <summary>
        /// A two-bit field only spans 0 to 3, so the default branch is taken only for 3.
        /// </summary>
        private static CTISController.DiagnosticStatus GetDiagnosticStatus(int b)
        {
            switch (b)
            {
                case (0x00): { return CTISController.DiagnosticStatus.NotSelected; }
                case (0x01): { return CTISController.DiagnosticStatus.Selected; }
                case (0x02): { return CTISController.DiagnosticStatus.Error; }
                default:
                    return CTISController.DiagnosticStatus.NotAvailable;
            }
        }

        #endregion
    }
}
