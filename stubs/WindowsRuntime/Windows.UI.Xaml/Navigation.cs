// Stand-in of Windows.UI.Xaml.Navigation: the arguments and handlers of Frame navigation.
using System;
using Windows.UI.Xaml.Media.Animation;

namespace Windows.UI.Xaml.Navigation
{
    public enum NavigationMode
    {
        New = 0,
        Back = 1,
        Forward = 2,
        Refresh = 3,
    }

    public sealed class NavigationEventArgs
    {
        public NavigationEventArgs(object content, object parameter, NavigationTransitionInfo navigationTransitionInfo, Type sourcePageType, NavigationMode navigationMode)
        {
            Content = content;
            Parameter = parameter;
            NavigationTransitionInfo = navigationTransitionInfo;
            SourcePageType = sourcePageType;
            NavigationMode = navigationMode;
        }

        /// <summary>The page navigated to.</summary>
        public object Content { get; }

        public object Parameter { get; }

        public NavigationTransitionInfo NavigationTransitionInfo { get; }

        /// <summary>The type of the page navigated to.</summary>
        public Type SourcePageType { get; }

        public NavigationMode NavigationMode { get; }
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);

    public sealed class NavigationFailedEventArgs
    {
        public NavigationFailedEventArgs(Exception exception, Type sourcePageType)
        {
            Exception = exception;
            SourcePageType = sourcePageType;
        }

        public Exception Exception { get; }

        public Type SourcePageType { get; }

        /// <summary>True makes Navigate answer false instead of throwing the exception.</summary>
        public bool Handled { get; set; }
    }

    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    public sealed class PageStackEntry
    {
        public PageStackEntry(Type sourcePageType, object parameter, NavigationTransitionInfo navigationTransitionInfo)
        {
            SourcePageType = sourcePageType;
            Parameter = parameter;
            NavigationTransitionInfo = navigationTransitionInfo;
        }

        public Type SourcePageType { get; }

        public object Parameter { get; }

        public NavigationTransitionInfo NavigationTransitionInfo { get; }
    }
}
