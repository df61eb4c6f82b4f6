using System;
using System.Threading.Tasks;
using ThunderboltControlApp.Activation;
using ThunderboltControlApp.Helpers;
using Windows.ApplicationModel.Activation;
using Windows.Storage;

namespace ThunderboltControlApp.Services
{
    /// <summary>
    /// Saves the shown page when the app enters the background, and navigates back to it when the
    /// app is launched after Windows terminated it.
    /// </summary>
    internal sealed class SuspendAndResumeService : ActivationHandler<LaunchActivatedEventArgs>
    {
        private const string StateKey = "SuspensionState";

        /// <summary>
        /// Lets the shown page add its own data to the state that is saved.
        /// </summary>
        public event EventHandler<OnBackgroundEnteringEventArgs> OnBackgroundEntering;

        public async Task SaveStateAsync()
        {
            var suspensionState = new SuspensionState { SuspensionDate = DateTime.Now };
            var target = NavigationService.Frame?.Content?.GetType();
            var onBackgroundEnteringArgs = new OnBackgroundEnteringEventArgs(suspensionState, target);

            OnBackgroundEntering?.Invoke(this, onBackgroundEnteringArgs);

            Logger.LogInfo("Saving the state of page " + target);
            await ApplicationData.Current.LocalSettings.SaveAsync(StateKey, onBackgroundEnteringArgs);
        }

        protected override async Task HandleInternalAsync(LaunchActivatedEventArgs args)
        {
            var saved = await ApplicationData.Current.LocalSettings.ReadAsync<OnBackgroundEnteringEventArgs>(StateKey);
            if (saved?.Target != null)
            {
                Logger.LogInfo("Restoring page " + saved.Target);
                NavigationService.Navigate(saved.Target, saved.SuspensionState);
            }
        }

        protected override bool CanHandleInternal(LaunchActivatedEventArgs args)
        {
            return args.PreviousExecutionState == ApplicationExecutionState.Terminated;
        }
    }
}
