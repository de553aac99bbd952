/*
 * Joins a list of integers into one comma-separated string for log messages, e.g. [3, 7] gives
 * "3,7" and an empty list gives "".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Infinias.EAC.RuleAction.WebServerPlugin;
using System.Reflection;
using Infinias.EAC.RuleAction.Discovery;
using Infinias.EAC.WebSerializer;
using System.Threading;

namespace Eth16.Relay
{
    public class OutputsController : DevicesControllerBase<OutputsController, RelayInstance>
    {
        /// <summary>
        /// Configuration page path stored into each DeviceConfiguration built during discovery and
        /// each RelayInstance built during creation.
        /// </summary>
        private const string _configUIPath = "/Eth16/Relay/Outputs/Configuration/Page";
        /// <summary>
        /// Pending creations keyed by device Id. An entry lives from PostOutputsCreate until the
        /// progress handler sees its thread finish with Success, or until a progress request
        /// throws. Clones share this same dictionary instance.
        /// </summary>
        private Dictionary<string, CreatePendingContractContainer<RelayInstanceContract>> _deviceCreateDictionary;
        /// <summary>
        /// Given to every CreatePendingContract as its ProgressMethod; the requests it leads to are
        /// answered by PostOutputsCreateProgress.
        /// </summary>
        private const string _progressPageUri = "/Eth16/Relay/Outputs/Create/Progress";
        /// <summary>
        /// API client used only by DeviceNetworkStatusChanged. Its connection settings are
        /// overwritten from IASpecifications on every connection event, so values set here at
        /// construction are not relied on.
        /// </summary>
        private IntellimAccess.Api.IntellimAccessApi _ia;

        /// <summary>
        /// Builds the state a fresh controller owns; the copy constructor below reuses the same _ia
        /// and dictionary instead of creating new ones.
        /// </summary>
        public OutputsController()
            : base()
        {
            this._ia = new IntellimAccess.Api.IntellimAccessApi();
            this._deviceCreateDictionary = new Dictionary<string, CreatePendingContractContainer<RelayInstanceContract>>();
            this.DeviceConfiguration = new Configuration(this, "Eth16.Relay.Config.Xml");
            this.Name = "16-Output Ethernet Relay";
            this.CreateUIPath = "/Eth16/Relay/Outputs/Create/Page";
        }

        /// <summary>
        /// Used by Clone. _ia and _deviceCreateDictionary are shared by reference, so a clone sees
        /// creations started through the original and the reverse.
        /// </summary>
        public OutputsController(OutputsController controller)
            : base(controller)
        {
            this._ia = controller._ia;
            this._deviceCreateDictionary = controller._deviceCreateDictionary;
        }

        #region IController Members

        /// <summary>
        /// Restores persisted devices and starts monitoring them. It then merges boards found on
        /// the network, matching first by MAC and then by IP, and saves the list only if something
        /// was added or refreshed.
        /// </summary>
        public override void BeginDiscoverDevices()
        {
            bool updated = false;
            List<RelayInstance> persistantInstances = null;

            // Get the persisted dataset which contains current settings
            // for each known device instance

            #region Try to get persisted data

            while (true)
            {
                // Loops until persisted data loads, sleeping LoginRetryDelay seconds between
                // attempts, so discovery does not proceed while the database is unreachable.
                try
                {
                    //on initial launch of the system, this will error out because there
                    //will be no previous settings to retrieve
                    persistantInstances = GetPersistentData<List<RelayInstance>>();
                    break;
                }
                catch (Exception ex)
                {
                    var delay = this.LoginRetryDelay;

                    // it would be proper to localize this string, but keep it in English for easy support 
                    // from other developers
                    Logfile.ErrorFormat("Error retrieving configuration from database.  Trying again in {0} seconds. Error: {1}", delay, ex.Message);
                    // LoginRetryDelay is in seconds; e.g. a delay of 30 gives Thread.Sleep(30000).
                    Thread.Sleep(delay * 1000);
                    continue;
                }
            }

            // Null means nothing was persisted, so only network discovery below can populate the
            // container.
            if (persistantInstances != null)
            {
                foreach (var persistantInstance in persistantInstances)
                {
                    // The instance is added only if its Id is not already in the container, but
                    // the handler and monitor are attached to the persisted object either way.
                    var discovered = this.GetDeviceFromId(persistantInstance.Id);

                    if (discovered == null)
                    {
                        // Since there is no "container" yet, we will add the 
                        // populated configuration entry as a starting point
                        DeviceContainer.Devices.Add(persistantInstance);
                    }

                    // Need to do this in here in case the Container Data (DeviceContainer)
                    // did not contain this same instance
                    persistantInstance.ConnectionEvent += new RelayInstance.ConnectionEventHandler(this.DeviceNetworkStatusChanged);

                    // Monitoring is what raises ConnectionEvent, so the handler is attached before
                    // this call.
                    persistantInstance.StartMonitor(Logfile);
                }
            }

            #endregion

            Logfile.Info("Starting discovery.  This will take a couple minutes");

            // Begin device discovery
            var discovery = new DeviceDiscovery(this.Logfile);

            #region Handle discovered devices

            // Each discovered board either refreshes a tracked one and continues to the next, or
            // falls through to the creation block below.
            foreach (var instance in discovery.DiscoveredItems())
            {
                try
                {
                    RelayInstance foundInstance;
                    //See if the device is already part of our tracked instances (by mac address)
                    if ((foundInstance = this.DeviceContainer.Devices.FirstOrDefault(t => t.MacAddress == instance.MacAddress) as RelayInstance) != null)
                    {
                        //update the controller's device instance with the latest details
                        //(name, ip) in case those have changed
                        this.DeviceContainer.Devices.Remove(foundInstance);

                        // Just transfer the dynamic items to the old one which has timing data in it
                        foundInstance.IPAddress = instance.IPAddress;
                        // The tracked object is kept and only its changing fields are copied, so
                        // its existing handler and monitor stay attached.
                        foundInstance.Name = instance.Name;

                        // Removing and re-adding keeps the same object; its only effect on the
                        // list is moving the entry to the end.
                        this.DeviceContainer.Devices.Add(foundInstance);
                        // Marks the list as changed so it is saved after the loop.
                        updated = true;
                        continue;
                    }
                    else if ((foundInstance = this.DeviceContainer.Devices.FirstOrDefault(t => t.IPAddress == instance.IPAddress) as RelayInstance) != null)
                    {
                        //update the controller's device instance with the latest details
                        //(name, mac) in case those have changed
                        this.DeviceContainer.Devices.Remove(foundInstance);

                        // Just transfer the dynamic items to the old one which has timing data in it
                        foundInstance.MacAddress = instance.MacAddress;
                        // Same refresh as the MAC branch, but here the IP matched and the MAC is
                        // taken from the discovered board.
                        foundInstance.Name = instance.Name;

                        this.DeviceContainer.Devices.Add(foundInstance);
                        updated = true;
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    // it would be proper to localize this string, but keep it in English for easy support 
                    // from other developers
                    Logfile.ErrorFormat("Error adding discovered item: {0}", ex);
                }

                // found a new device, create a root node for it

                //create the essential Output list
                List<Output> outputList = new List<Output>();
                // Reached when neither MAC nor IP matched a tracked device, or when the matching
                // above threw. Either way the board is added as a new device.
                List<NameValuePair> outputListItems = new List<NameValuePair>();
                // One Output and one name/value pair per reported output. Labels are 1-based while
                // indexes are 0-based, so OutputCount 16 gives "Output 1" to "Output 16" for i = 0
                // to 15.
                for (int i = 0; i < instance.OutputCount; i++)
                {
                    outputList.Add(new Output(i, false));
                    outputListItems.Add(new NameValuePair(string.Format("Output {0}", i + 1), outputList[i].Number));
                }

                // The device configuration carries the output name list and points the device's UI
                // at _configUIPath.
                instance.DeviceConfiguration = new DeviceConfiguration(null
                                                                      , new IOConfiguration(outputListItems, string.Empty)
                                                                      , _configUIPath);

                //Start monitoring it for changes, to get connection events
                instance.StartMonitor(Logfile);

                // Attached after StartMonitor here, unlike the persisted branch above.
                instance.ConnectionEvent += new RelayInstance.ConnectionEventHandler(DeviceNetworkStatusChanged);
                //Add it to the controller's list
                DeviceContainer.Devices.Add(instance);

                // A new device always counts as a change to be persisted.
                updated = true;
            }

            #endregion

            // Saving overwrites the stored list with the whole container, including devices
            // restored from storage but not seen on the network.
            Logfile.InfoFormat("Discovery Complete: {0}", updated ? "updating list" : "no updates found");
            if (updated)
            {
                //remember the state
                //will overwrite whatever was there, which is fine since we create a list of all discovered devices
                // (and any that we knew about before would be discovered again if they're still on the network)
                SetPersistentData(DeviceContainer.Devices);
            }
        }

        /// <summary>
        /// All discovery work finishes inside BeginDiscoverDevices, so there is nothing to end
        /// here.
        /// </summary>
        public override void EndDiscoverDevices()
        {
        }

        #endregion

        /// <summary>
        /// RADL method 0; passes this method's MethodInfo to the base implementation.
        /// </summary>
        [RadlMethod(0, "Get a list of all discovered device instance names and their respective Ids")]
        public string GetOutputsInstancesNames()
        {
            return this.GetDevicesInstancesNames(MethodInfo.GetCurrentMethod());
        }

        /// <summary>
        /// RADL method 1, with an optional deviceid argument; the work is done in
        /// GetDevicesInstancesConfiguration.
        /// </summary>
        [RadlMethod(1, "Get a list of the device's input names and output names, along with their respective Ids")]
        [RealizedArgument(1, "Device Instance Id", parameterName: "deviceid", required: false, hasBody: false, parameterDescription: @"The Id of the device instance returned from GetInstancesNames")]
        public string GetOutputsInstancesConfiguration()
        {
            return this.GetDevicesInstancesConfiguration();
        }

        /// <summary>
        /// Returns the RADL description built by the base class.
        /// </summary>
        public string GetOutputsRadl()
        {
            return this.GetRadl();
        }

        /// <summary>
        /// RADL method 2: switches outputs as described by a JSON OutputsContract in the request
        /// body.
        /// </summary>
        [RadlMethod(2, "Activate or De-Activate one or more relay outputs")]
        [RealizedArgument(2, "Device Instance Id", parameterName: "deviceid", required: false, hasBody: false, parameterDescription: @"The Id of the device instance returned from GetInstancesNames")]

        public string PutOutputs()
        {
            string response = string.Empty;

            try
            {
                string body = this.RequestBody;

                // DeviceId in the contract selects the board; the whole contract is passed on to
                // that device's SetOutputs.
                var data = _serializer.Deserialize<OutputsContract>(body, SerializeFormat.JSON);
                Logfile.Info(String.Format("Received '{0}'", Request.Form.ToString(true)));

                var device = this.GetDeviceFromId(data.DeviceId);
                if (device == null)
                {
                    // An unknown Id is raised as an exception so it goes through the same catch as
                    // every other failure.
                    throw new Exception(string.Format("'{0}' does not contain a valid Eth16 Relay Device Id!!", body));
                }

                // The device returns a JSON result string, which becomes the HTTP response.
                response = device.SetOutputs(data);
            }
            catch (Exception ex)
            {
                // On any failure the client receives the bare exception message instead of a JSON
                // result.
                response = ex.Message;
            }

            Logfile.Debug(response);

            return response;
        }

        /// <summary>
        /// Renders the configuration page for the device whose Id is in the query string. If the
        /// lookup or rendering fails, it returns the base class's 404 text.
        /// </summary>
        public string GetOutputsConfigurationPage()
        {
            // The query string is parsed as JSON into a DeviceIdContract before the guarded
            // lookup.
            var d = _serializer.Deserialize<DeviceIdContract>(this.Request.QueryString.ToString(true), SerializeFormat.JSON);

            try
            {
                var instance = GetDeviceFromId(d);
                var instanceContract = new RelayInstanceContract(instance);
                instanceContract.CopyToDataIn();
                return instanceContract.RenderPage("Eth16RelayConfig.st", RenderMode.Configuration);
            }
            catch (Exception ex)
            {
                Logfile.ErrorFormat("Error retrieving contract for request {0}: {1}"
                    , Request.QueryString.ToString(true), ex.Message);
                return CustomConfigurationBase<RelayInstanceContract, RelayInstance>.HttpError404;
            }
        }

        /// <summary>
        /// Builds the creation form from a throwaway contract holding default address, port and
        /// output rows, since no board exists yet.
        /// </summary>
        public string GetOutputsCreatePage()
        {
            //We only need one to get a list of possible values
            var instance = new RelayInstanceContract();
            instance.IPAddress = "169.254.1.1";
            instance.Port = 2101;
            
            // Sixteen rows are fixed, with 0-based ids and labels from "0"/"Output 0" to
            // "15"/"Output 15", each starting as "Open".
            for (var i=0;i<16;i++)
            {
                instance.DataIn.Add(new OutputItem(i.ToString(),string.Format("Output {0}",i),"Open"));
            }

            return instance.RenderPage("Eth16RelayConfig.st", RenderMode.Creation);
        }

        /// <summary>
        /// Validates the posted form, starts CreateEth16RelayPeripheral on a background thread and
        /// answers with the progress page. If validation fails, the form is re-rendered with its
        /// ErrorText.
        /// </summary>
        public string PostOutputsCreate()
        {
            try
            {
                var newDeviceString = Request.Form.ToString(true);

                // Must deserialize into right type, not just base class
                var newDeviceInstance = _serializer.Deserialize<RelayInstanceContract>(newDeviceString, SerializeFormat.JSON);
                if (newDeviceInstance.Validate())
                {
                    // A missing Id gets a new GUID so the pending entry and the later progress
                    // requests share a key.
                    if (string.IsNullOrEmpty(newDeviceInstance.Id))
                    {
                        newDeviceInstance.Id = Guid.NewGuid().ToString();
                    }
                    var id = newDeviceInstance.Id;


                    // Create == "1" marks a new device; any other value renders in configuration
                    // mode for an existing one.
                    CreatePendingContract newContract = new CreatePendingContract(newDeviceInstance.Create == "1"
                        ? RenderMode.Creation
                        : RenderMode.Configuration)
                    {
                        PendingDeviceId = id, 
                        RefreshRate = 5000,
                        ProgressMessage = string.Format("Communicating with {0}.  Please wait...",
                            newDeviceInstance.IPAddress),
                        ProgressMethod = _progressPageUri,
                        BackgroundColor = "#CCCCCC"
                    };

                    // The thread is kept in the container so the progress handler can test
                    // IsAlive.
                    Thread backgroundThread = new Thread(CreateEth16RelayPeripheral);
                    var createPendingContractContainer =
                        new CreatePendingContractContainer<RelayInstanceContract>()
                        {
                            DeviceContract = newDeviceInstance,
                            PendingContract = newContract,
                            Thread = backgroundThread
                        };

                    // Started before the dictionary insert, so when the Id is already pending,
                    // both the old and the new thread are running at the moment the catch below
                    // runs.
                    backgroundThread.Start(createPendingContractContainer);

                    // keep pending container alive

                    try
                    {
                        // Dictionary.Add throws on a duplicate key, so a second submit for the
                        // same Id lands in the catch and replaces the earlier pending creation.
                        _deviceCreateDictionary.Add(id, createPendingContractContainer);
                    }
                    catch
                    {
                        //This device already existed, stop the original thread and start a new one
                        var existingContract = _deviceCreateDictionary[id];

                        //cleanup the previous thread, as it's now irrelevant
                        existingContract.Thread.Abort();
                        // Pauses one second after aborting, before the entry is swapped for the
                        // new container.
                        Thread.Sleep(1000);

                        _deviceCreateDictionary.Remove(id);
                        _deviceCreateDictionary.Add(id, createPendingContractContainer);
                    }

                    //This will render the 'progress' page at first
                    return newContract.RenderPage();
                }
                else
                {
                    Logfile.DebugFormat("Validation failed on device {0}: {1}",
                        newDeviceInstance.IPAddress,
                        newDeviceInstance.ErrorText);
                    // Returns the posted form again, carrying its validation errors.
                    return newDeviceInstance.RenderPage();
                }
            }
            catch (Exception ex)
            {
                // The exception message is only logged; the caller gets the fixed text below.
                Logfile.ErrorFormat("Error Creating new Ethernet I/O Peripheral: {0}", ex.Message);
            }
            return "Error creating new Ethernet I/O Peripheral: ";
        }

        /// <summary>
        /// Answers progress requests. While the creation thread runs, it returns the progress page
        /// again. When the thread ends with Success, it removes the entry and finishes. Otherwise
        /// it re-renders the posted form, which carries the thread's ErrorText.
        /// </summary>
        public string PostOutputsCreateProgress()
        {
            // Initialised so the catch can call Remove even if parsing fails; removing an absent
            // key just returns false.
            string id = String.Empty;
            try
            {
                var progress = Request.Form.ToString(true);

                var progressContract = _serializer.Deserialize<CreatePendingContract>(progress, SerializeFormat.JSON);

                id = progressContract.PendingDeviceId;

                if (_deviceCreateDictionary.ContainsKey(id))
                {
                    var createContractContainer = _deviceCreateDictionary[id];

                    if (!createContractContainer.Thread.IsAlive)
                    {
                        if (createContractContainer.Success)
                        {
                            _deviceCreateDictionary.Remove(id);

                            //Output contract after handling complete, which will now have a DeviceId in it if this was a create
                            if (createContractContainer.PendingContract.Create == "1")
                            {
                                return "";
                            }
                            else
                            {
                                var newDevice = GetDeviceFromId(id);
                                var deviceContract = new RelayInstanceContract(newDevice);
                                return deviceContract.RenderConfigCompletetPage(RenderMode.Configuration);
                            }
                        }

                        // The thread ended without Success. The entry stays in the dictionary, and
                        // the form is re-rendered with the ErrorText the thread set.
                        var newContract = createContractContainer.DeviceContract;
                        return newContract.RenderPage();
                    }

                    // Still running, so the progress page is sent back unchanged.
                    return createContractContainer.PendingContract.RenderPage();
                }
                else
                {
                    return "Error obtaining create data";
                }
            }
            catch
            {
                // Any failure drops the pending entry, so later requests for this Id get "Error
                // obtaining create data".
                _deviceCreateDictionary.Remove(id);
                return "Error processing progress page";
            }
        }

        /// <summary>
        /// Runs on the creation thread. It builds a RelayInstance from the posted contract,
        /// reconciles it with the device list, persists the list and pushes the default output
        /// states to the board. It then sets Success; any exception instead is written into
        /// ErrorText.
        /// </summary>
        private void CreateEth16RelayPeripheral(object o)
        {
            var data = o as CreatePendingContractContainer<RelayInstanceContract>;
            // Thread.Start passes a plain object; if it is not the expected container, the thread
            // ends without setting Success or ErrorText.
            if (data == null)
            {
                return;
            }

            var deviceId = data.DeviceContract.Id;
            try
            {
                RelayInstance newInstance = new RelayInstance(data.DeviceContract, _configUIPath);

                // For a known Id, the stored name, Id, IP, MAC and port override the posted ones,
                // and every entry with that Id is removed before the merge below.
                var existingDevice = GetDeviceFromId(deviceId);
                if (existingDevice != null)
                {
                    newInstance.Name = existingDevice.Name;
                    newInstance.Id = existingDevice.Id;
                    newInstance.IPAddress = existingDevice.IPAddress;
                    newInstance.MacAddress = existingDevice.MacAddress;
                    newInstance.Port = existingDevice.Port;

                    //Remove from list
                    var index = 0;
                    // Needed because the do-while body runs before its test, and Devices[0] on an
                    // empty list would throw.
                    if (DeviceContainer.Devices.Count > 0)
                    {

                        // The index advances only when nothing was removed, because RemoveAt
                        // shifts the next item into the same slot. E.g. Ids [A,B,A] for A: remove
                        // at 0, step past B at 0, remove at 1, and the loop stops with [B].
                        do
                        {
                            if (DeviceContainer.Devices[index].Id == deviceId)
                            {
                                DeviceContainer.Devices.RemoveAt(index);
                            }
                            else
                            {
                                index++;
                            }
                        } while (index < DeviceContainer.Devices.Count);
                    }
                }
                else
                {
                    // Unknown Id: the device is named after the posted IP and gets a fresh GUID.
                    newInstance.Name = String.Format("Eth16 Relay ({0})", data.DeviceContract.IPAddress);
                    newInstance.Id = Guid.NewGuid().ToString();
                }

                //Ensure we've the correct mac address in case the values weren't copied properly
                if (string.IsNullOrEmpty(newInstance.MacAddress))
                {
                    // Invoked only when neither an existing entry nor the posted contract supplied
                    // a MAC.
                    newInstance.GetMacAddress();
                }

                // Updates to the existing, or create a new one

                RelayInstance persisted = DeviceContainer.Devices.FirstOrDefault(t => t.IPAddress == newInstance.IPAddress) as RelayInstance;
                // Matches by IP first, then by MAC, which is the reverse of discovery's order. A
                // match keeps its object and receives the new fields, including the output list;
                // otherwise the new instance is added.
                if (persisted != null)
                {
                    persisted.Name = newInstance.Name;
                    persisted.Id = newInstance.Id;
                    persisted.MacAddress = newInstance.MacAddress;
                    persisted.Port = newInstance.Port;
                    persisted.OutputList = newInstance.OutputList;
                }
                else if ((persisted = DeviceContainer.Devices.FirstOrDefault(t => t.MacAddress == newInstance.MacAddress) as RelayInstance) != null)
                {
                    persisted.Name = newInstance.Name;
                    persisted.Id = newInstance.Id;
                    persisted.IPAddress = newInstance.IPAddress;
                    persisted.Port = newInstance.Port;
                    persisted.OutputList = newInstance.OutputList;
                }
                else
                {
                    DeviceContainer.Devices.Add(newInstance);
                }

                // Saved before the hardware is touched, so the list is stored even if setting the
                // defaults fails.
                SetPersistentData(DeviceContainer.Devices);

                //Configure the relay from it's contract
                SetRelayDefaultStates(newInstance);

                // Set last, so the progress handler reports success only after every step above
                // has returned.
                data.Success = true;
            }
            catch (Exception ex)
            {
                // Shown to the user when the progress handler re-renders the posted form.
                data.DeviceContract.ErrorText = "Failed to create: " + ex;
            }
        }

         //This method will set the board to its default states
         //that were sent into the create operation.
         //This can happen to preserve settings when creating
         //a duplicate device (which will have had its set removed)
         //or to zero-out a system so that serial and web commands
         //won't result in hot output
        private void SetRelayDefaultStates(RelayInstance dev)
        {
            try
            {
                // Splits outputs by NormallyClosed: closed ones are energized, the rest are
                // de-energized. E.g. if only outputs 0 and 3 are normally closed, energized is
                // [0,3] and the other 14 are de-energized.
                List<int> deEnergizedOutputs = new List<int>();
                List<int> energizedOutputs = new List<int>();
                foreach (var output in dev.OutputList)
                {
                    if (output.NormallyClosed)
                    {
                        energizedOutputs.Add(output.Number);
                    }
                    else
                    {
                        deEnergizedOutputs.Add(output.Number);
                    }
                }

                OutputsContract oc;
                // Each non-empty group gets its own contract, with Duration 0 so no timed revert
                // is started and PowerupDefault set so the state is also requested as the board's
                // power-up state.
                if (deEnergizedOutputs.Count > 0)
                {
                    oc = new OutputsContract();
                    Logfile.InfoFormat("Forcing outputs to De-energized for Device {0}, Outputs {1}",
                        dev.IPAddress, deEnergizedOutputs.ToPrintableString());
                    oc.DeviceId = dev.Id;
                    oc.Duration = 0;
                    oc.Energized = false;
                    oc.OutputIds = deEnergizedOutputs;
                    oc.PowerupDefault = true;
                    dev.SetOutputs(oc);
                }

                if (energizedOutputs.Count > 0)
                {
                    oc = new OutputsContract();
                    Logfile.InfoFormat("Enabling Normally Closed (Energized) State for Device {0}, Outputs {1}",
                        dev.IPAddress, energizedOutputs.ToPrintableString());
                    oc.DeviceId = dev.Id;
                    oc.Duration = 0;
                    oc.Energized = true;
                    oc.OutputIds = energizedOutputs;
                    oc.PowerupDefault = true;
                    dev.SetOutputs(oc);
                }

                // Created devices get their connection handler here; discovery attaches it
                // separately.
                dev.ConnectionEvent += new RelayInstance.ConnectionEventHandler(this.DeviceNetworkStatusChanged);

                //reset the monitor for the device now that its settings
                //once again match its id on the board
                dev.StopMonitor();
                dev.StartMonitor(Logfile);
            }
            catch (Exception ex)
            {
                Logfile.ErrorFormat("Error initialzing Eth16 Device {0}: {1}",
                    dev.IPAddress, ex.Message);
            }
        }

        /// <summary>
        /// Posts an Online or Offline event for the device that raised ConnectionEvent. The client
        /// settings are copied in each time, so changes to IASpecifications apply without
        /// rebuilding _ia.
        /// </summary>
        private void DeviceNetworkStatusChanged(Object sender, bool online)
        {
            try
            {
                RelayInstance device = sender as RelayInstance;

                _ia.Hostname = this.IASpecifications.Hostname;
                // UseSSL is nullable; .Value throws when it is unset, which is logged and rethrown
                // by the catch.
                _ia.UseSSL = this.IASpecifications.UseSSL.Value;
                _ia.WebRoot = this.IASpecifications.WebRoot;
                _ia.Port = this.IASpecifications.Port;
                
                Logfile.DebugFormat("Calling CreateEvent with username {0}", IASpecifications.Username);
                var eventData = new IntellimAccess.Api.Contracts.NewEventFormData(IASpecifications.Username, IASpecifications.Password);
                eventData.Manufacturer = "northwind";
                eventData.Device = device.Name;
                // online selects all three labels: true gives Online/Connected/Online and false
                // gives Offline/Disconnected/Offline.
                eventData.Category = online ? "Online" : "Offline";
                eventData.Reason = online ? "Connected" : "Disconnected";
                eventData.Action = online ? "Online" : "Offline";
                eventData.Location = device.IPAddress;

                // The API's response is only logged.
                Logfile.Debug(_ia.Events.CreateEvent(eventData));
            }
            catch (Exception ex)
            {
                this.Logfile.Error("DeviceNetworkStatusChanged exception: {0}", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Uses the copy constructor, so the clone shares _ia and the pending-create dictionary
        /// with this controller.
        /// </summary>
        public override Object Clone(){
            return new OutputsController(this);
        }
    }
}
