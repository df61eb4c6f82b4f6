// Stand-in of Windows.UI.Xaml.Controls.Page: the content a Frame navigates to. The Frame calls
// OnNavigatedFrom on the page it leaves and OnNavigatedTo on the page it shows.
using Windows.UI.Xaml.Navigation;

namespace Windows.UI.Xaml.Controls
{
    public class Page : UserControl
    {
        /// <summary>The frame that shows this page (set when the frame navigates to it).</summary>
        public Frame Frame { get; internal set; }

        protected virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
        }

        internal void InvokeNavigatedTo(NavigationEventArgs e) => OnNavigatedTo(e);

        internal void InvokeNavigatedFrom(NavigationEventArgs e) => OnNavigatedFrom(e);
    }
}
