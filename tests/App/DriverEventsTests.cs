/*
 * Follows how the app reacts to driver events while a page is open: devices plugged in,
 * controllers plugged in and out, and numbers saved in the settings. Each test plugs in only its
 * own controllers, opens a page, and polls the view model or the driver list until the expected
 * state shows. Controller numbers and first port numbers are handed out in plug order, and each
 * controller takes as many port numbers as it has ports. Numbers saved under a controller's
 * bus/device/function are reused when that controller appears.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ThunderboltControlApp.Helpers;
using ThunderboltControlApp.Models;
using ThunderboltControlApp.Services;
using ThunderboltControlApp.Views;
using Windows.StandIn;
using Windows.StandIn.Controllers;
using Windows.Storage;
using Xunit;

namespace ThunderboltControl.Tests.App
{
    [Collection("App")]
    public sealed class DriverEventsTests
    {
        [Fact]
        public async Task ADevicePluggedInThatNeedsApprovalMovesTheAttachedDevicesPageToTheApprovalScreen()
        {
            var controller = AppFixture.Controller("events-approval");
            await AppFixture.PlugOnlyAsync(controller);
            await AppFixture.NavigateAsync<AttachedDevicesPage>();
            // The device is plugged in only once the app listens, so its event reaches the page.
            await AppFixture.UntilListeningAsync(controller.Id);

            // Plugged in as tunneled, the device is expected to end up waiting for approval at the
            // default security level.
            ThunderboltControllers.PlugEndPoint(controller.Id, AppFixture.Device(21, EndPointState.Tunneled, 0, 1));
            await AppFixture.Until(() => NavigationService.Frame.Content is ApproveDevicesPage, "the approval screen");
            var page = (ApproveDevicesPage)await AppFixture.ShownPage();
            await AppFixture.Until(() => page.ViewModel.TopologyPorts.Any(p => p.Devices.Any(d => d.DeviceName == "Vendor21, Model21")), "the device to approve");
            Assert.Equal(EndPointState.WaitingForUserApproval, ThunderboltControllers.GetController(controller.Id).EndPoints.Single().State);
            // Both pages started the monitor; it holds one queue.
            Assert.Equal(1, ThunderboltControllers.CountEventQueues(controller.Id));
        }

        [Fact]
        public async Task AControllerPluggedInLaterGetsTheNextNumbersAndItsPortsShowAndGoWithIt()
        {
            // The first controller has two ports and the second has one.
            var first = AppFixture.Controller("events-numbers-1", ports: 2);
            var second = AppFixture.Controller("events-numbers-2", ports: 1);
            await AppFixture.PlugOnlyAsync(first);
            var vm = (await AppFixture.NavigateAsync<AttachedDevicesPage>()).ViewModel;
            await AppFixture.Until(() => vm.TopologyPorts.Count == 2, "the first controller's ports");

            ThunderboltControllers.PlugController(second);
            await AppFixture.Until(() => vm.TopologyPorts.Count == 3, "the second controller's port");
            var numbers = await AppFixture.OnUi(() => new[] { first, second }
                .Select(c => DriverList.Current.Drivers.ToArray().Single(d => d.Id == c.Id))
                .Select(d => (Controller: d.TryGetControllerNum(), FirstPort: d.TryGetFirstSystemPortNum())).ToList());
            // The first controller takes two port numbers, so the second starts two higher: a
            // first port of 5 gives 7, and controller 0 is followed by controller 1.
            Assert.Equal((numbers[0].Controller + 1, numbers[0].FirstPort + 2), numbers[1]);
            // Three ports, numbered consecutively from the first controller's first port.
            Assert.Equal(new[] { 0, 1, 2 }.Select(i => (uint)(numbers[0].FirstPort + i)), await AppFixture.OnUi(() => vm.TopologyPorts.Select(p => p.PortNum).ToList()));

            ThunderboltControllers.UnplugController(first.Id);
            await AppFixture.Until(() => vm.TopologyPorts.Count == 1, "the first controller's ports gone");
            // The second controller keeps its numbers after the first one leaves.
            Assert.Equal((uint)numbers[1].FirstPort, await AppFixture.OnUi(() => vm.TopologyPorts.Single().PortNum));
        }

        [Fact]
        public async Task AControllerUnpluggedWhileThePageReadsItLeavesNoPorts()
        {
            var gone = AppFixture.Controller("events-gone");
            var next = AppFixture.Controller("events-next");
            // No controllers at first, so the page opens empty.
            await AppFixture.PlugOnlyAsync();
            var vm = (await AppFixture.NavigateAsync<AttachedDevicesPage>()).ViewModel;

            // The UI thread is held once the page has read the controller's device info, and the
            // controller is unplugged then, in the midst of the page adding it.
            using (var hold = new ManualResetEventSlim())
            {
                // Blocks the UI thread for up to 15 seconds until hold is set; the task yields
                // whether the set ended the wait.
                var held = Host.RunOnUiAsync(() => hold.Wait(15000));
                ThunderboltControllers.PlugController(gone);
                // Polls up to 500 times at 10 ms, about 5 seconds, until the driver for the
                // controller has read its device info.
                for (var i = 0; i < 500 && !DriverList.Current.Drivers.ToArray().Any(d => d.Id == gone.Id && d.TryGetDeviceInfo() != null); i++)
                {
                    await Task.Delay(10);
                }
                ThunderboltControllers.UnplugController(gone.Id);
                // Then polls the same way until that driver is gone.
                for (var i = 0; i < 500 && DriverList.Current.Drivers.ToArray().Any(d => d.Id == gone.Id); i++)
                {
                    await Task.Delay(10);
                }
                hold.Set();
                // True means Set released the hold, not the 15-second limit.
                Assert.True(await held);
            }

            await AppFixture.PlugOnlyAsync(next);
            var nextDriver = DriverList.Current.Drivers.ToArray().Single();
            // Only the next controller's two ports remain, numbered from its own first port;
            // nothing is left from the controller that went away.
            await AppFixture.Until(() => vm.TopologyPorts.Select(p => (int)p.PortNum).SequenceEqual(new[] { 0, 1 }.Select(i => nextDriver.TryGetFirstSystemPortNum() + i)),
                "the next controller's ports only");
        }

        [Fact]
        public async Task NumbersReadBackFromTheSettingsAreKept()
        {
            var controller = AppFixture.Controller("events-saved");
            await AppFixture.PlugOnlyAsync();
            var settings = ApplicationData.Current.LocalSettings;
            // Reads any saved mapping or starts an empty one, then adds an entry for this
            // controller's bus/device/function with controller 90 and first port 900.
            var mapping = await settings.ReadAsync<ControllersInSystemMapping>(nameof(ControllersInSystemMapping)) ?? new ControllersInSystemMapping();
            mapping.controllers.Add(new ControllerData { Bdf = controller.DeviceInfo.BusDeviceFunction, ControllerNum = 90, FirstPortNum = 900 });
            await settings.SaveAsync(nameof(ControllersInSystemMapping), mapping);

            // The controller is plugged in only after the mapping is saved.
            await AppFixture.PlugOnlyAsync(controller);
            var vm = (await AppFixture.NavigateAsync<AttachedDevicesPage>()).ViewModel;
            await AppFixture.Until(() => vm.TopologyPorts.Count == 2, "the ports");
            // The ports take 900 and 901 from the saved first port instead of newly handed-out
            // numbers.
            Assert.Equal(new uint[] { 900, 901 }, await AppFixture.OnUi(() => vm.TopologyPorts.Select(p => p.PortNum).ToList()));
            Assert.Equal(90, await AppFixture.OnUi(() => DriverList.Current.Drivers.ToArray().Single().TryGetControllerNum()));
        }
    }
}
