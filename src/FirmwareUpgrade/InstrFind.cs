using System;
using System.Xml.Serialization;
using System.Collections;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Management;
using System.Collections.Specialized;

namespace FirmwareUpgrade
{
    /// <summary>
    /// Container for information about an instrument found
    /// on the network.
    /// Contains:
    /// - IP address
    /// - Model
    /// - Identity
    /// - Slot number
    /// </summary>
    public class InstrumentInfo
    {
        private string m_sAddress = null;
        private string m_sModel = null;
        private string m_sIdentity = null;
        private string m_sSlotNumber = null;

        /// <summary>
        /// The IP address of the instrument. In the format: xxx.xxx.xxx.xxx
        /// </summary>
        public string Address
        {
            get { return m_sAddress; }
            set { m_sAddress = value; }
        }

        /// <summary>
        /// The model of the instrument
        /// </summary>
        public string Model
        {
            get { return m_sModel; }
            set { m_sModel = value; }
        }

        /// <summary>
        /// The identity number of the instrument
        /// </summary>
        public string Identity
        {
            get { return m_sIdentity; }
            set { m_sIdentity = value; }
        }

        /// <summary>
        /// The slot number of the instrument (if not on an multi-slot unit - 0
        /// will be returned)
        /// </summary>
        public string SlotNumber
        {
            get { return m_sSlotNumber; }
            set { m_sSlotNumber = value; }
        }

        /// <summary>
        /// Returns a string version of the description. The format is:
        /// model
        /// tab
        /// xxx.xxx.xxx.xxx
        /// tab
        /// identity slot number
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return string.Format("{0}\t{1}\t{2} {3}", Model, Address, Identity, SlotNumber);
        }
    }

    /// <summary>
    /// Container for information about a network card
    /// </summary>
    public class NetworkConfig
    {
        private string m_sName = null;
        private IPAddress m_ipAddress = null;
        private IPAddress m_ipSubnetMask = null;

        /// <summary>
        /// The name (description) of the network (used to identify the 
        /// connection type when attempting a connection).
        /// </summary>
        public string Name
        {
            set { m_sName = value; }
            get { return m_sName; }
        }

        /// <summary>
        /// The IP address of the network
        /// </summary>
        public IPAddress Address
        {
            set { m_ipAddress = value; }
            get { return m_ipAddress; }
        }

        /// <summary>
        /// The subnet mask for the network
        /// </summary>
        public IPAddress SubnetMask
        {
            set { m_ipSubnetMask = value; }
            get { return m_ipSubnetMask; }
        }

        /// <summary>
        /// The broadcast address of this network
        /// </summary>
        public IPAddress Broadcast
        {
            get
            {
                if ((m_ipAddress == null) || (m_ipSubnetMask == null))
                    throw new NullReferenceException("IP Address or Subnet Mask is null");

                byte[] ipa = m_ipAddress.GetAddressBytes();
                byte[] ipm = m_ipSubnetMask.GetAddressBytes();

                byte[] ipb = new Byte[ipa.GetLength(0)]; // Broadcast is the same byte count as the Address

                for (int i = 0; i < ipa.GetLength(0); i++)
                    ipb[i] = (byte)(0xFF & ((ipa[i]) | (~(ipm[i]))));

                // Formats exactly four bytes, so this only works for IPv4 addresses.
                string sa = string.Format("{0}.{1}.{2}.{3}", ipb[0], ipb[1], ipb[2], ipb[3]);
                return IPAddress.Parse(sa);
            }
        }

        /// <summary>
        /// Tests to see if the specified address is on this network
        /// </summary>
        /// <param name="address">An IPAddress instance to test</param>
        /// <returns>true if the address could be on this network</returns>
        public bool ContainsAddress(IPAddress address)
        {
            bool ok = true;
            if ((m_ipAddress == null) || (m_ipSubnetMask == null) || (address == null))
                throw new NullReferenceException("IP Address or Subnet Mask is null");

            // Assume it doesn't match if the network is not connected
            if (m_ipAddress == IPAddress.None) ok = false;
            else
            {
                byte[] ipa = m_ipAddress.GetAddressBytes();
                byte[] ipm = m_ipSubnetMask.GetAddressBytes();
                byte[] ip = address.GetAddressBytes();

                for (int i = 0; i < ipa.GetLength(0); i++)
                    if ((ipa[i] & ipm[i]) != (ip[i] & ipm[i]))
                        ok = false;
            }
            return ok;
        }
    }

    /// <summary>
    /// Represents a load of commands and classes that have to do with
    /// finding instruments on a network.
    /// </summary>
    public class InstrumentFinder
    {
        private const int WSAECONNRESET = 10054;
        private const int WSAETIMEDOUT = 10060;

        /// <summary>
        /// Receive timeout per ReceiveFrom call; the collection loop ends on the first silence of
        /// this length.
        /// </summary>
        private int DISCOVERY_TIMEOUT = 100; // 100 ms
        private int DISCOVERY_PORT_TORTAVIK = 56816;
        private byte[] DISCOVERY_MESSAGE_TORTAVIK =
            Encoding.ASCII.GetBytes("??TORTAVIKANALYTICAL??");

        /// <summary>
        /// Default constructor
        /// </summary>
        public InstrumentFinder()
        {

        }

        /// <summary>
        /// Find an instrument at the the IP address
        /// </summary>
        /// <param name="Address">The string translation version of the IP Address i.e. 192.168.1.1</param>
        /// <returns>The instrument info, or null if no instrument was found</returns>
        public InstrumentInfo FindInstrument(string Address)
        {
            InstrumentInfo inst = null;
            IPAddress ip = IPAddress.Parse(Address);

            // Two attempts in all, since a single UDP query or reply may be lost.
            int cnt = 2; // If we find no instruments, try again

            // make the array of local address
            IPAddress[] ips = new IPAddress[1];
            ips[0] = ip;

            while (cnt-- > 0)
            {
                // Count 1 stops collecting as soon as one reply arrives.
                InstrumentInfo[] iis = FindInstruments(ips, 1);
                if ((iis != null) && (iis.GetLength(0) > 0))
                {
                    inst = iis[0];
                    break;
                }
            }
            return inst;
        }


        /// <summary>
        /// Find all the instruments
        /// </summary>
        /// <returns>Array of instrument info</returns>
        public InstrumentInfo[] FindInstruments()
        {
            NetworkConfig[] netconfs = GetLocalNetworks();
            if (netconfs.GetLength(0) == 0)
                return null;

            ArrayList al = new ArrayList();
            for (int i = 0; i < netconfs.GetLength(0); i++)
                if (netconfs[i].Address != IPAddress.None)
                    al.Add(netconfs[i].Broadcast);

            return FindInstruments((IPAddress[])al.ToArray(typeof(IPAddress)), 0);
        }


        /// <summary>
        /// Find all network adapters (including those without IP addresses). Also
        /// send the general broadcast frame to ensure instruments that are disconnected
        /// from the computer are also found.
        /// </summary>
        /// <returns>Array of instrument info</returns>
        public InstrumentInfo[] FindAllInstruments()
        {
            NetworkConfig[] netconfs = GetLocalNetworks();
            if (netconfs.GetLength(0) == 0)
                return null;

            ArrayList al = new ArrayList();
            for (int i = 0; i < netconfs.GetLength(0); i++)
                if (netconfs[i].Address != IPAddress.None)
                    al.Add(netconfs[i].Broadcast);
            al.Add(IPAddress.Broadcast);

            return FindInstruments((IPAddress[])al.ToArray(typeof(IPAddress)), 0);
        }

        /// <summary>
        /// Indicates if the specified IP address is on a local subnet (against
        /// the list of network adapters that the PC has).
        /// </summary>
        /// <param name="Address">The IP address to check against the local list</param>
        /// <returns>true if the IP address is on the same subnet as the PC</returns>
        public bool IsOnLocalSubnet(string Address)
        {
            bool ok = false;
            IPAddress ip = IPAddress.Parse(Address);
            NetworkConfig[] nc = GetLocalNetworks();

            for (int i = 0; i < nc.GetLength(0); i++)
                if (nc[i].ContainsAddress(ip))
                    ok = true;

            return ok;
        }

        /// <summary>
        /// Find Instruments on the specified networks
        /// </summary>
        /// <param name="Addresses">List of broadcast addresses to send the ID REQ command</param>
        /// <param name="Count">Stop receiving as soon as we have this many results. 0 means wait for all results</param>
        /// <returns></returns>
        private InstrumentInfo[] FindInstruments(IPAddress[] Addresses, int Count)
        {
            ArrayList alii = new ArrayList();

            // Zero means no limit, so only the receive timeout ends the loop.
            if (Count == 0) Count = int.MaxValue; // Wait for all results

            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, DISCOVERY_TIMEOUT);
            // Without this option, sending to a broadcast address fails.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);

            IPEndPoint endpoint = new IPEndPoint(IPAddress.None, 0);

            try
            {
                // Spray the client request on each network
                foreach (IPAddress address in Addresses)
                {
                    endpoint.Address = address;
                    endpoint.Port = DISCOVERY_PORT_TORTAVIK;

                    socket.SendTo(DISCOVERY_MESSAGE_TORTAVIK, endpoint);
                }

                // Spin and collect probe responses
                IPEndPoint recendpoint = new IPEndPoint(IPAddress.Any, 0);
                EndPoint remote = recendpoint;
                byte[] receiveBuffer = new byte[1024];
                // Each reply is taken from the same socket, so replies to all the queries sent above
                // are collected together.
                while (alii.Count < Count)
                {
                    InstrumentInfo ii = new InstrumentInfo();
                    try
                    {
                        int cnt = socket.ReceiveFrom(receiveBuffer, ref remote);
                        recendpoint = (IPEndPoint)remote;
                        // The sender address is used, not anything in the reply text.
                        ii.Address = recendpoint.Address.ToString(); // The address of the thing that sent it - the thing we need to connect to

                        if (cnt == 0) ii = null;
                        else
                        {
                            string reply = Encoding.ASCII.GetString(receiveBuffer, 0, cnt);
                            string[] prms = reply.Split(':');
                            ii.Model = prms[0]; // ModuLab XM
                            // Reply format is "model:#id[:slot]"; the first character of the second
                            // field is dropped before parsing, e.g. "#123456" gives 123456. A
                            // malformed reply throws a FormatException or IndexOutOfRangeException
                            // that is not caught here.
                            int iid = int.Parse(prms[1].Remove(0, 1)); // #123456
                            ii.Identity = iid.ToString();
                            ii.SlotNumber = "0"; // Assume single loaded instrument
                            if (prms.Length > 2) ii.SlotNumber = prms[2]; // Multi-board set up
                        }
                    }
                    catch (SocketException se)
                    {
                        if (se.ErrorCode == WSAETIMEDOUT) break; // no more results
                        // A connection reset, which can follow sending to an unreachable port, is
                        // skipped so collection continues; other socket errors propagate.
                        if (se.ErrorCode == WSAECONNRESET) ii = null; // net failure
                        else throw se;
                    }

                    if (ii != null)
                    {
                        // Check for duplicates
                        bool found = false;
                        // An instrument reached by several broadcasts replies more than once; only the
                        // first reply from each address is kept.
                        foreach (InstrumentInfo search in alii)
                            if (search.Address.Equals(ii.Address))
                            { found = true; break; }
                        if (!found)
                            alii.Add(ii);
                    }
                }
            }
            finally
            {
                // Finished
                CloseSocket(ref socket);
            }

            // Sort the list by address
            alii.Sort(new ComparerInstrumentInfoEthernet());

            return (InstrumentInfo[])alii.ToArray(typeof(InstrumentInfo));
        }

        private void CloseSocket(ref Socket socket)
        {
            if (socket != null)
            {
                try
                {
                    // Shutdown is only valid on a connected socket; an unconnected UDP socket goes
                    // straight to Dispose below.
                    if (socket.Connected)
                    {
                        socket.Shutdown(SocketShutdown.Both);
                        socket.Close();
                    }
                }
                catch (SocketException)
                {
                    Console.WriteLine("CommsEthernet: Could not close socket");
                }
                catch (ObjectDisposedException)
                {
                    Console.WriteLine("CommsEthernet: Could not close socket");
                }

                socket.Dispose();
                // Clearing through the ref parameter stops the caller using the disposed socket.
                socket = null;
            }
        }

        /// <summary>
        /// Get the configuration of each enabled and connected local network adapter
        /// </summary>
        /// <returns>Array of network configurations</returns>
        public static NetworkConfig[] GetLocalNetworks()
        {
            ArrayList networks = new ArrayList();
            NameValueCollection enabledNetworks = GetEnabledNetworks();

            ManagementObjectSearcher query = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = true");
            ManagementObjectCollection queryCollection = query.Get();
            foreach (ManagementObject mo in queryCollection)
            {
                string[] ips = (string[])mo["IPAddress"];
                string[] ipss = (string[])mo["IPSubnet"];
                string maca = (string)mo["MACAddress"];

                // Get the name of the network via cross-ref of the MAC address
                if (enabledNetworks.Get(maca) != null)
                {
                    for (int ipc = 0; ipc < ips.GetLength(0); ipc++)
                    {
                        NetworkConfig n = new NetworkConfig();
                        n.Name = enabledNetworks[maca];

                        bool found = false;
                        // An empty subnet entry marks an adapter without a current address; only
                        // one such entry is added per connection name.
                        if (ipss[ipc].Length == 0)
                        {
                            // This is a network that is not currently connected, add it with IPAddress.None as the IP address
                            foreach (NetworkConfig net in networks)
                                if (net.Name.Equals(n.Name))
                                { found = true; break; }

                            if (!found)
                            {
                                n.Address = IPAddress.None;
                                n.SubnetMask = IPAddress.None;
                                networks.Add(n);
                            }
                        }
                        else // Must have a valid IP address
                        {
                            n.Address = IPAddress.Parse(ips[ipc]);

                            // IPv6 entries are skipped because broadcast and subnet checks here
                            // handle four bytes only.
                            if (n.Address.AddressFamily == AddressFamily.InterNetwork) // Only support IPv4
                            {
                                // Addresses already listed are not added again.
                                foreach (NetworkConfig net in networks)
                                    if (net.Address.Equals(n.Address))
                                    { found = true; break; }

                                if (!found)
                                {
                                    // The mask is taken from the same index as the address,
                                    // relying on the two WMI arrays being parallel.
                                    n.SubnetMask = IPAddress.Parse(ipss[ipc]);
                                    networks.Add(n);
                                }
                            }
                        }
                    }
                }

                mo.Dispose();
            }
            queryCollection.Dispose();
            query.Dispose();

            return (NetworkConfig[])networks.ToArray(typeof(NetworkConfig));
        }

        /// <summary>
        /// Gets the names of the network adapters that are enabled but not connected.
        /// </summary>
        /// <returns>Array of names as strings</returns>
        public static string[] GetConnectingNetworks()
        {
            ArrayList al = new ArrayList();
            NetworkConfig[] netconfs = GetLocalNetworks();
            foreach (NetworkConfig n in netconfs)
                if (n.Address == IPAddress.None)
                    al.Add(n.Name);

            return (string[])al.ToArray(typeof(string));
        }

        /// <summary>
        /// Returns a list of network adapters that are enabled
        /// </summary>
        /// <returns>The list of network addresses where the key is the MAC Address and the value is the connection name.</returns>
        public static NameValueCollection GetEnabledNetworks()
        {
            NameValueCollection networks = new NameValueCollection();   // String: Key=MAC Address, Value=Connection Name

            // NetConnectionStatus 2 is the WMI value for a connected adapter.
            ManagementObjectSearcher query = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapter WHERE NetConnectionStatus = 2");
            ManagementObjectCollection queryCollection = query.Get();
            foreach (ManagementObject mo in queryCollection)
            {
                string maca = (string)mo["MACAddress"];
                string cona = (string)mo["NetConnectionID"];

                // NameValueCollection joins values for a repeated key with commas instead of
                // replacing them.
                networks.Add(maca, cona);
                mo.Dispose();
            }
            queryCollection.Dispose();
            query.Dispose();

            return networks;
        }

        /// <summary>
        /// Used to sort IP addresses reliably
        /// </summary>
        private class ComparerInstrumentInfoEthernet : IComparer
        {
            public int Compare(object x, object y)
            {
                InstrumentInfo i1 = (InstrumentInfo)x;
                InstrumentInfo i2 = (InstrumentInfo)y;
                int cmp = 0;
                string[] ip1 = i1.Address.Split('.');
                string[] ip2 = i2.Address.Split('.');

                // Should only get valid IP addresses, so the length of the sorted
                // arrays should be the same.
                if (ip1.Length != ip2.Length)
                    throw new ArgumentException("ComparerInstrumentInfoEthernet: IP addresses are not correct");

                for (int i = 0; i < ip1.Length; i++)
                {
                    cmp = int.Parse(ip1[i]).CompareTo(int.Parse(ip2[i]));
                    if (cmp != 0) return cmp;
                }

                // Returns 0 only when every octet is equal.
                return cmp;
            }
        }
    }
}
