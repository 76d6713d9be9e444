/*
 * Reads and builds the height-target configuration packet, which is addressed by ORing a
 * controller address into PGN. Match tries each BusController address and accepts a packet with a
 * matching PGN only if byte 0 is 1, 2 or 3. The byte[] Create decodes heights from bytes 1 to 5
 * and a velocity limit from bytes 6 and 7, and the packet-building Create encodes the same layout
 * with byte 0 set from the destination controller's position.
 */
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using System;

namespace PRIVIVAN.SeldeNo.Controllers.Bus.Messages
{
  public class SSCfgHTargMessage
  {
    public const int PGN = 0x01EF00;

    public double KneelTargetHeight { get; set; }
    public double LowRideTargetHeight { get; set; }
    public double NormalRideTargetHeight { get; set; }
    public double HighRideTargetHeight { get; set; }
    public double CustomerLevelTargetHeight { get; set; }
    public double VelocityRateLimit { get; set; }

    private SSCfgHTargMessage()
    {

    }

    /// <summary>
    /// Check if the packet is an SSCfgHTarg message.
    /// </summary>
    /// <param name="packet"></param>
    /// <returns></returns>
    public static bool Match(J1939Packet packet)
    {
      foreach(var addr in BusController.Addresses)
      {
        if((PGN | addr) == packet.PGN)
        {
          return (packet.Data[0] == 3 || packet.Data[0] == 2 || packet.Data[0] == 1);
        }
      }

      return false;
    }

    public static SSCfgHTargMessage Create(byte[] data)
    {
      SSCfgHTargMessage result          = new SSCfgHTargMessage();

      result.KneelTargetHeight          = data[1];
      result.LowRideTargetHeight        = data[2];
      result.NormalRideTargetHeight     = data[3];
      result.HighRideTargetHeight       = data[4];
      result.CustomerLevelTargetHeight  = data[5];
      // Bytes 6 and 7 form a little-endian count of 0.0001 units, so 5000 gives about 0.5.
      result.VelocityRateLimit          = (data[7] << 8 | data[6]) * 0.0001;

      return result;
    }

    public static J1939Packet Create(byte sourceAddress, byte destAddress, float kneelTargetHeight, float lowRideTargetHeight, float normalTargetHeight, float highTargetHeight, float customerTargetHeight, float velocityRateLimit)
    {
      var data      = new byte[8];
      var destPos   = (byte)0;
      var destCtlr  = BusController.Get(destAddress);

      // An address with no registered controller, or a position other than Front, Center or Rear,
      // throws instead of producing a packet.
      if(destCtlr != null)
      {
        // Position codes are Front 1, Rear 2 and Center 3, the same set that Match accepts in byte
        // 0.
        switch(destCtlr.Position)
        {
          case BusController.ControllerPosition.Front:
            destPos = 1;
            break;

          case BusController.ControllerPosition.Center:
            destPos = 3;
            break;

          case BusController.ControllerPosition.Rear:
            destPos = 2;
            break;

          default:
            throw new Exception("Unknown controller position.");
        }
      }
      else
      {
        throw new Exception("Unknown controller address.");
      }

      data[0] = destPos;
      data[1] = (byte)((byte)kneelTargetHeight & 0xFF);
      // Convert.ToByte rounds to the nearest whole number and throws OverflowException outside 0
      // to 255, whereas the kneel height above is truncated by a cast.
      data[2] = Convert.ToByte(lowRideTargetHeight);
      data[3] = Convert.ToByte(normalTargetHeight);
      data[4] = Convert.ToByte(highTargetHeight);
      data[5] = Convert.ToByte(customerTargetHeight);

      // Ok, this is a hack to get around an incorrect VelocityLimit value from the controller
      // as it is reading the value incorrectly.
      // So we just have to write the correct value back.
      int VelocityLimit                 = (int)(velocityRateLimit / 0.0001);
      // The low byte goes to byte 6 and the high byte to byte 7; bits above 16 are dropped, and
      // the int cast above truncates the quotient toward zero.
      data[6] = (byte)(VelocityLimit & 0xFF);
      data[7] = (byte)((VelocityLimit & 0xFF00) >> 8);

      return new J1939Packet(sourceAddress, PGN | destAddress, data);
    }
  }
}
