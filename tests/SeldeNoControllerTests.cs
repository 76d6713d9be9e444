/*
 * Drives SeldeNo's CTIS controllers and its bus test screen against demo apps started through
 * DemoServerTests.Connect, with every test disconnecting in finally. CTIS controllers are looked
 * up by J1939 address: 0x33 is checked as the rear controller and 0x99 as the front, while the bus
 * tests use 0x2F. Requests go out either through the controller's methods or through the raw J1939
 * request in Request, whose bytes a message's Create parses. Commands are checked by polling the
 * app's reported status with WaitUntil until it reflects them. The "App" collection runs these
 * tests one at a time with others that use the same app instance.
 */
using System;
using System.Linq;
using System.Threading;
using PRIVIVAN.SeldeNo;
using PRIVIVAN.SeldeNo.Controllers.Bus;
using PRIVIVAN.SeldeNo.Controllers.Bus.Messages;
using PRIVIVAN.SeldeNo.Controllers.CTIS;
using PRIVIVAN.SeldeNo.Controllers.CTIS.Messages;
using PRIVIVAN.SeldeNo.Screens.Bus.Diagnostics;
using Xunit;
using static Tests.DemoServerTests;
using static Tests.SeldeNoTests;

namespace Tests
{
    /// <summary>
    /// The CTIS controller's and the bus test screen's calls against the demo apps, connected through the program's start.
    /// </summary>
    [Collection("App")]
    public class SeldeNoControllerTests
    {
        /// <summary>
        /// Milliseconds allowed for each awaited answer.
        /// </summary>
        private const int WAIT = 2000;

        [Theory]
        [InlineData("IxveNoServerCTIS", StatusMessage_1.ECU_IDTypes.ID_8x8F)]
        [InlineData("CTIS_6_Channel", StatusMessage_1.ECU_IDTypes.ID_6x6F)]
        public void CtisRequestsAreAnsweredByTheAskedController(string demo, StatusMessage_1.ECU_IDTypes frontId)
        {
            var server = Connect(demo);
            try
            {
                var rear = Ctis(0x33);
                var front = Ctis(0x99);
                // Repeated requests alternate between the two addresses; any answer from the wrong
                // controller would show up as the wrong ECU id.
                for (int i = 0; i < 6; i++)
                {
                    Assert.Equal(StatusMessage_1.ECU_IDTypes.ID_6x6R, rear.GetStatusMessage1().ECU_ID);
                    Assert.Equal(frontId, front.GetStatusMessage1().ECU_ID);
                }
                if (demo == "IxveNoServerCTIS")
                    return; // its code answers the ids and misc. configuration 1 only

                var limits = rear.GetStatusTargetLimits();
                Assert.Equal(120, limits.MaxFrontTirePressureTarget, 1);
                Assert.Equal(10, limits.MinRearTirePressureTarget, 1);
                Assert.Equal(60, rear.RequestMessage<TireTargetsMessage>().Wait(WAIT).TirePressureTargetChan4, 1);
                // The wait is taken before the request, so an answer that comes quickly is not
                // missed.
                var status2 = rear.WaitMessage<StatusMessage_2>();
                Thread.Sleep(200);
                rear.RequestStatusMessage2();
                Assert.Equal(24, status2.Wait(WAIT).BatteryVoltage, 1);
                // Each throws TimeoutException when the app does not answer.
                foreach (Action request in new Action[] { rear.RequestEngScreenMessage1, rear.RequestEngScreenMessage2, rear.RequestEngScreenMessage3,
                    rear.RequestEngScreenMessage4, rear.RequestEngScreenMessage5, rear.RequestEngScreenMessage6, rear.RequestTargetLimits,
                    rear.RequestOverspeeds, rear.RequestPressureTargetFront, rear.RequestPressureTargetRear, rear.RequestCurrentPressure,
                    rear.RequestMiscConfig2, rear.RequestTireTargetsMessage })
                {
                    request();
                }
                // Request returns the raw payload, and the message's Create parses it without
                // going through the controller.
                Assert.Equal(5000, EngScreenMessage_3.Create(Request(rear, EngScreenMessage_3.PGN)).Ch4VentSolenoidCountsEng);
                // TargetPressures is two-dimensional; [3, 2] selects one entry of it.
                Assert.Equal(75, TargetPressureMessage.Create(TargetPressureMessage.PGN_REAR, Request(rear, TargetPressureMessage.PGN_REAR)).TargetPressures[3, 2], 1);
            }
            finally
            {
                Disconnect(server);
            }
        }

        [Fact]
        public void CtisCommandsAndUpdatesAreSeenInWhatTheAppReports()
        {
            var server = Connect("CTIS_6_Channel");
            try
            {
                var rear = Ctis(0x33);
                rear.SetLoad(CTISController.Load.Empty);
                rear.SetTerrain(CTISController.Terrain.MudSandSnow);
                rear.SetRunFlat(true);
                rear.ActuateSpareChannel(false, true, false, false);
                // A command that sets one channel leaves the others at 'no change' (11b).
                var command = CommandMessage1.Create();
                command.DiagChannelsSelected[1] = 1;
                command.SpareChannelsActuated[2] = 2;
                // Bytes 4 and 5 of the encoded command: 0xF7 is 11 11 01 11b, with channel 1's bit
                // pair holding 01, and 0xEF is 11 10 11 11b, with spare channel 2 holding 10.
                Assert.Equal(new byte[] { 0xF7, 0xEF }, command.ToBytes().Skip(4).Take(2));
                // The second argument of ActuateSpareChannel was true, so channel index 1 reports
                // supply grab; once it does, the earlier load, terrain and run-flat commands are
                // checked too.
                Assert.True(WaitUntil(() => rear.GetStatusMessage1().ChannelSupplyGrab[1]));
                var status1 = rear.GetStatusMessage1();
                Assert.Equal(CTISController.Load.Empty, status1.Load);
                Assert.Equal(CTISController.Terrain.MudSandSnow, status1.Terrain);
                Assert.Equal(SeldelioApp.QuadBool.True, status1.RunFlat);
                Assert.Equal(StatusMessage_1.ECU_IDTypes.ID_6x6R, status1.ECU_ID);

                rear.SetSystemMode(CTISController.SystemModeStatus.Diagnostic);
                rear.SelectDiagChannel(true, false, false, false, CTISController.DiagnosticStateStatus.Inflate);
                var status2 = rear.RequestMessage<StatusMessage_2>().Wait(WAIT);
                Assert.Equal(CTISController.SystemModeStatus.Diagnostic, status2.SystemMode);
                Assert.Equal(CTISController.DiagnosticStateStatus.Inflate, status2.DiagnosticState);
                Assert.Equal(CTISController.DiagnosticStatus.Selected, status2.DiagnosticStatusLeft[0]);
                Assert.Equal(CTISController.DiagnosticStatus.NotSelected, status2.DiagnosticStatusLeft[1]);
                // The front controller's wait takes its own status, not the rear one's that comes first.
                var front = Ctis(0x99);
                var frontStatus2 = front.WaitMessage<StatusMessage_2>();
                Thread.Sleep(200);
                rear.RequestStatusMessage2();
                front.RequestStatusMessage2();
                Assert.Equal(CTISController.SystemModeStatus.Normal, frontStatus2.Wait(WAIT).SystemMode);

                float[] targets = { 10, 10, 10, 20, 25, 30, 30, 35, 40, 50, 55, 60.5f };
                // One update at a time: two transport sessions to one address in a row and an answer from it block each other.
                rear.UpdateOverspeeds(4, 3, new float[] { 50, 40, 30, 20.5f });
                // Polls by raw request until the fourth overspeed reads back as the 20.5 written.
                Assert.True(WaitUntil(() => Math.Round(OverspeedMessage.Create(Request(rear, OverspeedMessage.PGN)).Overspeeds[3], 1) == 20.5));
                rear.UpdatePressureTargetsFront(4, 3, targets);
                TargetPressureMessage written = null;
                // Polls until the first front target reads below 15, that is, until the new value
                // 10 has replaced the previous one.
                Assert.True(WaitUntil(() => (written = TargetPressureMessage.Create(TargetPressureMessage.PGN_FRONT,
                    Request(rear, TargetPressureMessage.PGN_FRONT))).TargetPressures[0, 0] < 15));
                // Cast<float> flattens the 2-D array in row order, so the 12 rounded values must
                // match targets in that order; rounding absorbs small differences from how the
                // values are stored.
                Assert.Equal(targets, written.TargetPressures.Cast<float>().Select(t => (float)Math.Round(t, 1)));

                // PF 0xE8 is J1939's acknowledgement, the answer each of these updates waits for.
                Assert.Equal(0xE8, rear.UpdatePressureCheckInterval(10, WAIT).Pf);
                Assert.Equal(0xE8, rear.UpdateCCVSSourceAddress(0x17, WAIT).Pf);
                Assert.Equal(0xE8, rear.UpdateEEC1SourceAddress(0x01, WAIT).Pf);
                Assert.Equal(0xE8, rear.UpdateTireVolume(45.5, 60, WAIT).Pf);
                var misc1 = rear.GetMiscConfig1();
                // Boxed values compare with Equals, so each literal's type must match its
                // property's type: int for the first two, double for the rounded volumes.
                Assert.Equal(new object[] { 10, 0x17, 45.5, 60.0 },
                             new object[] { misc1.PressureCheckInterval, misc1.CCVSSourceAddress, Math.Round(misc1.FrontTireVolume, 1), Math.Round(misc1.RearTireVolume, 1) });
                Assert.Equal(0x01, MiscConfigMessage_2.Create(Request(rear, MiscConfigMessage_2.PGN)).EEC1SourceAddress);
                Assert.True(rear.SetTerrainOverspeeds(new float[] { 60, 50, 40, 30, 20, 10.5f }));
                // 10.5 is exact in binary, so float equality holds without rounding.
                Assert.Equal(10.5f, TerrainOverspeedMessage.Create(Request(rear, TerrainOverspeedMessage.PGN)).Overspeeds[5]);
            }
            finally
            {
                Disconnect(server);
            }
        }

        [Fact]
        public void BusTestScreenCommandsTakeEffectAndHaltStaysHalted()
        {
            var server = Connect("BUS_3_Controller");
            try
            {
                // Selecting the bus system makes the active screen the test screen, whose logic is
                // cast below.
                WaitForSystem(SeldelioApp.SystemTypeBus);
                SeldelioApp.Instance.SelectSystem(SeldelioApp.SystemTypeBus);
                var logic = (TestScreenLogic)SeldelioApp.Instance.ScreenManager.GetActiveScreenRef().GetScreen().Logic;
                StatusMessage status = null;
                TargetHeightConfigMessage config = null;
                // The handlers keep only messages from 0x2F, replacing the stored one each time,
                // so the checks always read the latest report.
                logic.StatusReceived += (s, address, msg) => { if (address == 0x2F) status = msg; };
                logic.TargetHeightConfigReceived += (s, address, msg) => { if (address == 0x2F) config = msg; };

                logic.SetSystemMode(SSCmd1Message.SystemMode.Diagnostic);
                logic.EnableFastAdjustment(true);
                logic.EnableAdjustment(BusController.ControllerPosition.Front, TestScreenLogic.AdjustmentPosition.Axle, TestScreenLogic.AdjustmentDirection.Raise);
                // status is null until the first report comes, and the null-conditional makes that
                // poll return false.
                Assert.True(WaitUntil(() => status?.SuspModeStatus == StatusMessage.SuspensionModeStatus.Raising));
                Assert.Equal(StatusMessage.SystemMode.Diagnostic, status.SysMode);

                BusController.Get(0x2F).UpdateConfigTargets(25, 45, 65, 85, 105, 0.6f);
                Assert.True(WaitUntil(() => config?.CustomerLevelTargetHeight == 105));
                Assert.Equal(0.6, config.VelocityRateLimit, 3);
                // The written configuration reads back with its fraction; the door position's 4-bit error and not-available codes are known.
                Assert.Equal(0.6, SSCfgHTargMessage.Create(SSCfgHTargMessage.Create(0xF9, 0x2F, 25, 45, 65, 85, 105, 0.6f).Data).VelocityRateLimit, 3);
                Assert.Equal(DoorControl1Message.DoorPositionValue.Error, DoorControl1Message.Create(new byte[] { 0xFE }).DoorPosition);
                Assert.Equal(DoorControl1Message.DoorPositionValue.NotAvailable, DoorControl1Message.Create(new byte[] { 0xFF }).DoorPosition);

                logic.HaltAllAdjustments();
                // After the stop is seen, a second check 1.5 s later confirms that it lasts.
                Assert.True(WaitUntil(() => status.SuspModeStatus == StatusMessage.SuspensionModeStatus.Stop));
                Thread.Sleep(1500);
                Assert.Equal(StatusMessage.SuspensionModeStatus.Stop, status.SuspModeStatus);
            }
            finally
            {
                Disconnect(server);
            }
        }

        /// <summary>
        /// Get can return null before the controller has reported; the lifted comparison with null
        /// is false, so WaitUntil keeps polling.
        /// </summary>
        private static CTISController Ctis(int address)
        {
            WaitForSystem(SeldelioApp.SystemTypeCTIS);
            Assert.True(WaitUntil(() => CTISController.Get(address)?.Position > CTISController.ControllerPosition.Undefined));
            return CTISController.Get(address);
        }

        private static byte[] Request(CTISController controller, int pgn)
        {
            // A direct J1939 request to the controller's DestAddress; only the answer's payload is
            // returned.
            return controller.J1939.Request(pgn, true, controller.DestAddress).Data;
        }
    }
}
