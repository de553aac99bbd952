/*
 * Represents one networked relay board with sixteen outputs: it is built from a saved
 * configuration contract, passes output changes to a RelayBoard created on first use, and watches
 * whether the device can be reached. StartMonitor launches a background thread that checks the
 * device once a minute with a ping and an ARP lookup through the Windows iphlpapi SendARP call.
 * The thread raises ConnectionEvent only when the online state changes from what it last saw.
 * StopMonitor sets the shared AutoResetEvent to end that loop. The logger is either supplied to
 * StartMonitor or created the first time Log is read.
 */
using System;
using NCD;
using log4net;
using Infinias.EAC.RuleAction.Discovery;
using System.Net.NetworkInformation;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Net;
using System.Threading;

namespace Eth16.Relay
{
    public class RelayInstance : DeviceInstance<RelayInstance>
    {
        private static object _lock = new object();

        private Thread _deviceMonitorThread;
        private AutoResetEvent _abortDeviceMonitorThread;

        /// <summary>
        /// Subscribers receive true when the device comes online and false when it goes offline;
        /// handlers run on the monitor thread, not the caller's.
        /// </summary>
        public delegate void ConnectionEventHandler(object sender, bool online);
        public event ConnectionEventHandler ConnectionEvent;

        private ILog _logger = null;
        private NCD.NCDComponent _relays;
        private uint _relayStates = 0;
        /// <summary>
        /// Stays null until the first check finishes, so the first result raises an event whichever
        /// way it goes.
        /// </summary>
        private bool? _deviceOnline = null;

        private RelayBoard _relayBoard;
        private int _outputCount;
        private List<Output> _outputList;

        /// <summary>
        /// Windows ARP lookup: it takes the target address packed as an int in network byte order
        /// and fills pMacAddr with up to PhyAddrLen bytes.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        public static extern int SendARP(int DestIP, int SrcIP, 
                                   [Out] byte[] pMacAddr, ref int PhyAddrLen);

        public RelayInstance()
        {
            OutputCount = 16;       // Hard code it here since we don't know what it is
            OutputList = new List<Output>();

        }
        /// <summary>
        /// Builds the sixteen outputs and their name pairs from the contract; DataOut.PortNames and
        /// DataOut.Values must hold at least 16 entries or the indexing throws.
        /// </summary>
        public RelayInstance(RelayInstanceContract contract, string configUIPath)
        {
            IPAddress = contract.IPAddress;
            Port = contract.Port;
            MacAddress = contract.MacAddress;
            List<NameValuePair> namePairs = new List<NameValuePair>();

            OutputList = new List<Output>();
            OutputCount = 16;

            for (int i = 0; i < OutputCount; i++)
            {
                namePairs.Add(new NameValuePair(contract.DataOut.PortNames[i], i));
                // Only the exact string "0" gives an open output; any other value, including an
                // empty string, marks it normally closed.
                OutputList.Add(new Output(i, contract.DataOut.Values[i] == "0" ? false : true));

            }

            // The name pairs map each friendly port name to its index, and RelayInstanceContract
            // later finds them again by that index.
            DeviceConfiguration deviceConfig = new DeviceConfiguration(null, new IOConfiguration(namePairs), configUIPath);
            base.DeviceConfiguration = deviceConfig;
          
        }

        /// <summary>
        /// Creates a named logger on first use unless StartMonitor has already supplied one.
        /// </summary>
        private ILog Log
        {
            get 
            {
                if (_logger == null)
                    _logger = LogManager.GetLogger("Eth16 RelayInstance");

                return _logger;
            }
        }

        #region Properties

        public int OutputCount
        {
            get { return _outputCount; }
            private set { _outputCount = value; }
        }

        public List<Output> OutputList
        {
            get { return _outputList; }
            set { _outputList = value; }
        }

        #endregion Properties

        /// <summary>
        /// The board is created with the IP address in effect at the first call and is reused
        /// afterwards, so later changes to IPAddress do not reach it.
        /// </summary>
        public string SetOutputs(OutputsContract contract)
        {
            if (_relayBoard == null)
            {
                _relayBoard = new RelayBoard(IPAddress);
            }

            return _relayBoard.SetOutputs(contract);
        }


        #region Device Monitor

        /// <summary>
        /// The logger passed in replaces any current one. The null check on the event means a
        /// second call does nothing while a monitor already exists.
        /// </summary>
        public void StartMonitor(ILog logger)
        {
            _logger = logger;
         
            //  Create the event to trigger the stopping of the thread.
            if (_abortDeviceMonitorThread == null)
            {
                _abortDeviceMonitorThread = new AutoResetEvent(false);
                _deviceMonitorThread = new Thread(DeviceMonitor);
                _deviceMonitorThread.IsBackground = true;
                _deviceMonitorThread.Start();
            }
        }

        /// <summary>
        /// Setting the event wakes the monitor's wait at once; Join waits at most 200 ms, and
        /// because the thread is a background thread it cannot keep the process alive.
        /// </summary>
        public void StopMonitor()
        {
            if (_abortDeviceMonitorThread != null)
            {
                _abortDeviceMonitorThread.Set();
                _deviceMonitorThread.Join(200);
            }
        }

        private void DeviceMonitor()
        {
            // WaitOne returns false after each 60-second timeout, which runs a check, and true
            // once StopMonitor sets the event, which ends the loop; so the first check comes a
            // minute after start.
            while (!_abortDeviceMonitorThread.WaitOne(60000))
            {
                if (!string.IsNullOrEmpty(IPAddress))
                {
                    if (Exists())
                    {
                        // Sends the event only on a change from unknown or offline to online;
                        // repeated online results stay silent.
                        if (ConnectionEvent != null && (_deviceOnline == null || !(bool)_deviceOnline))
                        {
                            Log.Debug("Sending Online event");
                            ConnectionEvent(this, true);
                        }
                        _deviceOnline = true;
                    }
                    else
                    {
                        if (ConnectionEvent != null && (_deviceOnline == null || (bool)_deviceOnline))
                        {
                            Log.Warn("Sending Offline event");
                            ConnectionEvent(this, false);
                        }
                        _deviceOnline = false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true once the host answers a ping and the address parse and ARP steps do not
        /// throw; a failed ping or any exception, which is logged, gives false.
        /// </summary>
        public bool Exists()
        {
            try
            {
                //first see if the controller is online.
                if (HostIsOnline(IPAddress))
                {
                    System.Net.IPAddress ip = System.Net.IPAddress.Parse(IPAddress);

                    byte[] macAddr = new byte[6];
                    int macAddrLen = macAddr.Length;

                    // The zero source address leaves the choice of local interface to Windows;
                    // macAddr stays all zeros if nothing is written to it.
                    SendARP(GetAddressBytesAsInt(ip), 0, macAddr, ref macAddrLen);

                    string macString = BitConverter.ToString(macAddr, 0, 6).Replace('-', ':');
                    if (macString.ToLower() == MacAddress.Replace('-', ':').ToLower())
                    {
                        return true;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.WarnFormat("The ping operation failed to determine if the device {0} exists: {1}", this.IPAddress, ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Sends one ICMP echo with a 32-byte payload and a 500 ms timeout; any exception is logged
        /// and reported as offline.
        /// </summary>
        private bool HostIsOnline(string Address)
        {
            try
            {
                Ping pingSender = new Ping();
                PingOptions options = new PingOptions();

                options.DontFragment = true;

                string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
                byte[] buffer = Encoding.ASCII.GetBytes(data);
                int timeout = 500;

                PingReply reply = pingSender.Send(Address, timeout, buffer, options);
                return (reply.Status == IPStatus.Success);
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Error trying to ping {0}: {1}", Address, ex);
            }
            return false;
        }

        public int GetAddressBytesAsInt(System.Net.IPAddress address)
        {
            int addInt = 0;
            byte[] bytes = address.GetAddressBytes();

            for (int i = 3; i >= 0; i--)
            {
                addInt = addInt << 8;
                addInt = addInt + bytes[i];
            }

            return addInt;
        }

        #endregion Device monitor

        /// <summary>
        /// Overwrites MacAddress with whatever discovery returns for the current IPAddress.
        /// </summary>
        internal void GetMacAddress()
        {
            MacAddress = DeviceDiscovery.DiscoverMacAddress(IPAddress);
        }
    }
}
