/*
 * Tests the page that lists the controllers' approved devices. Entries come from each controller's
 * approved list and are flagged Yes or No by whether a matching device is plugged in, and removals
 * go to the driver. Removing one entry takes setting DeviceToRemove and then confirming; removing
 * all takes RemoveAllCommand and then RemoveAllConfirmCommand. The cancel commands, and choosing a
 * device, clear these pending states, and a controller that refuses leaves its entry in place.
 */
using System.Linq;
using System.Threading.Tasks;
using ThunderboltControlApp.ViewModels;
using ThunderboltControlApp.Views;
using Windows.StandIn.Controllers;
using Xunit;

namespace ThunderboltControl.Tests.App
{
    [Collection("App")]
    public sealed class ManageApprovedDevicesTests
    {
        [Fact]
        public async Task ShowsTheApprovedDevicesAndRemovesOneThenAll()
        {
            // Approved entries for 31 and 32, with only 31 plugged in.
            var controller = _Controller("acl", 31, 32);
            controller.EndPoints.Add(AppFixture.Device(31, EndPointState.Tunneled, 0, 1));
            await AppFixture.PlugOnlyAsync(controller);
            var vm = await _ShowAsync(2);

            // 31 reads Yes because it is attached, and 32 reads No.
            Assert.Equal(new[] { ("Vendor31", "Model31", "Yes"), ("Vendor32", "Model32", "No") },
                await AppFixture.OnUi(() => vm.ACLDevices.Select(d => (d.VendorName, d.ModelName, d.IsAttachedMsg)).ToList()));
            // Plugging the second one in refreshes its flag; the entry is not repeated.
            await AppFixture.UntilListeningAsync(controller.Id);
            ThunderboltControllers.PlugEndPoint(controller.Id, AppFixture.Device(32, EndPointState.Tunneled, 0, 3));
            // Polls until 32's flag turns Yes while the count stays at 2.
            await AppFixture.Until(() => vm.ACLDevices.Count == 2 && vm.ACLDevices[1].IsAttachedMsg == "Yes", "the refreshed flag");

            await AppFixture.OnUi(() => vm.DeviceToRemove = vm.ACLDevices[1]);
            await AppFixture.OnUi(() => { vm.RemoveOneConfirmCommand.Execute(null); return true; });
            // On success the entry leaves the list and DeviceToRemove is cleared.
            await AppFixture.Until(() => vm.ACLDevices.Count == 1 && vm.DeviceToRemove == null, "one entry left");
            Assert.Equal(new[] { "Vendor31" }, ThunderboltControllers.GetController(controller.Id).ApprovedList.Select(a => a.VendorName));

            await AppFixture.OnUi(() => { vm.RemoveAllCommand.Execute(null); return true; });
            // RemoveAll only marks the choice; nothing is removed until the confirm.
            Assert.True(await AppFixture.OnUi(() => vm.RemoveAllChosen));
            await AppFixture.OnUi(() => { vm.RemoveAllConfirmCommand.Execute(null); return true; });
            await AppFixture.Until(() => vm.ACLDevices.Count == 0, "no entries");
            Assert.Empty(ThunderboltControllers.GetController(controller.Id).ApprovedList);
            // With no entries left, remove-all is disabled.
            Assert.False(await AppFixture.OnUi(() => vm.RemoveAllCommand.CanExecute(null)));
        }

        [Fact]
        public async Task CancelLeavesTheListAsItWas()
        {
            // Neither approved device is plugged in.
            var controller = _Controller("acl-cancel", 33, 34);
            await AppFixture.PlugOnlyAsync(controller);
            var vm = await _ShowAsync(2);

            await AppFixture.OnUi(() => vm.DeviceToRemove = vm.ACLDevices[0]);
            await AppFixture.OnUi(() => { vm.RemoveOneCancelCommand.Execute(null); return true; });
            // Cancel clears the chosen device without removing it.
            Assert.Null(await AppFixture.OnUi(() => vm.DeviceToRemove));

            await AppFixture.OnUi(() => { vm.RemoveAllCommand.Execute(null); return true; });
            await AppFixture.OnUi(() => { vm.RemoveAllCancelCommand.Execute(null); return true; });
            Assert.False(await AppFixture.OnUi(() => vm.RemoveAllChosen));
            // Choosing one device also cancels a pending remove-all.
            await AppFixture.OnUi(() => { vm.RemoveAllCommand.Execute(null); return true; });
            await AppFixture.OnUi(() => vm.DeviceToRemove = vm.ACLDevices[1]);
            Assert.False(await AppFixture.OnUi(() => vm.RemoveAllChosen));

            // Nothing reached the driver: both entries remain in the view and in the driver's
            // list.
            Assert.Equal(2, await AppFixture.OnUi(() => vm.ACLDevices.Count));
            Assert.Equal(2, ThunderboltControllers.GetController(controller.Id).ApprovedList.Count);
        }

        [Fact]
        public async Task AFailedRemovalLeavesTheEntryShownAndStopsRemoveAll()
        {
            var first = _Controller("acl-refuse-1", 35);
            var second = _Controller("acl-refuse-2", 36);
            await AppFixture.PlugOnlyAsync(first, second);
            var vm = await _ShowAsync(2);
            // Remove-all walks the list from its end: the last entry's controller refuses.
            var refused = await AppFixture.OnUi(() => vm.ACLDevices[1]);
            // Refusal is set on whichever controller owns the last entry.
            ThunderboltControllers.RefuseRemovals(refused.DrvCom.Id, true);

            await AppFixture.OnUi(() => vm.DeviceToRemove = refused);
            await AppFixture.OnUi(() => { vm.RemoveOneConfirmCommand.Execute(null); return true; });
            // DeviceToRemove is cleared even when the removal fails.
            await AppFixture.Until(() => vm.DeviceToRemove == null, "the removal's end");
            Assert.Equal(2, await AppFixture.OnUi(() => vm.ACLDevices.Count));

            // Confirms remove-all directly; the refusal on the last entry stops it before the
            // first entry is tried.
            await AppFixture.OnUi(() => { vm.RemoveAllConfirmCommand.Execute(null); return true; });
            // Gives the removal time to run, because no state change follows that could be polled
            // for.
            await Task.Delay(500);
            Assert.Equal(2, await AppFixture.OnUi(() => vm.ACLDevices.Count));
            Assert.Single(ThunderboltControllers.GetController(first.Id).ApprovedList);
            Assert.Single(ThunderboltControllers.GetController(second.Id).ApprovedList);
        }

        private static ControllerModel _Controller(string instance, params byte[] approvedIds)
        {
            var controller = AppFixture.Controller(instance);
            // Each UniqueId matches the fixture's Device with the same id, so a device with that
            // id plugged in later counts as attached.
            controller.ApprovedList.AddRange(approvedIds.Select(id => new ApprovedDeviceModel
            {
                UniqueId = AppFixture.Device(id, EndPointState.Tunneled).UniqueId,
                VendorName = "Vendor" + id,
                ModelName = "Model" + id,
            }));
            return controller;
        }

        /// <summary>
        /// Opens the page and returns its view model once it lists the given number of entries.
        /// </summary>
        private static async Task<ManageApprovedDevicesViewModel> _ShowAsync(int entries)
        {
            var vm = (await AppFixture.NavigateAsync<ManageApprovedDevicesPage>()).ViewModel;
            await AppFixture.Until(() => vm.ACLDevices.Count == entries, entries + " entries");
            return vm;
        }
    }
}
