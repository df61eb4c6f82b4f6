/*
 * Tests the About page against the launched app. Each test replaces the plugged-in controllers
 * with its own through AppFixture, navigates to AboutPage, then polls until the page's view model
 * shows them. View-model values are read on the UI thread through AppFixture.OnUi. The collection
 * attribute runs these tests one after another with the other tests that share the one app.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ThunderboltControlApp.Models;
using ThunderboltControlApp.Views;
using Windows.StandIn.Controllers;
using Xunit;

namespace ThunderboltControl.Tests.App
{
    /// <summary>
    /// Tests in the "App" collection share the single AppFixture, and so the one running app, its
    /// driver list and its current page.
    /// </summary>
    [Collection("App")]
    public sealed class AboutTests
    {
        [Fact]
        public async Task AboutShowsARowPerControllerTheVersionsAndTheKdpHelpPage()
        {
            // The two controllers differ in API version, security level, port count, firmware text
            // and eGPU support. Each difference should show up as a different value in its row.
            var kdp = AppFixture.Controller("about-kdp", "7.5", securityLevel: 1, ports: 2, flags: 3);
            var old = AppFixture.Controller("about-71", "7.1", securityLevel: 2, ports: 1);
            old.DeviceInfo.FirmwareVersion = "Unknown";
            old.DeviceInfo.HostSupportsExternalGpu = false;
            await AppFixture.PlugOnlyAsync(kdp, old);
            var page = await AppFixture.NavigateAsync<AboutPage>();
            // Rows are filled in after the navigation returns, so the test polls instead of
            // reading HostInfos at once.
            await AppFixture.Until(() => page.ViewModel.HostInfos.Count == 2, "two rows");

            // Projecting to value tuples makes Assert.Equal compare each field, in order.
            var rows = await AppFixture.OnUi(() => page.ViewModel.HostInfos.Select(h => (h.ControllerId, h.ControllerNum, h.ThunderboltGeneration, h.NumberOfPorts, h.FWVersion, h.EXGPUSupported, h.HostSecurity)).ToList());
            // The expected rows are sorted by controller number (Item2), the order the assertion
            // assumes HostInfos has. "1.41.1054.0" and "56.0" are the defaults from
            // AppFixture.Controller, and "Unknown" and "No" come from the old controller's
            // overrides.
            var expected = new[]
            {
                (kdp.Id, await Num(kdp.Id), "Thunderbolt 3 (15EB)", "2", "56.0", "Yes", "User authorization, Kernel DMA Protection on"),
                (old.Id, await Num(old.Id), "Thunderbolt 3 (15EB)", "1", "Unknown", "No", "Secure connect"),
            }.OrderBy(r => r.Item2);
            Assert.Equal(expected, rows);
            Assert.Equal("1.41.1054.0", await AppFixture.OnUi(() => page.ViewModel.DriverVersion));
            Assert.Equal("1.0.0.0", page.ViewModel.AppVersion);
            // This 7.5 controller is set up with flags 3 and gives no KDP help; the last test
            // shows that flags 0 turns the help on.
            Assert.False(await AppFixture.OnUi(() => page.ViewModel.ShowKdpHelp));

            // The help link opens the page shipped beside the app.
            using (var console = new ConsoleCapture())
            {
                // The handler is private, so it is called through reflection with null sender and
                // arguments, on the UI thread like a real click.
                await AppFixture.OnUi(() => typeof(AboutPage).GetMethod("HyperlinkButton_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { null, null }));
                // The launch is seen only in the console output, which ConsoleCapture collects
                // while the using block is open.
                await AppFixture.Until(() => console.Text.Contains("launched!"), "the help page launched");
                // The expected path is Assets/KernelDmaProtectionHelp.html under the test's base
                // directory. ReadAllText also fails the test if that file is missing.
                var opened = Path.Combine(AppContext.BaseDirectory, "Assets", "KernelDmaProtectionHelp.html");
                Assert.Contains("Launcher: open " + opened, console.Text);
                Assert.Contains("Kernel DMA Protection", File.ReadAllText(opened));
            }

            // A controller that goes away loses its row.
            ThunderboltControllers.UnplugController(old.Id);
            // Removing a row happens asynchronously, like adding one, so the test polls for the
            // count to drop to 1.
            await AppFixture.Until(() => page.ViewModel.HostInfos.Count == 1, "one row left");
            Assert.Equal(kdp.Id, await AppFixture.OnUi(() => page.ViewModel.HostInfos[0].ControllerId));
        }

        [Fact]
        public async Task ASafeModeControllerGivesNoRowButTheDriverVersion()
        {
            var safe = AppFixture.Controller("about-safe", safeMode: true, flags: 1);
            safe.DeviceInfo.DriverVersion = "1.41.7.0";
            await AppFixture.PlugOnlyAsync(safe);
            var page = await AppFixture.NavigateAsync<AboutPage>();

            await AppFixture.Until(() => page.ViewModel.DriverVersion == "1.41.7.0", "the driver version");
            // A controller in safe mode still reports its driver version but adds no host row.
            Assert.Empty(await AppFixture.OnUi(() => page.ViewModel.HostInfos));
        }

        [Fact]
        public async Task A75ControllerWithoutTheValidFlagGivesNoSecurityTextAndTheKdpHelp()
        {
            await AppFixture.PlugOnlyAsync(AppFixture.Controller("about-noflag", "7.5", flags: 0));
            var page = await AppFixture.NavigateAsync<AboutPage>();

            await AppFixture.Until(() => page.ViewModel.HostInfos.Count == 1, "one row");
            // With flags 0 the row's HostSecurity is null, not an empty string.
            Assert.Null(await AppFixture.OnUi(() => page.ViewModel.HostInfos[0].HostSecurity));
            Assert.True(await AppFixture.OnUi(() => page.ViewModel.ShowKdpHelp));
        }

        /// <summary>
        /// Single throws unless exactly one driver has the id. The cast gives the expected tuples
        /// the same element types as the rows.
        /// </summary>
        private static Task<uint> Num(string id) => AppFixture.OnUi(() => (uint)DriverList.Current.Drivers.ToArray().Single(d => d.Id == id).TryGetControllerNum());
    }
}
