/*
 * Routes each kind of activation: a background activation from an app service keeps a deferral and
 * turns the service's messages into toast notifications, while every other activation goes through
 * a lazily built ActivationService that starts on AttachedDevicesPage inside a ShellPage.
 * Lifecycle handlers save state when the app enters the background, clear the shared driver list
 * on suspension, unhandled exceptions and exit, and repopulate it on resume. Static fields hold
 * the running instance, the app service connection and its deferral, and host values that other
 * pages read.
 */
using System;
using ThunderboltControlApp.Helpers;
using ThunderboltControlApp.Services;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.AppService;
using Windows.ApplicationModel.Background;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Markup;

namespace ThunderboltControlApp
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public sealed partial class App : Application, IXamlMetadataProvider
    {
        /// <summary>
        /// Lazy, so the service and its shell are built on first activation rather than in the
        /// constructor.
        /// </summary>
        private readonly Lazy<ActivationService> _activationService;

        /// <summary>
        /// Assigned in the constructor so the static ExitGracefully can call Exit on the running
        /// instance.
        /// </summary>
        public static App CurrentEx;
        public enum Verbosity { Basic, High };
        public static AppServiceConnection Connection;
        /// <summary>
        /// Taken when an app service activation arrives, and completed at the end of the request
        /// handler or when the task is canceled.
        /// </summary>
        public static BackgroundTaskDeferral AppServiceDeferral;

        public App()
        {
            CurrentEx = this;
            InitializeComponent();
            EnteredBackground += _App_EnteredBackground;
            Suspending += _App_Suspending;
            UnhandledException += _App_UnhandledException;
            Resuming += _App_Resuming;
            _activationService = new Lazy<ActivationService>(_CreateActivationService);
        }

        protected sealed override async void OnBackgroundActivated(BackgroundActivatedEventArgs args)
        {
            Logger.LogInfo("OnBackgroundActivated.");
            base.OnBackgroundActivated(args);
            // Only app service triggers keep the task alive through a deferral; any other
            // background trigger falls through to ordinary activation.
            if (args.TaskInstance.TriggerDetails is AppServiceTriggerDetails details)
            {
                AppServiceDeferral = args.TaskInstance.GetDeferral();

                args.TaskInstance.Canceled += OnTaskCanceled;
                Connection = details.AppServiceConnection;
                Connection.RequestReceived += OnRequestReceived;
            }
            else
            {
                await ActivationService.ActivateAsync(args);
            }
        }

        protected sealed override async void OnLaunched(LaunchActivatedEventArgs args)
        {
            Logger.LogInfo("OnLaunched.");

            // A prelaunch does nothing here, so activation and navigation wait for the real
            // launch.
            if (!args.PrelaunchActivated)
            {
                await ActivationService.ActivateAsync(args);
            }
        }

        protected sealed override async void OnActivated(IActivatedEventArgs args)
        {
            Logger.LogInfo("OnActivated.");
            await ActivationService.ActivateAsync(args);
            // After any non-launch activation, the app shows the device approval page, whichever
            // page activation chose.
            NavigationService.Navigate(typeof(Views.ApproveDevicesPage));
        }

        private ActivationService ActivationService
        {
            get { return _activationService.Value; }
        }

        private ActivationService _CreateActivationService()
        {
            return new ActivationService(this, typeof(Views.AttachedDevicesPage), new Lazy<UIElement>(CreateShell));
        }

        private UIElement CreateShell()
        {
            return new Views.ShellPage();
        }

        private async void _App_EnteredBackground(object sender, EnteredBackgroundEventArgs e)
        {
            Logger.LogInfo("Entered Background");
            // The deferral holds off suspension until the saved state has been written.
            var deferral = e.GetDeferral();
            await Helpers.Singleton<SuspendAndResumeService>.Instance.SaveStateAsync();
            deferral.Complete();
        }

        private void _App_Suspending(object sender, SuspendingEventArgs e)
        {
            var deferral = e.SuspendingOperation.GetDeferral();
            Logger.LogInfo("Suspending");
            // The driver list is emptied while suspended and rebuilt by _App_Resuming.
            Models.DriverList.Current.Clear();
            deferral.Complete();
        }

        private void _App_Resuming(object sender, object e)
        {
            Logger.LogInfo("Resuming");
            Models.DriverList.Current.Populate();
        }

        private void _App_UnhandledException(object sender, Windows.UI.Xaml.UnhandledExceptionEventArgs e)
        {
            Logger.LogErr("Unhandled Exception: " + e.Message);
            Logger.LogErr("Stack is: " + e.Exception.StackTrace);
            Models.DriverList.Current.Clear();
            // Marking the exception handled keeps the app running after logging it and clearing
            // the driver list.
            e.Handled = true;
        }

        /// <summary>
        /// The "Content" key takes precedence: for example, Content "DeviceConnected" shows the
        /// connected toast, and any other Content text shows nothing. Only a message with no
        /// Content value is checked for DeviceSecurityLevelMismatch, whose value becomes the
        /// toast's text.
        /// </summary>
        private void OnRequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            object message = null;
            Logger.LogInfo("Received message from service");
            
            // get the message from the key "Content"
            if (args.Request.Message.ContainsKey("Content"))
            {
                args.Request.Message.TryGetValue("Content", out message);
            }

            if (message != null)
            {
                if (message.ToString() == "HostControllerInSafeMode")
                {
                    Logger.LogInfo("Message from service is HostControllerInSafeMode");
                    Helpers.Singleton<ToastNotificationsService>.Instance.ShowTBSafeModeToastNotification();
                }
                else if (message.ToString() == "DeviceConnected")
                {
                    Logger.LogInfo("Message from service is DeviceConnected");
                    Helpers.Singleton<ToastNotificationsService>.Instance.ShowTBTConnectedToastNotification();
                }
            }
            else if (args.Request.Message.ContainsKey("DeviceSecurityLevelMismatch"))
            {
                args.Request.Message.TryGetValue("DeviceSecurityLevelMismatch", out message);
                if (message != null)
                {
                    Logger.LogInfo("Message from service is DeviceSecurityLevelMismatch");
                    Helpers.Singleton<ToastNotificationsService>.Instance.ShowTBTSL2DeviceNotSupportedToastNotification(message.ToString());
                }
            }
            // Reached on every path, including unrecognized messages, so the deferral taken in
            // OnBackgroundActivated is released whatever the content.
            AppServiceDeferral.Complete();
        }
        private void OnTaskCanceled(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason)
        {
            // Completing the deferral on cancellation lets the background task end instead of
            // staying held.
            if (AppServiceDeferral != null)
            {
                AppServiceDeferral.Complete();
            }
        }
        internal static void ExitGracefully()
        {
            // The driver list is cleared before Exit, the same cleanup done on suspension.
            Models.DriverList.Current.Clear();
            CurrentEx.Exit();
        }

        #region Members of the older pages (MainPage, TopologyPage, ACLPage)
        public static drivers_api.DeviceInfo HostInfo;
        public static uint HostSecurity;
        public static bool EXGPUSupported;
        public static uint EventQueueUUID;
        public static bool PortAInterdomainConnected;
        public static bool PortBInterdomainConnected;

        /// <summary>
        /// The verbosity argument is ignored; every message is logged at info level.
        /// </summary>
        internal void Log(string message, Verbosity verbosity) => Logger.LogInfo(message);

        internal void AppExit() => ExitGracefully();
        #endregion
    }
}
