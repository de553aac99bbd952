// Stand-in for Infinias.EAC.RuleAction.WebServerPlugin, the Intelli-M Access host framework that
// loads web-server plug-ins: their controllers, persisted data, API description and create progress.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using HttpServer.MVC.Controllers;
using Infinias.EAC.RuleAction.Discovery;
using Infinias.EAC.WebSerializer;
using log4net;

namespace Infinias.EAC.RuleAction.WebServerPlugin
{
    public interface IWebServerPlugin
    {
        IList<RequestController> Controllers { get; }
    }

    /// <summary>
    /// A licensed feature of Intelli-M Access under which the host serves the plug-in
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class FeatureAttribute : Attribute
    {
        public FeatureAttribute(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RadlMethodAttribute : Attribute
    {
        public RadlMethodAttribute(int index, string description)
        {
            this.Index = index;
            this.Description = description;
        }

        public int Index { get; private set; }

        public string Description { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class RealizedArgumentAttribute : Attribute
    {
        public RealizedArgumentAttribute(int index, string name, string parameterName = null, bool required = false, bool hasBody = false, string parameterDescription = null)
        {
            this.Index = index;
            this.Name = name;
            this.ParameterName = parameterName;
            this.Required = required;
            this.HasBody = hasBody;
            this.ParameterDescription = parameterDescription;
        }

        public int Index { get; private set; }

        public string Name { get; private set; }

        public string ParameterName { get; private set; }

        public bool Required { get; private set; }

        public bool HasBody { get; private set; }

        public string ParameterDescription { get; private set; }
    }

    public class DeviceIdContract
    {
        public string DeviceId { get; set; }
    }

    /// <summary>
    /// Where a controller's data is kept: the file it names in the host's data folder
    /// </summary>
    public class Configuration
    {
        public Configuration(object controller, string fileName)
        {
            this.FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }

        public string FilePath { get; private set; }
    }

    /// <summary>
    /// The Intelli-M Access server that the plug-in reports events to
    /// </summary>
    public class IASpecifications
    {
        public string Hostname { get; set; }

        public int Port { get; set; }

        public string WebRoot { get; set; }

        public bool? UseSSL { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }
    }

    public class DeviceContainer<TDevice>
    {
        public DeviceContainer()
        {
            this.Devices = new List<TDevice>();
        }

        public List<TDevice> Devices { get; private set; }
    }

    /// <summary>
    /// A controller of a plug-in's devices; its clones share its devices
    /// </summary>
    public abstract class DevicesControllerBase<TController, TDevice> : RequestController
        where TController : DevicesControllerBase<TController, TDevice>
        where TDevice : DeviceInstance<TDevice>
    {
        protected Serializer _serializer;

        protected DevicesControllerBase()
        {
            this._serializer = new Serializer();
            this.DeviceContainer = new DeviceContainer<TDevice>();
            this.Logfile = LogManager.GetLogger(typeof(TController));
            this.LoginRetryDelay = 5;
            this.IASpecifications = new IASpecifications
            {
                Hostname = "localhost",
                Port = 80,
                WebRoot = string.Empty,
                UseSSL = false,
                Username = string.Empty,
                Password = string.Empty
            };
        }

        protected DevicesControllerBase(TController controller)
        {
            this._serializer = controller._serializer;
            this.DeviceContainer = controller.DeviceContainer;
            this.Logfile = controller.Logfile;
            this.LoginRetryDelay = controller.LoginRetryDelay;
            this.IASpecifications = controller.IASpecifications;
            this.Name = controller.Name;
            this.CreateUIPath = controller.CreateUIPath;
            this.DeviceConfiguration = controller.DeviceConfiguration;
        }

        public string Name { get; set; }

        public string CreateUIPath { get; set; }

        public Configuration DeviceConfiguration { get; set; }

        public DeviceContainer<TDevice> DeviceContainer { get; private set; }

        public ILog Logfile { get; private set; }

        /// <summary>
        /// Seconds to wait before trying the persisted data again
        /// </summary>
        public int LoginRetryDelay { get; set; }

        public IASpecifications IASpecifications { get; set; }

        public string RequestBody
        {
            get { return this.Request.Body; }
        }

        public abstract void BeginDiscoverDevices();

        public abstract void EndDiscoverDevices();

        public TDevice GetDeviceFromId(string id)
        {
            return this.DeviceContainer.Devices.FirstOrDefault(d => d.Id == id);
        }

        public TDevice GetDeviceFromId(DeviceIdContract contract)
        {
            return this.GetDeviceFromId(contract.DeviceId);
        }

        /// <summary>
        /// The controller's persisted data; default(T) before anything was persisted
        /// </summary>
        public T GetPersistentData<T>()
        {
            if (!File.Exists(this.DeviceConfiguration.FilePath))
            {
                return default(T);
            }
            using (var file = File.OpenRead(this.DeviceConfiguration.FilePath))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(file);
            }
        }

        public void SetPersistentData<T>(T data)
        {
            using (var file = File.Create(this.DeviceConfiguration.FilePath))
            {
                new DataContractSerializer(typeof(T)).WriteObject(file, data);
            }
        }

        public string GetDevicesInstancesNames(MethodBase method)
        {
            this.Logfile.DebugFormat("{0}: {1} devices", method.Name, this.DeviceContainer.Devices.Count);
            return this.Answer(true, this.DeviceContainer.Devices.Select(d => new { d.Name, d.Id }), string.Empty);
        }

        /// <summary>
        /// The configuration of the device that the query's deviceid names, or of every device without one
        /// </summary>
        public string GetDevicesInstancesConfiguration()
        {
            var query = this._serializer.Deserialize<DeviceIdContract>(this.Request.QueryString.ToString(true), SerializeFormat.JSON);
            var devices = this.DeviceContainer.Devices;
            if (!string.IsNullOrEmpty(query.DeviceId))
            {
                var device = this.GetDeviceFromId(query);
                if (device == null)
                {
                    return this.Answer(false, null, string.Format("Unknown device id '{0}'", query.DeviceId));
                }
                devices = new List<TDevice> { device };
            }

            return this.Answer(true, devices.Select(d => new
            {
                d.Id,
                d.Name,
                d.IPAddress,
                d.Port,
                d.MacAddress,
                Outputs = d.DeviceConfiguration.Outputs.Names
            }), string.Empty);
        }

        /// <summary>
        /// The controller's API: its [RadlMethod] methods in index order, with their [RealizedArgument]s
        /// </summary>
        public string GetRadl()
        {
            var methods = this.GetType().GetMethods()
                .Select(m => new { Method = m, Radl = (RadlMethodAttribute)Attribute.GetCustomAttribute(m, typeof(RadlMethodAttribute)) })
                .Where(m => m.Radl != null)
                .OrderBy(m => m.Radl.Index)
                .Select(m => new
                {
                    m.Method.Name,
                    m.Radl.Index,
                    m.Radl.Description,
                    Arguments = m.Method.GetCustomAttributes(typeof(RealizedArgumentAttribute), false).Cast<RealizedArgumentAttribute>()
                        .Select(a => new { a.Index, a.Name, a.ParameterName, a.Required, a.HasBody, a.ParameterDescription })
                });
            return this.Answer(true, methods, string.Empty);
        }

        private string Answer(bool success, object data, string errorList)
        {
            return this._serializer.Serialize(new { success = success, data = data, errorList = errorList }, SerializeFormat.JSON);
        }
    }

    /// <summary>
    /// The host's progress page while a device is being created or reconfigured
    /// </summary>
    public class CreatePendingContract
    {
        private RenderMode _mode;

        public CreatePendingContract(RenderMode mode)
        {
            this._mode = mode;
        }

        public string PendingDeviceId { get; set; }

        /// <summary>
        /// Milliseconds between two posts of the progress form
        /// </summary>
        public int RefreshRate { get; set; }

        public string ProgressMessage { get; set; }

        public string ProgressMethod { get; set; }

        public string BackgroundColor { get; set; }

        public string Create
        {
            get { return this._mode == RenderMode.Creation ? "1" : "0"; }
        }

        public string RenderPage()
        {
            return string.Format(@"<html><body style=""background-color:{0}""><p>{1}</p>
<form method=""post"" action=""{2}""><input type=""hidden"" name=""PendingDeviceId"" value=""{3}""/></form>
<script>setTimeout(function () {{ document.forms[0].submit(); }}, {4});</script></body></html>",
                this.BackgroundColor, this.ProgressMessage, this.ProgressMethod, this.PendingDeviceId, this.RefreshRate);
        }
    }

    public class CreatePendingContractContainer<T>
    {
        public T DeviceContract { get; set; }

        public CreatePendingContract PendingContract { get; set; }

        public System.Threading.Thread Thread { get; set; }

        public bool Success { get; set; }
    }
}
