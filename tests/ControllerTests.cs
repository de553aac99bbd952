using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Eth16.Relay.Tests
{
    public class ControllerTests
    {
        [Fact]
        public void MefFindsThePluginAndItsControllers()
        {
            // Assert.Equal compares the sequences in order, so the plug-in must list
            // DiscoveryController before OutputsController.
            Assert.Equal(new[] { typeof(DiscoveryController), typeof(OutputsController) }, Host.Plugin().Controllers.Select(c => c.GetType()));
        }

        [Fact]
        public void ListsTheDevicesNamesAndIds()
        {
            var controller = Host.Controller();
            var devices = new[] { Host.NewDevice(controller, "127.0.0.1"), Host.NewDevice(controller, "10.77.0.9") };

            var data = JObject.Parse(controller.GetOutputsInstancesNames())["data"];

            Assert.Equal(new[] { "Eth16 Relay (127.0.0.1)", "Eth16 Relay (10.77.0.9)" }, data.Select(d => (string)d["Name"]));
            Assert.Equal(devices.Select(d => d.Id), data.Select(d => (string)d["Id"]));
        }

        [Fact]
        public void GivesOneDevicesOrEveryDevicesConfiguration()
        {
            var controller = Host.Controller();
            Host.NewDevice(controller, "127.0.0.1");
            var device = Host.NewDevice(controller, "10.77.0.9");

            // The deviceid query narrows the answer to one device; Single fails if the data holds
            // none or more than one.
            var one = JObject.Parse(Host.Get(controller, controller.GetOutputsInstancesConfiguration, "deviceid=" + device.Id))["data"].Single();
            Assert.Equal("10.77.0.9", (string)one["IPAddress"]);
            // Host.NewDevice posts 16 output rows, named Door 0 to Door 15.
            Assert.Equal(Enumerable.Range(0, 16).Select(i => "Door " + i), one["Outputs"].Select(o => (string)o["FriendlyValue"]));

            // An empty query names no device, so every device comes back in creation order.
            var every = JObject.Parse(Host.Get(controller, controller.GetOutputsInstancesConfiguration, string.Empty))["data"];
            Assert.Equal(new[] { "127.0.0.1", "10.77.0.9" }, every.Select(d => (string)d["IPAddress"]));

            var unknown = JObject.Parse(Host.Get(controller, controller.GetOutputsInstancesConfiguration, "deviceid=unknown"));
            Assert.False((bool)unknown["success"]);
        }

        [Fact]
        public void DescribesItsApiInIndexOrder()
        {
            var methods = JObject.Parse(Host.Controller().GetOutputsRadl())["data"];

            Assert.Equal(new[] { "GetOutputsInstancesNames", "GetOutputsInstancesConfiguration", "PutOutputs" }, methods.Select(m => (string)m["Name"]));
            // Each method's argument ParameterNames are joined by commas; the first method takes
            // no arguments, so it yields an empty string.
            Assert.Equal(new[] { "", "deviceid", "deviceid" }, methods.Select(m => string.Join(",", m["Arguments"].Select(a => (string)a["ParameterName"]))));
        }

        [Fact]
        public void CreatesADeviceThatEnergizesItsNormallyClosedOutputs()
        {
            var controller = Host.Controller();
            // Outputs 1 and 10 are posted as normally closed.
            var device = Host.NewDevice(controller, "127.0.0.1", 1, 10);

            Assert.Equal(Enumerable.Range(0, 16).Select(i => "Door " + i), device.DeviceConfiguration.Outputs.Names.Select(n => n.FriendlyValue));
            Assert.Equal(new[] { 1, 10 }, device.OutputList.Where(o => o.NormallyClosed).Select(o => o.Number));
            // The board holds one byte a bank. Output 1 is bit 1 of bank 1, giving 0x02. Output 10
            // is bit 2 of bank 2, which holds relays 8 to 15, giving 0x04. So only those two
            // relays are energized.
            Assert.Equal(new byte[] { 0x02, 0x04 }, Host.Board("127.0.0.1"));

            // A power cycle restores the stored power-up states, so the same bytes afterwards show
            // that the create also stored them as power-up defaults.
            NCD.NCDComponent.PowerCycle("127.0.0.1");
            Assert.Equal(new byte[] { 0x02, 0x04 }, Host.Board("127.0.0.1"));
        }
    }
}
