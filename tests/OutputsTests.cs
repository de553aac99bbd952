using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Eth16.Relay.Tests
{
    public class OutputsTests
    {
        [Fact]
        public void SwitchesOutputsOnTheBoard()
        {
            var controller = Host.Controller();
            var device = Host.NewDevice(controller, "127.0.0.1");

            // Outputs 0 and 9 go on: output 0 is bit 0 of the first byte, giving 0x01, and output
            // 9 is bit 1 of the second byte, giving 0x02.
            Assert.True((bool)JObject.Parse(Host.Put(controller, device.Id, true, 0, false, 0, 9))["success"]);
            Assert.Equal(new byte[] { 0x01, 0x02 }, Host.Board("127.0.0.1"));

            // Only output 9 is switched off, so output 0 keeps its bit.
            Host.Put(controller, device.Id, false, 0, false, 9);
            Assert.Equal(new byte[] { 0x01, 0x00 }, Host.Board("127.0.0.1"));
        }

        [Fact]
        public void PutsOutputsBackAfterTheirDuration()
        {
            var controller = Host.Controller();
            var device = Host.NewDevice(controller, "127.0.0.1", 3);

            // Both puts carry a duration of 1: output 2 goes on (0x04) and output 3 goes off.
            Host.Put(controller, device.Id, true, 1, false, 2);
            Host.Put(controller, device.Id, false, 1, false, 3);
            Assert.Equal(new byte[] { 0x04, 0x00 }, Host.Board("127.0.0.1"));

            // After waiting past that duration the board reads 0x08, so output 2 has dropped and
            // output 3 is back on.
            Thread.Sleep(1600);
            Assert.Equal(new byte[] { 0x08, 0x00 }, Host.Board("127.0.0.1"));
        }

        [Fact]
        public void StoresThePowerUpStates()
        {
            var controller = Host.Controller();
            var device = Host.NewDevice(controller, "127.0.0.1");

            // Only this put sets the power-up flag, so outputs 5 and 12 are stored as on; the next
            // put switches them off without changing what is stored.
            Host.Put(controller, device.Id, true, 0, true, 5, 12);
            Host.Put(controller, device.Id, false, 0, false, 5, 12);
            NCD.NCDComponent.PowerCycle("127.0.0.1");

            // After the power cycle the stored states return: output 5 is bit 5 of the first byte
            // (0x20) and output 12 is bit 4 of the second (0x10).
            Assert.Equal(new byte[] { 0x20, 0x10 }, Host.Board("127.0.0.1"));

            // the first switch after the power-up leaves the relays that it does not address as they are
            Host.Put(controller, device.Id, true, 0, false, 0);
            Assert.Equal(new byte[] { 0x21, 0x10 }, Host.Board("127.0.0.1"));
        }

        [Fact]
        public void AnswersWhatItCannotSwitch()
        {
            var controller = Host.Controller();
            var device = Host.NewDevice(controller, "127.0.0.1");
            var noAddress = Host.NewDevice(controller, string.Empty);

            Assert.Contains("does not contain a valid Eth16 Relay Device Id", Host.Put(controller, "unknown", true, 0, false, 0));
            // Output ids run from 0 to 15, so 16 is rejected.
            Assert.Contains("Invalid output id", Host.Put(controller, device.Id, true, 0, false, 16));
            Assert.Contains("Could not open", Host.Put(controller, noAddress.Id, true, 0, false, 0));
        }
    }
}
