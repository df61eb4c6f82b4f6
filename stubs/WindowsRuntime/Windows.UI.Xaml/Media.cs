// Stand-in of the Windows.UI.Xaml.Media types the app uses: image sources and the navigation
// transition (nothing is drawn or animated; they only carry their settings).
using System;

namespace Windows.UI.Xaml.Media
{
    public class ImageSource : DependencyObject
    {
    }
}

namespace Windows.UI.Xaml.Media.Imaging
{
    public sealed class BitmapImage : ImageSource
    {
        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        public Uri UriSource { get; set; }
    }
}

namespace Windows.UI.Xaml.Media.Animation
{
    public class NavigationTransitionInfo : DependencyObject
    {
    }
}
