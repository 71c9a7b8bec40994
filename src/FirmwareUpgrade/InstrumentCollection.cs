using System;
using System.Collections;

namespace FirmwareUpgrade
{
	/// <summary>
	/// A list of instruments
	/// </summary>
	public class InstrumentCollection : CollectionBase
	{
		/// <summary>
		/// Adds an instrument
		/// </summary>
		public int Add(Instrument inst)
		{
			return List.Add(inst);
		}

		/// <summary>
		/// The instrument at the index
		/// </summary>
		public Instrument this[int index]
		{
			get { return (Instrument)List[index]; }
		}

		/// <summary>
		/// Indicates if the instrument is in the list
		/// </summary>
		public bool Contains(Instrument inst)
		{
			return List.Contains(inst);
		}

		/// <summary>
		/// Indicates if an instrument with the address is in the list
		/// </summary>
		public bool Contains(string address)
		{
			foreach(Instrument inst in List)
				if(inst.Address == address) return true;
			return false;
		}
	}
}
