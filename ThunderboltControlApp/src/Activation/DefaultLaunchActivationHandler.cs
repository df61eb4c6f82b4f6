/*
 * Handles a plain launch by navigating the shared NavigationService frame to the page type given
 * at construction, passing the launch argument string along.
 */
using System;
using System.Threading.Tasks;
using ThunderboltControlApp.Services;
using Windows.ApplicationModel.Activation;
using Windows.UI.Xaml;

namespace ThunderboltControlApp.Activation
{
    internal sealed class DefaultLaunchActivationHandler : ActivationHandler<LaunchActivatedEventArgs>
    {
        private readonly Type _navElement;

        public DefaultLaunchActivationHandler(Type navElement)
        {
            _navElement = navElement;
        }

        protected sealed async override Task HandleInternalAsync(LaunchActivatedEventArgs args)
        {
            NavigationService.Navigate(_navElement, args.Arguments);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Accepts only while the frame has no content, so it does nothing once a page is already
        /// shown.
        /// </summary>
        protected sealed override bool CanHandleInternal(LaunchActivatedEventArgs args) => NavigationService.Frame.Content == null;
    }
}
