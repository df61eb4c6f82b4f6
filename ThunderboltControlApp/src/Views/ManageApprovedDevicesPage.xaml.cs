/*
 * Ties a view model's lifetime to this page's navigation: it starts when the page is shown and
 * stops when the page is left, and the view model can send the user to the approval page through a
 * callback.
 */
using System;
using ThunderboltControlApp.ViewModels;
using ThunderboltControlApp.Helpers;
using ThunderboltControlApp.Services;
using Windows.UI.Core;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace ThunderboltControlApp.Views
{
    public sealed partial class ManageApprovedDevicesPage : Page
    {
        public ManageApprovedDevicesPage()
        {
            Logger.LogInfo("constructor");
            InitializeComponent();
            ViewModel = new ManageApprovedDevicesViewModel(
                approvalIsRequiredCallback: () =>
            {
                // The callback may run off the UI thread, so navigation is queued on the page's
                // dispatcher, and the callback returns without waiting for it.
                _ = this.Dispatcher.RunAsync(
                    CoreDispatcherPriority.High,
                    () => NavigationService.Navigate(typeof(ApproveDevicesPage)));
            },
                new UwpUiDispatcher(this.Dispatcher)
            );
        }

        public ManageApprovedDevicesViewModel ViewModel { get; }
        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            await ViewModel.Start();
        }

        protected override async void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // Stop runs on every navigation away, so a later return calls Start again on the same
            // view model.
            await ViewModel.Stop();
        }
    }
}
