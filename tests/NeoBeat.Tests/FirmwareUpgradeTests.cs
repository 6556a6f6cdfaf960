// The firmware upgrade (issue 16, job J7: Nordic DFU from the settings page and from the list
// page) driven through the host as a user would; then its shutdown and retry branches.
using System;
using System.Threading;
using Xunit;
using static NeoBeat.Tests.ListPageJobsTests;

namespace NeoBeat.Tests
{
	[Collection("host")]
	public class FirmwareUpgradeTests
	{
		static readonly Version Latest = new Version(1, 2, 8, 26);

		[Fact]
		public void Old_firmware_is_upgraded_from_the_settings_page_and_the_NeoBeat_shut_down()
		{
			// Its neighbour on the stand has the next address, so only the serial tells them apart after flashing.
			using var phone = new Phone(
				new { mac = "C0:FF:EE:00:16:01", serial = "NBFWUP0001", firmware = "1.2.6.2" },
				new { mac = "C0:FF:EE:00:16:02", serial = "NBFWUP0002", firmware = "1.2.8.26" });
			var (device, neighbour) = (phone.Device("NBFWUP0001"), phone.Device("NBFWUP0002"));
			phone.Allow();
			phone.Host.WaitFor("NBFWUP0002", 30);
			phone.Host.WaitFor("NBFWUP0001");
			Assert.True(HasUpdateBadge(phone.Row("NBFWUP0001")));
			var list = phone.Host.Screen();
			phone.Host.Do("tap SettingsLabel#" + (list.IndexOf("NBFWUP0001") < list.IndexOf("NBFWUP0002") ? 1 : 2));
			phone.Host.WaitFor("\"Update to firmware 1.2.8.26\"", 30);
			phone.Host.Do("tap dfuUpgradeButton");
			phone.Host.WaitFor("Keep the NeoBeat on its stand until the update is done");
			phone.Host.Do("answer OK");

			var screen = phone.Host.WaitFor("Time remaining");
			Assert.Contains("overlay #firmwareUpgrader:", screen);
			Assert.Contains("Progress #progressBar: ", screen);
			// At 1.2.6.2 the NeoBeat is found again after flashing and shut down.
			screen = phone.Host.WaitFor("! alert: Success", 60);
			Assert.Contains("Put the NeoBeat on its stand to turn it on.", screen);
			Assert.Equal((Latest, false, false), (device.Firmware, device.InDfuMode, device.PoweredOn));
			Assert.Equal((true, false), (neighbour.PoweredOn, neighbour.InTestMode));

			phone.Host.Do("answer OK");
			phone.Host.WaitFor("(VisibleNeoBeatPage)");
			phone.Host.Do("device NBFWUP0001 onstand");
			WaitUntil(() => phone.Row("NBFWUP0001") != null, "the NeoBeat was not listed again");
			Assert.False(HasUpdateBadge(phone.Row("NBFWUP0001")));
			Assert.Empty(phone.Host.Errors);
		}

		[Fact]
		public void A_NeoBeat_found_in_DFU_mode_is_shut_down_after_flashing_and_one_newer_than_1_2_6_2_is_not()
		{
			// MACs apart, since the NeoBeat flashed in DFU mode is found again by an address one from its DFU address.
			using var phone = new Phone(
				new { mac = "C0:FF:EE:00:16:10", serial = "NBFWUP0010", firmware = "1.2.7.0", dfu = true },
				new { mac = "C0:FF:EE:00:16:20", serial = "NBFWUP0020", firmware = "1.2.7.0" });
			var (dfu, newer) = (phone.Device("NBFWUP0010"), phone.Device("NBFWUP0020"));
			phone.Allow();
			phone.Host.WaitFor("A NeoBeat waiting for a firmware update was found", 30);
			phone.Host.Do("answer OK");
			var screen = phone.Host.WaitFor("! alert: Success", 60);
			Assert.Contains("Put the NeoBeat on its stand to turn it on.", screen);
			Assert.Equal((Latest, false, false), (dfu.Firmware, dfu.InDfuMode, dfu.PoweredOn));
			Assert.True(newer.PoweredOn);
			phone.Host.Do("answer OK");

			phone.Host.WaitFor("NBFWUP0020", 30);
			phone.Host.Do("tap SettingsLabel#1");
			phone.Host.WaitFor("\"Update to firmware 1.2.8.26\"", 30);
			phone.Host.Do("tap dfuUpgradeButton");
			phone.Host.Do("answer OK");
			screen = phone.Host.WaitFor("! alert: Success", 60);
			Assert.DoesNotContain("Put the NeoBeat on its stand", screen);
			Assert.Equal((Latest, true, false), (newer.Firmware, newer.PoweredOn, newer.InTestMode));
			phone.Host.Do("answer OK");
			WaitUntil(() => phone.Row("NBFWUP0020") != null && !HasUpdateBadge(phone.Row("NBFWUP0020")), "the flashed NeoBeat was not listed again without the badge");

			// The first upgrade is over: put back on the stand, its NeoBeat is listed and left on.
			phone.Host.Do("device NBFWUP0010 onstand");
			WaitUntil(() => phone.Row("NBFWUP0010") != null, "the NeoBeat flashed first was not listed again");
			Thread.Sleep(2000);
			Assert.True(dfu.PoweredOn);
			Assert.Empty(phone.Host.Errors);
		}

		[Fact]
		public void A_broken_upload_is_retried_three_times_then_reported()
		{
			using var phone = new Phone(new { mac = "C0:FF:EE:00:16:30", serial = "NBFWUP0030", firmware = "1.2.5.0", dfu = true, failUploads = 5 });
			var device = phone.Device("NBFWUP0030");
			phone.Allow();
			phone.Host.WaitFor("A NeoBeat waiting for a firmware update was found", 30);
			phone.Host.Do("answer OK");

			var screen = phone.Host.WaitFor("! alert: Error", 60);
			Assert.Contains("DFU DEVICE DISCONNECTED", screen);
			// The first upload and three retries broke off; the NeoBeat waits in DFU mode.
			Assert.Equal((1, true), (device.FailUploads, device.InDfuMode));
			phone.Host.Do("answer OK");

			// Asked again, one broken upload is retried and the update completes.
			phone.Host.WaitFor("A NeoBeat waiting for a firmware update was found", 30);
			phone.Host.Do("answer OK");
			phone.Host.WaitFor("! alert: Success", 60);
			Assert.Equal((0, Latest), (device.FailUploads, device.Firmware));
			Assert.Empty(phone.Host.Errors);
		}

		[Fact]
		public void A_NeoBeat_lost_during_the_upload_is_reported_and_offered_again_when_back()
		{
			using var phone = new Phone(new { mac = "C0:FF:EE:00:16:40", serial = "NBFWUP0040", firmware = "1.2.5.0", dfu = true });
			var device = phone.Device("NBFWUP0040");
			phone.Allow();
			phone.Host.WaitFor("A NeoBeat waiting for a firmware update was found", 30);
			phone.Host.Do("answer OK");
			// Out of range during the upload, it is not found again in DFU mode within the retry's 20 s.
			phone.Host.Do("device NBFWUP0040 gone");
			var screen = phone.Host.WaitFor("! alert: Error", 60);
			Assert.Contains("DFU DEVICE DISCONNECTED", screen);
			phone.Host.Do("answer OK");

			// Back on the stand it is offered again, and updated only when the user says so.
			phone.Host.Do("device NBFWUP0040 onstand");
			phone.Host.WaitFor("A NeoBeat waiting for a firmware update was found", 30);
			Assert.Equal((true, new Version(1, 2, 5, 0)), (device.InDfuMode, device.Firmware));
			phone.Host.Do("answer OK");
			phone.Host.WaitFor("! alert: Success", 60);
			Assert.Equal(Latest, device.Firmware);
			Assert.Empty(phone.Host.Errors);
		}

		[Fact]
		public void A_retry_updates_only_the_first_NeoBeat_found_in_DFU_mode()
		{
			using var phone = new Phone(
				new { mac = "C0:FF:EE:00:16:50", serial = "NBFWUP0050", firmware = "1.2.5.0", dfu = true, failUploads = 1 },
				new { mac = "C0:FF:EE:00:16:60", serial = "NBFWUP0060", firmware = "1.2.5.0", dfu = true, failUploads = 1 });
			var (first, second) = (phone.Device("NBFWUP0050"), phone.Device("NBFWUP0060"));
			phone.Allow();
			phone.Host.WaitFor("A NeoBeat waiting for a firmware update was found", 30);
			phone.Host.Do("answer OK");
			// The upload breaks; the retry hears both NeoBeats in DFU mode at once and takes the first.
			var screen = phone.Host.WaitFor("! alert: Success", 60);
			Assert.DoesNotContain("! alert: Error", screen);
			Assert.Equal((Latest, false), (first.Firmware, first.InDfuMode));
			phone.Host.Do("answer OK");

			// The other one is left alone, and offered next.
			phone.Host.WaitFor("A NeoBeat waiting for a firmware update was found", 30);
			Assert.Equal((new Version(1, 2, 5, 0), true, 1), (second.Firmware, second.InDfuMode, second.FailUploads));
			Assert.Empty(phone.Host.Errors);
		}
	}
}
