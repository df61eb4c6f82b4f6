/*
 * Wraps one Frame in static members and forwards its Navigated and NavigationFailed events to
 * static events, so subscribers keep working when the frame is swapped through the Frame setter.
 */
using System;

using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Navigation;

namespace ThunderboltControlApp.Services
{
    public static partial class NavigationService
    {
        private static Frame _frame;

        public static event NavigatedEventHandler Navigated;

        public static event NavigationFailedEventHandler NavigationFailed;

        public static Frame Frame
        {
            get
            {
                // If the window content is not a Frame, _frame stays null and the lookup is tried
                // again on the next read.
                if (_frame == null)
                {
                    _frame = Window.Current.Content as Frame;
                    RegisterFrameEvents();
                }

                return _frame;
            }

            set
            {
                // Detaching from the old frame first stops it from forwarding events after it is
                // replaced. Assigning the same frame again re-registers its handlers without
                // doubling them.
                UnregisterFrameEvents();
                _frame = value;
                RegisterFrameEvents();
            }
        }

        /// <summary>
        /// These members read Frame directly and need it to resolve to a frame; when there is none,
        /// they throw.
        /// </summary>
        public static bool CanGoBack => Frame.CanGoBack;

        public static bool CanGoForward => Frame.CanGoForward;

        public static void GoBack() => Frame.GoBack();

        public static void GoForward() => Frame.GoForward();

        public static bool Navigate(Type pageType, object parameter = null, NavigationTransitionInfo infoOverride = null)
        {
            return Frame.Navigate(pageType, parameter, infoOverride);
        }

        public static bool Navigate<T>(object parameter = null, NavigationTransitionInfo infoOverride = null) where T : Page
            => Navigate(typeof(T), parameter, infoOverride);

        private static void RegisterFrameEvents()
        {
            if (_frame != null)
            {
                _frame.Navigated += Frame_Navigated;
                _frame.NavigationFailed += Frame_NavigationFailed;
            }
        }

        private static void UnregisterFrameEvents()
        {
            if (_frame != null)
            {
                _frame.Navigated -= Frame_Navigated;
                _frame.NavigationFailed -= Frame_NavigationFailed;
            }
        }

        private static void Frame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            // The null-conditional invoke turns a navigation with no static subscribers into a
            // no-op.
            NavigationFailed?.Invoke(sender, e);
        }

        private static void Frame_Navigated(object sender, NavigationEventArgs e)
        {
            Navigated?.Invoke(sender, e);
        }
    }
}
