/*
 * Launches and drives the one app instance the App tests share. The constructor points the app's
 * local settings at a new temp folder, clears the controller model variable and unplugs every
 * controller. It then blocks until the host has started App.Main. Tests read and act on the app
 * only through Host.RunOnUiAsync, and use Until to poll for changes the app makes asynchronously.
 * PlugOnlyAsync and NavigateAsync set up each test's controllers and page, and Controller and
 * Device build the models to plug in. The assembly attribute turns off parallel runs, so tests
 * never overlap on the shared app and the static controller state.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ThunderboltControlApp.Models;
using ThunderboltControlApp.Services;
using Windows.StandIn;
using Windows.StandIn.Controllers;
using Windows.Storage;
using Windows.UI.Xaml.Controls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ThunderboltControl.Tests.App
{
    /// <summary>
    /// Launches the app once per test process through the stand-in host, with its local settings
    /// in a temp folder and no controllers plugged in; each test plugs the controllers it needs.
    /// </summary>
    public sealed class AppFixture
    {
        /// <summary>
        /// Static, so one folder name is chosen per test process. The "N" format gives 32 hex
        /// digits without hyphens, and the random part keeps separate runs apart.
        /// </summary>
        public static readonly string SettingsFolder = Path.Combine(Path.GetTempPath(), "tbt-app-tests-" + Guid.NewGuid().ToString("N"));

        public AppFixture()
        {
            Environment.SetEnvironmentVariable(ApplicationData.LocalFolderVariable, SettingsFolder);
            Environment.SetEnvironmentVariable(ThunderboltControllers.ModelVariable, null);
            ThunderboltControllers.UnplugAllControllers();
            // Wait blocks the fixture constructor until the start task ends, so no test runs
            // before the app has launched. A failure surfaces as an AggregateException.
            Host.StartApp(() => ThunderboltControlApp.App.Main(new string[0])).Wait();
        }

        /// <summary>Polls a condition on the UI thread until it holds, for up to 15 seconds.</summary>
        public static async Task Until(Func<bool> condition, string what)
        {
            // The condition is checked at least once before the deadline can trigger. After that
            // it is rechecked about every 50 ms plus one UI-thread round trip.
            var end = DateTime.UtcNow.AddSeconds(15);
            while (!await Host.RunOnUiAsync(condition))
            {
                if (DateTime.UtcNow > end)
                {
                    throw new TimeoutException("Waited in vain for: " + what);
                }
                await Task.Delay(50);
            }
        }

        public static Task<T> OnUi<T>(Func<T> func) => Host.RunOnUiAsync(func);

        /// <summary>
        /// Frame.Content is the page the app's navigation frame currently shows.
        /// </summary>
        public static Task<object> ShownPage() => Host.RunOnUiAsync(() => NavigationService.Frame.Content);

        public static async Task<T> NavigateAsync<T>() where T : Page
        {
            // The test waits for the page to appear instead of assuming the navigation has shown
            // it by the time the call returns.
            await Host.RunOnUiAsync(() => NavigationService.Navigate(typeof(T)));
            await Until(() => NavigationService.Frame.Content is T, typeof(T).Name + " shown");
            return (T)await ShownPage();
        }

        /// <summary>Replaces the plugged-in controllers and waits until the app's driver list holds them.</summary>
        public static async Task PlugOnlyAsync(params ControllerModel[] controllers)
        {
            // The test first waits for an empty driver list so the check below cannot be met by
            // drivers left over from an earlier test that used the same ids.
            ThunderboltControllers.UnplugAllControllers();
            await Until(() => DriverList.Current.Drivers.Count == 0, "no drivers");
            foreach (var controller in controllers)
            {
                ThunderboltControllers.PlugController(controller);
            }
            // The check passes once every plugged id has a driver. Extra drivers do not fail it.
            // ToArray takes a snapshot of the list before searching it.
            await Until(() => controllers.All(c => DriverList.Current.Drivers.ToArray().Any(d => d.Id == c.Id)), "drivers of the plugged controllers");
        }

        /// <summary>Waits until the app's monitor waits for the controller's events: events raised
        /// before then are flushed with the new event queue.</summary>
        public static Task UntilListeningAsync(string controllerId)
        {
            // A count above zero means the app is blocked waiting on this controller's events.
            // Events raised before that point can be lost.
            return Until(() => ThunderboltControllers.CountPendingWaits(controllerId) > 0, "the app waiting for the controller's events");
        }

        /// <summary>
        /// The defaults are API 7.5, security level 1, two ports, not in safe mode and flags 0. The
        /// instance string makes both the Id and BusDeviceFunction differ between controllers.
        /// Device id 0x15EB is what AboutTests expects to see as "Thunderbolt 3 (15EB)".
        /// </summary>
        public static ControllerModel Controller(string instance, string apiVersion = "7.5", uint securityLevel = 1, uint ports = 2, bool safeMode = false, uint flags = 0)
        {
            return new ControllerModel
            {
                Id = ThunderboltControllers.MakeControllerId(0x8086, 0x15EB, 6, instance),
                ApiVersion = apiVersion,
                DeviceInfo = new DeviceInfoModel
                {
                    DriverVersion = "1.41.1054.0",
                    HostControllerDeviceId = 0x15EB,
                    BusDeviceFunction = "PCI " + instance,
                    NumberOfPorts = ports,
                    ThunderboltGeneration = 3,
                    InSafeMode = safeMode,
                    HostRouterInfoValid = true,
                    FirmwareVersion = "56.0",
                    HostSupportsExternalGpu = true,
                    SecurityLevel = securityLevel,
                    Flags = flags,
                },
            };
        }

        /// <summary>
        /// The id byte repeated 16 times becomes the UniqueId, and it also sets the names and the
        /// ConnectionId. Devices with distinct ids therefore differ in all of these. The route
        /// string is used exactly as given.
        /// </summary>
        public static EndPointModel Device(byte id, EndPointState state, params byte[] routeString)
        {
            return new EndPointModel
            {
                RouteString = routeString,
                VendorName = "Vendor" + id,
                ModelName = "Model" + id,
                UniqueId = Enumerable.Repeat(id, 16).ToArray(),
                ConnectionId = id,
                State = state,
            };
        }
    }

    /// <summary>
    /// This is the collection AboutTests joins. xUnit creates its AppFixture once, before the first
    /// test in it runs.
    /// </summary>
    [CollectionDefinition("App")]
    public sealed class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}
