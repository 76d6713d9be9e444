/*
 * Encodes a CTIS command as an 8-byte payload for PGN 0xEF00. Create returns an instance whose
 * fields start at their "not available" values, callers set the ones they want, and ToBytes packs
 * them into a buffer that begins as all 0xFF. Fields left at their defaults, other than
 * MessageFormat, and values without a case therefore leave their bits at 1. Byte 1 carries load in
 * its high nibble and terrain in its low nibble. Byte 3 carries diagnostic state high and system
 * mode low, and bytes 4 and 5 each pack four 2-bit channel codes.
 */
using System.Security.Policy;
using static PRIVIVAN.SeldeNo.SeldelioApp;

namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Messages
{
    public class CommandMessage1 : ControllerMessage
    {
        public const int PGN = 0xEF00;

        /// <summary>
        /// FFh when not used.
        /// </summary>
        public byte MessageFormat { get; set; }
        
        public CTISController.Terrain Terrain { get; set; }

        public CTISController.Load Load { get; set; }

        /// <summary>
        /// Toggle on: enable new aux & tire pressure control.
        /// Toggle off: new aux & tire control disabled.
        /// </summary>
        public QuadBool ToggleRunFlat { get; set; }

        public byte SelectPressureCheck { get; set; }

        public byte CTISEnable { get; set; }

        public byte CompressorLogicEnable { get; set; }

        /// <summary>
        /// Engine: ignore message
        /// SeldelioCTIS Controller: mode change (depends on current Diagnostic State below)
        /// </summary>
        public CTISController.SystemModeStatus SystemMode { get; set; }

        /// <summary>
        /// Bitmap: 00b=unused; 01b=front; 10b=rear; 11b=already used as controller operating channel.
        /// [fl|fr|rt|rr]
        /// </summary>
        public byte[] DiagChannelsSelected { get; private set; }

        /// <summary>
        /// bitmap: 00b=unused; 01b=supply; 10b=exhaust; 11b=no change
        /// [1111|1111]
        /// [sp4|sp3|sp2|sp1]
        /// </summary>
        public byte[] SpareChannelsActuated { get; private set; }

        public CTISController.DiagnosticStateStatus DiagnosticState { get; set; }

        /// <summary>
        /// Private, so instances come only from Create. The 255 entries in the two channel arrays
        /// reduce to 11b per channel when packed, which gives 0xFF in bytes 4 and 5.
        /// </summary>
        private CommandMessage1()
        {
            MessageFormat = 1;
            Load = CTISController.Load.NotAvailable;
            Terrain = CTISController.Terrain.NotAvailable;
            SystemMode = CTISController.SystemModeStatus.NotAvailable;
            DiagChannelsSelected = new byte[4] { 255, 255, 255, 255 };
            SpareChannelsActuated = new byte[4] { 255, 255, 255, 255 };
            ToggleRunFlat = QuadBool.NotAvailable;
            DiagnosticState = CTISController.DiagnosticStateStatus.NotAvailable;
        }

        public static CommandMessage1 Create()
        {
            return new CommandMessage1();
        }


        /// <summary>
        /// Returns a fresh 8-byte array on each call; bytes 6 and 7 are never assigned after the
        /// fill, so they stay 0xFF. Bytes 4 and 5 keep only the low two bits of each array entry,
        /// entry 0 in bits 0-1 through entry 3 in bits 6-7, so {1, 2, 0, 3} packs to 0x01 | 0x08 |
        /// 0x00 | 0xC0 = 0xC9. Both arrays need at least four entries. Their setters are private,
        /// so the arrays made in the constructor are the ones packed, and callers change them
        /// element by element.
        /// </summary>
        public override byte[] ToBytes()
        {
            byte[] data = new byte[8];

            //Ensure that all bytes are 0xFF to avoid duplicates in our hash
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = 0xFF;
            }

            data[0] = MessageFormat;

            // A load case writes the whole byte, with a high nibble of 0, 1 or 2 and a low nibble
            // of F that the terrain step then ANDs down; any other load keeps 0xFF, so the high
            // nibble stays F.
            switch (Load)
            {
                case CTISController.Load.Empty:
                    data[1] = 0x0F;
                    break;

                case CTISController.Load.Partial:
                    data[1] = 0x1F;
                    break;

                case CTISController.Load.Full:
                    data[1] = 0x2F;
                    break;
            }

            // Terrain only clears bits in the low nibble, so it must run after the load switch.
            // For example, Partial then Highway gives 0x1F & 0xF3 = 0x13, and a terrain with no
            // case leaves the low nibble at F.
            switch (Terrain)
            {
                case CTISController.Terrain.CrossCountry:
                    data[1] &= 0xF2;
                    break;

                case CTISController.Terrain.Emergency:
                    data[1] &= 0xF0;
                    break;

                case CTISController.Terrain.Highway:
                    data[1] &= 0xF3;
                    break;

                case CTISController.Terrain.MudSandSnow:
                    data[1] &= 0xF1;
                    break;
            }

            // Only the two lowest bits of byte 2 change: True gives 0xFD, False gives 0xFC, and
            // any other value keeps 0xFF.
            if (ToggleRunFlat == QuadBool.True)
            {
                data[2] = (byte)((data[2] & 0xFC) | 0x01); //binary 1111 11dd
            }
            else if(ToggleRunFlat == QuadBool.False)
            {
                data[2] &= 0xFC; //binary 1111 1100                
            }

            //Diagnostic State
            switch (DiagnosticState)
            {
                // Each state case sets byte 3 whole, with the state in the high nibble and F below
                // it. The system mode switch that follows keeps only that high nibble, so these
                // two switches must stay in this order.
                case CTISController.DiagnosticStateStatus.AllMaintain:
                    data[3] = 0x0F;
                    break;

                case CTISController.DiagnosticStateStatus.AllOff:
                    data[3] = 0x1F;
                    break;

                case CTISController.DiagnosticStateStatus.Supply:
                    data[3] = 0x2F;
                    break;

                case CTISController.DiagnosticStateStatus.Hold:
                    data[3] = 0x3F;
                    break;

                case CTISController.DiagnosticStateStatus.Vent:
                    data[3] = 0x4F;
                    break;

                case CTISController.DiagnosticStateStatus.PressureCheck:
                    data[3] = 0x5F;
                    break;

                case CTISController.DiagnosticStateStatus.Inflate:
                    data[3] = 0x6F;
                    break;

                case CTISController.DiagnosticStateStatus.Deflate:
                    data[3] = 0x7F;
                    break;

                case CTISController.DiagnosticStateStatus.SupplyHold:
                    data[3] = 0x8F;
                    break;

                default:
                    data[3] = 0xFF;//Maintain all, No Change
                    break;
            }

            //System Mode
            switch (SystemMode)
            {
                // The mode replaces the low nibble; e.g. Hold (0x3F) with Diagnostic gives (0x3F &
                // 0xF0) | 0x01 = 0x31, while NotAvailable or an unlisted mode gives a low nibble
                // of F.
                case CTISController.SystemModeStatus.Normal:
                    data[3] = (byte)((data[3] & 0xF0) | 0x00);
                    break;
                case CTISController.SystemModeStatus.Diagnostic:
                    data[3] = (byte)((data[3] & 0xF0) | 0x01);
                    break;
                case CTISController.SystemModeStatus.CycleTest:
                    data[3] = (byte)((data[3] & 0xF0) | 0x02);
                    break;
                case CTISController.SystemModeStatus.Shutdown:
                    data[3] = (byte)((data[3] & 0xF0) | 0x03);
                    break;
                case CTISController.SystemModeStatus.NotAvailable:
                    data[3] = (byte)((data[3] & 0xF0) | 0x0F);
                    break;
                default:
                    data[3] = (byte)((data[3] & 0xF0) | 0x0F);
                    break;
            }

            //Diagnostic Channels Selected
            //When Supply, Hold, Vent, Pressure Check,Inflate,Deflate
            data[4] = (byte)(((DiagChannelsSelected[0] & 0x03)) | ((DiagChannelsSelected[1] & 0x03)<<2) | ((DiagChannelsSelected[2] & 0x03) << 4) | ((DiagChannelsSelected[3] & 0x03) << 6));

            //Spare Channels Actuated 
            //When Supply or Vent
            data[5] = (byte)(((SpareChannelsActuated[0] & 0x03)) | ((SpareChannelsActuated[1] & 0x03) << 2) | ((SpareChannelsActuated[2] & 0x03) << 4) | ((SpareChannelsActuated[3] & 0x03) << 6));

            return data;
        }
    }
}
