// Stand-in of Windows.UI.Xaml.Controls.NavigationView and its item types: the shell's menu as
// plain objects. The menu's items and selection live in ShellViewModel (bound in the XAML, which
// is not rebuilt); a click on an item is ShellViewModel.ItemInvokedCommand with these arguments.
namespace Windows.UI.Xaml.Controls
{
    public enum NavigationViewBackButtonVisible
    {
        Collapsed = 0,
        Visible = 1,
        Auto = 2,
    }

    public class NavigationView : ContentControl
    {
        public NavigationViewBackButtonVisible IsBackButtonVisible { get; set; } = NavigationViewBackButtonVisible.Auto;
    }

    public class NavigationViewItemBase : ContentControl
    {
    }

    public class NavigationViewItem : NavigationViewItemBase
    {
    }

    public class NavigationViewItemSeparator : NavigationViewItemBase
    {
    }

    public sealed class NavigationViewItemInvokedEventArgs
    {
        /// <summary>The invoked item's content (its text).</summary>
        public object InvokedItem { get; set; }
    }
}
