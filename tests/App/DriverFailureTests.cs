/*
 * Runs the driver-fails scenario in a separate process and expects the app to log that the driver
 * is down and end.
 */
using Xunit;

namespace ThunderboltControl.Tests.App
{
    public sealed class DriverFailureTests
    {
        [Fact]
        public void AFailedWaitForDriverEventsEndsTheApp()
        {
            var (_, output) = AppProcess.Run("driver-fails");

            Assert.Contains("The reason is probably the driver is down, need to exit", output);
            Assert.DoesNotContain("The app still runs.", output);
        }
    }
}
