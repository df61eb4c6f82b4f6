/*
 * Hosts the attached-devices page. The constructor builds the view model with a navigation
 * callback and a dispatcher wrapper, and the view model is started when the page is entered and
 * stopped when it is left.
 */
namespace ThunderboltControlApp.Views
{
    using System;
    using System.Runtime.InteropServices.WindowsRuntime;
    using ThunderboltControlApp.Helpers;
    using ThunderboltControlApp.ViewModels;
    using Windows.Foundation;
    using Windows.UI.Core;
    using Windows.UI.Xaml;
    using Windows.UI.Xaml.Controls;
    using Windows.UI.Xaml.Data;
    using Windows.UI.Xaml.Navigation;
    using ThunderboltControlApp.Services;

    public sealed partial class AttachedDevicesPage : Page
    {
        public AttachedDevicesViewModel ViewModel { get; }

        public AttachedDevicesPage()
        {
            Logger.LogInfo("constructor");
            this.InitializeComponent();

            // The callback queues navigation to the approval page on this page's UI dispatcher at
            // high priority. It returns the dispatcher's pending action instead of awaiting it.
            ViewModel = new AttachedDevicesViewModel(
                () => Dispatcher.RunAsync(CoreDispatcherPriority.High, () => NavigationService.Navigate(typeof(ApproveDevicesPage))),
                new UwpUiDispatcher(this.Dispatcher));

        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Because this override is async void, navigation does not wait for Start to complete.
            await ViewModel.Start();
        }

        protected override async void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            await ViewModel.Stop();
        }

    }
}
