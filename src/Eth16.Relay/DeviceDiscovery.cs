/*
 * Scans a range of IPv4 addresses for relay hardware by pinging each one and, for hosts that
 * answer, reading the MAC address with an ARP request. The constructor sets a default range and
 * MAC prefix from the local host, and callers may change these before enumerating DiscoveredItems.
 * DiscoveredItems steps through the range as a number and yields a RelayInstance for each MAC that
 * starts with the prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.NetworkInformation;
using System.Net;
using System.Runtime.InteropServices;
using log4net;

namespace Eth16.Relay
{
    public class DeviceDiscovery
    {
        private ILog _logfile;

        public string StartAddress { get; set; }
        public string EndAddress { get; set; }
        public string StartMacAddress { get; set; }

        public DeviceDiscovery(ILog Logfile)
        {
            _logfile = Logfile;
            SetDefaultAddressRange();
        }

	/// <summary>
 	/// The SendARP function sends an Address Resolution Protocol (ARP) request to obtain the physical address that  
 	/// corresponds to the specified IPv4 destination address, or moves an existing ARP entry to the bottom of the ARP cache table. 
 	/// </summary>
	[DllImport("iphlpapi.dll", EntryPoint = "SendARP", ExactSpelling = true)]
	public static extern int SendARP(int DestIP, int SrcIP, [Out] byte[] pMacAddr, ref int PhyAddrLen);


	/// <summary>
	/// This is a lazy iterator, so probing happens only while the caller enumerates. Each silent
	/// host costs a 125 ms ping, so a full default range of 254 addresses can take about 32
	/// seconds. Both ends of the range are included, and if the start is past the end only the
	/// start address is probed.
	/// </summary>
	public IEnumerable<RelayInstance> DiscoveredItems()
	{			
		string currentIPAddress = StartAddress;

		long startAddress = IPAddressExtensions.ToInt64Reversed(IPAddress.Parse(StartAddress));
 		long endAddress =  IPAddressExtensions.ToInt64Reversed(IPAddress.Parse(EndAddress));

		_logfile.DebugFormat("Searching IP Range {0} to {1} for Ethxx Relay hardware", StartAddress, EndAddress);

		while (true)
		{
			string macAddress = DiscoverMacAddress(currentIPAddress);
			if (macAddress != "")
				_logfile.DebugFormat("Found Mac {0} for IP {1}", macAddress, currentIPAddress);

			if (macAddress.ToUpper().StartsWith(StartMacAddress))
			{
				_logfile.DebugFormat("Found Ethernet Relay Unit at {0}", currentIPAddress);
				RelayInstance relay = new RelayInstance
				{
					Name = string.Format("16-Relay Out ({0})", currentIPAddress),
					IPAddress = currentIPAddress,
					MacAddress = macAddress,
					Port = 2101
				};

				for (int i = 0; i < relay.OutputCount; i++)
                {
					relay.OutputList.Add(new Output(i, false));
				}

				yield return relay;
			}
			
			long currentIP = IPAddressExtensions.ToInt64Reversed(IPAddress.Parse(currentIPAddress));
			currentIP++;
			if (currentIP > endAddress)				
				break;

			// On a little-endian machine BitConverter puts the lowest byte first, so the format
			// reverses the indices: 0xC0A8010A gives bytes 0A,01,A8,C0 and prints 192.168.1.10.
			byte[] rebuildIP = BitConverter.GetBytes(currentIP);
			currentIPAddress = string.Format("{3}.{2}.{1}.{0}", rebuildIP[0], rebuildIP[1], rebuildIP[2], rebuildIP[3]) ;			
		}				
	}

	/// <summary>
	/// Based on the local network get the lower and higher range
	/// </summary>
	private void SetDefaultAddressRange()
	{
		string ipAddress = Dns.GetHostEntry(Dns.GetHostName()).AddressList.Where(a => a.ToString().Contains('.')).FirstOrDefault().ToString();
		IPAddress addr = IPAddress.Parse(ipAddress);
		byte[] inputIP = addr.GetAddressBytes();

		StartAddress = string.Format("{0}.{1}.{2}.{3}", inputIP[0], inputIP[1], inputIP[2], 1);
		EndAddress = string.Format("{0}.{1}.{2}.{3}", inputIP[0], inputIP[1], inputIP[2], 254);
		StartMacAddress = "00-80-A3";
	}		
       
        public static string DiscoverMacAddress(string ipAddress)
        {
	    string macAddress = string.Empty;
		// An offline host skips ARP and returns an empty string, which a non-empty prefix never
		// matches.
		if (HostIsOnline(ipAddress))
		{
			System.Net.IPAddress lookUpIp = System.Net.IPAddress.Parse(ipAddress);
			Byte[] macAbytes = new Byte[6];
			int length = macAbytes.Length;
			SendARP(GetAddressBytesAsInt(lookUpIp), 0, macAbytes, ref length);
		
			// The result is six uppercase hex pairs joined by dashes, the same form as
			// StartMacAddress.
			macAddress = BitConverter.ToString(macAbytes, 0, 6);
			return macAddress;
		}
		else
			return string.Empty;
        }

	 private static bool HostIsOnline(string Address)
	{
			// The probe uses a TTL of 128, the don't-fragment flag and a 32-byte payload, and any
			// exception from Ping counts as offline.
			PingOptions pingOptions = new PingOptions(128, true);
			string pingChunk = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
			byte[] pingData = Encoding.ASCII.GetBytes(pingChunk);
			int timeOutMilliSec = 125;

		try
		{
		  using (Ping pinger = new Ping())
		  {
		      PingReply pingReply = pinger.Send(Address, timeOutMilliSec, pingData, pingOptions);					      
		      return (pingReply.Status == IPStatus.Success);
		  }
		}
		catch
		{ }
		
		return false;		
	}

        private static int GetAddressBytesAsInt(System.Net.IPAddress address)
        {
            int ret = 0;
            byte[] addressBytes = address.GetAddressBytes();
            for (int i = 3; i >= 0; --i)
            {
                ret <<= 8;
                ret += addressBytes[i];
            }
            return ret;
        }
    }

    public static class IPAddressExtensions
    {
        /// <summary>
        /// The first octet is the lowest byte, which is the layout the IPAddress(long) constructor
        /// reads.
        /// </summary>
        public static long ToInt64(this IPAddress ip)
        {
            var bytes = ip.GetAddressBytes();
            return ((long)bytes[3]) << 24 | ((long)bytes[2]) << 16 | ((long)bytes[1]) << 8 | (long)bytes[0];
        }

        /// <summary>
        /// The first octet is the highest byte, so numeric order follows address order.
        /// </summary>
        public static long ToInt64Reversed(this IPAddress ip)
        {
            var bytes = ip.GetAddressBytes();
            return ((long)bytes[0]) << 24 | ((long)bytes[1]) << 16 | ((long)bytes[2]) << 8 | (long)bytes[3];
        }

        /// <summary>
        /// The id is read as a number in ToInt64 layout. If parsing or the IPAddress constructor
        /// throws, the id is returned unchanged.
        /// </summary>
        public static string ToIPAddress(this string deviceId)
        {
            string ipAddress = deviceId;

            try
            {
                long lookupNumber = Convert.ToInt64(deviceId);
                IPAddress address = new IPAddress(lookupNumber);
                ipAddress = address.ToString();
            }
            catch { }

            return ipAddress;
        }
    }
}
