/*
 * Drives the app through suspend, resume, entering the background, launch, background activation
 * and an unhandled exception, checking the driver list, the event queues or the shown page after
 * each. The tests that stop the controller watcher resume it before they finish.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ThunderboltControlApp.BackgroundTasks;
using ThunderboltControlApp.Models;
using ThunderboltControlApp.Services;
using ThunderboltControlApp.Views;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.Background;
using Windows.StandIn;
using Windows.StandIn.Controllers;
using Windows.UI.Core;
using Xunit;

namespace ThunderboltControl.Tests.App
{
    [Collection("App")]
    public sealed class LifecycleTests
    {
        [Fact]
        public async Task SuspendThenResumeShowsTheControllerAgain()
        {
            var controller = AppFixture.Controller("lifecycle", ports: 1);
            await AppFixture.PlugOnlyAsync(controller);
            var page = await AppFixture.NavigateAsync<AttachedDevicesPage>();
            // Waits for both the port and the single event queue of the controller's monitor.
            await AppFixture.Until(() => page.ViewModel.TopologyPorts.Count == 1 && ThunderboltControllers.CountEventQueues(controller.Id) == 1, "the controller's port and monitor");

            await Host.SuspendAsync();
            // Suspending drops every driver, and the page's ports then empty.
            Assert.Empty(await AppFixture.OnUi(() => DriverList.Current.Drivers.ToList()));
            await AppFixture.Until(() => page.ViewModel.TopologyPorts.Count == 0, "no ports while suspended");

            await Host.ResumeAsync();
            await AppFixture.Until(() => page.ViewModel.TopologyPorts.Count == 1 && ThunderboltControllers.CountEventQueues(controller.Id) == 1, "the controller's port and monitor again");
            // Resuming reopens the same controller, once.
            Assert.Equal(controller.Id, await AppFixture.OnUi(() => DriverList.Current.Drivers.ToArray().Single().Id));
        }

        [Fact]
        public async Task ALaunchAfterTerminationRestoresThePageSavedOnEnteringTheBackground()
        {
            await AppFixture.NavigateAsync<ManageApprovedDevicesPage>();
            // Entering the background saves the shown page; the navigation to About that follows
            // is not saved.
            await Host.EnterBackgroundAsync();
            await AppFixture.NavigateAsync<AboutPage>();

            // A launch whose previous state is Terminated restores the saved page instead of the
            // current one.
            await Host.LaunchAsync(new LaunchActivatedEventArgs { PreviousExecutionState = ApplicationExecutionState.Terminated });
            await AppFixture.Until(() => NavigationService.Frame.Content is ManageApprovedDevicesPage, "the saved page");
        }

        [Fact]
        public async Task ABackgroundActivationRunsMyBackgroundTaskToItsEnd()
        {
            var registration = BackgroundTaskService.GetBackgroundTasksRegistration<MyBackgroundTask>();
            Assert.NotNull(registration);
            // Wraps the registration found for MyBackgroundTask in an instance that the host can
            // activate.
            var task = new BackgroundTaskInstance(registration);

            await Host.ActivateInBackgroundAsync(task);
            // Fails with a timeout if the task has not completed within 30 seconds.
            await task.Completion.WaitAsync(TimeSpan.FromSeconds(30));

            Assert.Equal(100u, task.Progress);
            Assert.Equal("Background Task MyBackgroundTask finished", MyBackgroundTask.Message);
        }

        [Fact]
        public async Task AnUnhandledExceptionOnTheUiThreadIsLoggedAndTheAppGoesOn()
        {
            var controller = AppFixture.Controller("lifecycle-unhandled");
            await AppFixture.PlugOnlyAsync(controller);
            await AppFixture.Until(() => ThunderboltControllers.CountEventQueues(controller.Id) == 1, "the controller's monitor");
            using (var console = new ConsoleCapture())
            {
                // Throws on the UI thread through the dispatcher.
                await Host.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => throw new InvalidOperationException("lifecycle failure"));

                Assert.Contains("Unhandled Exception: lifecycle failure", console.Text);
            }
            // The app has not ended, but its driver list is now empty.
            Assert.False(Host.Exited.IsCompleted);
            Assert.Empty(await AppFixture.OnUi(() => DriverList.Current.Drivers.ToList()));

            // The handler stopped the watcher: resuming starts it again for the tests that follow.
            await Host.ResumeAsync();
            await AppFixture.Until(() => DriverList.Current.Drivers.Count == 1 && ThunderboltControllers.CountEventQueues(controller.Id) == 1, "the driver and its monitor again");
        }
    }
}
