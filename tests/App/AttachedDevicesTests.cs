/*
 * Checks the attached-devices page: each test builds controllers with devices by state and route,
 * plugs in only those controllers, opens the page and polls its view model until the expected
 * ports appear. Port numbers start at the driver's first system port and go up by one per port. As
 * the asserts expect, a route whose second byte is 1 or 2 lands on the first port and one whose
 * second byte is 3 or 4 lands on the second. Host-to-host links are listed beside end points on
 * their port, and one selection is shared across all ports.
 */
using System.Linq;
using System.Threading.Tasks;
using ThunderboltControlApp.Models;
using ThunderboltControlApp.Services;
using ThunderboltControlApp.Views;
using Windows.StandIn.Controllers;
using Xunit;

namespace ThunderboltControl.Tests.App
{
    [Collection("App")]
    public sealed class AttachedDevicesTests
    {
        [Fact]
        public async Task ShowsEachPortWithItsDevicesAndLinksAndTheChangeStateCommandGoesToApproval()
        {
            var controller = AppFixture.Controller("attached");
            controller.EndPoints.Add(AppFixture.Device(1, EndPointState.Tunneled, 0, 1));
            controller.EndPoints.Add(AppFixture.Device(2, EndPointState.Rejected, 0, 3));
            // A link at route 0,4 shares the second port with device 2 at 0,3.
            controller.HostToHostLinks.Add(new HostToHostLinkModel { RouteString = new byte[] { 0, 4 }, RemoteHostName = "Remote PC" });
            await AppFixture.PlugOnlyAsync(controller);
            var page = await AppFixture.NavigateAsync<AttachedDevicesPage>();
            var vm = page.ViewModel;
            // Polls for both the ports and the default selection, since both can still be missing
            // when the navigation returns.
            await AppFixture.Until(() => vm.TopologyPorts.Count == 2 && vm.SelectedDevice != null, "two ports and a selection");

            // The single driver's first system port is the base that the port numbers count from.
            var firstPort = await AppFixture.OnUi(() => DriverList.Current.Drivers.ToArray().Single().TryGetFirstSystemPortNum());
            var ports = await AppFixture.OnUi(() => vm.TopologyPorts.ToList());
            Assert.Equal(new[] { (uint)firstPort, (uint)firstPort + 1 }, ports.Select(p => p.PortNum));
            Assert.Equal(new[] { "Vendor1" }, ports[0].Devices.Select(d => d.VendorName));
            // An end point is named "Vendor, Model" and a link is named by its remote host name.
            Assert.Equal(new[] { "Vendor2, Model2", "Remote PC" }, ports[1].Devices.Select(d => d.DeviceName));
            var link = ports[1].Devices[1];
            // The rejected device is expected to read "Not connected".
            Assert.Equal(("Model2", "Not connected", "Self powered"),
                (ports[1].Devices[0].ModelName, ports[1].Devices[0].ConnectionStatus, ports[1].Devices[0].PowerMode));

            // The first device of the first port is selected, and the command acts on an end point only.
            Assert.Same(ports[0].Devices[0], await AppFixture.OnUi(() => vm.SelectedDevice));
            Assert.True(await AppFixture.OnUi(() => vm.ChangeConnectionStateCommand.CanExecute(null)));
            // Selecting in one port moves the page's selection there and clears the other port's
            // selection, so at most one port holds a selection.
            await AppFixture.OnUi(() => ports[1].SelectedDevice = link);
            Assert.Same(link, await AppFixture.OnUi(() => vm.SelectedDevice));
            Assert.Null(await AppFixture.OnUi(() => ports[0].SelectedDevice));
            // The change-state command is off while a host-to-host link is selected.
            Assert.False(await AppFixture.OnUi(() => vm.ChangeConnectionStateCommand.CanExecute(null)));

            await AppFixture.OnUi(() => ports[1].SelectedDevice = ports[1].Devices[0]);
            Assert.True(await AppFixture.OnUi(() => vm.ChangeConnectionStateCommand.CanExecute(null)));
            await AppFixture.OnUi(() => { vm.ChangeConnectionStateCommand.Execute(null); return true; });
            // Running the command navigates to the approval page.
            await AppFixture.Until(() => NavigationService.Frame.Content is ApproveDevicesPage, "the approval page");
        }

        [Fact]
        public async Task AControllerInSafeModeShowsTheNoticeAndNoPorts()
        {
            // A controller on API 7.1 that reports safe mode.
            var controller = AppFixture.Controller("attached-safe", apiVersion: "7.1", safeMode: true);
            controller.EndPoints.Add(AppFixture.Device(3, EndPointState.Tunneled, 0, 1));
            await AppFixture.PlugOnlyAsync(controller);
            var vm = (await AppFixture.NavigateAsync<AttachedDevicesPage>()).ViewModel;

            // The notice shows and no ports are listed, even though the controller has a tunneled
            // device.
            await AppFixture.Until(() => vm.NeedToShowSafeModeNotification, "the safe mode notice");
            Assert.Empty(await AppFixture.OnUi(() => vm.TopologyPorts.ToList()));
        }

        [Fact]
        public async Task OnlyEndPointsOfListedPortsAndConnectedLinksAreShown()
        {
            // With a single port, device 5 at route 0,3 has no port to land on and is left out.
            var controller = AppFixture.Controller("attached-dropped", ports: 1);
            controller.EndPoints.Add(AppFixture.Device(4, EndPointState.Tunneled, 0, 1));
            controller.EndPoints.Add(AppFixture.Device(5, EndPointState.Tunneled, 0, 3));
            controller.HostToHostLinks.Add(new HostToHostLinkModel { RouteString = new byte[] { 0, 2 }, RemoteHostName = "Connected PC" });
            // Only the connected link is expected; the authenticating one on the same port is
            // dropped.
            controller.HostToHostLinks.Add(new HostToHostLinkModel { RouteString = new byte[] { 0, 1 }, RemoteHostName = "Authenticating PC", State = HostToHostState.Authenticating });
            await AppFixture.PlugOnlyAsync(controller);
            var vm = (await AppFixture.NavigateAsync<AttachedDevicesPage>()).ViewModel;

            await AppFixture.Until(() => vm.TopologyPorts.Count == 1 && vm.SelectedDevice != null, "the port and a selection");
            Assert.Equal(new[] { "Vendor4, Model4", "Connected PC" }, await AppFixture.OnUi(() => vm.TopologyPorts[0].Devices.Select(d => d.DeviceName).ToList()));
        }

        [Fact]
        public async Task AUsersChoiceIsKeptAndShownWhenAnotherControllerRefreshes()
        {
            // The controller that gets a device later uses security level 0, the level at which
            // the approval page turns approval off.
            var first = AppFixture.Controller("attached-kept-1", securityLevel: 0);
            var second = AppFixture.Controller("attached-kept-2");
            first.EndPoints.Add(AppFixture.Device(6, EndPointState.Tunneled, 0, 1));
            second.EndPoints.Add(AppFixture.Device(7, EndPointState.Tunneled, 0, 1));
            second.EndPoints.Add(AppFixture.Device(8, EndPointState.Tunneled, 0, 1, 1));
            await AppFixture.PlugOnlyAsync(first, second);
            var vm = (await AppFixture.NavigateAsync<AttachedDevicesPage>()).ViewModel;
            // Two ports per controller make four.
            await AppFixture.Until(() => vm.TopologyPorts.Count == 4 && vm.SelectedDevice != null, "four ports and a selection");

            var chosen = await AppFixture.OnUi(() =>
            {
                // Only the second controller's first port has two devices: 7 at route 0,1 and 8 at
                // route 0,1,1.
                var port = vm.TopologyPorts.Single(p => p.Devices.Count == 2);
                return port.SelectedDevice = port.Devices[1];
            });
            // Waits until the app listens to the first controller before the device is plugged in.
            await AppFixture.UntilListeningAsync(first.Id);
            ThunderboltControllers.PlugEndPoint(first.Id, AppFixture.Device(9, EndPointState.Tunneled, 0, 3));
            // Device 9 lands on the first controller's second port, and the refresh rebuilds the
            // ports.
            await AppFixture.Until(() => vm.TopologyPorts.Any(p => p.Devices.Any(d => d.VendorName == "Vendor9")) && vm.SelectedDevice != null, "the refresh");
            // The same object chosen before the refresh is still selected, and no other port holds
            // a selection.
            Assert.Same(chosen, await AppFixture.OnUi(() => vm.SelectedDevice));
            Assert.Equal(new[] { chosen }, await AppFixture.OnUi(() => vm.TopologyPorts.Select(p => p.SelectedDevice).Where(d => d != null).ToList()));
        }
    }
}
