/*
 * Builds and shows the app's local toast notifications, and handles what happens when the user
 * activates one. Each public Show method builds a toast with the Toolkit's ToastContent, turns it
 * into XML, sets a fixed tag and passes it to ShowToastNotification. All of them use the same
 * launch string and long duration, so when the user clicks any of them, HandleInternalAsync runs
 * the same navigation.
 */
using System;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Threading.Tasks;
using ThunderboltControlApp.Helpers;
using Windows.ApplicationModel.Activation;
using ThunderboltControlApp.Activation;

namespace ThunderboltControlApp.Services
{
    // For how to handle toast activation, see: https://docs.microsoft.com/en-us/windows/uwp/design/shell/tiles-and-notifications/send-local-toast-other-apps
    internal sealed class ToastNotificationsService : ActivationHandler<ToastNotificationActivatedEventArgs>
    {
        /// <summary>
        /// Every Show method ends here. A new notifier for the app is created on each call, and the
        /// toast is shown immediately.
        /// </summary>
        public void ShowToastNotification(ToastNotification toastNotification)
        {
            ToastNotificationManager.CreateToastNotifier().Show(toastNotification);
        }

        /// <summary>
        /// The activation arguments are not read, so every toast this class shows leads to the
        /// attached devices page, whichever one was clicked.
        /// </summary>
        protected override async Task HandleInternalAsync(ToastNotificationActivatedEventArgs args)
        {
            // Ref: https://docs.microsoft.com/en-us/windows/apps/design/shell/tiles-and-notifications/send-local-toast-other-apps#receiving-a-toast-notification-activation

            NavigationService.Navigate(typeof(Views.AttachedDevicesPage));
            // There is no asynchronous work here. Awaiting a completed task lets the method keep
            // its async Task override signature.
            await Task.CompletedTask;
        }

        public void ShowTBTConnectedToastNotification()
        {
            // The launch string goes back to the app on activation, but the handler ignores it.
            // The long duration keeps the toast on screen longer than the default.
            ToastContent content = new ToastContent()
            {
                Launch = "ToastContentActivationParams",
                Duration = ToastDuration.Long,

                Visual = new ToastVisual()
                {
                    BindingGeneric = new ToastBindingGeneric()
                    {
                        Children =
                        {
                            new AdaptiveText()
                            {
                                // The text comes from the localized resource key, so it changes
                                // with the user's language.
                                Text = "TOAST_MESSAGE".GetLocalized(),
                            }
                        }
                    }
                }
            };

            var notification = new ToastNotification(content.GetXml());
            // A fixed tag per kind of toast means a newer "connected" toast replaces the earlier
            // one in the notification center instead of piling up.
            notification.Tag = "DeviceConnected";

            ShowToastNotification(notification);
        }

        public void ShowTBSafeModeToastNotification()
        {
            ToastContent content = new ToastContent()
            {
                Launch = "ToastContentActivationParams",
                Duration = ToastDuration.Long,

                Visual = new ToastVisual()
                {
                    BindingGeneric = new ToastBindingGeneric()
                    {
                        Children =
                        {
                            new AdaptiveText()
                            {
                                Text = "INFO_SAFE_MODE".GetLocalized(),
                            }
                        }
                    }
                }
            };

            var notification = new ToastNotification(content.GetXml());
            // This tag differs from the connected toast's tag, so a safe-mode toast and a
            // connected toast don't replace each other.
            notification.Tag = "HostInSafeMode";

            ShowToastNotification(notification);
        }

        public void ShowTBTSL2DeviceNotSupportedToastNotification(string DevName)
        {
            // The device name is logged before the toast is built, so it is recorded even though
            // the toast only shows it inside a caption.
            Logger.LogInfo("The device not approved is " + DevName);
            ToastContent content = new ToastContent()
            {
                Launch = "ToastContentActivationParams",
                Duration = ToastDuration.Long,

                Visual = new ToastVisual()
                {
                    BindingGeneric = new ToastBindingGeneric()
                    {
                        Children =
                        {
                            new AdaptiveGroup()
                            {
                                // The group and subgroup stack two lines in one column: a
                                // base-style heading, then a smaller caption, both wrapping
                                // instead of being cut off.
                                Children =
                                {
                                    new AdaptiveSubgroup()
                                    {
                                        Children =
                                        {
                                            new AdaptiveText()
                                            {
                                                Text = "SL2-Rejected".GetLocalized(),
                                                HintStyle = AdaptiveTextStyle.Base,
                                                HintWrap = true
                                            },

                                            new AdaptiveText()
                                            {
                                                Text = "Device-not-approved".GetLocalized()+DevName,
                                                HintStyle = AdaptiveTextStyle.Caption,
                                                HintWrap = true
                                            },
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            };

            // The tag here is separate from the other two, so a rejected-device toast replaces
            // only an earlier rejected-device toast.
            var notification = new ToastNotification(content.GetXml()); notification.Tag = "DeviceDontSupportSl2";
            ShowToastNotification(notification);
        }

    }
}
