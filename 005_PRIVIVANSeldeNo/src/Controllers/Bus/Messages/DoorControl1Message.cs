/*
 * Decodes a door position from the low nibble of payload byte 0.
 */
namespace PRIVIVAN.SeldeNo.Controllers.Bus.Messages
{
  public class DoorControl1Message
  {
    public const int PGN = 0xFE4E;

    public enum DoorPositionValue : int
    {
      Open = 0x00,
      ClosingLast = 0x01,
      AllClosed = 0x02,
      Error = 0x0E,
      NotAvailable = 0x0F
    }

    public DoorPositionValue DoorPosition { get; set; }

    private DoorControl1Message()
    {

    }

    public static DoorControl1Message Create(byte[] data)
    {
      // The upper nibble is dropped, and a nibble with no named member, such as 5, still casts to
      // an unnamed enum value.
      return new DoorControl1Message()
      {
        DoorPosition = (DoorPositionValue)(data[0] & 0x0F)
      };
    }
  }
}
