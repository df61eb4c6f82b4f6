// Stand-in of Windows.UI.Xaml.Window: the app's one window. As on Windows, Window.Current is the
// UI thread's window and is null on other threads. Nothing is drawn: Content is the root element.
using System;
using Windows.StandIn;
using Windows.UI.Core;

namespace Windows.UI.Xaml
{
    public sealed class Window
    {
        private UIElement _content;

        internal Window(CoreDispatcher dispatcher)
        {
            Dispatcher = dispatcher;
        }

        /// <summary>The UI thread's window; null on any other thread.</summary>
        public static Window Current
        {
            get
            {
                var run = AppRun.Current;
                return run != null && run.Dispatcher.HasThreadAccess ? run.Window : null;
            }
        }

        public CoreDispatcher Dispatcher { get; }

        public UIElement Content
        {
            get => _content;
            set
            {
                DependencyObject.VerifyAccess(Dispatcher);
                _content = value;
            }
        }

        /// <summary>True once Activate was called (the window is shown).</summary>
        internal bool IsActivated { get; private set; }

        public void Activate()
        {
            IsActivated = true;
        }
    }
}
