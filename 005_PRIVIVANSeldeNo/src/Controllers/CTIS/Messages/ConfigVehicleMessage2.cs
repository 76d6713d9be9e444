/*
 * Builds the 8-byte tire volume payload (format 8), which shares PGN 0x1EF with
 * ConfigVehicleMessage and differs from it in byte 0. Front and rear volumes are written as 16-bit
 * little-endian values in bytes 1-2 and 3-4. A volume of 65535 stands for "not set", and bytes 5
 * to 7 stay 0xFF.
 */
namespace PRIVIVAN.SeldeNo.Controllers.CTIS.Messages
{
    public class ConfigVehicleMessage2
    {
        public const int PGN = 0x1EF;

        public byte MessageFormat { get; set; }

        public ushort TireVolumeFront { get; set; }

        public ushort TireVolumeRear { get; set; }

        private ConfigVehicleMessage2()
        {
            MessageFormat = 8;
            TireVolumeFront = 65535;
            TireVolumeRear = 65535;
        }

        public static ConfigVehicleMessage2 Create(byte[] data)
        {
            return new ConfigVehicleMessage2();
        }

        public static ConfigVehicleMessage2 Create()
        {
            return new ConfigVehicleMessage2();            
        }

        public byte[] ToBytes()
        {
            byte[] data = new byte[8];

            //Ensure that all bytes are 0xFF to avoid duplicates in our hash
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = 0xFF;
            }

            data[0] = MessageFormat;

            if (TireVolumeFront == 65535)
            {
                data[1] = (byte)0xFF;
                data[2] = (byte)0xFF;
            }
            else
            {
                // Low byte first: a front volume of 1200 (0x04B0) gives data[1] = 0xB0 and data[2]
                // = 0x04.
                data[2] = (byte)((TireVolumeFront & 0xFF00) >> 8);
                data[1] = (byte)((TireVolumeFront & 0xFF));
            }

            if (TireVolumeRear == 65535)
            {
                data[3] = (byte)0xFF;
                data[4] = (byte)0xFF;
            }
            else
            {
                data[4] = (byte)((TireVolumeRear & 0xFF00) >> 8);
                data[3] = (byte)((TireVolumeRear & 0xFF));
            }

            return data;
        }
    }
}
