/*
 * Renders the plug-in page in its create and configuration forms and searches the returned HTML
 * for the fields it expects. Counts and row matches use regular expressions; the configuration
 * test also checks the 404 text returned for an unknown device, and the create test posts a
 * failing form to see the error page.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Infinias.EAC.RuleAction.Discovery;
using Xunit;

namespace Eth16.Relay.Tests
{
    /// <summary>
    /// The plug-in's page, Eth16RelayConfig.st
    /// </summary>
    public class PageTests
    {
        private static int Count(string page, string text)
        {
            // Escaping makes the text match literally, so quotes and angle brackets count as
            // written.
            return Regex.Matches(page, Regex.Escape(text)).Count;
        }

        [Fact]
        public void CreatePageOffersSixteenOpenOutputs()
        {
            string page = Host.Controller().GetOutputsCreatePage();

            Assert.All(Enumerable.Range(0, 16), i => Assert.Contains(string.Format("name=\"DataOut.PortNames\" value=\"Output {0}\"", i), page));
            // Each of the sixteen rows starts with option 0 selected.
            Assert.Equal(16, Count(page, "<option value=\"0\" selected>"));
            Assert.Contains("name=\"IPAddress\" value=\"169.254.1.1\"", page);
            Assert.Contains("name=\"Port\" value=\"2101\"", page);
            Assert.Contains("name=\"Create\" value=\"1\"", page);
        }

        [Fact]
        public void ConfigurationPageShowsTheDevice()
        {
            var controller = Host.Controller();
            var device = Host.NewDevice(controller, "127.0.0.1", 4, 7);

            string page = Host.Get(controller, controller.GetOutputsConfigurationPage, "deviceid=" + device.Id);
            Assert.Contains("name=\"IPAddress\" value=\"127.0.0.1\"", page);
            Assert.Contains("name=\"MacAddress\" value=\"" + device.MacAddress + "\"", page);
            Assert.Contains("name=\"DataOut.PortNames\" value=\"Door 15\"", page);
            // The lookahead stops each match at its row's closing tag, and Singleline lets the dot
            // cross line breaks, so only the outputs given to NewDevice, 4 and 7, show option 1
            // selected.
            Assert.Equal(new[] { "4", "7" }, Regex.Matches(page, "name=\"DataOut.Ids\" value=\"(\\d+)\"(?:(?!</tr>).)*<option value=\"1\" selected>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Groups[1].Value));

            Assert.Equal(CustomConfigurationBase<RelayInstanceContract, RelayInstance>.HttpError404,
                Host.Get(controller, controller.GetOutputsConfigurationPage, "deviceid=unknown"));
        }

        [Fact]
        public void FailedCreateShowsItsError()
        {
            string page = Host.Create(Host.Controller(), Host.Form("127.0.0.1", "00-80-A3-00-00-01", 8));

            Assert.Contains("Failed to create", page);
            // The failed create renders the form again with its create action, next to the failure
            // message.
            Assert.Contains("action=\"/Eth16/Relay/Outputs/Create\"", page);
        }
    }
}
