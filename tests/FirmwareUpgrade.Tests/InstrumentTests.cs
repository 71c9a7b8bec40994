/*
 * Drives MainForm through Window against two lab instruments at fixed addresses, and a third
 * address where nothing answers. Most tests first set an instrument's DSP version by upload, so
 * whether an upgrade is due is known; these uploads change the instruments for later tests. Rows
 * are read by column: 1 address, 2 product, 3 firmware name, 4 present version, 5 pack version, 6
 * status. Some tests re-read versions after the window closes, to show what was flashed.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace FirmwareUpgrade.Tests
{
	/// <summary>
	/// Check versions, Upgrade, Abort and closing, against the stand-in instruments of the lab
	/// </summary>
	public class InstrumentTests
	{
		private const string FRA = "10.77.0.10";
		private const string PSTAT = "10.77.0.11";

		private static string[] Columns(Window w, int column)
		{
			return w.Rows.Select(r => r[column]).ToArray();
		}

		/// <summary>
		/// Sets the DSP firmware of both stand-ins older than the pack's
		/// </summary>
		private static void MakeUpgradesDue()
		{
			// Both are below the pack's versions (01.03.00 and 01.01.00), so a check ticks both
			// DSP rows.
			Window.SetVersion(FRA, "1", "01.02.00");
			Window.SetVersion(PSTAT, "1", "01.00.00");
		}

		private static void AddBothAndCheck(Window w)
		{
			w.Add(FRA);
			w.Add(PSTAT);
			w.Click("cmdCheck");
		}

		[Fact]
		public void CheckVersionsReadsBothInstruments()
		{
			Window.SetVersion(FRA, "1", "01.02.00");
			Window.RunInLab(w =>
			{
				AddBothAndCheck(w);
				// Only an instrument's first row shows its address and product; its other rows
				// leave them empty.
				Assert.Equal(new[] { FRA, "", PSTAT, "" }, Columns(w, 1));
				Assert.Equal(new[] { "FRA", "", "Pstat", "" }, Columns(w, 2));
				Assert.Equal(new[] { "DSP Firmware", "ARM Firmware", "DSP Firmware", "ARM Firmware" }, Columns(w, 3));
				// Pstat's present versions are not compared, as this test sets none of them.
				Assert.Equal(new[] { "01.02.00", "02.01.00" }, Columns(w, 4).Take(2));
				Assert.Equal(new[] { "01.03.00", "02.01.00", "01.01.00", "02.01.00" }, Columns(w, 5));
				ListViewItem[] items = w.Table.Items.Cast<ListViewItem>().ToArray();
				// The DSP row, older than the pack, is ticked; the ARM row, equal to the pack's
				// 02.01.00, is unticked and light green.
				Assert.True(items[0].Checked);
				Assert.False(items[1].Checked);
				Assert.Equal(Color.LightGreen, items[1].BackColor);
				Assert.True(w.Get<Button>("cmdUpgrade").Enabled);
			});
		}

		[Fact]
		public void TickingRowsEnablesUpgrade()
		{
			Window.SetVersion(FRA, "1", "01.02.00");
			Window.RunInLab(w =>
			{
				w.Add(FRA);
				w.Click("cmdCheck");
				Button upgrade = w.Get<Button>("cmdUpgrade");
				// Unticking the only due row disables Upgrade, and ticking another row enables it
				// again.
				w.Table.Items[0].Checked = false;
				Assert.False(upgrade.Enabled);
				w.Table.Items[1].Checked = true;
				Assert.True(upgrade.Enabled);
			});
		}

		[Fact]
		public void CheckVersionsShowsFailuresInStatus()
		{
			Window.RunInLab(w =>
			{
				w.Get<TextBox>("txtPassword").Text = "wrong";
				w.Add(FRA);
				w.Add("10.77.0.12");
				w.Click("cmdCheck");
				Assert.Equal(new[] { "Wrong password", "No answer" }, Columns(w, 6));
				foreach(ListViewItem item in w.Table.Items)
				{
					Assert.Equal(Color.Orange, item.BackColor);
					Assert.False(item.Checked);
				}
			});
		}

		[Fact]
		public void RowsOfAnInstrumentStayTogether()
		{
			Window.RunInLab(w =>
			{
				AddBothAndCheck(w);
				// A failed check leaves each instrument one row; a later good check puts its
				// firmware rows back beneath it.
				w.Get<TextBox>("txtPassword").Text = "wrong";
				w.Click("cmdCheck");
				Assert.Equal(new[] { FRA, PSTAT }, Columns(w, 1));
				w.Get<TextBox>("txtPassword").Text = "tortavik";
				w.Click("cmdCheck");
				Assert.Equal(new[] { FRA, "", PSTAT, "" }, Columns(w, 1));
				Assert.Equal(new[] { "DSP Firmware", "ARM Firmware", "DSP Firmware", "ARM Firmware" }, Columns(w, 3));
			});
		}

		[Fact]
		public void UpgradeSendsTheTickedItems()
		{
			MakeUpgradesDue();
			Window.RunInLab(w =>
			{
				AddBothAndCheck(w);
				w.Click("cmdUpgrade");
				// The confirm box is answered OK; Done shows only on each instrument's first row.
				Assert.StartsWith("This operation will overwrite", w.Boxes[0]);
				Assert.Equal(new[] { "Done", "", "Done", "" }, Columns(w, 6));
				Assert.Equal("Do not reboot!", w.Get<Label>("labRebootInfo").Text);
				// Once the uploads have run, a second box reports the end; a recheck then shows
				// present versions equal to the pack's.
				w.WaitFor(() => w.Boxes.Count == 2, 40);
				Assert.StartsWith("The firmware upgrade has finished.", w.Boxes[1]);
				w.Click("cmdCheck");
				Assert.Equal(Columns(w, 5), Columns(w, 4));
			});
		}

		[Fact]
		public void UpgradeCanceledAtTheConfirmBox()
		{
			Window.SetVersion(FRA, "1", "01.02.00");
			Window.RunInLab(w =>
			{
				w.Add(FRA);
				w.Click("cmdCheck");
				w.Answer = DialogResult.Cancel;
				w.Click("cmdUpgrade");
				Assert.StartsWith("This operation will overwrite", Assert.Single(w.Boxes));
				Assert.Equal("Firmware upgrade canceled.", w.Get<StatusBar>("staUpgradeStatus").Panels[0].Text);
				Assert.Equal(new[] { "", "" }, Columns(w, 6));
				Assert.False(w.Get<Label>("labRebootInfo").Visible);
			});
			// Cancelling at the confirm box sent nothing, so the version is unchanged.
			Assert.Equal("01.02.00", Window.Identify(FRA).FirmwareVersions["DSP Firmware"]);
		}

		[Fact]
		public void AbortEndsTheUploadInProgress()
		{
			MakeUpgradesDue();
			Window.RunInLab(w =>
			{
				AddBothAndCheck(w);
				// Tick runs while the upgrade handles messages, so Abort is clicked once FRA's
				// first row reads Upgrading; Pstat's rows stay blank and its DSP keeps 01.00.00.
				w.Tick = () =>
				{
					if(w.Rows[0][6] == "Upgrading")
						w.Click("cmdAbort");
				};
				w.Click("cmdUpgrade");
				Assert.Equal(new[] { "Aborted", "", "", "" }, Columns(w, 6));
			});
			Assert.Equal("01.00.00", Window.Identify(PSTAT).FirmwareVersions["DSP Firmware"]);
		}

		[Fact]
		public void ClosingDuringAnUpgradeAsksFirst()
		{
			MakeUpgradesDue();
			Window.RunInLab(w =>
			{
				AddBothAndCheck(w);
				int closes = 0;
				w.Tick = () =>
				{
					if(closes < 2 && w.Rows[0][6] == "Upgrading")
					{
						// No keeps the window open, Yes closes it and ends the upload.
						w.Answer = closes++ == 0 ? DialogResult.No : DialogResult.Yes;
						w.Form.Close();
					}
				};
				w.Click("cmdUpgrade");
				// The confirm box, then the same in-progress box for each of the two closes.
				Assert.Equal(3, w.Boxes.Count);
				Assert.StartsWith("There is an upgrade in progress.", w.Boxes[1]);
				Assert.Equal(w.Boxes[1], w.Boxes[2]);
				Assert.True(w.Form.IsDisposed);
			});
			Assert.Equal("01.00.00", Window.Identify(PSTAT).FirmwareVersions["DSP Firmware"]);
		}

		[Fact]
		public void VersionsGiveTheColourAndTickOfARow()
		{
			// Needs no lab: the table is filled by hand and the private TableCheckVersionNumbers
			// is called through reflection.
			Window.Run(Window.ProgramFolder, w =>
			{
				w.Table.CheckBoxes = true;
				string[][] rows = {
					new[] { "", FRA, "FRA", "DSP Firmware", "01.03.00", "01.03.00", "" },
					new[] { "", "", "", "ARM Firmware", "02.00.00", "02.01.00", "" },
					new[] { "", PSTAT, "Pstat", "DSP Firmware", "01.10.00", "01.09.05", "" },
					new[] { "", "", "", "ARM Firmware", "", "02.01.00", "" },
					new[] { "", "10.77.0.12", "", "", "", "", "No answer" } };
				foreach(string[] row in rows)
					w.Table.Items.Add(new ListViewItem(row));
				typeof(MainForm).GetMethod("TableCheckVersionNumbers", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
					.Invoke(w.Form, null);
				ListViewItem[] items = w.Table.Items.Cast<ListViewItem>().ToArray();
				// Row by row: FRA DSP equals the pack, light green and unticked; FRA ARM is older,
				// default colour and ticked; Pstat DSP is newer, orange and unticked; Pstat ARM
				// has no present version, orange and ticked; the unanswered row is orange and
				// unticked.
				Assert.Equal(new[] { Color.LightGreen, SystemColors.Window, Color.Orange, Color.Orange, Color.Orange }, items.Select(i => i.BackColor));
				Assert.Equal(new[] { false, true, false, true, false }, items.Select(i => i.Checked));
			});
		}
	}
}
