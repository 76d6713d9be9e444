/*
 * Builds outgoing command packets at priority 3, addressed by ORing the destination into
 * PGN_UPDATE. Each Create overload puts the format value in byte 0 and 0xFF in every other byte.
 * It then clears bits in one field to carry a calibration state, system mode or adjustment,
 * leaving the rest as all ones.
 */
using PRIVIVAN.AlbeRix.ComEngine.J1939;

namespace PRIVIVAN.SeldeNo.Controllers.Bus.Messages
{
  public class SSCmd1Message
  {
    private const int PGN_UPDATE    = 0x00EF00;
    private const int MESSAGE_FORMAT = 0x01;
    private const int priority = 3;
    public enum SystemMode
    {
      Normal,
      Diagnostic,
      Shutdown
    }

    public enum CalibrationState
    {
      Off,
      On,
      Error,
      NotAvailable
    }

    public enum Adjustments
    {
      HaltAll,
      LeftLowerSlow,
      RightLowerSlow,
      AxleLowerSlow,
      LeftRaiseSlow,
      RightRaiseSlow,
      AxleRaiseSlow,
      LeftLowerFast,
      RightLowerFast,
      AxleLowerFast,
      LeftRaiseFast,
      RightRaiseFast,
      AxleRaiseFast
    }

    private SSCmd1Message()
    {

    }

    public static J1939Packet Create(byte sourceAddress, byte destAddress, CalibrationState calState)
    {
      byte[] data = new byte[8];

      data[0] = MESSAGE_FORMAT;
      data[1] =
      data[2] =
      data[3] =
      data[4] =
      data[5] =
      data[6] =
      data[7] = 0xFF;

      // The calibration state goes in the low two bits of byte 6; for example, On (1) ANDs with
      // 0xFD, leaving byte 6 as 0xFD.
      data[6] &= ((byte)((byte)calState | 0xFC));

      return new J1939Packet(priority, sourceAddress, PGN_UPDATE | destAddress, data);
    }

    public static J1939Packet Create(byte sourceAddress, byte destAddress, SystemMode mode)
    {
      byte[] data = new byte[8];

      data[0] = MESSAGE_FORMAT;
      data[1] =
      data[2] =
      data[3] =
      data[4] =
      data[5] =
      data[6] =
      data[7] = 0xFF;

      // The mode goes in the high nibble of byte 6; for example, Diagnostic (1) gives 0x1F.
      data[6] &= ((byte)(((byte)mode << 4) | 0x0F));

      return new J1939Packet(priority, sourceAddress, PGN_UPDATE | destAddress, data);
    }

    public static J1939Packet Create(byte sourceAddress, byte destAddress, Adjustments adjustment)
    {
      byte[] data = new byte[8];

      data[0] = MESSAGE_FORMAT;
      data[1] =
      data[2] =
      data[3] =
      data[4] =
      data[5] =
      data[6] =
      data[7] = 0xFF;

      // The adjustment goes in the high nibble of byte 5; for example, AxleRaiseFast (12) gives
      // 0xCF.
      data[5] &= ((byte)(((byte)adjustment << 4) | 0x0F));

      return new J1939Packet(priority, sourceAddress, PGN_UPDATE | destAddress, data);
    }
  }
}
