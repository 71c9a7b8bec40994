/*
 * Checks that a search from the window lists both lab instruments, that FindInstrument answers
 * only for an address where an instrument replies, and that NetworkConfig derives its broadcast
 * and subnet membership from address and mask; the first two tests require the lab, the last runs
 * anywhere.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace FirmwareUpgrade.Tests
{
	/// <summary>
	/// Search and the local network list, in the lab
	/// </summary>
	public class SearchTests
	{
		[Fact]
		public void SearchListsTheStandIns()
		{
			Window.RunInLab(w =>
			{
				// The lab has three networks, so each stand-in answers several times; the later
				// stand-in, 10.77.0.11, answers first.
				Assert.Equal(3, InstrumentFinder.GetLocalNetworks().Length);
				w.Click("cmdSearch");
				Assert.Empty(w.Boxes);
				Assert.Equal(new[] { "10.77.0.10", "10.77.0.11" }, w.Rows.Select(r => r[1]));
				Assert.Equal("Search complete. 2 Instruments found", w.Get<StatusBar>("staUpgradeStatus").Panels[0].Text);
				w.Click("cmdCheck");
				Assert.Equal(new[] { "FRA", "", "Pstat", "" }, w.Rows.Select(r => r[2]));
			});
		}

		[Fact]
		public void FindInstrumentAnswersForAStandInOnly()
		{
			Window.AssertInLab();
			InstrumentFinder finder = new InstrumentFinder();
			Assert.Equal("ModuLab FRA\t10.77.0.10\t100455 0", finder.FindInstrument("10.77.0.10").ToString());
			Assert.Equal("ModuLab XM\t10.77.0.11\t100211 3", finder.FindInstrument("10.77.0.11").ToString());
			// The address lies on a lab subnet but nothing answers there, so null comes back
			// rather than a row.
			Assert.Null(finder.FindInstrument("10.77.0.12"));
			Assert.True(finder.IsOnLocalSubnet("10.77.0.12"));
			Assert.False(finder.IsOnLocalSubnet("192.0.2.1"));
		}

		[Fact]
		public void NetworkConfigBroadcastAndContains()
		{
			NetworkConfig n = new NetworkConfig();
			n.Address = IPAddress.Parse("10.77.0.10");
			n.SubnetMask = IPAddress.Parse("255.255.254.0");
			Assert.Equal(IPAddress.Parse("10.77.1.255"), n.Broadcast);
			Assert.True(n.ContainsAddress(IPAddress.Parse("10.77.1.7")));
			Assert.False(n.ContainsAddress(IPAddress.Parse("10.77.2.7")));

			// A network still acquiring an address contains none.
			n.Address = IPAddress.None;
			n.SubnetMask = IPAddress.None;
			Assert.False(n.ContainsAddress(IPAddress.Parse("255.255.255.255")));
		}
	}
}
