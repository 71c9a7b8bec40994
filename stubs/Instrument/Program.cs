// Stand-in for the vendor's instruments, which are devices and can't be had here. Each instrument
// is given on the command line as one argument:
//   address|product code|discovery model|identity|slot|identifier=version,...
// (slot may be empty). Each answers the discovery query on UDP port 56816 from its own address,
// and the control protocol on port 80 of its address: GET /identity, GET /firmware/{id},
// PUT /firmware/{id}/{file}, with Basic authentication as user "upgrade", password "tortavik".
// After a PUT, taken after a few seconds of flashing, the item's version is the image's first line.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace InstrumentStandIn
{
	/// <summary>
	/// One stand-in instrument
	/// </summary>
	public class StandIn
	{
		private const string AUTHORIZATION = "upgrade:tortavik";
		private const int FLASH_MILLISECONDS = 3000;

		public IPAddress Address;
		public string ProductCode;
		public string DiscoveryAnswer;
		public ConcurrentDictionary<string, string> Versions = new ConcurrentDictionary<string, string>();

		/// <summary>
		/// Reads "address|code|model|identity|slot|id=version,..."
		/// </summary>
		public static StandIn Parse(string argument)
		{
			string[] f = argument.Split('|');
			StandIn s = new StandIn();
			s.Address = IPAddress.Parse(f[0]);
			s.ProductCode = f[1];
			s.DiscoveryAnswer = string.Format("{0}:#{1}", f[2], f[3]) + (f[4] == "" ? "" : ":" + f[4]);
			foreach(string item in f[5].Split(',', StringSplitOptions.RemoveEmptyEntries))
			{
				string[] kv = item.Split('=');
				s.Versions[kv[0]] = kv[1];
			}
			return s;
		}

		/// <summary>
		/// Serves the control protocol until the process ends
		/// </summary>
		public async Task ServeAsync()
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(string.Format("http://{0}:80/", Address));
			listener.Start();
			while(true)
			{
				HttpListenerContext context = await listener.GetContextAsync();
				_ = Task.Run(() => Answer(context));
			}
		}

		private void Answer(HttpListenerContext context)
		{
			HttpListenerRequest request = context.Request;
			HttpListenerResponse response = context.Response;
			string[] path = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
			string answer = "";
			string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(AUTHORIZATION));
			string version;
			try
			{
				if(request.Headers["Authorization"] != expected)
				{
					response.StatusCode = 401;
					response.AddHeader("WWW-Authenticate", "Basic realm=\"instrument\"");
				}
				else if(request.HttpMethod == "GET" && path.Length == 1 && path[0] == "identity")
					answer = ProductCode;
				else if(request.HttpMethod == "GET" && path.Length == 2 && path[0] == "firmware" && Versions.TryGetValue(path[1], out version))
					answer = version;
				else if(request.HttpMethod == "PUT" && path.Length == 3 && path[0] == "firmware" && Versions.ContainsKey(path[1]))
				{
					string image = new StreamReader(request.InputStream).ReadToEnd();
					Thread.Sleep(FLASH_MILLISECONDS);
					Versions[path[1]] = image.Split('\n')[0].Trim();
				}
				else
					response.StatusCode = 404;
				Console.WriteLine("{0} {1} {2} -> {3}", Address, request.HttpMethod, request.Url.AbsolutePath, response.StatusCode);
				byte[] body = Encoding.UTF8.GetBytes(answer);
				response.OutputStream.Write(body, 0, body.Length);
				response.Close();
			}
			catch(Exception ex)
			{
				// The client went away, as an aborted upload does.
				Console.WriteLine("{0} {1} {2}: {3}", Address, request.HttpMethod, request.Url.AbsolutePath, ex.Message);
			}
		}
	}

	public static class Program
	{
		private const int DISCOVERY_PORT = 56816;
		private const string DISCOVERY_QUERY = "??TORTAVIKANALYTICAL??";

		public static void Main(string[] args)
		{
			List<StandIn> instruments = args.Select(StandIn.Parse).ToList();
			foreach(StandIn s in instruments)
				_ = s.ServeAsync();

			// A query to a unicast address is answered by the instrument there only, a broadcast by all.
			HashSet<IPAddress> local = new HashSet<IPAddress>(NetworkInterface.GetAllNetworkInterfaces()
				.SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(u => u.Address));
			Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);
			socket.Bind(new IPEndPoint(IPAddress.Any, DISCOVERY_PORT));
			Console.WriteLine("Stand-in instruments ready");
			byte[] buffer = new byte[1024];
			while(true)
			{
				SocketFlags flags = SocketFlags.None;
				EndPoint from = new IPEndPoint(IPAddress.Any, 0);
				IPPacketInformation info;
				int n = socket.ReceiveMessageFrom(buffer, 0, buffer.Length, ref flags, ref from, out info);
				if(Encoding.ASCII.GetString(buffer, 0, n) != DISCOVERY_QUERY)
					continue;
				foreach(StandIn s in instruments)
				{
					if(!info.Address.Equals(s.Address) && local.Contains(info.Address))
						continue;
					using(Socket reply = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
					{
						reply.Bind(new IPEndPoint(s.Address, 0));
						reply.SendTo(Encoding.ASCII.GetBytes(s.DiscoveryAnswer), from);
					}
				}
			}
		}
	}
}
