/*
 * Sends messages to the app's app service as the system would, then checks the toasts the app
 * prints to standard output, the navigation a toast click causes, and how a cancelled background
 * task is handled. SendAsync activates a background task, sends one message over its connection
 * and waits for the task to complete, so sends never overlap. ConsoleCapture redirects Console.Out
 * for as long as it lives and picks out the lines that start with "Toast [".
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ThunderboltControlApp.Services;
using ThunderboltControlApp.Views;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.AppService;
using Windows.ApplicationModel.Background;
using Windows.Foundation.Collections;
using Windows.StandIn;
using Xunit;

namespace ThunderboltControl.Tests.App
{
    [Collection("App")]
    public sealed class ToastTests
    {
        [Fact]
        public async Task ServiceMessagesShowToastsAndAToastClickOpensTheApprovalScreen()
        {
            // Only output written before Dispose restores the old writer is captured.
            using (var console = new ConsoleCapture())
            {
                await SendAsync(new ValueSet { { "Content", "HostControllerInSafeMode" } });
                await SendAsync(new ValueSet { { "Content", "DeviceConnected" } });
                // A security-level mismatch uses its own key rather than a Content value, and the
                // key's value is the device name that ends the toast text.
                await SendAsync(new ValueSet { { "DeviceSecurityLevelMismatch", "Vendor Dock" } });

                Assert.Equal(new[]
                {
                    "Toast [HostInSafeMode]: The Thunderbolt controller is in safe mode. Devices cannot be connected.",
                    "Toast [DeviceConnected]: A new Thunderbolt device is connected.",
                    "Toast [DeviceDontSupportSl2]: A device was rejected at the secure connect level. | Device not approved: Vendor Dock",
                }, console.Toasts);
            }

            await AppFixture.NavigateAsync<AboutPage>();
            await Host.ActivateAsync(new ToastNotificationActivatedEventArgs { Argument = "ToastContentActivationParams" });
            await AppFixture.Until(() => NavigationService.Frame.Content is ApproveDevicesPage, "the approval screen");
            // The expected last back-stack entry is AttachedDevicesPage rather than AboutPage, so
            // the activation does not just push onto the history left by the navigation above.
            Assert.Equal(typeof(AttachedDevicesPage), await AppFixture.OnUi(() => NavigationService.Frame.BackStack.Last().SourcePageType));
        }

        [Fact]
        public async Task AMessageWithNoKnownContentShowsNothing()
        {
            using (var console = new ConsoleCapture())
            {
                await SendAsync(new ValueSet { { "Content", "SomethingElse" } });
                // Neither an unknown Content value nor a known value under another key produces a
                // toast.
                await SendAsync(new ValueSet { { "Other", "DeviceConnected" } });

                Assert.Empty(console.Toasts);
            }
        }

        [Fact]
        public async Task ACancelledTaskCompletesItsDeferral()
        {
            var task = new BackgroundTaskInstance(null, new AppServiceTriggerDetails(new AppServiceConnection()));
            await Host.ActivateInBackgroundAsync(task);
            // With no message sent, the app keeps the task open.
            Assert.False(task.Completion.IsCompleted);

            task.Cancel(BackgroundTaskCancellationReason.Abort);
            // WaitAsync throws TimeoutException after five seconds, which fails the test if
            // cancelling did not complete the task.
            await task.Completion.WaitAsync(TimeSpan.FromSeconds(5));
        }

        /// <summary>Plays the system service: activates the app service, sends the message, and waits until the app completed the task.</summary>
        private static async Task SendAsync(ValueSet message)
        {
            var connection = new AppServiceConnection();
            var task = new BackgroundTaskInstance(null, new AppServiceTriggerDetails(connection));
            // Activation comes first so the app has taken the connection before the request
            // arrives.
            await Host.ActivateInBackgroundAsync(task);
            await Host.SendAppServiceRequestAsync(connection, message);
            await task.Completion.WaitAsync(TimeSpan.FromSeconds(5));
        }
    }

    /// <summary>Captures standard output (the app's log, the stand-in's toasts and launcher) while it lives.</summary>
    internal sealed class ConsoleCapture : IDisposable
    {
        private readonly TextWriter _original = Console.Out;
        private readonly StringWriter _text = new StringWriter();
        private readonly TextWriter _writer;

        public ConsoleCapture()
        {
            // Writes from other threads go through the synchronized wrapper, and Text locks that
            // same object before it reads the buffer.
            _writer = TextWriter.Synchronized(_text);
            Console.SetOut(_writer);
        }

        public string Text
        {
            get
            {
                lock (_writer)
                {
                    return _text.ToString();
                }
            }
        }

        public string[] Toasts => Text.Split(Environment.NewLine).Where(l => l.StartsWith("Toast [")).ToArray();

        public void Dispose()
        {
            Console.SetOut(_original);
        }
    }
}
