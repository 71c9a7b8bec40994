/*
 * These tests drive the upgrade window through Window.Run, which takes a folder and a callback
 * that inspects the window w. They cover startup from the program folder and from an empty folder,
 * adding and clearing addresses, and toggling help.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace FirmwareUpgrade.Tests
{
	/// <summary>
	/// The jobs of the window that need no instrument
	/// </summary>
	public class WindowTests
	{
		[Fact]
		public void StartLoadsThePack()
		{
			Window.Run(Window.ProgramFolder, w =>
			{
				Assert.Empty(w.Boxes);
				Assert.EndsWith(" V2.1", w.Form.Text);
				Assert.Equal(5, w.Table.Columns[0].DisplayIndex);
				string help = w.Get<RichTextBox>("rtfInstructions").Text;
				Assert.Contains("1455A FRA", help);
				Assert.Contains("ModuLab PSTAT1MS", help);
			});
		}

		[Fact]
		public void StartWithoutPackUsesTheDefaults()
		{
			// A fresh, uniquely named temporary folder holds no pack, and the finally block
			// deletes it even when an assertion fails.
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(folder);
			try
			{
				Window.Run(folder, w =>
				{
					Assert.Contains("could not be loaded", Assert.Single(w.Boxes));
					Assert.EndsWith(" - No Firmware", w.Form.Text);
					// Index.xml is expected to exist in the empty folder by the time the callback
					// runs, so the window must have written it.
					Assert.Contains("<Product Name=\"Pstat\">", File.ReadAllText(Path.Combine(folder, "Index.xml")));
					Assert.Contains("ModuLab FRA300kHz", w.Get<RichTextBox>("rtfInstructions").Text);
					Assert.False(w.Get<Button>("cmdUpgrade").Enabled);
				});
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void AddInstrumentKeepsOneRowAnAddress()
		{
			Window.Run(Window.ProgramFolder, w =>
			{
				w.Add("ModuLab slot 3 : 169.254.254.12");
				w.Add("10.77.0.10");
				w.Get<ComboBox>("cboIpAddress").Text = "10.77.0.11";
				typeof(Control).GetMethod("OnKeyPress", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
					.Invoke(w.Get<ComboBox>("cboIpAddress"), new object[] { new KeyPressEventArgs('\r') });
				w.Add("10.77.0.10");
				Assert.Equal(new[] { "169.254.254.12", "10.77.0.10", "10.77.0.11" }, w.Rows.Select(r => r[1]));
				Assert.Empty(w.Boxes);
				Assert.True(w.Get<Button>("cmdCheck").Enabled);

				// The prompt text is rejected with one message and the three rows stay unchanged.
				w.Add("Select from list or enter other address");
				Assert.StartsWith("Please enter a valid IP address", Assert.Single(w.Boxes));
				Assert.Equal(3, w.Rows.Length);
			});
		}

		[Fact]
		public void ClearListEmptiesTheTable()
		{
			Window.Run(Window.ProgramFolder, w =>
			{
				w.Add("10.77.0.10");
				w.Click("cmdClear");
				Assert.Empty(w.Rows);
				Assert.False(w.Get<Button>("cmdCheck").Enabled);
				w.Add("10.77.0.10");
				Assert.Single(w.Rows);
			});
		}

		[Fact]
		public void HelpHidesAndShows()
		{
			Window.Run(Window.ProgramFolder, w =>
			{
				int width = w.Form.Width;
				w.Click("cmdHelp");
				Assert.Equal("Show help", w.Get<Button>("cmdHelp").Text);
				// Hiding help narrows the form by exactly 304 and collapses the instructions box
				// to width 0, and the second click restores the original width.
				Assert.Equal(width - 304, w.Form.Width);
				Assert.Equal(0, w.Get<RichTextBox>("rtfInstructions").Width);
				w.Click("cmdHelp");
				Assert.Equal("Hide help", w.Get<Button>("cmdHelp").Text);
				Assert.Equal(width, w.Form.Width);
			});
		}
	}
}
