/*
 * Drives app activation. It sizes the launch window, and when the arguments are
 * IActivatedEventArgs it builds the root content once, registers background tasks and wires
 * navigation and back-button events. It then awaits the first handler in a fixed list of
 * singletons that can handle the arguments. For interactive activations, a
 * DefaultLaunchActivationHandler for the default page gets its own chance afterwards, and the
 * window is activated last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using ThunderboltControlApp.Activation;
using ThunderboltControlApp.Helpers;

using Windows.ApplicationModel.Activation;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace ThunderboltControlApp.Services
{
    sealed class ActivationService
    {
        readonly App _app;
        readonly Type _defaultNavItem;
        readonly Lazy<UIElement> _shell;

        public ActivationService(App app, Type defaultNavItem, Lazy<UIElement> shell = null)
        {
            _app = app;
            _shell = shell;
            _defaultNavItem = defaultNavItem;
        }

        public async Task ActivateAsync(object activationArgs)
        {
            // Requests a 500 by 600 launch size and a 500 by 400 minimum on every activation,
            // before any content exists.
            ApplicationView.PreferredLaunchViewSize = new Windows.Foundation.Size(500, 600);
            ApplicationView.PreferredLaunchWindowingMode = ApplicationViewWindowingMode.PreferredLaunchViewSize;
            ApplicationView.GetForCurrentView().SetPreferredMinSize(new Windows.Foundation.Size(500, 400));

            // The Content null check makes this setup run once per window, so later activations do
            // not add duplicate event subscriptions or register background tasks again.
            if (IsInteractive(activationArgs) && Window.Current.Content == null)
            {
                // Create a Shell or Frame to act as the navigation context
                Window.Current.Content = _shell?.Value ?? new Frame();
                Singleton<BackgroundTaskService>.Instance.RegisterBackgroundTasks();

                NavigationService.NavigationFailed += (sender, e) =>
                {
                    // Rethrows the navigation exception from inside the event, so a failed
                    // navigation surfaces as an exception instead of passing silently.
                    throw e.Exception;
                };

                NavigationService.Navigated += Frame_Navigated;
                if (SystemNavigationManager.GetForCurrentView() != null)
                {
                    SystemNavigationManager.GetForCurrentView().BackRequested += ActivationService_BackRequested;
                }
            }

            // Depending on activationArgs one of ActivationHandlers or DefaultLaunchActivationHandler
            // will navigate to the first page
            var activationHandler = GetActivationHandlers()
                                                .FirstOrDefault(h => h.CanHandle(activationArgs));

            // When no handler matches, execution continues, and interactive activations still
            // reach the default handler below.
            if (activationHandler != null)
            {
                await activationHandler.HandleAsync(activationArgs);
            }

            if (IsInteractive(activationArgs))
            {
                var defaultHandler = new DefaultLaunchActivationHandler(_defaultNavItem);
                if (defaultHandler.CanHandle(activationArgs))
                {
                    await defaultHandler.HandleAsync(activationArgs);
                }

                // Ensure the current window is active
                Window.Current.Activate();
            }
        }

        /// <summary>
        /// Order sets priority: FirstOrDefault stops the iterator at the first handler whose
        /// CanHandle is true, so later singletons are never requested.
        /// </summary>
        private IEnumerable<ActivationHandler> GetActivationHandlers()
        {
            yield return Singleton<ToastNotificationsService>.Instance;
            yield return Singleton<SuspendAndResumeService>.Instance;
            yield return Singleton<BackgroundTaskService>.Instance;
            yield break;
        }

        private bool IsInteractive(object args)
        {
            return args is IActivatedEventArgs;
        }
        
        //This function is executed every time UI is navigated
        private void Frame_Navigated(object sender, NavigationEventArgs e)
        {
            // Each time a navigation event occurs, update the Back button's visibility
            SystemNavigationManager.GetForCurrentView().AppViewBackButtonVisibility = NavigationService.CanGoBack ? AppViewBackButtonVisibility.Visible : AppViewBackButtonVisibility.Collapsed;
        }

        /// <summary>
        /// Handled is set only when a page was popped; otherwise the system's default back behavior
        /// still applies.
        /// </summary>
        private void ActivationService_BackRequested(object sender, Windows.UI.Core.BackRequestedEventArgs e)
        {
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
                e.Handled = true;
            }
        }
    }
}
