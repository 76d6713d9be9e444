/*
 * Integration tests that run against a connected demo server. They check that ECU identification
 * and trouble-code services answer for the bootloader and for UnknownIdController objects built on
 * its J1939 link. They also check that live data items of every bus controller arrive under their
 * own tags, that the main window's "Demo config" button opens a window, and that the help manuals
 * are PDF files. Each connecting test uses the helpers from SeldeNoTests: Connect, polling through
 * DemoServerTests.WaitUntil, and Disconnect in a finally block, so the demo server process ends
 * even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.AlbeRix.Controllers;
using PRIVIVAN.AlbeRix.Service.EcuId;
using PRIVIVAN.AlbeRix.Service.TroubleCode;
using PRIVIVAN.SeldeNo;
using PRIVIVAN.SeldeNo.Controllers;
using PRIVIVAN.SeldeNo.Controllers.Bootloader;
using PRIVIVAN.SeldeNo.Controllers.Bus;
using PRIVIVAN.SeldeNo.Controllers.UnknownId;
using Xunit;
using static Tests.SeldeNoTests;

namespace Tests
{
    /// <summary>
    /// Shares the "App" collection with the other test classes, so xUnit runs them one after
    /// another; all of them drive the one SeldelioApp.Instance, which holds a single connection at
    /// a time.
    /// </summary>
    [Collection("App")]
    public class SeldeNoServicesTests
    {
        private static SeldelioApp Seldelio => SeldelioApp.Instance;

        [Fact]
        public void EcuIdAndTroubleCodesComeBackForTheBootloaderAndAnUnknownIdControllerWithoutActualController()
        {
            var server = Connect("Bootloader");
            try
            {
                // Controllers show up only after the demo server answers, so the test polls first;
                // Single on the next line then also requires that exactly one bootloader was
                // found.
                Assert.True(DemoServerTests.WaitUntil(() => Seldelio.AvailableControllers.OfType<BootloaderController>().Any()));
                var bootloader = Seldelio.AvailableControllers.OfType<BootloaderController>().Single();
                // Built on the bootloader's own J1939 link and addresses, so its requests reach
                // the same demo ECU; the Null check confirms it has no ActualController, which is
                // the case the services must still handle.
                var unknown = new UnknownIdController(bootloader.J1939, bootloader.DestAddress, bootloader.SourceAddress);
                Assert.Null(unknown.ActualController);

                foreach (SeldelioController controller in new SeldelioController[] { bootloader, unknown })
                {
                    // The service is looked up by each controller's runtime type, so the two
                    // controllers may get different implementations, yet both must report the same
                    // part number.
                    var ecuId = Seldelio.ServiceManager.GetService<IEcuIdService>(controller.GetType()).GetEcuId(controller);
                    Assert.Equal("BOOT-0001", ecuId.Fields["ECUPartNumber"].Value);

                    var codes = Seldelio.ServiceManager.GetService<ITroubleCodeService>(controller.GetType());
                    var received = new List<bool>();
                    // True marks an active (DM1) report and false a non-active (DM2) one; the c ==
                    // controller check drops reports for other controllers on a shared service,
                    // and the lock guards the list against the event thread.
                    codes.ActiveTroubleCodeReceived += (c, list) => { if (c == controller) lock (received) received.Add(true); };
                    codes.NonActiveTroubleCodeReceived += (c, list) => { if (c == controller) lock (received) received.Add(false); };
                    codes.RequestTroubleCodes(controller, 500);
                    try
                    {
                        // Distinct().Count() == 2 means at least one report of each kind came in;
                        // repeats from the 500 ms request period only add duplicates.
                        Assert.True(DemoServerTests.WaitUntil(() => { lock (received) return received.Distinct().Count() == 2; }), "DM1 and DM2 of " + controller.Name);
                    }
                    finally
                    {
                        // Stopping in finally ends the periodic requests even when the wait times
                        // out, so they don't keep running into the next controller of the loop.
                        codes.StopRequestingTroubleCodes(controller);
                    }
                }
            }
            finally
            {
                Disconnect(server);
            }
        }

        [Fact]
        public void TwoUnknownIdControllersOnOneUnderlyingServiceBothGetTheirTroubleCodes()
        {
            var server = Connect("Bootloader");
            try
            {
                Assert.True(DemoServerTests.WaitUntil(() => Seldelio.AvailableControllers.OfType<BootloaderController>().Any()));
                var bootloader = Seldelio.AvailableControllers.OfType<BootloaderController>().Single();
                // Two separate instances with identical addresses, so the service has to tell them
                // apart by object and not by address.
                var unknowns = new[] { new UnknownIdController(bootloader.J1939, bootloader.DestAddress, bootloader.SourceAddress),
                                       new UnknownIdController(bootloader.J1939, bootloader.DestAddress, bootloader.SourceAddress) };
                // A single service, found by type, serves both controllers.
                var codes = Seldelio.ServiceManager.GetService<ITroubleCodeService>(typeof(UnknownIdController));
                var received = new HashSet<IController>();
                TroubleCodesReceivedDelegate onCodes = (c, list) => { lock (received) received.Add(c); };
                codes.TroubleCodeReceived += onCodes;
                try
                {
                    foreach (var unknown in unknowns)
                        codes.RequestTroubleCodes(unknown, 500);
                    // SetEquals needs both unknown-id controllers and no other one, so a report
                    // raised for any other controller would keep the wait from succeeding.
                    Assert.True(DemoServerTests.WaitUntil(() => { lock (received) return received.SetEquals(unknowns); }));
                }
                finally
                {
                    // Both request loops are stopped and the handler is removed, so the shared
                    // service keeps no reference to this test's set.
                    foreach (var unknown in unknowns)
                        codes.StopRequestingTroubleCodes(unknown);
                    codes.TroubleCodeReceived -= onCodes;
                }
            }
            finally
            {
                Disconnect(server);
            }
        }

        [Fact]
        public void EveryBusLiveDataItemOfEveryPositionArrivesWithItsOwnTagRunAfterRun()
        {
            // Five full connect and disconnect cycles check that data requests work again on each
            // new connection, not just the first.
            for (int run = 0; run < 5; run++)
            {
                var server = Connect("BUS_3_Controller");
                try
                {
                    // Waits until every address in BusController.Addresses resolves to a
                    // controller, so the Select below never yields null.
                    Assert.True(DemoServerTests.WaitUntil(() => BusController.Addresses.All(a => BusController.Get(a) != null)));
                    var expected = new HashSet<string>();
                    var received = new HashSet<string>();
                    foreach (var controller in BusController.Addresses.Select(a => BusController.Get(a)))
                    {
                        var items = controller.GetDataItems();
                        // The key is the address followed by the tag, so the same tag at two
                        // positions counts twice; for DestAddress 0x15 (21) and tag "T" the key is
                        // "21T".
                        expected.UnionWith(items.Select(i => controller.DestAddress + i.Tag));
                        // The handler captures the loop's controller, so each item is keyed by the
                        // address of the controller whose Requester raised it.
                        controller.Requester.DataItemReceived += (source, item) => { lock (received) received.Add(controller.DestAddress + item.Tag); };
                        items.ForEach(i => controller.Requester.RequestDataItem(i, 100, controller));
                    }
                    // Trimming leading digits turns each key back into its tag, which assumes no
                    // tag starts with a digit; after Distinct, the tags of all positions must
                    // equal exactly the tags that App.Instance.Data lists for 1.
                    Assert.Equal(App.Instance.Data.GetAllDataItems(1).Select(i => i.Tag).OrderBy(t => t), expected.Select(t => t.TrimStart("0123456789".ToCharArray())).Distinct().OrderBy(t => t));
                    // On timeout the message lists the keys that never arrived and the keys that
                    // arrived without being expected.
                    Assert.True(DemoServerTests.WaitUntil(() => { lock (received) return received.SetEquals(expected); }),
                                "run " + run + ": " + string.Join(" ", expected.Except(received)) + " missing; " + string.Join(" ", received.Except(expected)) + " not requested");
                }
                finally
                {
                    // As a screen leaving its data: the monitor drops the controllers at disconnect without disconnecting them.
                    BusController.Addresses.Select(a => BusController.Get(a)?.Requester).ToList().ForEach(r => r?.StopAllRequests());
                    // Runs after every requester has stopped, so no request is still pending when
                    // the connection closes.
                    Disconnect(server);
                }
            }
        }

        [Fact]
        public void TheMainWindowsDemoConfigButtonOpensTheConfigWindowOfTheConnectedDemoApp()
        {
            // Single fails unless exactly one button in the window's flow panels has this text.
            var button = MainWindow.Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<Button>()).Single(b => b.Text == "Demo config");
            // Visible is read on the window's thread through OnWindow, as WinForms controls
            // require.
            Func<bool> visible = () => OnWindow(() => button.Visible);
            // Without a demo connection the button must be hidden.
            Assert.True(DemoServerTests.WaitUntil(() => !visible()));

            var server = Connect("BUS_3_Controller");
            try
            {
                Assert.True(DemoServerTests.WaitUntil(visible));
                // xwininfo prints window names in double quotes, so the quoted demo name must not
                // be on the display before the click.
                Assert.DoesNotContain("\"BUS_3_Controller\"", WindowsOnTheDisplay());
                OnWindow(() => { button.PerformClick(); return 0; });
                // The click runs on the window thread; the window then shows up with the demo's
                // name as its title.
                Assert.True(DemoServerTests.WaitUntil(() => WindowsOnTheDisplay().Contains("\"BUS_3_Controller\"")), "no ConfigForm window");
            }
            finally
            {
                Disconnect(server);
            }
            // The button hides again once the connection is gone.
            Assert.True(DemoServerTests.WaitUntil(() => !visible()));
        }

        [Fact]
        public void HelpManualsAreShippedAsPdfFiles()
        {
            var manuals = Seldelio.GetHelpManuals();
            Assert.Equal(2, manuals.Count);
            // Each manual's content must start with the "%PDF-" header; ReadAllText reads the
            // whole file, but only its first characters are compared.
            Assert.All(manuals, m => Assert.StartsWith("%PDF-", File.ReadAllText(m.Location)));
        }

        // The top-level windows of the X display the tests run on, as xwininfo lists them.
        private static string WindowsOnTheDisplay()
        {
            // Needs xwininfo on the path and an X display; output is redirected and read to the
            // end before the process is disposed.
            using (var xwininfo = Process.Start(new ProcessStartInfo("xwininfo", "-root -children") { RedirectStandardOutput = true, UseShellExecute = false }))
            {
                return xwininfo.StandardOutput.ReadToEnd();
            }
        }
    }
}
