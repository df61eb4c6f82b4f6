// Stand-in of Windows.UI.ViewManagement.ApplicationView: the window sizes the app asks for are
// kept (there is no window to size).
using Windows.Foundation;

namespace Windows.UI.ViewManagement
{
    public enum ApplicationViewWindowingMode
    {
        Auto = 0,
        PreferredLaunchViewSize = 1,
        FullScreen = 2,
        CompactOverlay = 3,
        Maximized = 4,
    }

    public sealed class ApplicationView
    {
        private static readonly ApplicationView _current = new ApplicationView();

        private ApplicationView()
        {
        }

        public static Size PreferredLaunchViewSize { get; set; }

        public static ApplicationViewWindowingMode PreferredLaunchWindowingMode { get; set; }

        /// <summary>The app has one view.</summary>
        public static ApplicationView GetForCurrentView()
        {
            return _current;
        }

        /// <summary>The smallest size the user may make the window.</summary>
        internal Size PreferredMinSize { get; private set; }

        public void SetPreferredMinSize(Size minSize)
        {
            PreferredMinSize = minSize;
        }
    }
}
