/*
 * Checks that the app launches into ShellPage with its menu, that each menu item opens its page
 * and keeps the selection in step, and that Back walks the history until the system back button
 * hides. All UI reads go through AppFixture.OnUi, and both tests use the same window and
 * NavigationService as the other tests in the "App" collection.
 */
using System.Linq;
using System.Threading.Tasks;
using ThunderboltControlApp.Services;
using ThunderboltControlApp.Views;
using Windows.StandIn;
using Windows.UI.Core;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace ThunderboltControl.Tests.App
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time, so these tests never race on that
    /// window.
    /// </summary>
    [Collection("App")]
    public sealed class ShellTests
    {
        [Fact]
        public async Task LaunchShowsTheShellWithItsMenuAndTheAttachedDevicesPage()
        {
            var shell = Assert.IsType<ShellPage>(Host.Window.Content);
            await AppFixture.NavigateAsync<AttachedDevicesPage>();

            var items = await AppFixture.OnUi(() => shell.ViewModel.Items.ToList());
            // The separator is not a NavigationViewItem, so the cast gives null in its slot.
            Assert.Equal(new object[] { "Approve devices", "Attached devices", "Manage approved devices", null, "About" },
                items.Select(i => (i as NavigationViewItem)?.Content));
            Assert.Equal(0, ((NavigationViewItemSeparator)items[3]).Opacity);
            // Selection follows the shown page, and the navigation above sets that page whatever
            // earlier tests left.
            Assert.Same(items[1], await AppFixture.OnUi(() => shell.ViewModel.Selected));
        }

        [Fact]
        public async Task MenuNavigatesToEachScreenAndBackGoesBack()
        {
            var shell = (ShellPage)Host.Window.Content;
            // Page types follow the menu order without the separator, which OfType drops, so index
            // i pairs each item with its page.
            var pages = new[] { typeof(ApproveDevicesPage), typeof(AttachedDevicesPage), typeof(ManageApprovedDevicesPage), typeof(AboutPage) };
            var items = await AppFixture.OnUi(() => shell.ViewModel.Items.OfType<NavigationViewItem>().ToList());

            for (var i = 0; i < items.Count; i++)
            {
                await AppFixture.OnUi(() =>
                {
                    // The lambda reads i while it is awaited within this iteration, so it sees the
                    // current index.
                    shell.ViewModel.ItemInvokedCommand.Execute(new NavigationViewItemInvokedEventArgs { InvokedItem = items[i].Content });
                    return true;
                });
                Assert.IsType(pages[i], await AppFixture.ShownPage());
                Assert.Same(items[i], await AppFixture.OnUi(() => shell.ViewModel.Selected));
            }
            Assert.Equal(AppViewBackButtonVisibility.Visible, await AppFixture.OnUi(() => SystemNavigationManager.GetForCurrentView().AppViewBackButtonVisibility));

            Assert.True(await Host.BackAsync());
            Assert.IsType<ManageApprovedDevicesPage>(await AppFixture.ShownPage());
            // Back from AboutPage lands on the page before it, and the selection moves with it.
            Assert.Same(items[2], await AppFixture.OnUi(() => shell.ViewModel.Selected));

            // Back to the first page of the back stack: nothing left to go back to.
            while (await AppFixture.OnUi(() => NavigationService.CanGoBack))
            {
                Assert.True(await Host.BackAsync());
            }
            Assert.Equal(AppViewBackButtonVisibility.Collapsed, await AppFixture.OnUi(() => SystemNavigationManager.GetForCurrentView().AppViewBackButtonVisibility));
            Assert.False(await Host.BackAsync());
        }
    }
}
