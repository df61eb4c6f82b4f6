/*
 * Hosts a view model that is built with a wrapper around this page's Dispatcher, started when the
 * page is navigated to and stopped when it is navigated away from.
 */
using ThunderboltControlApp.Helpers;
using ThunderboltControlApp.ViewModels;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace ThunderboltControlApp.Views
{
    public sealed partial class ApproveDevicesPage : Page
    {
        public ApproveDevicesViewModel ViewModel { get; }

        public ApproveDevicesPage()
        {
            Logger.LogInfo("constructor");
            InitializeComponent();
            ViewModel = new ApproveDevicesViewModel(new UwpUiDispatcher(Dispatcher));
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // The override is async void, so navigation goes on before Start finishes.
            await ViewModel.Start();
        }

        protected override async void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            await ViewModel.Stop();
        }
    }
}
