using System;
using System.Xml.Serialization;
using System.Reflection;
using System.IO;
using System.Net.Sockets;
using System.Management;

namespace FirmwareUpgrade
{
	/// <summary>
	/// Represents a firmware pack and its index of product families
	/// </summary>
	public class Firmware
	{
		private const string INDEX_FILE = "Index.xml";
		private Assembly _firmwareAssembly = null;
		private Product[] _products = null;
		private string _packVersion = "";

        /// <summary>
        /// Default constructor
        /// </summary>
		public Firmware()
		{
		}

        /// <summary>
        /// Initializes the Firmware using an embedded resource
        /// </summary>
        /// <param name="firmwareDll">Name of the dll</param>
		public void LoadFirmwareAssembly(string firmwareDll)
		{
			try
			{
				// The assembly is set before reading the index because GetFirmwareFile reads from
				// it; on any failure it is reset to null so no half-loaded pack remains.
				_firmwareAssembly = Assembly.LoadFrom(firmwareDll);
				using (Stream s = GetFirmwareFile(INDEX_FILE))
				{
					// The index is deserialized into a separate Firmware instance and only its
					// products and version are copied, so the loaded assembly reference here is kept.
					XmlSerializer xmlser = new XmlSerializer(typeof(Firmware));
					Firmware pack = (Firmware)xmlser.Deserialize(s);
					_products = pack._products;
					_packVersion = pack._packVersion;
				}
			}
			catch (Exception e)
			{
				_firmwareAssembly = null;
				throw new ApplicationException(String.Format("The file '{0}' could not be loaded.", firmwareDll), e);
			}
		}


        /// <summary>
        /// Returns a list of the embedded files
        /// </summary>
		[XmlIgnore]
		public string[] EmbeddedFiles  
		{
			get
			{
				try
				{
					// Fails with an ApplicationException wrapping the null reference if no pack
					// has been loaded.
					return _firmwareAssembly.GetManifestResourceNames();
				} 
				catch (Exception ex)
				{
					throw new ApplicationException("The items in the resource could not be listed.", ex);
				}
			}
		}

        /// <summary>
        /// Retrieve the named file from the firmware dll
        /// </summary>
        /// <param name="name">The name of the embedded resource</param>
        /// <returns>The resource stream</returns>
		public Stream GetFirmwareFile(string name)
		{
			try
			{
				// A missing resource name yields null rather than an exception, so callers get a
				// null stream.
				return _firmwareAssembly.GetManifestResourceStream(name);
			}
			catch (Exception ex)
			{
				throw new ApplicationException(String.Format("The resource '{0}' could not be loaded.", name), ex);
			}
		}


        /// <summary>
        /// Creates some default firmware names for use by the main app
        /// </summary>
        public void CreateDefaults()
        {
            // The leading space and dash let the version be appended directly after other text.
            this._packVersion = " - No Firmware";
            this._products = new Product[2];
            this._products[0] = new Product("FRA",
            new string[] { "1455A Tortavik FRA", "1451A Tortavik FRA", "Tortavik FRA1MHz", "Tortavik FRA300kHz" });
            // ProductNames pairs by index with the codes above; GetProductNames uses entry i in
            // place of code i.
            this._products[0].ProductNames = new string[] { "1455A FRA", "1451A FRA", "ModuLab FRA1MHz", "ModuLab FRA300kHz" };
            this._products[0].Firmware = new FirmwareSpec[2];
            this._products[0].Firmware[0] = new FirmwareSpec("DSP Firmware", "", "1", "No Firmware", 10.0);
            this._products[0].Firmware[1] = new FirmwareSpec("ARM Firmware", "", "0", "No Firmware", 10.0);
            this._products[1] = new Product("Pstat", new string[] { "Tortavik PSTAT1MS" });
            this._products[1].ProductNames = new string[] { "ModuLab PSTAT1MS" };
            this._products[1].Firmware = new FirmwareSpec[2];
            this._products[1].Firmware[0] = new FirmwareSpec("DSP Firmware", "", "", "No Firmware", 10.0);
            this._products[1].Firmware[1] = new FirmwareSpec("ARM Firmware", "", "", "No Firmware", 10.0);
            XmlSerializer xmlser = new XmlSerializer(typeof(Firmware));
            // Writes Index.xml to the current working directory, overwriting any existing file,
            // not into the resource library.
            StreamWriter w = new StreamWriter(INDEX_FILE);
            xmlser.Serialize(w, this);
            w.Close();
        }

        /// <summary>
        /// The firmware pack version
        /// </summary>
		public string PackVersion
		{
			get {return _packVersion;}
			set {_packVersion = value;}
		}

        /// <summary>
        /// The array of product families
        /// </summary>
		public Product[] Products
		{
			get {return _products;}
			set {_products = value;}
		}


        /// <summary>
        /// Find a product family by name
        /// </summary>
        /// <param name="name">The name of the family - such as "FRA"</param>
        /// <returns>The Product instance</returns>
		public Product FindProduct(string name)
		{
			// Throws rather than returning null when no family matches; the comparison is
			// case-sensitive.
			foreach (Product p in _products)
				if (p.Name == name) return p;
			throw new ApplicationException(string.Format("Product {0} not found.", name));
		}
	}
}
