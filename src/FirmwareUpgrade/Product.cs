using System;
using System.Xml.Serialization;

namespace FirmwareUpgrade
{
	/// <summary>
    /// Represents a product family
	/// </summary>
	public class Product
	{
		private string _name = "";
		/// <summary>
		/// Arrays start empty rather than null so the loops over them work on a freshly constructed
		/// instance.
		/// </summary>
		private string[] _codes = new string[0];
		private string[] _productNames = new string[0];
		private FirmwareSpec[] _firmware = new FirmwareSpec[0];

        /// <summary>
        /// Default constructor
        /// </summary>
		public Product()
		{
		}

        /// <summary>
        /// Constructs an instance using the specified name and product codes
        /// </summary>
        /// <param name="name">The name of the family - i.e. FRA</param>
        /// <param name="codes">The product codes for directly connected instruments - one for each variant</param>
		public Product(string name, string[] codes)
		{
			_name = name;
			// The array is stored, not copied, so later changes by the caller show here.
			_codes = codes;
		}

        /// <summary>
        /// The name of the product family
        /// </summary>
		[XmlAttribute]
		public string Name 
		{
			get { return _name; }
			set { _name = value; }
		}

        /// <summary>
        /// The product codes
        /// </summary>
		public string[] Codes
		{
			get { return _codes; }
			set { _codes = value; }
		}

        /// <summary>
        /// A list of the actual instrument names to be displayed
        /// </summary>
        public string[] ProductNames
        {
            get { return _productNames; }
            set { _productNames = value; }
        }

        /// <summary>
        /// The list of firmware files in this family
        /// </summary>
		public FirmwareSpec[] Firmware 
		{
			get { return _firmware; }
			set { _firmware = value; }
		}

        /// <summary>
        /// A list of the firmware names
        /// </summary>
        public string[] FirmwareNames
        {
            get
            {
                // Throws if any firmware entry is null, as Firmware can be set to an array holding
                // nulls.
                string[] names = new string[_firmware.Length];
                for (int i=0; i<names.Length; i++) names[i] = _firmware[i].Name;
                return names;
            }
        }

        /// <summary>
        /// Finds the firmware by name
        /// </summary>
        /// <param name="name">The name of the firmmware - as specified in the Index.xml</param>
        /// <returns>The FirmwareSpec instance</returns>
		public FirmwareSpec FindFirmware(string name)
		{
			foreach (FirmwareSpec f in _firmware)
				if (f.Name == name) return f;
			// Throws rather than returning null; the match on name is case-sensitive.
			throw new ApplicationException(string.Format("Product {0} not found.", name));
		}

        /// <summary>
        /// Returns a list of product names - if the array is specified, it will use
        /// this instead - otherwise it uses the product codes.
        /// </summary>
        /// <returns>Array of product name strings</returns>
        public string[] GetProductNames()
        {
            // Cloned so replacing names never changes the stored codes; the result always has as
            // many entries as there are codes.
            string[] names = (string[])_codes.Clone();
            if (_productNames != null)
            {
                // Output the product name instead
                for (int i = 0; i < _codes.Length && i < _productNames.Length; i++)
                    if (_productNames[i] != "")
                        names[i] = _productNames[i];
            }
            return names;
        }

	}
}
