// Stand-in of Windows.UI.Xaml.Controls.Frame: page navigation with a back and forward stack.
// Navigate creates the page (a new instance each time, as without page caching), calls
// OnNavigatedFrom on the page it leaves, shows the new one, raises Navigated and calls its
// OnNavigatedTo. When the page's constructor throws it raises NavigationFailed instead; if no
// handler marks that handled, Navigate throws the page's exception. Only on the UI thread.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Navigation;

namespace Windows.UI.Xaml.Controls
{
    public class Frame : ContentControl
    {
        private object _currentParameter;
        private NavigationTransitionInfo _currentTransition;

        public event NavigatedEventHandler Navigated;

        public event NavigationFailedEventHandler NavigationFailed;

        public IList<PageStackEntry> BackStack { get; } = new List<PageStackEntry>();

        public IList<PageStackEntry> ForwardStack { get; } = new List<PageStackEntry>();

        public int BackStackDepth => BackStack.Count;

        public bool CanGoBack => BackStack.Count > 0;

        public bool CanGoForward => ForwardStack.Count > 0;

        public Type SourcePageType { get; private set; }

        public Type CurrentSourcePageType { get; private set; }

        public bool Navigate(Type sourcePageType)
        {
            return Navigate(sourcePageType, null, null);
        }

        public bool Navigate(Type sourcePageType, object parameter)
        {
            return Navigate(sourcePageType, parameter, null);
        }

        public bool Navigate(Type sourcePageType, object parameter, NavigationTransitionInfo infoOverride)
        {
            if (sourcePageType == null)
            {
                throw new ArgumentNullException(nameof(sourcePageType));
            }
            VerifyAccess(Dispatcher);
            return _Navigate(sourcePageType, parameter, infoOverride, NavigationMode.New);
        }

        public void GoBack()
        {
            VerifyAccess(Dispatcher);
            if (!CanGoBack)
            {
                throw new InvalidOperationException("The frame has no page to go back to.");
            }
            var entry = BackStack[BackStack.Count - 1];
            BackStack.RemoveAt(BackStack.Count - 1);
            _Navigate(entry.SourcePageType, entry.Parameter, entry.NavigationTransitionInfo, NavigationMode.Back);
        }

        public void GoForward()
        {
            VerifyAccess(Dispatcher);
            if (!CanGoForward)
            {
                throw new InvalidOperationException("The frame has no page to go forward to.");
            }
            var entry = ForwardStack[ForwardStack.Count - 1];
            ForwardStack.RemoveAt(ForwardStack.Count - 1);
            _Navigate(entry.SourcePageType, entry.Parameter, entry.NavigationTransitionInfo, NavigationMode.Forward);
        }

        /// <summary>
        /// This stub raises no Navigating event and calls no OnNavigatingFrom, so a navigation
        /// cannot be cancelled. In Windows, a Navigating handler or the page being left can set
        /// Cancel to stop it.
        /// </summary>
        private bool _Navigate(Type pageType, object parameter, NavigationTransitionInfo transition, NavigationMode mode)
        {
            object page;
            try
            {
                page = Activator.CreateInstance(pageType);
            }
            catch (Exception ex)
            {
                var error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                var failed = new NavigationFailedEventArgs(error, pageType);
                NavigationFailed?.Invoke(this, failed);
                if (!failed.Handled)
                {
                    ExceptionDispatchInfo.Capture(error).Throw();
                }
                return false;
            }

            if (Content != null && CurrentSourcePageType != null)
            {
                var current = new PageStackEntry(CurrentSourcePageType, _currentParameter, _currentTransition);
                if (mode == NavigationMode.Back)
                {
                    ForwardStack.Add(current);
                }
                else
                {
                    BackStack.Add(current);
                }
            }
            if (mode == NavigationMode.New)
            {
                ForwardStack.Clear();
            }

            var args = new NavigationEventArgs(page, parameter, transition, pageType, mode);
            (Content as Page)?.InvokeNavigatedFrom(args);

            Content = page;
            if (page is Page newPage)
            {
                newPage.Frame = this;
            }
            SourcePageType = pageType;
            CurrentSourcePageType = pageType;
            _currentParameter = parameter;
            _currentTransition = transition;

            Navigated?.Invoke(this, args);
            (page as Page)?.InvokeNavigatedTo(args);
            return true;
        }
    }
}
