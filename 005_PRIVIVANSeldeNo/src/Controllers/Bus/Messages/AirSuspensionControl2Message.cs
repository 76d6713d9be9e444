/*
 * Decodes front and rear level requests from the two nibbles of payload byte 1, and records the
 * destination address that the caller passes in separately. Create is the only way to build an
 * instance: it splits the byte and maps each nibble through GetRequestLevel.
 */
namespace PRIVIVAN.SeldeNo.Controllers.Bus.Messages
{
  public class AirSuspensionControl2Message
  {
    public const int PGN           = 0xD200;
    public enum NominalLevelRequest
    {
      NoLevelRequest,
      Normal,
      LowRide,
      HighRide,
      Preset,
      Customer,
      Raise,
      Lower,
      Stop,
      Reserved,
      DontCare
    }
    public NominalLevelRequest LevelRequestFront { get; private set; }
    public NominalLevelRequest LevelRequestRear { get; private set; }
    public byte                DestinationAddress { get; set; }

    private AirSuspensionControl2Message()
    {

    }

    public static AirSuspensionControl2Message Create(byte PgnPs, byte[] data)
    {
      AirSuspensionControl2Message result = new AirSuspensionControl2Message();

      // The low nibble is the front request and the high nibble the rear; for example, 0x31 gives
      // front Normal (1) and rear HighRide (3).
      byte fPos      = (byte)(data[1] & 0x0F);
      byte rPos      = (byte)((data[1] & 0xF0) >> 4);

      result.LevelRequestFront = result.GetRequestLevel(fPos);
      result.LevelRequestRear  = result.GetRequestLevel(rPos);
      result.DestinationAddress = PgnPs;

      return result;
    }

    /// <summary>
    /// Only 14 maps to Reserved, and every other value from 8 to 15 maps to DontCare.
    /// </summary>
    private NominalLevelRequest GetRequestLevel(byte b)
    {
      switch (b)
      {
        case 0: return NominalLevelRequest.NoLevelRequest;
        case 1: return NominalLevelRequest.Normal;
        case 2: return NominalLevelRequest.LowRide;
        case 3: return NominalLevelRequest.HighRide;
        case 4: return NominalLevelRequest.Preset;
        case 5: return NominalLevelRequest.Customer;
        case 6: return NominalLevelRequest.Raise;
        case 7: return NominalLevelRequest.Lower;
        case 14: return NominalLevelRequest.Reserved;
        default: return NominalLevelRequest.DontCare;
      }
    }
  }
}
