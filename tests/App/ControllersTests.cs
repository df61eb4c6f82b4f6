/*
 * Checks how the app opens each plugged controller and reads the driver's binary replies. The
 * first test follows the driver list as controllers come and go, and checks which communicator
 * class each API version gets. The second sends the topology query to the driver and feeds altered
 * copies of the reply to the deserializers.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using drivers_api;
using ThunderboltControlApp.Models;
using Windows.Devices.Custom;
using Windows.StandIn.Controllers;
using Xunit;

namespace ThunderboltControl.Tests.App
{
    [Collection("App")]
    public sealed class ControllersTests
    {
        [Fact]
        public async Task EachPluggedControllerGetsTheCommunicatorOfItsApiVersionAndLeavesWhenUnplugged()
        {
            var newer = AppFixture.Controller("api-7-5", apiVersion: "7.5");
            var older = AppFixture.Controller("api-7-4", apiVersion: "7.4");
            var otherMajor = AppFixture.Controller("api-8-5", apiVersion: "8.5");
            await AppFixture.PlugOnlyAsync(newer, older, otherMajor);

            // Finds the communicator the app made for a controller by its device id.
            IDriverCommunicator Driver(ControllerModel c) => DriverList.Current.Drivers.ToArray().Single(d => d.Id == c.Id);
            Assert.IsType<DriverCommunicator_7_5>(Driver(newer));
            // Only 7.5 gets its own communicator; 7.4 and 8.5 are expected to get the 7.1 one.
            Assert.IsType<DriverCommunicator_7_1>(Driver(older));
            Assert.IsType<DriverCommunicator_7_1>(Driver(otherMajor));

            ThunderboltControllers.UnplugController(older.Id);
            await AppFixture.Until(() => DriverList.Current.Drivers.ToArray().All(d => d.Id != older.Id), "the unplugged controller's driver gone");
            Assert.Equal(2, DriverList.Current.Drivers.Count);

            // A controller unplugged before the app could open it leaves no driver, and the app goes on.
            var goneAtOnce = AppFixture.Controller("gone-at-once");
            ThunderboltControllers.PlugController(goneAtOnce);
            ThunderboltControllers.UnplugController(goneAtOnce.Id);
            // The test waits on the replugged controller because a controller that vanished leaves
            // nothing to wait for; once the replug shows, the earlier plug has been dealt with.
            ThunderboltControllers.PlugController(older);
            await AppFixture.Until(() => DriverList.Current.Drivers.ToArray().Any(d => d.Id == older.Id), "the replugged controller's driver");
            Assert.DoesNotContain(DriverList.Current.Drivers.ToArray(), d => d.Id == goneAtOnce.Id);
        }

        [Fact]
        public async Task TheDriversWireFormatIsReadByItsRules()
        {
            var controller = AppFixture.Controller("wire-format");
            controller.EndPoints.Add(AppFixture.Device(1, EndPointState.Tunneled, 0, 1));
            await AppFixture.PlugOnlyAsync(controller);
            var device = await CustomDevice.FromIdAsync(controller.Id, DeviceAccessMode.ReadWrite, DeviceSharingMode.Shared);
            // An 8 KiB buffer for the driver's reply.
            var reply = new byte[8 * 1024];
            await device.SendIOControlAsync(IoctlDefs.GetTBTInfoIoctl, null, reply.AsBuffer());

            // A second read of the same instance replaces its lists.
            var topology = new TopologyInfo();
            Assert.True(topology.Deserialize(new DriverApiInputStream(new MemoryStream(reply))));
            // Reading the same reply twice into one instance still yields a single end point.
            Assert.True(topology.Deserialize(new DriverApiInputStream(new MemoryStream(reply))));
            Assert.Single(topology.m_endPoints);

            // A payload of another data version is refused: the version follows its 8-byte length.
            var otherVersion = reply.ToArray();
            // Byte 8 is the first byte after the 8-byte length, where the version starts.
            otherVersion[8]++;
            Assert.False(new TopologyInfo().Deserialize(new DriverApiInputStream(new MemoryStream(otherVersion))));

            // A fixed-size field whose length is not its size fails the read.
            var wrongLength = reply.ToArray();
            // Byte 0 lies in the leading 8-byte length.
            wrongLength[0] = 2;
            Assert.False(new TopologyInfo().Deserialize(new DriverApiInputStream(new MemoryStream(wrongLength))));

            // An event of an unknown kind fails.
            var eventBytes = new MemoryStream();
            var writer = new DriverApiOutputStream(eventBytes);
            Assert.True(new DriverEvent().Serialize(writer));
            // After the bytes a default DriverEvent writes come a kind of 99, four zero reserved
            // words and two empty strings.
            writer.Write((uint)99);
            new uint[4].ToList().ForEach(reserved => writer.Write(reserved));
            writer.Write("");
            writer.Write("");
            Assert.False(new DriverEvent().Deserialize(new DriverApiInputStream(new MemoryStream(eventBytes.ToArray()))));
        }
    }
}
