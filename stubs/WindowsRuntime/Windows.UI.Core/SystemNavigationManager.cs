// Stand-in of Windows.UI.Core.SystemNavigationManager: the system back button of the app's view.
// The host (Windows.StandIn.Host.BackAsync) raises BackRequested on the UI thread.
using System;

namespace Windows.UI.Core
{
    public enum AppViewBackButtonVisibility
    {
        Visible = 0,
        Collapsed = 1,
        Disabled = 2,
    }

    public sealed class BackRequestedEventArgs
    {
        public bool Handled { get; set; }
    }

    public sealed class SystemNavigationManager
    {
        private static readonly SystemNavigationManager _current = new SystemNavigationManager();

        private SystemNavigationManager()
        {
        }

        /// <summary>The app has one view, so there is one manager.</summary>
        public static SystemNavigationManager GetForCurrentView()
        {
            return _current;
        }

        public event EventHandler<BackRequestedEventArgs> BackRequested;

        public AppViewBackButtonVisibility AppViewBackButtonVisibility { get; set; } = AppViewBackButtonVisibility.Collapsed;

        /// <summary>Raises BackRequested and answers whether a handler handled it.</summary>
        internal bool RaiseBackRequested()
        {
            var args = new BackRequestedEventArgs();
            BackRequested?.Invoke(this, args);
            return args.Handled;
        }
    }
}
