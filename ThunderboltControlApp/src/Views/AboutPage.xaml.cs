/*
 * Code-behind for the About page: it builds an AboutViewModel whose callback opens
 * ApproveDevicesPage, starts and stops that view model as the page is shown and left, and opens a
 * localized HTML help file from the app package.
 */
using System;
using ThunderboltControlApp.Helpers;
using ThunderboltControlApp.Services;
using ThunderboltControlApp.ViewModels;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace ThunderboltControlApp.Views
{
    public sealed partial class AboutPage : Page
    {
        public AboutViewModel ViewModel { get; }

        public AboutPage()
        {
            Logger.LogInfo("constructor");
            InitializeComponent();
            ViewModel = new AboutViewModel(
                () =>
                {
                    // The navigation is queued on the page's dispatcher so it runs on the UI
                    // thread wherever the callback fires; the returned operation is not awaited.
                    var ignored = Dispatcher.RunAsync(CoreDispatcherPriority.High, () =>
                    {
                        NavigationService.Navigate(typeof(ApproveDevicesPage), null, null);
                    });
                },
                new UwpUiDispatcher(Dispatcher));
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // These overrides are async void, so navigation does not wait for Start or Stop to
            // finish.
            await ViewModel.Start();
        }

        protected override async void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            await ViewModel.Stop();
        }

        private async void HyperlinkButton_Click(object sender, RoutedEventArgs e)
        {
            // The localized resource picks which help page under Assets opens.
            string fileName = "Assets\\" + ResourceExtensions.GetLocalized("KDP_HELP_HTML") + ".html";
            try
            {
                StorageFile file = await Package.Current.InstalledLocation.GetFileAsync(fileName);
                if (file != null)
                {
                    if (await Launcher.LaunchFileAsync(file))
                    {
                        Logger.LogInfo(fileName + " launched!");
                    }
                    else
                    {
                        Logger.LogErr(fileName + " failed to launch!");
                    }
                }
                else
                {
                    Logger.LogErr("Didn't find the file - " + fileName + "!");
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so an exception never escapes this async void handler.
                Logger.LogErr("Got exception while opening file - " + fileName);
                Logger.LogErr("Exception - " + ex.Message);
            }
        }
    }
}
