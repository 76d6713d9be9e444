/*
 * Converts six overspeed limits, stored in half steps, between a fixed eight-byte payload and a
 * float array, for both reading and sending.
 */
namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Messages
{
    public class TerrainOverspeedMessage
    {
        public const int PGN = 65310;

        public float[] Overspeeds { get; private set; }

        private TerrainOverspeedMessage()
        {
            Overspeeds = new float[6];

            for (int index = 0; index < Overspeeds.Length; index++)
            {
                Overspeeds[index] = 0.0f;
            }
        }

        public static TerrainOverspeedMessage Create(byte[] data)
        {
            TerrainOverspeedMessage msg = new TerrainOverspeedMessage();
            // Raw 0x65 gives 50.5, so every limit falls between 0 and 127.5.
            msg.Overspeeds[0] = data[0] * 0.5f;
            msg.Overspeeds[1] = data[1] * 0.5f;
            msg.Overspeeds[2] = data[2] * 0.5f;
            msg.Overspeeds[3] = data[3] * 0.5f;
            msg.Overspeeds[4] = data[4] * 0.5f;
            msg.Overspeeds[5] = data[5] * 0.5f;
            return msg;
        }

        public static AlbeRix.ComEngine.J1939.J1939Packet ToPacket(int sourceAddress, float[] overspeeds)
        {
            // Each limit is doubled and truncated to a byte, the reverse of Create: 50.5 gives
            // 101. The overspeeds array needs at least six elements, and the two trailing 0xFF
            // bytes fill the rest of the frame.
            byte[] data = new byte[8]
            {
                (byte)(overspeeds[0] * 2),
                (byte)(overspeeds[1] * 2), 
                (byte)(overspeeds[2] * 2), 
                (byte)(overspeeds[3] * 2), 
                (byte)(overspeeds[4] * 2), 
                (byte)(overspeeds[5] * 2), 
                0xFF, 
                0xFF
            };
            return new AlbeRix.ComEngine.J1939.J1939Packet((byte)sourceAddress, PGN, data);
        }

    }
}
