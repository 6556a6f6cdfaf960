// The NeoBeat settings page and the factory test page (issue 12, jobs J11-J26), driven through the
// host as a user would, against a simulated NeoBeat written here; then the rules the rows rest on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NeoBeat.VisibleNeoBeat.ConfigRow;
using NeoBeat.VisibleNeoBeat.NeoBeatConfig;
using NeoBeat.VisibleNeoBeat.NeoBeatConfig.ConfigRow;
using NeoBeat.VisibleNeoBeat.NeoBeatConfig.ViewModel;
using NeoBeatSimulator;
using Newtonsoft.Json;
using StandIn.Host;
using Xunit;
using Zalrevel.NeoBeat.Commands;
using Zalrevel.NeoBeat.Forms.BLE;

namespace NeoBeat.Tests
{
	[Collection("host")]
	public class ConfigPageJobsTests
	{
		/// <summary>A started app on the settings page of one simulated NeoBeat, in its own temp folder.</summary>
		sealed class Session : IDisposable
		{
			public string Root;
			public HostSession Host;
			public SimulatedNeoBeat Device;

			public void Dispose()
			{
				NeoBeat.App.IsInAdvancedMode = false;
				Host?.Dispose();
				try { Directory.Delete(Root, true); } catch (IOException) { }
			}
		}

		static Dictionary<string, object> DeviceFile(string serial) => new Dictionary<string, object>
		{
			["mac"] = "C0:FF:EE:00:12:" + serial.Substring(serial.Length - 2),
			["serial"] = serial,
			["firmware"] = "1.2.8.26",
			["onStand"] = true,
			["settings"] = new Dictionary<string, object>
			{
				["LiveStreamingEnabled"] = true, ["ResearchStorageModeEnabled"] = false, ["ECGWaveformStorageRate"] = true,
				["MinimumKeepEpisodeFileTime"] = 31, ["InactivityTimeBeforeEndOfEpisodeAnyPatient"] = 301,
				["InactivityTimeBeforeEndOfEpisodeFirstPatient"] = 601, ["HeartRateDisplayUpdateInterval"] = 3,
				["HeartRateAverageBufferLength"] = 9, ["ECGAmplitudeSensitivity"] = 1.5, ["ECGAccelerationSensitivity"] = 0.25,
				["DeepSleepLightTreshold"] = 21, ["DeepSleepWakeLightTreshold"] = 51, ["LowBatteryVoltageTreshold"] = 3501,
				["CriticalBatteryVoltageTreshold"] = 3301, ["MaxLEDIntensityLevel"] = 81, ["MotionActivateTreshold"] = 101,
				["GTIN"] = "07071234567890",
			},
			["lifetime"] = new { accumulatedClinicalRunTime = 3700, accumulatedTimeOnPatient = 90, numberOfInacivityTimeouts = 7, numberOfExitsDueToChargeMode = 9, numberOfExitsDueToLowBatter = 2 },
		};

		/// <summary>Starts the app with the device, taps its cog and waits until the page has read every value.</summary>
		static Session OpenSettings(Dictionary<string, object> device, bool advanced = false, Action<Session> beforeCog = null)
		{
			var session = new Session { Root = Directory.CreateTempSubdirectory("neobeat-config").FullName };
			try
			{
				var devices = Directory.CreateDirectory(Path.Combine(session.Root, "devices")).FullName;
				if (device.ContainsKey("episodes"))
					foreach (var part in new[] { "a", "e", "p", "t" }) File.WriteAllBytes(Path.Combine(devices, "ep." + part), new byte[20]);
				File.WriteAllText(Path.Combine(devices, "nb.json"), JsonConvert.SerializeObject(device));
				session.Host = HostSession.Start(devices, Path.Combine(session.Root, "data"));
				session.Device = Simulator.Find((string)device["serial"]);
				session.Host.Do("answer Allow");
				session.Host.Do("answer Allow");
				session.Host.WaitFor((string)device["serial"], 30);
				beforeCog?.Invoke(session);
				NeoBeat.App.IsInAdvancedMode = advanced;
				session.Host.Do("tap SettingsLabel#1");
				session.Host.WaitFor("(NeoBeatConfigPage)", 30);
				// The lifetime data comes between the configuration reads.
				session.Host.WaitFor("Accumulated clinical run time", 30);
				return session;
			}
			catch
			{
				session.Dispose();
				throw;
			}
		}

		/// <summary>The screen line after the first line that contains the text.</summary>
		static string After(string screen, string text)
		{
			var lines = screen.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
			var index = lines.FindIndex(l => l.Contains(text));
			Assert.True(index >= 0 && index + 1 < lines.Count, "\"" + text + "\" not on the screen:\n" + screen);
			return lines[index + 1];
		}

		static void WaitUntil(Func<bool> condition, string what) => ListPageJobsTests.WaitUntil(condition, what);

		[Fact]
		public void Settings_page_shows_device_info_configuration_lifetime_data_and_sets_the_clock_last()
		{
			var device = DeviceFile("NBCFG00011");
			// The NeoBeat's clock is a year wrong before the page opens.
			using var session = OpenSettings(device, advanced: true, beforeCog: s => s.Device.Clock = DateTime.UtcNow.AddYears(-1));
			var host = session.Host;

			// The clock is set after the last configuration read (the motion threshold), so every
			// value is on the page by then.
			WaitUntil(() => Math.Abs((session.Device.Clock - DateTime.UtcNow).TotalSeconds) < 60, "the NeoBeat's clock was not set");
			var screen = host.Screen();

			// S/N, alias, then firmware, device id (the NeoBeat's serial number field) and MAC.
			Assert.Contains("\"NBCFG00011\"", After(screen, "\"MAC:\""));
			Assert.Contains("Add alias", After(screen, "#AliasContainer"));
			var lines = screen.Split('\n').ToList();
			var editIcon = lines.FindIndex(l => l.Contains("#EditIcon"));
			Assert.Equal(new[] { "\"1.2.8.26\"", "\"NBCFG00011\"", "\"C0:FF:EE:00:12:11\"" }, lines.Skip(editIcon + 1).Take(3));
			Assert.Contains(": on", After(screen, "\"Live streaming\""));
			Assert.Contains(": off", After(screen, "\"Research storage\""));
			Assert.Contains("250HertzButton: on", screen);
			Assert.Contains("\"31\"", After(screen, "\"Keep episode files (days)\""));
			Assert.Contains("\"301\"", After(screen, "\"Inactivity timeout\""));
			Assert.Contains("\"601\"", After(screen, "\"Inactivity timeout before first patient\""));
			Assert.Contains("\"3\"", After(screen, "\"Heart rate update interval\""));
			Assert.Contains("\"1.5\"", screen);
			Assert.Contains("\"0.25\"", screen);
			Assert.Contains("\"101\"", After(screen, "\"Motion activation threshold\""));
			// Lifetime data: the run time shows at once, the rest behind the drop-down.
			Assert.Contains("\"01 hrs 01 min\"", After(screen, "\"Accumulated clinical run time\""));
			screen = host.Do("tap DropDownRow");
			Assert.Contains("\"01 min 30 sec\"", After(screen, "\"Accumulated time on patient\""));
			Assert.Contains("\"7\"", After(screen, "\"Inactivity timeouts\""));
			Assert.Contains("\"9\"", After(screen, "\"Exits to charge mode\""));
			Assert.Contains("\"2\"", After(screen, "\"Exits due to low battery\""));
			Assert.Empty(host.Errors);
		}

		[Fact]
		public void Alias_is_renamed_on_the_page_the_list_the_settings_and_stored_episodes_and_cancel_or_an_unchanged_answer_keep_it()
		{
			using var session = OpenSettings(DeviceFile("NBCFG00012"), beforeCog: s =>
				Models.Db.EpisodeDatabaseProvider.Database.InsertEpisode(new Models.Db.DbEpisode { Id = "NBCFG00012-1", NeoBeatSerialNo = "NBCFG00012", IsUploaded = true }));
			var host = session.Host;
			Func<Models.Db.DbEpisode> stored = () => Models.Db.EpisodeDatabaseProvider.Database.GetAllEpisodesAsync().Result.Single(e => e.Id == "NBCFG00012-1");

			var screen = host.Do("tap AliasContainer");
			Assert.Contains("! alert: Edit alias", screen);
			screen = host.Do("answer Save  Cot 3 ");
			Assert.Contains("\"Cot 3\"", After(screen, "#AliasContainer"));
			Assert.Equal("Cot 3", NeoBeat.App.Settings.GetAlias("NBCFG00012"));
			WaitUntil(() => stored().NeoBeatAlias == "Cot 3", "the stored episode kept its alias");
			Assert.False(stored().IsUploaded);

			// Cancel, and Save with the box as it opened (it holds the alias), change nothing.
			host.Do("tap AliasContainer");
			host.WaitFor("Edit alias text: \"Cot 3\"");
			screen = host.Do("answer Cancel");
			Assert.Contains("\"Cot 3\"", After(screen, "#AliasContainer"));
			host.Do("tap AliasContainer");
			screen = host.Do("answer Save");
			Assert.Contains("\"Cot 3\"", After(screen, "#AliasContainer"));
			Assert.Equal("Cot 3", NeoBeat.App.Settings.GetAlias("NBCFG00012"));
			Assert.Equal("Cot 3", stored().NeoBeatAlias);

			host.Do("back");
			screen = host.WaitFor("(VisibleNeoBeatPage)");
			host.WaitFor("\"Cot 3\" #AliasLabel#1");
			Assert.Empty(host.Errors);
		}

		[Fact]
		public void Changed_switches_radio_and_numbers_are_saved_to_the_NeoBeat_and_an_entry_the_parser_refuses_or_a_failed_write_is_not()
		{
			using var session = OpenSettings(DeviceFile("NBCFG00013"));
			var host = session.Host;
			var device = session.Device;
			host.WaitFor("Entry #inputBox#3: \"601\"");
			Assert.DoesNotContain("[Save settings]", host.Screen());

			host.Do("toggle Live streaming");
			host.WaitFor("[Save settings]");
			// With research storage on, the rate is no longer greyed out.
			host.Do("toggle Research storage");
			WaitUntil(() => host.Screen().Contains("Check #500HertzButton: off\n"), "the ECG rate stayed covered");
			host.Do("tap 500HertzButton");
			host.WaitFor("500HertzButton: on");
			host.Do("type \"Keep episode files (days)\" 45");
			host.Do("type \"Keep episode files (days)\" 40");
			host.Do("tap Save settings");
			host.WaitFor("! alert: Success - Configuration saved.");
			Assert.Equal(false, device.GetSetting("LiveStreamingEnabled"));
			Assert.Equal(true, device.GetSetting("ResearchStorageModeEnabled"));
			Assert.Equal(false, device.GetSetting("ECGWaveformStorageRate"));
			Assert.Equal((short)40, device.GetSetting("MinimumKeepEpisodeFileTime"));
			// The page reads the values again.
			host.Do("answer OK");
			var screen = host.WaitFor("Entry #inputBox: \"40\"");
			Assert.Contains(": off", After(screen, "\"Live streaming\""));
			Assert.DoesNotContain("[Save settings]", screen);

			// Int16 settings are written as ushort, so a negative number is refused, also after a
			// number that was not saved; Save says so and the NeoBeat keeps its value.
			host.Do("type \"Inactivity timeout\" 250");
			screen = host.Do("type \"Inactivity timeout\" -5");
			Assert.Contains("[Save settings]", screen);
			host.Do("tap Save settings");
			host.WaitFor("! alert: Error - 1 of 1 settings could not be saved.");
			Assert.Equal((short)301, device.GetSetting("InactivityTimeBeforeEndOfEpisodeAnyPatient"));
			Assert.Empty(host.Errors);

			// Writes that fail (the NeoBeat is gone) are not saved either.
			host.Do("answer OK");
			host.WaitFor("Entry #inputBox#2: \"301\"");
			host.Do("toggle Live streaming");
			host.Do("type \"Keep episode files (days)\" 50");
			host.Do("device NBCFG00013 gone");
			host.WaitFor("! alert: The NeoBeat disconnected.");
			host.Do("tap Save settings");
			host.WaitFor("! alert: Error - 2 of 2 settings could not be saved.");
		}

		[Fact]
		public void Service_rows_restore_defaults_run_POST_read_the_error_log_delete_episodes_and_bonds_and_shut_the_NeoBeat_down()
		{
			var file = DeviceFile("NBCFG00014");
			file["postResult"] = 0x48;
			var start = 1735689600u; // 2025-01-01 00:00 UTC; twelve past entries an hour apart, then one in the future
			var log = Enumerable.Range(0, 12).Select(i => new { eventId = i % 2 == 0 ? 8 : 6, timestamp = start + (uint)i * 3600, state = 1 }).ToList();
			// Many older entries first, so a read takes a while.
			log.InsertRange(0, Enumerable.Range(1, 300).Reverse().Select(i => new { eventId = 8, timestamp = start - (uint)i * 60, state = 1 }));
			log.Add(new { eventId = 7, timestamp = (uint)(DateTime.UtcNow.AddYears(1) - new DateTime(1970, 1, 1)).TotalSeconds, state = 1 });
			file["errorLog"] = log;
			file["episodes"] = new[] { 1735722000u, 1735808400u }.Select(t => new { timestamp = t, length = 15, patientTime = 13, acceleration = "ep.a", ecg = "ep.e", parametrized = "ep.p", @event = "ep.t" }).ToArray();
			using var session = OpenSettings(file);
			var host = session.Host;
			var device = session.Device;
			host.WaitFor("Entry #inputBox: \"31\"");

			// J14: restore defaults asks first, then the NeoBeat holds its defaults and the page reloads.
			host.Do("type \"Keep episode files (days)\" 45");
			host.Do("tap Save settings");
			host.WaitFor("Configuration saved.");
			host.Do("answer OK");
			Assert.Equal((short)45, device.GetSetting("MinimumKeepEpisodeFileTime"));
			host.Do("tap Restore default settings");
			host.WaitFor("! alert: NeoBeat - Restore the default settings on the NeoBeat? [Yes] [No]");
			host.Do("answer Yes");
			host.WaitFor("Entry #inputBox: \"31\"");
			Assert.Equal((short)31, device.GetSetting("MinimumKeepEpisodeFileTime"));

			// J16: POST runs in test mode and shows the failed parts.
			var screen = host.Do("tap Power-on self test");
			screen = host.WaitFor("(0x40)");
			Assert.Contains("(0x08)", screen);
			WaitUntil(() => !device.InTestMode, "the NeoBeat stayed in test mode");

			// J17: newest first, at most 10, the future entry dropped; a second tap while it reads adds no read.
			host.Settle = TimeSpan.Zero;
			host.Do("tap Error log");
			host.Do("tap Error log");
			host.Settle = TimeSpan.FromMilliseconds(300);
			screen = host.WaitFor("Timestamp:");
			Func<int, string> stamp = i => "Timestamp: " + new DateTime(1970, 1, 1).AddSeconds(start + i * 3600).ToString("yyyy-MM-dd HH:mm:ss");
			var shown = Enumerable.Range(0, 12).Select(i => screen.IndexOf(stamp(i), StringComparison.Ordinal)).ToList();
			Assert.Equal(new[] { -1, -1 }, shown.Take(2));
			Assert.True(shown.Skip(2).Zip(shown.Skip(3), (older, newer) => newer >= 0 && newer < older).All(b => b), screen);
			Assert.DoesNotContain("hardfault", screen);
			Assert.Equal(10, screen.Split("Timestamp:").Length - 1);

			// J18: No keeps the episodes, Yes deletes them in test mode.
			host.Do("tap Delete all episodes");
			host.WaitFor("Delete all episodes on the NeoBeat? [Yes] [No]");
			host.Do("answer No");
			Assert.Equal(2, device.Episodes.Count);
			host.Do("tap Delete all episodes");
			host.Do("answer Yes");
			screen = host.WaitFor("\"Success\" #CommandStateTextLabel#2");
			Assert.Empty(device.Episodes);
			Assert.False(device.InTestMode);

			// J19: the bonds on the NeoBeat, then the app's bond record of it.
			Assert.True(NeoBeat.App.Settings.HasNeoBeatBeenBonded("NBCFG00014"));
			host.Do("tap Delete Bluetooth bonds");
			host.WaitFor("Delete all Bluetooth bonds on the NeoBeat? [Yes] [No]");
			host.Do("answer Yes");
			host.WaitFor("\"Success\" #CommandStateTextLabel#3");
			Assert.False(NeoBeat.App.Settings.HasNeoBeatBeenBonded("NBCFG00014"));
			Assert.False(device.InTestMode);

			// J21: Cancel keeps the NeoBeat on. After OK it answers and stops advertising; the app goes
			// back to the list without telling of a lost link, and leaves it out for 10 s.
			host.Do("tap Shut down");
			host.Do("answer Cancel");
			Assert.True(device.IsAdvertising);
			host.Do("tap Shut down");
			host.WaitFor("! alert: Shut down NeoBeat - The NeoBeat will shut down. [OK] [Cancel]");
			host.Do("answer OK");
			WaitUntil(() => !device.IsAdvertising, "the NeoBeat still advertises");
			host.WaitFor("(VisibleNeoBeatPage)", 10);
			Assert.True(VisibleNeoBeat.VisibleNeoBeatViewModel.ShutdownNeoBeats.ContainsKey("NBCFG00014"));
			WaitUntil(() => !device.IsConnected, "the link was not lost");
			host.Do("device NBCFG00014 onstand");
			Thread.Sleep(1500);
			screen = host.Screen();
			Assert.DoesNotContain("NBCFG00014", screen);
			Assert.DoesNotContain("disconnected", screen);
			Assert.Empty(host.Errors);
		}

		[Fact]
		public void Five_taps_open_the_password_box_which_refuses_a_wrong_password_and_advanced_mode_forgets_the_bonded_NeoBeats()
		{
			using var session = OpenSettings(DeviceFile("NBCFG00015"));
			var host = session.Host;
			for (var i = 0; i < 4; i++) host.Do("tap NeoBeatIcon");
			Assert.DoesNotContain("Enter password", host.Screen());
			var screen = host.Do("tap NeoBeatIcon");
			Assert.Contains("overlay #AdvancedLoginPopup:", screen);
			host.Do("type AdvancedInputEntry letmein");
			screen = host.Do("tap OK");
			Assert.Contains("\"Wrong password\" #AdvancedPopupErrorMessage", screen);
			Assert.False(NeoBeat.App.IsInAdvancedMode);
			screen = host.Do("tap Cancel");
			Assert.DoesNotContain("AdvancedLoginPopup", screen);
			Assert.DoesNotContain("\"Advanced\"", screen);

			// J20 (advanced mode, set here as the password is not known): the app's list of bonded
			// NeoBeats is emptied after a Yes only.
			host.Do("back");
			host.WaitFor("(VisibleNeoBeatPage)");
			// The list page drops the old link when it appears; a tap before that loses its connect.
			WaitUntil(() => !session.Device.IsConnected, "the link was not dropped");
			NeoBeat.App.IsInAdvancedMode = true;
			host.Do("tap SettingsLabel#1");
			screen = host.WaitFor("Delete stored NeoBeat list", 30);
			Assert.Contains("\"Advanced\"", screen);
			Assert.True(NeoBeat.App.Settings.HasNeoBeatBeenBonded("NBCFG00015"));
			host.Do("tap Delete stored NeoBeat list");
			host.WaitFor("Delete the list of NeoBeats stored in this app? [Yes] [No]");
			host.Do("answer No");
			Assert.True(NeoBeat.App.Settings.HasNeoBeatBeenBonded("NBCFG00015"));
			host.Do("tap Delete stored NeoBeat list");
			screen = host.Do("answer Yes");
			Assert.Contains("Success", After(screen, "\"Delete stored NeoBeat list\""));
			Assert.Empty(NeoBeat.App.Settings.BondedNeoBeats);
			Assert.Empty(host.Errors);
		}

		[Fact]
		public void Factory_page_switches_test_mode_by_tap_and_swipe_runs_each_test_row_and_deletes_the_error_log()
		{
			var file = DeviceFile("NBCFG00016");
			file["errorLog"] = new[] { new { eventId = 8, timestamp = 1735689600u, state = 1 } };
			using var session = OpenSettings(file, advanced: true);
			var host = session.Host;
			var device = session.Device;
			host.WaitFor("Entry #inputBox#13: \"101\"", 30);
			host.Do("tap Factory test mode");
			var screen = host.WaitFor("(FactoryTestModePage)");
			Assert.Contains("\"NBCFG00016\"", screen);
			Assert.Contains("(covered)", After(screen, "\"ECG max/min (3 s)\""));

			// J23: a tap on the switch row turns test mode on, a left swipe off, a right swipe on.
			host.Do("tap ToggleLayout");
			WaitUntil(() => device.InTestMode, "test mode was not entered");
			host.Do("swipe ToggleLayout left");
			WaitUntil(() => !device.InTestMode, "test mode was not left");
			host.Do("swipe ToggleLayout right");
			WaitUntil(() => device.InTestMode, "test mode was not entered again");
			Assert.DoesNotContain("(covered)", After(host.Screen(), "\"ECG max/min (3 s)\""));

			// J24: each test row shows the NeoBeat's answer (or that it succeeded).
			var answers = new Dictionary<string, string>
			{
				["Power-on self test"] = "No errors (0x00)",
				["ECG max/min (3 s)"] = "Low: -300, High: 450",
				["Current data"] = "Heart rate: 140",
				["Battery voltage (external power)"] = "Battery voltage [mV]: 4000",
				["Light sensor output"] = "\"200\"",
				["Accelerometer test"] = "\"Success\"",
				["Motion activation"] = "\"Success\"",
				["Patient contact"] = "\"Success\"",
				["Darkness detection"] = "\"Success\"",
			};
			foreach (var row in answers)
			{
				host.Do("tap " + row.Key);
				// The row's lines: its state, then its answer (up to the next row).
				Func<string> lines = () => string.Join("|", host.Screen().Split('\n').SkipWhile(l => !l.Contains("\"" + row.Key + "\"")).Skip(1).TakeWhile(l => !l.Contains("#TextLabel")));
				WaitUntil(() => lines().Contains(row.Value), row.Key + ": " + lines());
			}
			Assert.True(device.InTestMode);

			// J25: the LED rows send their value byte.
			var matrix = new[] { "off", "on", "snowstorm", "question mark", "numbers", "questionable numbers" };
			var status = new[] { "off", "on", "error", "Bluetooth", "battery red", "battery green" };
			for (var i = 5; i >= 0; i--)
			{
				host.Do("tap LED matrix: " + matrix[i]);
				WaitUntil(() => (byte)device.GetSetting("LEDMatrixGui") == i, "LED matrix " + i);
				host.Do("tap Status LED: " + status[i]);
				WaitUntil(() => (byte)device.GetSetting("StatusAndWarningLED") == i, "status LED " + i);
			}

			// J26: the error log is deleted after a Yes; leaving the page leaves test mode.
			host.Do("tap Delete error log");
			host.WaitFor("Delete the error log on the NeoBeat? [Yes] [No]");
			host.Do("answer Yes");
			WaitUntil(() => device.ErrorLog.Count == 0, "the error log was not deleted");
			host.Do("back");
			host.WaitFor("(NeoBeatConfigPage)");
			WaitUntil(() => !device.InTestMode, "test mode was not left with the page");
			host.Do("tap Error log");
			host.WaitFor("No logged errors");
			Assert.Empty(host.Errors);
		}

		[Theory]
		[InlineData(0x10B0, "45", (ushort)45)]
		[InlineData(0x10B0, " 12.9 ", (ushort)12)]
		[InlineData(0x1120, "3500", (ushort)3500)]
		[InlineData(0x1090, "7.", (byte)7)]
		[InlineData(0x1130, "2,5", (byte)2)]
		[InlineData(0x10D0, "1,5", 1.5f)]
		[InlineData(0x10E0, "0.25", 0.25f)]
		[InlineData(0x10F0, "70000", 70000u)]
		[InlineData(0x10B0, "abc", null)]
		[InlineData(0x10B0, "", null)]
		[InlineData(0x10B0, null, null)]
		[InlineData(0x10B1, "45", null)]
		[InlineData(0x1070, "1", null)]
		public void Input_row_parser_gives_the_write_type_of_the_setting_or_null(int commandId, string text, object expected)
		{
			Assert.Equal(expected, InputRowValueParser.ParseValue(commandId, text));
		}

		[Theory]
		[InlineData(0x10B0, "-1")]
		[InlineData(0x1150, "70000")]
		[InlineData(0x1090, "300")]
		[InlineData(0x10F0, "-3")]
		public void Input_row_parser_refuses_numbers_outside_the_write_type(int commandId, string text)
		{
			Assert.Throws<OverflowException>(() => InputRowValueParser.ParseValue(commandId, text));
		}

		sealed class StagedRow : CommandRow
		{
			public StagedRow(Func<Task> write) : base(new Version(1, 2, 8, 26)) { WriteCommand = write; }
			public override void ConfigureLayout() { }
		}

		[Fact]
		public async Task Staged_writes_are_kept_one_per_command_id_and_Save_runs_them_once_in_order_counting_refused_ones()
		{
			using var session = OpenSettings(DeviceFile("NBCFG00017"));
			var viewModel = new NeoBeatConfigViewModel(NeoBeat.App.CurrentNeoBeat);
			var written = new List<string>();
			Func<string, Func<Task>> write = name => () => { written.Add(name); return Task.CompletedTask; };
			string error = null, success = null;
			var committed = 0;
			viewModel.ShowErrorMessage += (s, m) => error = m;
			viewModel.ShowSuccessMessage += (s, m) => success = m;
			viewModel.ConfigurationsCommitted += (s, e) => committed++;

			Assert.False(viewModel.SaveButtonVisible);
			viewModel.AddOrUpdateFutureActionList(Tuple.Create<int, CommandRow>(0x1071, new StagedRow(write("live 1"))));
			viewModel.AddOrUpdateFutureActionList(Tuple.Create<int, CommandRow>(0x10B1, new StagedRow(write("keep"))));
			viewModel.AddOrUpdateFutureActionList(Tuple.Create<int, CommandRow>(0x1071, new StagedRow(write("live 2"))));
			viewModel.AddOrUpdateFutureActionList(Tuple.Create<int, CommandRow>(0x1081, new StagedRow(write("research"))));
			viewModel.RemoveFutureAction(0x1081);
			viewModel.AddOrUpdateFutureActionList(Tuple.Create<int, CommandRow>(0x1151, new StagedRow(null)));
			viewModel.AddOrUpdateFutureActionList(Tuple.Create<int, CommandRow>(0x10A1, new StagedRow(() => throw new TimeoutException())));
			Assert.True(viewModel.SaveButtonVisible);

			await viewModel.SaveConfiguration(true);
			Assert.Equal(new[] { "keep", "live 2" }, written);
			Assert.Equal("2 of 4 settings could not be saved.", error);
			Assert.Null(success);
			Assert.Equal(1, committed);
			Assert.False(viewModel.SaveButtonVisible);

			await viewModel.SaveConfiguration(true);
			Assert.Equal(2, written.Count);
			Assert.Equal("Configuration saved.", success);

			// A switch whose first read failed has no value to write against: a change of it is
			// counted as not saved, though the link is up by then, and the NeoBeat keeps its value.
			var link = new ChargingNeoBeat(NeoBeat.App.CurrentNeoBeat.DiscoveredNeobeat);
			var research = new SwitchRow<bool>(ConfigCommands.GetResearchStorageModeEnabled, ConfigCommands.SetResearchStorageModeEnabled, link, "Research storage", new Listener(viewModel), new Version(1, 2, 8, 26));
			await research.SendCommand(false);
			await link.ConnectAndSetupCommandCharacteristicsAsync();
			research.onRightSwipe(null);
			WaitUntil(() => viewModel.SaveButtonVisible, "the switch change was not staged");
			await viewModel.SaveConfiguration(true);
			Assert.Equal("1 of 1 settings could not be saved.", error);
			Assert.Equal(false, session.Device.GetSetting("ResearchStorageModeEnabled"));
		}

		sealed class Listener : IValueChangeListener
		{
			readonly NeoBeatConfigViewModel _viewModel;
			public Listener(NeoBeatConfigViewModel viewModel) { _viewModel = viewModel; }
			public void FutureActionValueChanged(Tuple<int, CommandRow> tuple) => _viewModel.AddOrUpdateFutureActionList(tuple);
			public void FutureActionValueReset(int commandId) => _viewModel.RemoveFutureAction(commandId);
		}
	}
}
