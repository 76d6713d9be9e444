/*
 * Decodes byte 5 of a payload into a supply pressure.
 */
namespace PRIVIVAN.SeldeNo.Controllers.Bus.Messages
{
  public class Air1Message
  {
    public const int PGN = 0xFEAE;

    public float SupplyPressure { get; set; }

    private Air1Message()
    {

    }

    public static Air1Message Create(byte[] data)
    {
      Air1Message result = new Air1Message();

      result.SupplyPressure = data[5];
      // 0xFE and 0xFF pass through unscaled so callers can still recognise them; for example, 100
      // becomes 800.
      if (data[5] != 0xFE && data[5] != 0xFF)
      {
        result.SupplyPressure = result.SupplyPressure * 8;
      }

      return result;
    }
  }
}
