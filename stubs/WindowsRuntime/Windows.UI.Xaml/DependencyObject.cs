// Stand-in of the Windows.UI.Xaml element base classes (DependencyObject, UIElement,
// FrameworkElement) and their small companions. No layout, drawing or data binding: an element
// is a plain object with the properties the app sets and reads, and the UI thread's Dispatcher.
using System;
using System.Runtime.InteropServices;
using Windows.StandIn;
using Windows.UI.Core;

namespace Windows.UI.Xaml
{
    public enum Visibility
    {
        Visible = 0,
        Collapsed = 1,
    }

    public class DependencyObject
    {
        private CoreDispatcher _dispatcher;

        public DependencyObject()
        {
            _dispatcher = AppRun.Current?.Dispatcher;
        }

        /// <summary>The UI thread's dispatcher.</summary>
        public CoreDispatcher Dispatcher => _dispatcher ?? (_dispatcher = AppRun.Current?.Dispatcher);

        /// <summary>Throws as Windows does when a UI object is used off its thread.</summary>
        internal static void VerifyAccess(CoreDispatcher dispatcher)
        {
            if (dispatcher != null && !dispatcher.HasThreadAccess)
            {
                throw new COMException(
                    "The application called an interface that was marshalled for a different thread. (Exception from HRESULT: 0x8001010E (RPC_E_WRONG_THREAD))",
                    unchecked((int)0x8001010E));
            }
        }
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; } = Visibility.Visible;

        public double Opacity { get; set; } = 1.0;
    }

    public class FrameworkElement : UIElement
    {
        public object Tag { get; set; }
    }

    public class RoutedEventArgs
    {
        public RoutedEventArgs()
        {
        }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public sealed class VisualState : DependencyObject
    {
    }

    public sealed class VisualStateGroup : DependencyObject
    {
    }
}
