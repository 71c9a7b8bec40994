/*
 * Checks the firmware pack loaded from firmware.dll in the program folder, and how a product
 * family names its codes. Product and firmware lookups match names exactly, so lower-case forms of
 * names that exist throw ApplicationException. A file that is not an assembly makes
 * LoadFirmwareAssembly throw, with the path in the message.
 */
using System;
using System.IO;
using Xunit;

namespace FirmwareUpgrade.Tests
{
	/// <summary>
	/// The rules of the firmware pack and its product families
	/// </summary>
	public class FirmwareTests
	{
		[Fact]
		public void UnknownNamesThrow()
		{
			Firmware pack = new Firmware();
			pack.LoadFirmwareAssembly(Path.Combine(Window.ProgramFolder, "firmware.dll"));
			Product fra = pack.FindProduct("FRA");
			Assert.Equal(new[] { "DSP Firmware", "ARM Firmware" }, fra.FirmwareNames);
			Assert.Equal("fra_dsp_010300.bin", fra.FindFirmware("DSP Firmware").File);
			Assert.Contains("fra_dsp_010300.bin", pack.EmbeddedFiles);
			// The embedded image's first line starts with its version, the one the file name
			// carries.
			Assert.StartsWith("01.03.00", new StreamReader(pack.GetFirmwareFile("fra_dsp_010300.bin")).ReadLine());

			Assert.Throws<ApplicationException>(() => pack.FindProduct("fra"));
			Assert.Throws<ApplicationException>(() => fra.FindFirmware("dsp firmware"));
		}

		[Fact]
		public void ProductNamesFallBackToCodes()
		{
			Product p = new Product("FRA", new[] { "A", "B", "C" });
			Assert.Equal(new[] { "A", "B", "C" }, p.GetProductNames());
			// An empty name, or one missing past the array's end, falls back to the code at that
			// index.
			p.ProductNames = new[] { "Named A", "" };
			Assert.Equal(new[] { "Named A", "B", "C" }, p.GetProductNames());
			p.ProductNames = null;
			Assert.Equal(new[] { "A", "B", "C" }, p.GetProductNames());
		}

		[Fact]
		public void PackThatCannotBeLoadedThrows()
		{
			string file = Path.GetTempFileName();
			try
			{
				File.WriteAllText(file, "not an assembly");
				Firmware pack = new Firmware();
				ApplicationException ex = Assert.Throws<ApplicationException>(() => pack.LoadFirmwareAssembly(file));
				Assert.Equal(string.Format("The file '{0}' could not be loaded.", file), ex.Message);
				// After the failed load the pack stays unusable, so its other members throw too.
				Assert.Throws<ApplicationException>(() => pack.EmbeddedFiles);
			}
			finally
			{
				File.Delete(file);
			}
		}
	}
}
