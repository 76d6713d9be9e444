/*
 * Converts overspeed limits between a variable-length payload and per-terrain float values, and
 * builds the update packet sent to a controller. Decoding takes the terrain and load counts from
 * the two nibbles of the first byte, then reads one 16-bit value in tenths, low byte first, per
 * terrain. Encoding writes a leading 0x03 byte, then the counts byte, then each limit in the same
 * form.
 */
using PRIVIVAN.AlbeRix.ComEngine.J1939;

namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Messages
{
    public class OverspeedMessage
    {
        #region Public Constants

        public const int PGN = 65292;
        const int PGN_UPDATE = 0x1EF00; // 126720

        #endregion

        #region Public Properties

        public int NumberOfTerrains { get; private set; }
        public int NumberOfLoads { get; private set; }
        public float[] Overspeeds { get; set; }

        #endregion

        #region Private Constructors

        private OverspeedMessage()
        {
        }

        #endregion

        #region Public Methods

        public static OverspeedMessage Create(byte[] data)
        {
            OverspeedMessage msg = new OverspeedMessage();

            msg.NumberOfTerrains = data[0] & 0x0F;
            msg.NumberOfLoads = (data[0] & 0xF0) >> 4;

            msg.Overspeeds = new float[msg.NumberOfTerrains];
            // The length check stops the loop early on a short array and leaves the remaining
            // limits at 0. With four terrains and seven bytes, terrain 3 would need index 8, so it
            // is skipped.
            for (int terrain = 0; terrain < msg.NumberOfTerrains && (terrain * 2) + 2 < data.Length; terrain++)
            {
                msg.Overspeeds[terrain] = ((data[(terrain * 2) + 1]) | data[(terrain * 2) + 2] << 8) * 0.1f;
            }

            return msg;
        }

        public static J1939Packet Create(byte sourceAddress, byte destAddress,
            byte numberOfTerrains, byte numberOfLoads, float[] overspeeds)
        {
            int instIndex = 2;
            byte[] dataBytes = new byte[2 + overspeeds.Length * 2];
            dataBytes[0] = 0x03;
            // Terrains fill the low nibble and loads the high nibble. Neither value is masked, so
            // both counts must stay below 16 or their bits overlap.
            dataBytes[1] = (byte)( (0x00 | numberOfTerrains) | (numberOfLoads << 4));

            foreach (float f in overspeeds)
            {
                // The cast truncates: 12.3 gives 123, stored as 0x7B and then 0x00.
                int val = (int)(f * 10.0f);
                dataBytes[instIndex + 1] = (byte)((val & 0xFF00) >> 8);
                dataBytes[instIndex] = (byte)(val & 0xFF);
                instIndex += 2;
            }

            // In J1939 the destination address travels in the low byte of a PDU1 group number,
            // which is what ORing it into 0x1EF00 does.
            return new J1939Packet(sourceAddress, PGN_UPDATE | destAddress, dataBytes);
        }
        #endregion
    }
}
