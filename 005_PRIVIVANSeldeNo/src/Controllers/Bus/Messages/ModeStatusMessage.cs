/*
 * Decodes kneel and raise states for each side, a calibration state and a suspension degradation
 * state from an 8-byte payload. Create reads fixed bit fields and casts them straight to the
 * enums, so codes without a named member pass through as unnamed values.
 */
namespace PRIVIVAN.SeldeNo.Controllers.Bus.Messages
{
  public class ModeStatusMessage
  {
    public const int PGN = 0xFF07;

    /// <summary>
    /// Members are sequential codes, not single bits, so Lifting (3) contains the bits of Lowering
    /// (1) and LevelReached (2); compare with equality rather than HasFlag.
    /// </summary>
    [System.Flags]
    public enum KneelingState
    {
      NotActive = 0x00,
      Lowering  = 0x01,
      LevelReached  = 0x02,
      Lifting  = 0x03,
      Aborted  = 0x04,
      Error  = 0x0E,
      NotAvailable  = 0x0F
    }

    public enum SuspensionDegradedStates : int
    {
      NoSuspensionOperationDegradation = 0,
      SuspensionOperationDegraded = 1,
      Error = 2,
      NotAvailable = 3
    }

    public enum CalibrationStates : int
    {
      Inactive = 0x00,
      ActiveDepressurize = 0x01,
      ActiveStoreBumperValue = 0x02,
      CalibrationComplete = 0x64,
      FailedLeftPressureSensor = 0xC8,
      FailedLeftHeightSensor = 0xC9,
      FailedRightPressureSensor = 0xCA,
      FailedRightHeightSensor = 0xCB,
      FailedDeflateTimeout = 0xCC,
      FailedInvalidControllerId = 0xCD
    }

    public KneelingState LeftSideKneel { get; set; }
    public KneelingState RightSideKneel { get; set; }
    public KneelingState LeftSideRaise { get; set; }
    public KneelingState RightSideRaise { get; set; }
    public CalibrationStates CalibrationState { get; set; }
    public SuspensionDegradedStates SuspensionDegradedState { get; set; }

    private ModeStatusMessage()
    {

    }

    public static ModeStatusMessage Create(byte[] data)
    {
      ModeStatusMessage result = new ModeStatusMessage();

      // Right kneel is the high nibble of byte 0, left kneel and right raise are the low and high
      // nibbles of byte 1, and left raise is the low nibble of byte 2.
      result.RightSideKneel = (KneelingState)((data[0] >> 4) & 0x0F);
      result.LeftSideKneel = (KneelingState)((data[1] >> 0) & 0x0F);
      result.RightSideRaise = (KneelingState)((data[1] >> 4) & 0x0F);
      result.LeftSideRaise = (KneelingState)((data[2] >> 0) & 0x0F);
      result.CalibrationState = (CalibrationStates)(data[7]);

      // The top two bits of byte 3 give the degradation state, and all four possible values are
      // handled; for example, 0x80 yields 2, which is Error.
      var state = (data[3] & 0xC0) >> 6;

      if (state == 0x00)
        result.SuspensionDegradedState = SuspensionDegradedStates.NoSuspensionOperationDegradation;
      else if (state == 0x01)
        result.SuspensionDegradedState = SuspensionDegradedStates.SuspensionOperationDegraded;
      else if (state == 0x02)
        result.SuspensionDegradedState = SuspensionDegradedStates.Error;
      else if (state == 0x03)
        result.SuspensionDegradedState = SuspensionDegradedStates.NotAvailable;

      return result;
    }
  }
}
