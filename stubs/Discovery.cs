// Stand-in for Infinias.EAC.RuleAction.Discovery, the Intelli-M Access host framework's devices,
// their configuration and the plug-in's configuration pages.
using System;
using System.Collections.Generic;
using System.IO;
using Antlr4.StringTemplate;

namespace Infinias.EAC.RuleAction.Discovery
{
    public enum RenderMode
    {
        Edit,
        View,
        Configuration,
        Creation
    }

    /// <summary>
    /// A controller of the host's own discovery
    /// </summary>
    public abstract class ControllerBase<T> : HttpServer.MVC.Controllers.RequestController where T : ControllerBase<T>
    {
        protected ControllerBase() { }

        protected ControllerBase(T controller) { }

        public abstract void BeginDiscoverDevice();

        public abstract void EndDiscoverDevice();
    }

    /// <summary>
    /// A device a plug-in controls; each gets its own Id when it is made
    /// </summary>
    public class DeviceInstance<T>
    {
        public DeviceInstance()
        {
            this.Id = Guid.NewGuid().ToString();
        }

        public string Id { get; set; }

        public string Name { get; set; }

        public string IPAddress { get; set; }

        public int Port { get; set; }

        public string MacAddress { get; set; }

        public DeviceConfiguration DeviceConfiguration { get; set; }
    }

    public class DeviceConfiguration
    {
        public DeviceConfiguration() { }

        public DeviceConfiguration(IOConfiguration inputs, IOConfiguration outputs, string configUIPath)
        {
            this.Inputs = inputs;
            this.Outputs = outputs;
            this.ConfigUIPath = configUIPath;
        }

        public IOConfiguration Inputs { get; set; }

        public IOConfiguration Outputs { get; set; }

        public string ConfigUIPath { get; set; }
    }

    public class IOConfiguration
    {
        public IOConfiguration() { }

        public IOConfiguration(List<NameValuePair> names) : this(names, string.Empty) { }

        public IOConfiguration(List<NameValuePair> names, string description)
        {
            this.Names = names;
            this.Description = description;
        }

        public List<NameValuePair> Names { get; set; }

        public string Description { get; set; }
    }

    public class NameValuePair
    {
        public NameValuePair() { }

        public NameValuePair(string friendlyValue, int actualValue)
        {
            this.FriendlyValue = friendlyValue;
            this.ActualValue = actualValue.ToString();
        }

        public string FriendlyValue { get; set; }

        public string ActualValue { get; set; }
    }

    /// <summary>
    /// A device's configuration as a plug-in's page shows it and its form posts it
    /// </summary>
    public abstract class CustomConfigurationBase<TContract, TDevice>
    {
        public const string HttpError404 = "<html><body><h1>404 Not Found</h1></body></html>";

        private RenderMode _mode;

        protected CustomConfigurationBase(RenderMode mode)
        {
            this._mode = mode;
        }

        public string Id { get; set; }

        /// <summary>
        /// "1" for a contract that creates a device
        /// </summary>
        public string Create { get; set; }

        public string ErrorText { get; set; }

        public string DefaultHtmlPage { get; set; }

        public abstract bool Validate();

        /// <summary>
        /// Renders the plug-in's page, a StringTemplate file beside the plug-in's assembly, over this contract
        /// </summary>
        public string RenderPage(string page, RenderMode mode)
        {
            if (mode == RenderMode.Creation)
            {
                this.Create = "1";
            }

            string path = Path.Combine(Path.GetDirectoryName(this.GetType().Assembly.Location), page);
            var template = new Template(File.ReadAllText(path), '$', '$');
            template.Add("contract", this);
            return template.Render();
        }

        public string RenderPage()
        {
            return this.RenderPage(this.DefaultHtmlPage, this._mode);
        }

        public string RenderConfigCompletetPage(RenderMode mode)
        {
            return this.RenderPage(this.DefaultHtmlPage, mode);
        }
    }
}
