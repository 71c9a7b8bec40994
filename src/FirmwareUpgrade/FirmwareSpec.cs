using System;

namespace FirmwareUpgrade
{
	/// <summary>
	/// Describes one firmware item of a product family
	/// </summary>
	public class FirmwareSpec
	{
		private string _name = "";
		private string _file = "";
		private string _identifier = "";
		private string _version = "";
		private double _upgradeTime = 0;

		/// <summary>
		/// Default constructor
		/// </summary>
		public FirmwareSpec()
		{
		}

		/// <summary>
		/// Constructs an instance with all its values
		/// </summary>
		/// <param name="name">The name shown in the table - i.e. DSP Firmware</param>
		/// <param name="file">The name of the file embedded in the firmware pack</param>
		/// <param name="identifier">The identifier of the firmware item in the instrument</param>
		/// <param name="version">The version of the file in the pack</param>
		/// <param name="upgradeTime">The expected upgrade time in seconds</param>
		public FirmwareSpec(string name, string file, string identifier, string version, double upgradeTime)
		{
			_name = name;
			_file = file;
			_identifier = identifier;
			_version = version;
			_upgradeTime = upgradeTime;
		}

		/// <summary>
		/// The name of the firmware
		/// </summary>
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		/// <summary>
		/// The name of the file embedded in the firmware pack
		/// </summary>
		public string File
		{
			get { return _file; }
			set { _file = value; }
		}

		/// <summary>
		/// The identifier of the firmware item in the instrument
		/// </summary>
		public string Identifier
		{
			get { return _identifier; }
			set { _identifier = value; }
		}

		/// <summary>
		/// The version of the file in the pack
		/// </summary>
		public string Version
		{
			get { return _version; }
			set { _version = value; }
		}

		/// <summary>
		/// The expected upgrade time in seconds
		/// </summary>
		public double UpgradeTime
		{
			get { return _upgradeTime; }
			set { _upgradeTime = value; }
		}
	}
}
