/*
 * Builds the 8-byte vehicle configuration payload (format 6) for PGN 0x1EF. Both Create overloads
 * return an instance with every field at 0xFF, and callers set what they need. ToBytes starts from
 * an all-0xFF buffer and writes the format, the terrain and load counts, compressor cut-in,
 * pressure check interval and the two source addresses at fixed positions.
 */
namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Messages
{
    public class ConfigVehicleMessage
    {
        public const int PGN = 0x1EF;

        public byte MessageFormat { get; set; }

        public byte NumberOfTerrains { get; set; }

        public byte NumberOfLoads { get; set; }

        /// <summary>
        /// [ kpa | ff | ff ], if 255, do not set the controller's compressor cut in value
        /// </summary>
        public byte CompressorCutIn { get; set; }
        

        public byte PressureCheckInterval { get; set; }

        public byte CCVSSourceAddress { get; set; }

        public byte EEC1SourceAddress { get; set; }

        public byte OverspeedWarnTime { get; set; }

        public byte OverspeedBumpTime { get; set; }

        public byte InflateCoef { get; set; }

        public byte PPVMin { get; set; }

        private ConfigVehicleMessage()
        {
            MessageFormat = 6;
            NumberOfTerrains = 0xFF;
            NumberOfLoads = 0xFF;
            CompressorCutIn = 0xFF;
            PressureCheckInterval = 0xFF;
            CCVSSourceAddress = 0xFF;
            EEC1SourceAddress = 0xFF;
            OverspeedWarnTime = 0xFF;
            OverspeedBumpTime = 0xFF;
            InflateCoef = 0xFF;
            PPVMin = 0xFF;
        }

        public static ConfigVehicleMessage Create(byte[] data)
        {
            return new ConfigVehicleMessage();
        }

        public static ConfigVehicleMessage Create()
        {
            return new ConfigVehicleMessage();            
        }

        /// <summary>
        /// Returns a fresh array on each call; bytes 5 and 6 are never assigned, so they stay 0xFF.
        /// </summary>
        public byte[] ToBytes()
        {
            byte[] data = new byte[8];

            //Ensure that all bytes are 0xFF to avoid duplicates in our hash
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = 0xFF;
            }

            data[0] = MessageFormat;
            // Loads go in the high nibble and terrains in the low nibble, each cut to four bits.
            // Three loads and five terrains give 0x35, the 0xFF defaults give 0xFF, and a count
            // above 15 loses its upper bits.
            data[1] = (byte)(((NumberOfLoads & 0x0F) << 4) | (NumberOfTerrains & 0x0F));
            data[2] = CompressorCutIn;
            data[3] = (PressureCheckInterval != 0xFF) ? PressureCheckInterval : (byte)0xFF;
            data[4] = CCVSSourceAddress;
            data[7] = EEC1SourceAddress;

            return data;
        }
    }
}
