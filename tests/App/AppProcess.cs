using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Windows.StandIn;
using Windows.StandIn.Controllers;

namespace ThunderboltControl.Tests.App
{
    /// <summary>
    /// Runs a scenario whose end is the end of the app in a process of its own
    /// (dotnet Tests.dll scenario), since the app lives once per process.
    /// </summary>
    public static class AppProcess
    {
        public static int Main(string[] args)
        {
            Environment.SetEnvironmentVariable(Windows.Storage.ApplicationData.LocalFolderVariable, Path.Combine(Path.GetTempPath(), "tbt-app-scenario-" + Guid.NewGuid().ToString("N")));
            Host.StartApp(() => ThunderboltControlApp.App.Main(new string[0])).Wait();
            switch (args[0])
            {
                case "driver-fails":
                    var controller = AppFixture.Controller("driver-fails");
                    AppFixture.PlugOnlyAsync(controller).Wait();
                    AppFixture.UntilListeningAsync(controller.Id).Wait();
                    ThunderboltControllers.FailDriver(controller.Id);
                    break;
            }
            Console.WriteLine(Host.Exited.Wait(TimeSpan.FromSeconds(15)) ? "The app ended." : "The app still runs.");
            return 0;
        }

        /// <summary>Runs the scenario and gives its exit code and output once it ended.</summary>
        public static (int ExitCode, string Output) Run(string scenario)
        {
            var info = new ProcessStartInfo("dotnet", $"exec \"{typeof(AppProcess).Assembly.Location}\" {scenario}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var process = Process.Start(info);
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(60000))
            {
                process.Kill();
            }
            process.WaitForExit();
            return (process.ExitCode, output.Result + error.Result);
        }
    }
}
