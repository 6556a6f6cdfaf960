// The NeoBeat list page (issue 11, jobs J3-J6) driven through the host as a user would, against
// simulated NeoBeats written here; then the branches the list rests on. Switching sections (J3)
// is HostTests' test.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using NeoBeat.DFU;
using NeoBeat.VisibleNeoBeat;
using NeoBeatSimulator;
using Newtonsoft.Json;
using StandIn.Host;
using Xunit;

namespace NeoBeat.Tests
{
	[Collection("host")]
	public class ListPageJobsTests
	{
		/// <summary>A phone with the app started on these device files; the permissions are not answered yet, so stored state may be set first.</summary>
		internal sealed class Phone : IDisposable
		{
			public readonly string Root = Directory.CreateTempSubdirectory("neobeat-list").FullName;
			public HostSession Host;

			public Phone(params object[] devices)
			{
				var folder = Directory.CreateDirectory(Path.Combine(Root, "devices")).FullName;
				foreach (var part in new[] { "a", "e", "p", "t" }) File.WriteAllBytes(Path.Combine(folder, "ep." + part), new byte[20]);
				for (var i = 0; i < devices.Length; i++) File.WriteAllText(Path.Combine(folder, i + ".json"), JsonConvert.SerializeObject(devices[i]));
				Host = HostSession.Start(folder, Path.Combine(Root, "data"));
			}

			public SimulatedNeoBeat Device(string serial) => Simulator.Find(serial);

			/// <summary>Answers the location and storage permission prompts as a new phone asks them.</summary>
			public void Allow()
			{
				Host.Do("answer Allow");
				Host.Do("answer Allow");
			}

			/// <summary>The list row that shows the serial, or null.</summary>
			public string Row(string serial) => Host.Screen().Split('\n').FirstOrDefault(l => l.TrimStart().StartsWith("row ") && l.Contains("\"" + serial + "\""));

			public void Dispose()
			{
				Host?.Dispose();
				try { Directory.Delete(Root, true); } catch (IOException) { }
			}
		}

		internal static object Episode(uint timestamp, string status) => new { timestamp, status, length = 10, patientTime = 8, acceleration = "ep.a", ecg = "ep.e", parametrized = "ep.p", @event = "ep.t" };

		/// <summary>The update badge is the one on the settings cog, after it in the row.</summary>
		internal static bool HasUpdateBadge(string row) => row.Substring(row.IndexOf("#SettingsLabel", StringComparison.Ordinal)).Contains("#badgeCountLabel");

		internal static void WaitUntil(Func<bool> condition, string what, double seconds = 20)
		{
			var end = DateTime.UtcNow.AddSeconds(seconds);
			while (!condition())
			{
				if (DateTime.UtcNow > end) throw new TimeoutException(what);
				Thread.Sleep(100);
			}
		}

		[Fact]
		public void NeoBeats_on_the_stand_are_listed_and_follow_the_stand()
		{
			using var phone = new Phone(
				new { mac = "C0:FF:EE:00:11:01", serial = "NBLIST0001", firmware = "1.2.8.26", rssi = -55, episodes = new[] { Episode(1700000000, "NeverTransferred"), Episode(1700000600, "NeverTransferred"), Episode(1700001200, "Transferred") } },
				new { mac = "C0:FF:EE:00:11:02", serial = "NBLIST0002", firmware = "1.2.8.26", rssi = -85 },
				new { mac = "C0:FF:EE:00:11:03", serial = "NBLIST0003", firmware = "1.2.8.26", onStand = false });
			App.Settings.SetAlias("NBLIST0002", "Cot 4");
			phone.Allow();
			phone.Host.WaitFor("NBLIST0002", 30);
			phone.Host.WaitFor("NBLIST0001");

			var first = phone.Row("NBLIST0001");
			Assert.Contains("\"2\" #badgeCountLabel", first);
			Assert.Contains("Signal #SignalStrengthIndicator#", first);
			Assert.Contains(": -55 dBm", first);
			Assert.DoesNotContain("AliasLabel", first);
			var second = phone.Row("NBLIST0002");
			Assert.Contains("\"Cot 4\" #AliasLabel", second);
			Assert.Contains(": -85 dBm", second);
			Assert.DoesNotContain("badgeCountLabel", second);
			// In clinical mode (off the stand) a NeoBeat is not listed.
			Assert.Null(phone.Row("NBLIST0003"));

			phone.Host.Do("device NBLIST0001 offstand");
			WaitUntil(() => phone.Row("NBLIST0001") == null, "taken off the stand, the NeoBeat stayed listed");
			phone.Host.Do("device NBLIST0002 gone");
			phone.Host.WaitFor("No NeoBeats found");
			phone.Host.Do("device NBLIST0003 onstand");
			phone.Host.WaitFor("NBLIST0003");
			Assert.DoesNotContain("No NeoBeats found", phone.Host.Screen());

			// An alias set meanwhile shows once a pull has rescanned.
			App.Settings.SetAlias("NBLIST0003", "Cot 9");
			Thread.Sleep(1500);
			Assert.DoesNotContain("Cot 9", phone.Host.Screen());
			phone.Host.Do("pull");
			phone.Host.WaitFor("\"Cot 9\"");
			Assert.Empty(phone.Host.Errors);
		}

		[Fact]
		public void An_older_firmware_shows_the_update_badge_and_one_not_advertised_is_read_once()
		{
			using var phone = new Phone(
				new { mac = "C0:FF:EE:00:11:11", serial = "NBLIST0011", firmware = "1.2.6.2" },
				new { mac = "C0:FF:EE:00:11:12", serial = "NBLIST0012", firmware = "1.2.5.0", advertiseFirmware = false },
				new { mac = "C0:FF:EE:00:11:13", serial = "NBLIST0013", firmware = "1.2.8.26", advertiseFirmware = false });
			phone.Allow();
			phone.Host.WaitFor("NBLIST0011", 30);
			Assert.True(HasUpdateBadge(phone.Row("NBLIST0011")));

			// The firmware not advertised is read over a connection, and the link is closed after.
			WaitUntil(() => FirmwareCheckedManager.DidCheck("NBLIST0012") && FirmwareCheckedManager.DidCheck("NBLIST0013"), "the firmware was not read");
			WaitUntil(() => HasUpdateBadge(phone.Row("NBLIST0012")), "no update badge for the firmware read");
			Assert.False(HasUpdateBadge(phone.Row("NBLIST0013")));
			Assert.True(FirmwareCheckedManager.HasOldFirmware("NBLIST0012"));
			WaitUntil(() => !phone.Device("NBLIST0012").IsConnected && !phone.Device("NBLIST0013").IsConnected, "the NeoBeats stayed connected");

			// A rescan takes the result remembered, without connecting again.
			phone.Host.Do("pull");
			WaitUntil(() => phone.Row("NBLIST0012") != null && HasUpdateBadge(phone.Row("NBLIST0012")), "the remembered result was not shown");
			Assert.False(phone.Device("NBLIST0012").IsConnected);
			Assert.Empty(phone.Host.Errors);
		}

		[Fact]
		public void A_NeoBeat_bonded_over_a_day_ago_gets_the_phone_time_and_a_new_bond_time()
		{
			using var phone = new Phone(
				new { mac = "C0:FF:EE:00:11:21", serial = "NBLIST0021", firmware = "1.2.8.26" },
				new { mac = "C0:FF:EE:00:11:22", serial = "NBLIST0022", firmware = "1.2.8.26" });
			var started = DateTime.Now;
			App.Settings.MarkNeoBeatAsHasBonded("NBLIST0021", started.AddHours(-25).Ticks);
			App.Settings.MarkNeoBeatAsHasBonded("NBLIST0022", started.AddHours(-23).Ticks);
			var (old, recent) = (phone.Device("NBLIST0021"), phone.Device("NBLIST0022"));
			old.Clock = recent.Clock = DateTime.UtcNow.AddDays(-40);
			phone.Allow();
			phone.Host.WaitFor("NBLIST0022", 30);

			WaitUntil(() => Math.Abs((old.Clock - DateTime.UtcNow).TotalSeconds) < 5, "the clock was not set");
			WaitUntil(() => App.Settings.BondedNeoBeats["NBLIST0021"] >= started.Ticks, "the bond time was not renewed");
			WaitUntil(() => !old.IsConnected, "the NeoBeat stayed connected");
			// Bonded under 24 hours ago: left alone.
			Assert.True(recent.Clock < DateTime.UtcNow.AddDays(-39));
			Assert.Equal(started.AddHours(-23).Ticks, App.Settings.BondedNeoBeats["NBLIST0022"]);
			Assert.NotNull(phone.Row("NBLIST0021"));
			Assert.Empty(phone.Host.Errors);
		}

		[Fact]
		public void A_NeoBeat_shut_down_from_its_settings_is_not_listed_for_10_seconds()
		{
			using var phone = new Phone(new { mac = "C0:FF:EE:00:11:31", serial = "NBLIST0031", firmware = "1.2.8.26" });
			phone.Allow();
			phone.Host.WaitFor("NBLIST0031", 30);
			// The settings page sets the NeoBeat's clock after reading it all.
			phone.Device("NBLIST0031").Clock = DateTime.UtcNow.AddDays(-3);
			phone.Host.Do("tap SettingsLabel#1");
			WaitUntil(() => phone.Device("NBLIST0031").Clock > DateTime.UtcNow.AddDays(-1), "the settings page did not load");
			phone.Host.Do("tap Shut down");
			phone.Host.Do("answer OK");
			// The settings page goes back to the list once the NeoBeat has answered.
			WaitUntil(() => VisibleNeoBeatViewModel.ShutdownNeoBeats.ContainsKey("NBLIST0031"), "the shutdown was not recorded");
			var shutDown = VisibleNeoBeatViewModel.ShutdownNeoBeats["NBLIST0031"];
			phone.Host.WaitFor("(VisibleNeoBeatPage)");
			Assert.False(phone.Device("NBLIST0031").PoweredOn);

			// Put back on the stand at once, it advertises but is not listed within the 10 s.
			phone.Host.Do("device NBLIST0031 onstand");
			Thread.Sleep(2000);
			Assert.True(phone.Device("NBLIST0031").IsAdvertising);
			Assert.Null(phone.Row("NBLIST0031"));

			// Lifted and put back after them, it is listed again.
			phone.Host.Do("device NBLIST0031 offstand");
			Thread.Sleep(Math.Max(0, (int)(shutDown.AddSeconds(10.5) - DateTime.Now).TotalMilliseconds));
			phone.Host.Do("device NBLIST0031 onstand");
			phone.Host.WaitFor("NBLIST0031");
			Assert.False(VisibleNeoBeatViewModel.ShutdownNeoBeats.ContainsKey("NBLIST0031"));
		}

		[Fact]
		public void A_NeoBeat_in_DFU_mode_is_listed_off_the_stand_kept_when_it_goes_quiet_and_asked_again_after_a_failed_connect()
		{
			using var phone = new Phone(new { mac = "C0:FF:EE:00:11:40", serial = "NBLIST0041", firmware = "1.2.5.0", dfu = true, onStand = false });
			phone.Allow();
			var screen = phone.Host.WaitFor("A NeoBeat waiting for a firmware update was found", 30);
			Assert.Contains("#NeoInDfuModeSymbol#1", screen);
			phone.Host.Do("answer Cancel");

			phone.Host.Do("device NBLIST0041 gone");
			Thread.Sleep(7000);
			Assert.Contains("#NeoInDfuModeSymbol#1", phone.Host.Screen());

			// Its row asks again when tapped.
			phone.Host.Do("tap row 1");
			phone.Host.WaitFor("! alert: Firmware update needed");
			phone.Host.Do("answer Cancel");
			Assert.Contains("#NeoInDfuModeSymbol#1", phone.Host.Screen());

			// Updated while out of range, the connect fails; back in range, it is found and asked again.
			phone.Host.Do("tap row 1");
			phone.Host.WaitFor("! alert: Firmware update needed");
			phone.Host.Do("answer OK");
			phone.Host.WaitFor("Could not connect to the NeoBeat.", 40);
			phone.Host.Do("answer OK");
			phone.Host.Do("device NBLIST0041 offstand");
			phone.Host.WaitFor("A NeoBeat waiting for a firmware update was found", 30);
			Assert.Empty(phone.Host.Errors);
		}

		[Fact]
		public void A_failed_connect_drops_the_bond_and_scanning_goes_on()
		{
			using var phone = new Phone(new { mac = "C0:FF:EE:00:11:51", serial = "NBLIST0051", firmware = "1.2.8.26" });
			App.Settings.MarkNeoBeatAsHasBonded("NBLIST0051", DateTime.Now.AddHours(-1).Ticks);
			phone.Allow();
			phone.Host.WaitFor("NBLIST0051", 30);

			// Out of range, its row stays a few seconds; the cog is tapped then.
			phone.Host.Do("device NBLIST0051 gone");
			phone.Host.Do("tap SettingsLabel#1");
			WaitUntil(() => !App.Settings.HasNeoBeatBeenBonded("NBLIST0051"), "the bond was kept");
			WaitUntil(() => !phone.Host.Screen().Contains("Connecting"), "the connecting overlay stayed");
			Assert.Contains("(VisibleNeoBeatPage)", phone.Host.Screen());

			WaitUntil(() => phone.Row("NBLIST0051") == null, "the NeoBeat gone stayed listed");
			phone.Host.Do("device NBLIST0051 onstand");
			phone.Host.WaitFor("NBLIST0051");
		}
	}
}
