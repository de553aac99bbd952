using System;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using Infinias.EAC.RuleAction.WebServerPlugin;
using log4net;
using log4net.Config;

namespace Eth16.Relay.Example
{
    /// <summary>
    /// Loads the plug-in as Intelli-M Access does; Intelli-M Access serves it only under a licence for one of its features
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Program).Assembly));
            var log = LogManager.GetLogger(typeof(Program));

            using (var catalog = new DirectoryCatalog(AppDomain.CurrentDomain.BaseDirectory, "Eth16.Relay.dll"))
            using (var container = new CompositionContainer(catalog))
            {
                var plugin = container.GetExportedValue<IWebServerPlugin>("Eth16Relay");
                foreach (var controller in plugin.Controllers)
                {
                    log.InfoFormat("Eth16Relay offers the controller {0}", controller.GetType().FullName);
                }

                // This host holds no licence for any feature of Intelli-M Access: it stops here, before any controller starts
                var features = plugin.GetType().GetCustomAttributes(typeof(FeatureAttribute), false).Cast<FeatureAttribute>().Select(f => f.Name);
                log.ErrorFormat("Eth16Relay needs a licence for one of the features {0}; this host holds none, so it is not served",
                    string.Join(", ", features));
                return 1;
            }
        }
    }
}
