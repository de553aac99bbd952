/*
 * Supplies a discovery controller for the web server, and Clone copies it by passing the existing
 * instance to the ControllerBase copy constructor.
 */
using HttpServer;
using HttpServer.MVC.Controllers;
using Infinias.EAC.RuleAction.Discovery;

namespace Eth16.Relay
{
    public class DiscoveryController : ControllerBase<DiscoveryController>
    {
        public DiscoveryController() { }

        public DiscoveryController(DiscoveryController controller) : base(controller) { }


        public override object Clone()
        {
            return new DiscoveryController(this);
        }

        public override void BeginDiscoverDevice()        
        {
            
        }

        public override void EndDiscoverDevice()
        {
            
        }              
    }
}
