using System;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using HttpServer;
using Infinias.EAC.RuleAction.WebServerPlugin;
using log4net;
using log4net.Appender;
using log4net.Config;
using NCD;
using Newtonsoft.Json;
using Xunit;

// the devices' boards and the persisted data are shared: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Eth16.Relay.Tests
{
    /// <summary>
    /// Plays the Intelli-M Access host behind its licence check: takes the plug-in's controller and sets its requests
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// Tests read the logged events from here, among them the server events of the device
        /// monitor.
        /// </summary>
        public static readonly MemoryAppender Log = new MemoryAppender();

        static Host()
        {
            // The static constructor runs once, so logging is configured once for the whole run.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Host).Assembly), Log);
        }

        /// <summary>
        /// The plug-in's OutputsController, inside the test network only: discovery scans the /24 around the host's address
        /// </summary>
        public static OutputsController Controller()
        {
            // Picks the first IPv4 address; IPv6 addresses have no dot.
            var address = Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(a => a.ToString().Contains('.'));
            Assert.True(address.ToString() == "10.77.0.1", "The host name resolves to " + address + ", not to the test network's 10.77.0.1: run bash tests/run.sh");

            return Plugin().Controllers.OfType<OutputsController>().Single();
        }

        /// <summary>
        /// The plug-in as the host's MEF container exports it
        /// </summary>
        public static IWebServerPlugin Plugin()
        {
            // A new container each call gives a fresh plug-in and controllers, with empty device
            // lists.
            using (var container = new CompositionContainer(new AssemblyCatalog(typeof(Eth16Relay).Assembly)))
            {
                return container.GetExportedValue<IWebServerPlugin>("Eth16Relay");
            }
        }

        public static string Form(string ipAddress, string macAddress, int outputs, params int[] closed)
        {
            // Port 2101 is fixed for every device the form creates.
            var form = new StringBuilder(string.Format("Id=&Create=1&IPAddress={0}&Port=2101&MacAddress={1}", ipAddress, macAddress));
            for (int i = 0; i < outputs; i++)
            {
                // Output i is named "Door i", with "+" as the form-encoded space; its value is 1
                // only when i is in closed. For example, Form(ip, mac, 16, 1, 10) posts value 1
                // for outputs 1 and 10 only.
                form.AppendFormat("&DataOut.Ids={0}&DataOut.PortNames=Door+{0}&DataOut.Values={1}", i, closed.Contains(i) ? 1 : 0);
            }
            return form.ToString();
        }

        /// <summary>
        /// Posts the create form, then the progress page's form until the device is done; gives the last page
        /// </summary>
        public static string Create(OutputsController controller, string form)
        {
            controller.Request = new HttpRequest(string.Empty, HttpRequest.FormContentType, form);
            string page = controller.PostOutputsCreate();
            // Takes the text between the PendingDeviceId field's value="" quotes; if the page has
            // no such field, indexing [1] throws.
            string pendingId = page.Split(new[] { "name=\"PendingDeviceId\" value=\"" }, StringSplitOptions.None)[1].Split('"')[0];

            controller.Request = new HttpRequest(string.Empty, HttpRequest.FormContentType, "PendingDeviceId=" + pendingId);
            // Ends only when a page without the PendingDeviceId field comes back, which means the
            // device is done.
            while ((page = controller.PostOutputsCreateProgress()).Contains("PendingDeviceId"))
            {
                Thread.Sleep(50);
            }
            return page;
        }

        /// <summary>
        /// Counts devices across tests so that each one gets its own MAC: the third call gives
        /// 00-80-A3-00-01-03. From 256 on, X2 writes three digits.
        /// </summary>
        private static int _boards;

        /// <summary>
        /// A device created through the create form, for a board of its own
        /// </summary>
        public static RelayInstance NewDevice(OutputsController controller, string ipAddress, params int[] closed)
        {
            Create(controller, Form(ipAddress, string.Format("00-80-A3-00-01-{0:X2}", ++_boards), 16, closed));
            // Single() throws if two devices share the address.
            return controller.DeviceContainer.Devices.Single(d => d.IPAddress == ipAddress);
        }

        public static string Get(OutputsController controller, Func<string> method, string query)
        {
            // The query string only, with no content type and an empty body.
            controller.Request = new HttpRequest(query, null, string.Empty);
            return method();
        }

        public static string Put(OutputsController controller, string deviceId, bool energized, int duration, bool powerupDefault, params int[] outputs)
        {
            var contract = new OutputsContract { DeviceId = deviceId, OutputIds = outputs.ToList(), Energized = energized, Duration = duration, PowerupDefault = powerupDefault };
            controller.Request = new HttpRequest(string.Empty, "application/json", JsonConvert.SerializeObject(contract));
            return controller.PutOutputs();
        }

        /// <summary>
        /// The board's relays, a byte a bank, read through its component
        /// </summary>
        public static byte[] Board(string ipAddress)
        {
            // A second component on the same address reaches the board the plug-in drives, so this
            // reads what the plug-in set.
            var board = new NCDComponent { IPAddress = ipAddress, Port = 2101 };
            board.OpenPort();
            // Bank 0 selects all banks, so both status bytes come back.
            board.ProXR.RelayBanks.SelectBank(0);
            return board.ProXR.RelayBanks.GetAllStatus();
        }
    }
}
