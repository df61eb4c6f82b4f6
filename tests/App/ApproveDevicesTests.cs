/*
 * Drives the approval page against controllers set up through ThunderboltControllers. Each test
 * plugs in one controller with devices given by state and route, opens the page, waits for the
 * rows and then sets choices on the UI thread through AppFixture.OnUi. As the asserts expect,
 * SelectedIndex 0 connects a device, 1 connects it and adds it to the approved list, and 2 rejects
 * it. A device's parent is the one whose route is its own route without the last byte, and a
 * parent set to reject disables its child's choice.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ThunderboltControlApp.ViewModels;
using ThunderboltControlApp.Views;
using Windows.StandIn;
using Windows.StandIn.Controllers;
using Xunit;

namespace ThunderboltControl.Tests.App
{
    /// <summary>Sending the choices ends the app, so this runs last in the process.</summary>
    [Collection(AppExitLastOrderer.AppExitCollection)]
    public sealed class ApproveDevicesTests
    {
        [Fact]
        public async Task TheChoicesGoToTheDriverAndTheAppExits()
        {
            // Routes 0,1 and 0,1,1 make 12 the child of 11, and routes 0,3 then 0,3,1 then 0,3,1,1
            // make a chain of 13, 14 and 15 on the next port.
            var controller = AppFixture.Controller("approve");
            controller.EndPoints.Add(AppFixture.Device(11, EndPointState.WaitingForUserApproval, 0, 1));
            controller.EndPoints.Add(AppFixture.Device(12, EndPointState.UpstreamNotTunneled, 0, 1, 1));
            controller.EndPoints.Add(AppFixture.Device(13, EndPointState.Tunneled, 0, 3));
            controller.EndPoints.Add(AppFixture.Device(14, EndPointState.Connected, 0, 3, 1));
            controller.EndPoints.Add(AppFixture.Device(15, EndPointState.Connected, 0, 3, 1, 1));
            // EndPoints[2] is device 13, so only it starts out in the approved list.
            controller.ApprovedList.Add(new ApprovedDeviceModel { UniqueId = controller.EndPoints[2].UniqueId, VendorName = "Vendor13", ModelName = "Model13" });
            await AppFixture.PlugOnlyAsync(controller);
            var vm = (await AppFixture.NavigateAsync<ApproveDevicesPage>()).ViewModel;
            // Waits for all five rows across both ports before any of them is read.
            await AppFixture.Until(() => vm.TopologyPorts.Sum(p => p.Devices.Count) == 5, "the five devices");

            var devices = await AppFixture.OnUi(() => vm.TopologyPorts.SelectMany(p => p.Devices).ToList());
            // Starting choices follow the state: the waiting and upstream-not-tunneled devices
            // start at reject (2), the tunneled device in the list starts at 1 with its "Approved"
            // mark, and connected devices start at 0.
            Assert.Equal(new[] { (2, ""), (2, ""), (1, "Approved"), (0, ""), (0, "") }, devices.Select(d => (d.SelectedIndex, d.DeviceInACL)));
            // Device 11 goes to 1 and 12 goes to 0, which yields Tunneled for both below but adds
            // only "Vendor11" to the list.
            await AppFixture.OnUi(() => devices[0].SelectedIndex = 1);
            await AppFixture.OnUi(() => devices[1].SelectedIndex = 0);
            // Rejecting a device drops the choice made behind it.
            await AppFixture.OnUi(() => devices[4].SelectedIndex = 1);
            // Device 14 is rejected after 15 was given 1, so 15's choice is not sent and it stays
            // Connected.
            await AppFixture.OnUi(() => devices[3].SelectedIndex = 2);
            await AppFixture.OnUi(() => { vm.ApproveDevicesCommand.Execute(null); return true; });

            // Task.WaitAsync throws a TimeoutException, failing the test, if the app has not ended
            // within 15 seconds.
            await Host.Exited.WaitAsync(TimeSpan.FromSeconds(15));
            Assert.True(Host.ExitRequested);
            var state = ThunderboltControllers.GetController(controller.Id);
            // In list order: 11 and 12 are tunneled by the choices, 13 is unchanged, 14 is
            // rejected and 15 is untouched.
            Assert.Equal(new[] { EndPointState.Tunneled, EndPointState.Tunneled, EndPointState.Tunneled, EndPointState.Rejected, EndPointState.Connected },
                state.EndPoints.Select(e => e.State));
            // The new entry is appended after the one that was already there.
            Assert.Equal(new[] { "Vendor13", "Vendor11" }, state.ApprovedList.Select(a => a.VendorName));
        }
    }

    [Collection("App")]
    public sealed class ApproveDevicesRulesTests
    {
        [Fact]
        public async Task ARejectedDeviceLocksTheChoiceOfTheDeviceBehindIt()
        {
            var vm = await _ShowAsync(AppFixture.Controller("approve-lock"),
                AppFixture.Device(21, EndPointState.WaitingForUserApproval, 0, 1),
                AppFixture.Device(22, EndPointState.UpstreamNotTunneled, 0, 1, 1));
            // Both devices sit on the first port, with the child at route 0,1,1 below the parent
            // at 0,1.
            var (parent, child) = await AppFixture.OnUi(() => (vm.TopologyPorts[0].Devices[0], vm.TopologyPorts[0].Devices[1]));

            // The waiting parent starts at reject, so the child starts locked.
            Assert.False(await AppFixture.OnUi(() => child.ChoiceEnabled));
            await AppFixture.OnUi(() => parent.SelectedIndex = 0);
            Assert.True(await AppFixture.OnUi(() => child.ChoiceEnabled));
            await AppFixture.OnUi(() => parent.SelectedIndex = 2);
            Assert.False(await AppFixture.OnUi(() => child.ChoiceEnabled));

            // The parent is found by its route string whatever the order the driver lists the
            // devices in: a device listed before its parent, or beside a rejected sibling.
            var outOfOrder = await _ShowAsync(AppFixture.Controller("approve-order"),
                AppFixture.Device(25, EndPointState.WaitingForUserApproval, 0, 3, 3),
                AppFixture.Device(26, EndPointState.Tunneled, 0, 3),
                AppFixture.Device(27, EndPointState.Connected, 0, 3, 1));
            // Route byte 3 puts all three devices on the second port. Device 25 waits at reject,
            // yet its sibling 27 stays enabled, and 25 finds its parent 26 even though it is
            // listed first.
            Assert.Equal(new[] { true, true, true }, await AppFixture.OnUi(() => outOfOrder.TopologyPorts[1].Devices.Select(d => d.ChoiceEnabled).ToArray()));
        }

        [Fact]
        public async Task ReturningToTheInitialChoiceLeavesNothingToSend()
        {
            // A tunneled device that is not in the approved list starts at index 0.
            var vm = await _ShowAsync(AppFixture.Controller("approve-initial"), AppFixture.Device(23, EndPointState.Tunneled, 0, 1));
            var device = await AppFixture.OnUi(() => vm.TopologyPorts[0].Devices[0]);

            Assert.Equal(0, await AppFixture.OnUi(() => device.SelectedIndex));
            // While every choice is at its start the command has nothing to send and is disabled;
            // it turns on only while some choice differs.
            Assert.False(await AppFixture.OnUi(() => vm.ApproveDevicesCommand.CanExecute(null)));
            await AppFixture.OnUi(() => device.SelectedIndex = 1);
            Assert.True(await AppFixture.OnUi(() => vm.ApproveDevicesCommand.CanExecute(null)));
            await AppFixture.OnUi(() => device.SelectedIndex = 0);
            Assert.False(await AppFixture.OnUi(() => vm.ApproveDevicesCommand.CanExecute(null)));
        }

        [Theory]
        [InlineData(0u, true)]
        [InlineData(3u, false)]
        public async Task NoSecurityAndAutomaticLevelsTurnApprovalOff(uint securityLevel, bool noSecurity)
        {
            // Level 0 is expected to report no security and level 3 is not; in both cases the page
            // offers no approval actions and lists no ports.
            var controller = AppFixture.Controller("approve-sl" + securityLevel, securityLevel: securityLevel);
            controller.EndPoints.Add(AppFixture.Device(24, EndPointState.Tunneled, 0, 1));
            await AppFixture.PlugOnlyAsync(controller);
            var vm = (await AppFixture.NavigateAsync<ApproveDevicesPage>()).ViewModel;

            // Polls until the page has read the controller and turned approval actions off.
            await AppFixture.Until(() => !vm.ApprovalActionsAreExpected, "approval actions off");
            Assert.Equal(noSecurity, await AppFixture.OnUi(() => vm.NoSecurity));
            Assert.Empty(await AppFixture.OnUi(() => vm.TopologyPorts.ToList()));
        }

        /// <summary>
        /// Adds the devices to the controller, plugs in only that controller, opens the approval
        /// page and returns its view model once it shows exactly one row per device given.
        /// </summary>
        private static async Task<ApproveDevicesViewModel> _ShowAsync(ControllerModel controller, params EndPointModel[] devices)
        {
            controller.EndPoints.AddRange(devices);
            await AppFixture.PlugOnlyAsync(controller);
            var vm = (await AppFixture.NavigateAsync<ApproveDevicesPage>()).ViewModel;
            await AppFixture.Until(() => vm.TopologyPorts.Sum(p => p.Devices.Count) == devices.Length, "the devices");
            return vm;
        }
    }
}
