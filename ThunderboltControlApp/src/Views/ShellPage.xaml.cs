/*
 * Hosts the navigation shell page: the constructor logs, builds the XAML tree, collapses the
 * navigation view's back button when the API contract is available, and then passes the frame and
 * navigation view to the view model.
 */
using System.Runtime;
using System.CodeDom.Compiler;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Xaml.Media.Animation;
using ThunderboltControlApp.Views;

namespace ThunderboltControlApp.Views
{
    public sealed partial class ShellPage : Page
    {
        /// <summary>
        /// One view model is created per page instance, and the getter-only property keeps it from
        /// being replaced.
        /// </summary>
        public ThunderboltControlApp.ViewModels.ShellViewModel ViewModel { get; } = new ThunderboltControlApp.ViewModels.ShellViewModel();

        public ShellPage()
        {
            Helpers.Logger.LogInfo("constructor");
            InitializeComponent();
            HideNavViewBackButton();
            // Must follow InitializeComponent, which creates shellFrame and navigationView.
            ViewModel.Initialize(shellFrame, navigationView);
        }

        private void HideNavViewBackButton()
        {
            // Hide back button when running on Win10
            if (Windows.Foundation.Metadata.ApiInformation.IsApiContractPresent("Windows.Foundation.UniversalApiContract", 6))
            {
                navigationView.IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed;
            }
        }
    }
}
