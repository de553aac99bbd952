/*
 * Exports a web server plugin under the contract name Eth16Relay, marked with two feature
 * attributes. It gives the host one discovery controller and one outputs controller.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Infinias.EAC.RuleAction.WebServerPlugin;


namespace Eth16.Relay
{
    [FeatureAttribute("Professional")]
    [FeatureAttribute("Corporate")]
    [Export("Eth16Relay", typeof (IWebServerPlugin))]
    public class Eth16Relay : IWebServerPlugin
    {
        private List<HttpServer.MVC.Controllers.RequestController> _controllers;

        public Eth16Relay()
        {
            // The list is built once in the constructor, and every read of Controllers returns
            // these same instances.
            _controllers = new List<HttpServer.MVC.Controllers.RequestController>
            {
                new DiscoveryController(),
                new OutputsController()
            };
        }

        /// <summary>
        /// List of controllers this plugin supports
        /// </summary>
        public IList<HttpServer.MVC.Controllers.RequestController> Controllers
        {
            get
            {
                return _controllers;
            }
        }
    }
}
