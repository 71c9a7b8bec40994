// Stand-in for the framework's System.Management (WMI), whose Mono build only throws
// NotImplementedException. It holds only the members InstrFind.cs calls and answers its two
// queries, on Win32_NetworkAdapterConfiguration and Win32_NetworkAdapter, from this machine's
// interfaces through System.Net.NetworkInformation, honouring the query's WHERE condition.
using System;
using System.Collections;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace System.Management
{
	/// <summary>
	/// Runs a query of the form "SELECT * FROM class [WHERE property = value]"
	/// </summary>
	public class ManagementObjectSearcher : IDisposable
	{
		private string _query;

		/// <summary>
		/// Constructs a searcher for the query
		/// </summary>
		public ManagementObjectSearcher(string query)
		{
			_query = query;
		}

		/// <summary>
		/// Runs the query against the network interfaces of this machine
		/// </summary>
		public ManagementObjectCollection Get()
		{
			Match m = Regex.Match(_query, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'?([^']*?)'?\s*)?$", RegexOptions.IgnoreCase);
			if(!m.Success)
				throw new ArgumentException("Query not supported: " + _query);

			ArrayList found = new ArrayList();
			foreach(NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
			{
				if(ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
					continue;
				ManagementObject mo = Describe(m.Groups[1].Value, ni);
				if(!m.Groups[2].Success || string.Equals(Convert.ToString(mo[m.Groups[2].Value]), m.Groups[3].Value, StringComparison.OrdinalIgnoreCase))
					found.Add(mo);
			}
			return new ManagementObjectCollection(found);
		}

		/// <summary>
		/// The properties of the interface that the WMI class holds
		/// </summary>
		private static ManagementObject Describe(string wmiClass, NetworkInterface ni)
		{
			bool up = ni.OperationalStatus == OperationalStatus.Up;
			string mac = string.Join(":", Array.ConvertAll(ni.GetPhysicalAddress().GetAddressBytes(), b => b.ToString("X2")));
			Hashtable p = new Hashtable(StringComparer.OrdinalIgnoreCase);
			p["MACAddress"] = mac;
			if(string.Equals(wmiClass, "Win32_NetworkAdapterConfiguration", StringComparison.OrdinalIgnoreCase))
			{
				ArrayList ips = new ArrayList();
				ArrayList masks = new ArrayList();
				foreach(UnicastIPAddressInformation u in ni.GetIPProperties().UnicastAddresses)
				{
					if(u.Address.AddressFamily != AddressFamily.InterNetwork)
						continue;
					ips.Add(u.Address.ToString());
					masks.Add(u.IPv4Mask.ToString());
				}
				// An interface still acquiring an address shows as WMI shows it then.
				if(ips.Count == 0)
				{
					ips.Add("0.0.0.0");
					masks.Add("");
				}
				p["IPEnabled"] = up;
				p["IPAddress"] = (string[])ips.ToArray(typeof(string));
				p["IPSubnet"] = (string[])masks.ToArray(typeof(string));
			}
			else if(string.Equals(wmiClass, "Win32_NetworkAdapter", StringComparison.OrdinalIgnoreCase))
			{
				// 2 is Connected, 7 Media disconnected
				p["NetConnectionStatus"] = up ? 2 : 7;
				p["NetConnectionID"] = ni.Name;
			}
			else
			{
				throw new ArgumentException("Class not supported: " + wmiClass);
			}
			return new ManagementObject(p);
		}

		/// <summary>
		/// Releases the searcher
		/// </summary>
		public void Dispose()
		{
		}
	}

	/// <summary>
	/// The objects a query found
	/// </summary>
	public class ManagementObjectCollection : IEnumerable, IDisposable
	{
		private ArrayList _objects;

		internal ManagementObjectCollection(ArrayList objects)
		{
			_objects = objects;
		}

		/// <summary>
		/// Enumerates the objects
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			return _objects.GetEnumerator();
		}

		/// <summary>
		/// Releases the collection
		/// </summary>
		public void Dispose()
		{
		}
	}

	/// <summary>
	/// One object found by a query
	/// </summary>
	public class ManagementObject : IDisposable
	{
		private Hashtable _properties;

		internal ManagementObject(Hashtable properties)
		{
			_properties = properties;
		}

		/// <summary>
		/// The value of the named property, or null
		/// </summary>
		public object this[string propertyName]
		{
			get { return _properties[propertyName]; }
		}

		/// <summary>
		/// Releases the object
		/// </summary>
		public void Dispose()
		{
		}
	}
}
