/*
 * Exercises discovery, MAC lookup and device monitoring against live network addresses through
 * controllers built by Host. Each test builds its own controller; the first deletes the stored
 * device configuration so discovery starts empty, and a second controller then reads what the
 * first one saved. The monitor test only observes the shared log, polling it until both expected
 * events appear or time runs out.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Eth16.Relay.Tests
{
    /// <summary>
    /// Discovery, the MAC lookup and the device monitor, on the test network's board at 10.77.0.2
    /// </summary>
    public class NetworkTests
    {
        [Fact]
        public void DiscoversTheBoardAndRestoresItWithoutDoubling()
        {
            var controller = Host.Controller();
            // Without this, devices saved by earlier runs would already be present and the name
            // and id checks would not reflect a fresh discovery.
            File.Delete(controller.DeviceConfiguration.FilePath);

            controller.BeginDiscoverDevices();
            // Single also fails if discovery added the board twice, not only if it is missing.
            var board = controller.DeviceContainer.Devices.Single(d => d.IPAddress == "10.77.0.2");
            Assert.Equal("16-Relay Out (10.77.0.2)", board.Name);
            Assert.Equal("00-80-A3-00-00-02", board.MacAddress);
            Assert.Equal(16, board.DeviceConfiguration.Outputs.Names.Count);

            // No file delete here, so the restarted controller reads the configuration saved
            // above; an equal Id shows the board was matched rather than added again.
            var restarted = Host.Controller();
            restarted.BeginDiscoverDevices();
            Assert.Equal(board.Id, restarted.DeviceContainer.Devices.Single(d => d.IPAddress == "10.77.0.2").Id);
        }

        [Fact]
        public void FillsInTheMacAddressFromTheNetwork()
        {
            var controller = Host.Controller();

            // The MAC is left empty in the form, so the value checked below can only have come
            // from the network.
            Host.Create(controller, Host.Form("10.77.0.2", string.Empty, 16));

            Assert.Equal("00-80-A3-00-00-02", controller.DeviceContainer.Devices.Single().MacAddress);
        }

        [Fact]
        public void ReportsDevicesGoingOnlineAndOffline()
        {
            var controller = Host.Controller();
            Host.Create(controller, Host.Form("127.0.0.1", string.Empty, 16));
            Host.Create(controller, Host.Form("10.77.0.3", string.Empty, 16));

            // Matches a log event only when its rendered message holds both the device, category
            // and reason fragment and the location for the same address.
            Func<string, string, string, bool> reported = (ipAddress, category, reason) => Host.Log.GetEvents().Any(e =>
                e.RenderedMessage.Contains(string.Format("\"Device\":\"Eth16 Relay ({0})\",\"Category\":\"{1}\",\"Reason\":\"{2}\"", ipAddress, category, reason))
                && e.RenderedMessage.Contains(string.Format("\"Location\":\"{0}\"", ipAddress)));
            // Polls once a second for up to 75 seconds and stops early once both transitions are
            // logged; the asserts below then report whichever one never arrived.
            for (var until = DateTime.Now.AddSeconds(75); DateTime.Now < until && !(reported("127.0.0.1", "Online", "Connected") && reported("10.77.0.3", "Offline", "Disconnected"));)
            {
                Thread.Sleep(1000);
            }

            Assert.True(reported("127.0.0.1", "Online", "Connected"));
            Assert.True(reported("10.77.0.3", "Offline", "Disconnected"));
        }
    }
}
