using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FirmwareUpgrade
{
	/// <summary>
	/// An instrument on the network, reached through its HTTP control interface
	/// </summary>
	public class Instrument
	{
		/// <summary>
		/// Thrown when an exchange with the instrument fails. The message is shown in the table.
		/// </summary>
		public class InstrumentException : ApplicationException
		{
			/// <summary>
			/// Constructs an instance with the message to show
			/// </summary>
			public InstrumentException(string message) : base(message)
			{
			}
		}

		/// <summary>
		/// The longest an exchange may take, in seconds, flashing included
		/// </summary>
		private const int EXCHANGE_TIMEOUT = 120;

		private string _address = "";
		private string _user = "";
		private string _password = "";
		private string _status = "";
		private string _productType = "";
		private NameValueCollection _firmwareVersions = new NameValueCollection();
		/// <summary>
		/// The request in progress, so AbortUpgrade can end it. It is null otherwise.
		/// </summary>
		private HttpWebRequest _request = null;
		private bool _aborted = false;

		/// <summary>
		/// The IP address of the instrument
		/// </summary>
		public string Address
		{
			get { return _address; }
			set { _address = value; }
		}

		/// <summary>
		/// The user name for the control interface
		/// </summary>
		public string User
		{
			get { return _user; }
			set { _user = value; }
		}

		/// <summary>
		/// The password for the control interface
		/// </summary>
		public string Password
		{
			get { return _password; }
			set { _password = value; }
		}

		/// <summary>
		/// The result of the last exchange, shown in the table. Empty when it succeeded.
		/// </summary>
		public string Status
		{
			get { return _status; }
			set { _status = value; }
		}

		/// <summary>
		/// The name of the product family, empty until the instrument has been identified
		/// </summary>
		public string ProductType
		{
			get { return _productType; }
		}

		/// <summary>
		/// The present version of each firmware item, keyed by the firmware name
		/// </summary>
		public NameValueCollection FirmwareVersions
		{
			get { return _firmwareVersions; }
		}

		/// <summary>
		/// Reads the product code of the instrument, finds its family and reads the present version
		/// of each of the family's firmware items.
		/// </summary>
		/// <param name="products">The product families of the firmware pack</param>
		public void IdentifyProduct(Product[] products)
		{
			_aborted = false;
			_productType = "";
			_firmwareVersions = new NameValueCollection();
			string code = Exchange("GET", "identity", null);
			foreach(Product p in products)
			{
				if(Array.IndexOf(p.Codes, code) >= 0)
				{
					// An item the instrument lacks keeps an empty version.
					foreach(FirmwareSpec fw in p.Firmware)
						_firmwareVersions[fw.Name] = Exchange("GET", "firmware/" + Uri.EscapeDataString(fw.Identifier), null) ?? "";
					_productType = p.Name;
					return;
				}
			}
			throw new InstrumentException("Unknown product");
		}

		/// <summary>
		/// Sends a firmware file to the instrument, waits until it has been taken, and closes the file
		/// </summary>
		/// <param name="identifier">The identifier of the firmware item in the instrument</param>
		/// <param name="data">The content of the file</param>
		/// <param name="fileName">The name of the file</param>
		public void UploadFirmware(string identifier, Stream data, string fileName)
		{
			_aborted = false;
			string path = string.Format("firmware/{0}/{1}", Uri.EscapeDataString(identifier), Uri.EscapeDataString(fileName));
			using(data)
				if(Exchange("PUT", path, data) == null)
					throw new InstrumentException("Unknown firmware item");
		}

		/// <summary>
		/// Ends the exchange in progress, which then throws an InstrumentException
		/// </summary>
		public void AbortUpgrade()
		{
			_aborted = true;
			HttpWebRequest request = _request;
			if(request != null)
				request.Abort();
		}

		/// <summary>
		/// Makes one request, handling the window's messages while it runs.
		/// </summary>
		/// <returns>The text of the answer, or null if the instrument has no such item</returns>
		private string Exchange(string method, string path, Stream body)
		{
			if(_aborted)
				throw new InstrumentException("Aborted");
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(string.Format("http://{0}/{1}", _address, path));
			request.Method = method;
			request.Proxy = null;
			request.KeepAlive = false;
			request.Headers[HttpRequestHeader.Authorization] = "Basic " +
				Convert.ToBase64String(Encoding.UTF8.GetBytes(_user + ":" + _password));
			_request = request;
			try
			{
				// The request runs on a pool thread, away from the window's synchronization
				// context, while this thread handles the messages; the request is ended when the
				// time runs out.
				Task<string> exchange = Task.Run(() => Send(request, body));
				DateTime end = DateTime.UtcNow.AddSeconds(EXCHANGE_TIMEOUT);
				while(!((IAsyncResult)exchange).AsyncWaitHandle.WaitOne(50))
				{
					Application.DoEvents();
					if(DateTime.UtcNow > end)
						request.Abort();
				}
				return exchange.GetAwaiter().GetResult();
			}
			catch(WebException ex)
			{
				if(_aborted)
					throw new InstrumentException("Aborted");
				HttpWebResponse response = ex.Response as HttpWebResponse;
				if(response == null)
					throw new InstrumentException("No answer");
				using(response)
				{
					if(response.StatusCode == HttpStatusCode.NotFound)
						return null;
					if(response.StatusCode == HttpStatusCode.Unauthorized)
						throw new InstrumentException("Wrong password");
					throw new InstrumentException(string.Format("Error {0}", (int)response.StatusCode));
				}
			}
			finally
			{
				_request = null;
			}
		}

		/// <summary>
		/// Sends the request and its body, and reads the answer
		/// </summary>
		private static string Send(HttpWebRequest request, Stream body)
		{
			if(body != null)
			{
				request.ContentLength = body.Length;
				using(Stream s = request.GetRequestStream())
					body.CopyTo(s);
			}
			using(WebResponse response = request.GetResponse())
			using(StreamReader reader = new StreamReader(response.GetResponseStream()))
				return reader.ReadToEnd().Trim();
		}
	}
}
