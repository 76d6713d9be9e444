/*
 * Decodes front or rear target pressure tables, indexed by terrain and load, and builds the packet
 * that writes such a table to a controller. Both directions use a counts byte with terrains in the
 * low nibble and loads in the high nibble. After it comes one 16-bit value in tenths per entry,
 * low byte first. Encoding puts a format byte in front, 1 for front and 2 for rear.
 */
using PRIVIVAN.AlbeRix.ComEngine.J1939;

namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Messages
{
    public class TargetPressureMessage
    {
        #region Public Constants

        public const int PGN_FRONT = 65293;
        public const int PGN_REAR = 65294;
        const int PGN_UPDATE_FRONT = 0x1EF00; // 126720

        const int MESSAGE_FORMAT_FRONT = 1;
        const int MESSAGE_FORMAT_REAR = 2;

        #endregion

        #region Public Properties

        public GroupType Group { get; set; }

        public int NumberOfTerrains { get; private set; }
        public int NumberOfLoads { get; private set; }
        public float[,] TargetPressures { get; set; }

        #endregion

        #region Public Methods

        public static TargetPressureMessage Create(int pgn, byte[] data)
        {
            TargetPressureMessage msg = new TargetPressureMessage();

            msg.NumberOfTerrains = data[0] & 0x0F;
            msg.NumberOfLoads = (data[0] & 0xF0) >> 4;
            // Any PGN other than PGN_FRONT, not only PGN_REAR, is treated as Rear.
            msg.Group = (pgn == PGN_FRONT) ? GroupType.Front : GroupType.Rear;
            msg.TargetPressures = new float[msg.NumberOfTerrains, msg.NumberOfLoads];

            // The index counts entries across the whole table, terrain by terrain, so entry (t, l)
            // has index t × loads + l and sits at bytes 2·index+1 and 2·index+2. With 3 loads,
            // entry (1, 2) is index 5, at bytes 11 and 12. Once the array runs out, the remaining
            // entries stay 0.
            int index = 0;
            for (int terrain = 0; terrain < msg.NumberOfTerrains; terrain++)
            {
                for (int load = 0; load < msg.NumberOfLoads && (index * 2) + 2 < data.Length; load++)
                {
                    msg.TargetPressures[terrain, load] = (data[(index * 2) + 1] | data[(index * 2) + 2] << 8) * 0.1f;
                    index++;
                }
            }

            return msg;
        }

        public static J1939Packet Create(byte sourceAddress, byte destAddress, GroupType group,
            byte numberOfTerrains, byte numberOfLoads, float[] targets)
        {
            int messageFormat = MESSAGE_FORMAT_FRONT;

            if (group == GroupType.Rear)
            {
                messageFormat = MESSAGE_FORMAT_REAR;
            }

            int instIndex = 2;
            // Targets are packed in array order, two bytes each. The array's length, not
            // numberOfTerrains × numberOfLoads, sets the packet size.
            byte[] dataBytes = new byte[2 + targets.Length * 2];
            dataBytes[0] = (byte)messageFormat;
            dataBytes[1] = (byte)((0x00 | numberOfTerrains) | (numberOfLoads << 4));

            foreach (float f in targets)
            {
                // The cast truncates: 32.5 gives 325, stored as 0x45 and then 0x01.
                int val = (int)(f * 10.0f);
                dataBytes[instIndex + 1] = (byte)((val & 0xFF00) >> 8);
                dataBytes[instIndex] = (byte)(val & 0xFF);
                instIndex += 2;
            }

            // Front and rear go to the same group number, with the destination in its low byte;
            // only the format byte tells them apart.
            return new J1939Packet(sourceAddress, PGN_UPDATE_FRONT | destAddress, dataBytes);
        }

        #endregion

        public enum GroupType
        {
            Front,
            Rear
        }
    }
}
