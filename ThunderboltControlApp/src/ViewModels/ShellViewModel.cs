/*
 * Builds the shell's navigation menu and keeps it in sync with the frame. Initialize hands the
 * frame to NavigationService, subscribes to its Navigated event and adds menu items tagged with
 * PageTags. It must run before any item is invoked. An invoked item is mapped from its content to
 * its tag, then through _pages to a page type to navigate to. After each navigation,
 * Frame_Navigated maps the page type back to a tag to set Selected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using ThunderboltControlApp.Helpers;
using ThunderboltControlApp.Services;
using ThunderboltControlApp.Views;

namespace ThunderboltControlApp.ViewModels
{
    public sealed class ShellViewModel : Observable
    {
        private enum PageTags
        {
            APPROVE,
            ATTACHED,
            MANAGE,
            ABOUT
        }

        private NavigationView _navigationView = null;

        private NavigationViewItem _selected = null;
        public NavigationViewItem Selected
        {
            get => _selected;
            set => Set(ref _selected, value);
        }

        private ObservableCollection<NavigationViewItemBase> _items = new ObservableCollection<NavigationViewItemBase>();
        public ObservableCollection<NavigationViewItemBase> Items
        {
            get => _items;
        }

        /// <summary>
        /// Each tag and page type must appear here once. The First lookups throw
        /// InvalidOperationException for a tag or page with no entry.
        /// </summary>
        readonly IList<(PageTags Tag, Type Page)> _pages = new List<(PageTags, Type)>
        {
            (PageTags.APPROVE, typeof(ApproveDevicesPage)),
            (PageTags.ATTACHED, typeof(AttachedDevicesPage)),
            (PageTags.MANAGE, typeof(ManageApprovedDevicesPage)),
            (PageTags.ABOUT, typeof(AboutPage)),
        };

        public ICommand ItemInvokedCommand =>
            _itemInvokedCommand ??=
            new RelayCommand<NavigationViewItemInvokedEventArgs>(OnItemInvoked);

        private ICommand _itemInvokedCommand = null;

        public ShellViewModel()
        {
        }

        public void Initialize(Frame frame, NavigationView navigationView)
        {
            _navigationView = navigationView;

            NavigationService.Frame = frame;
            NavigationService.Navigated += Frame_Navigated;

            Items.Add(new NavigationViewItem() { Content = ResourceExtensions.GetLocalized("SHELL_MAIN"), Tag = PageTags.APPROVE });
            Items.Add(new NavigationViewItem() { Content = ResourceExtensions.GetLocalized("SHELL_TOPOLOGY"), Tag = PageTags.ATTACHED });
            Items.Add(new NavigationViewItem() { Content = ResourceExtensions.GetLocalized("SHELL_ACL"), Tag = PageTags.MANAGE });
            // The separator is a NavigationViewItemSeparator, not a NavigationViewItem, so the
            // OfType filters in the handlers skip it.
            Items.Add(new NavigationViewItemSeparator() { Opacity = 0 });
            Items.Add(new NavigationViewItem() { Content = ResourceExtensions.GetLocalized("SHELL_SETTINGS"), Tag = PageTags.ABOUT });
        }

        void OnItemInvoked(NavigationViewItemInvokedEventArgs args)
        {
            // Items are matched by their localized content, so two items with equal text would
            // resolve to the first one.
            var navItemTag = Items
                .OfType<NavigationViewItem>()
                .First(i => args.InvokedItem.Equals(i.Content))
                .Tag;

            // Selected is cleared here and set again by Frame_Navigated once the frame reports the
            // new page.
            Selected = null;
            NavigationService.Navigate(_pages.First(p => p.Tag.Equals(navItemTag)).Page);
        }

        void Frame_Navigated(object sender, NavigationEventArgs e)
        {
            // Selection comes from the frame, so it also follows navigations that did not start
            // from the menu.
            var navigatedItem = _pages.First(p => p.Page == e.SourcePageType);
            Selected = Items
                .OfType<NavigationViewItem>()
                .First(n => n.Tag.Equals(navigatedItem.Tag));
        }
    }
}
