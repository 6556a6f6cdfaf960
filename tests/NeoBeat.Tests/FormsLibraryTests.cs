/*
 * Builds simulated NeoBeats from device files written to fresh temporary folders, then drives them
 * through the library's discoverer and charging-device session the way the app does. Each test
 * gives its device its own MAC and serial, and every discovery wait filters on that serial, so
 * devices loaded by other tests are ignored. Discover waits for the serial among scan results, and
 * Connected wraps the hit in a ChargingNeoBeat and sets up its command characteristics before any
 * command is sent. The static constructor must run first, because discovery resolves the adapter
 * and permission helpers through DependencyService. The tests cover command round trips, timeouts,
 * file listing and transfer, cancellation, link loss, and the stand and range changes that
 * scanning sees.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using NeoBeatSimulator;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;
using Zalrevel.BLE;
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Commands;
using Zalrevel.NeoBeat.Files;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.BLE;
using Zalrevel.NeoBeat.Forms.Util;

namespace NeoBeat.Tests
{
	/// <summary>
	/// 003's device session, commands and discovery (over 001 and the Bluetooth stand-in) against
	/// simulated NeoBeats from device files written here.
	/// </summary>
	public class FormsLibraryTests
	{
		/// <summary>
		/// Upper bound for every wait on discovery, disconnects and queued events, so a missing
		/// answer fails the test instead of hanging it.
		/// </summary>
		static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
		/// <summary>
		/// Written into every device file and expected back from GetFirmware and discovery, so the
		/// assertions compare against the same value the simulator was given.
		/// </summary>
		static readonly Version Firmware = new Version(1, 2, 8, 26);

		/// <summary>
		/// Runs once, before the first test uses the type, so the registrations exist before any
		/// Discoverer resolves its dependencies.
		/// </summary>
		static FormsLibraryTests()
		{
			// DependencyService needs Forms' platform services only to list assemblies; the host's
			// Forms.Init sets real ones.
			try { _ = Xamarin.Forms.Device.PlatformServices; }
			catch (InvalidOperationException) { Xamarin.Forms.Device.PlatformServices = new AssembliesOnlyPlatform(); }
			// The app's own AdapterProvider and PermissionHelper, registered as 005's [assembly: Dependency] does; the
			// user has allowed scanning.
			DependencyService.Register<NeoBeat.Droid.DependencyService.AdapterProvider>();
			DependencyService.Register<NeoBeat.Droid.DependencyService.PermissionHelper>();
			// Grants fine location up front, so CheckPermissionsAndStartScanning finds the
			// permission already held and starts scanning without a prompt.
			StandIn.Phone.Grant(Android.Manifest.Permission.AccessFineLocation);
		}

		/// <summary>Writes one device file (the episodes' parts beside it) and loads it; part i of an episode is parts[i] in FileType order.</summary>
		static SimulatedNeoBeat Load(string mac, string serial, params (uint timestamp, FileStatus status, byte[][] parts)[] episodes)
		{
			// A fresh folder per call keeps each device's JSON and part files apart from every
			// other device's.
			var folder = Directory.CreateTempSubdirectory("neobeat-forms").FullName;
			// This order must match FileType order, because parts[i] is written under names[i].
			var names = new[] { "acceleration", "ecg", "parametrized", "event" };
			// Select is lazy, so the part files are written only when SerializeObject enumerates
			// episodeFiles below. That still happens before Simulator.Load reads the folder.
			var episodeFiles = episodes.Select(e =>
			{
				// Each part is written as timestamp.name, which is exactly the name the JSON entry
				// below refers to.
				for (var i = 0; i < 4; i++) File.WriteAllBytes(Path.Combine(folder, $"{e.timestamp}.{names[i]}"), e.parts[i]);
				// length and patientTime are the same for every episode. The listing test shows
				// that the reported FileSize follows the part lengths instead.
				return new
				{
					timestamp = e.timestamp, status = (int)e.status, length = 300, patientTime = 120,
					acceleration = $"{e.timestamp}.acceleration", ecg = $"{e.timestamp}.ecg", parametrized = $"{e.timestamp}.parametrized", @event = $"{e.timestamp}.event"
				};
			});
			File.WriteAllText(Path.Combine(folder, "neobeat.json"), JsonConvert.SerializeObject(new { mac, serial, firmware = Firmware.ToString(), onStand = true, episodes = episodeFiles }));
			// Single requires the folder to hold exactly one device. The returned object lets
			// tests toggle InRange or OnStand and read episode status back.
			return Simulator.Load(folder).Single();
		}

		/// <summary>
		/// Part p of length n holds the bytes (i*7 + p) truncated to a byte, so the four parts
		/// differ and a misplaced byte changes the content. For example, part 1 starts 1, 8, 15,
		/// and Parts(10, 20, 30, 4) totals 64 bytes.
		/// </summary>
		static byte[][] Parts(params int[] lengths) => lengths.Select((length, part) => Enumerable.Range(0, length).Select(i => (byte)(i * 7 + part)).ToArray()).ToArray();

		static async Task<DiscoveredNeobeatViewModel> Discover(string serial)
		{
			var discoverer = new Discoverer();
			// RunContinuationsAsynchronously stops the awaiting test from resuming inline on the
			// thread that raises DeviceDiscovered.
			var found = new TaskCompletionSource<DiscoveredNeobeatViewModel>(TaskCreationOptions.RunContinuationsAsynchronously);
			// Devices with other serials are ignored, and TrySetResult lets repeated
			// advertisements of the same serial pass harmlessly.
			discoverer.DeviceDiscovered += (s, n) => { if (n.SerialNumber == serial) found.TrySetResult(n); };
			await discoverer.CheckPermissionsAndStartScanning();
			// finally stops scanning whether the device was found or the wait timed out, so no
			// scan outlives the helper.
			try { return await found.Task.WaitAsync(Timeout); }
			finally { discoverer.StopScanning(); }
		}

		static async Task<ChargingNeoBeat> Connected(string serial)
		{
			var neoBeat = new ChargingNeoBeat(await Discover(serial));
			// The command characteristics must be set up before any BLECommand call, which is why
			// every command test gets its session here.
			await neoBeat.ConnectAndSetupCommandCharacteristicsAsync();
			return neoBeat;
		}

		[Fact]
		public async Task CommandIsAnsweredAndParsed()
		{
			Load("C0:FF:EE:F0:00:01", "NBF0000001");
			var neoBeat = await Connected("NBF0000001");
			var time = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Local);

			// The reply to GetFirmware is parsed into a Version that must equal the one written
			// into the device file.
			Assert.Equal(Firmware, await BLECommand.SendCommandAsync(ConfigCommands.GetFirmware, neoBeat));
			// The device echoes the clock it now holds, in UTC.
			Assert.Equal(time.ToUniversalTime(), await BLECommand.SendCommandWithValueAsync<DateTime, DateTime>(ConfigCommands.SetRTCDateTime, neoBeat, time));
			neoBeat.Disconnect();
		}

		[Fact]
		public async Task ConcurrentRequestsWithTheSameResponseIdEachGetTheirOwnAnswer()
		{
			Load("C0:FF:EE:F0:00:02", "NBF0000002");
			var neoBeat = await Connected("NBF0000002");
			var first = new DateTime(2031, 5, 6, 7, 8, 9, DateTimeKind.Utc);
			var second = first.AddDays(3);

			// Both requests share one response id. Each task must still receive the clock it sent,
			// so the answers come back in request order: first, then second.
			var answers = await Task.WhenAll(
				BLECommand.SendCommandWithValueAsync<DateTime, DateTime>(ConfigCommands.SetRTCDateTime, neoBeat, first),
				BLECommand.SendCommandWithValueAsync<DateTime, DateTime>(ConfigCommands.SetRTCDateTime, neoBeat, second));

			Assert.Equal(new[] { first, second }, answers);
			neoBeat.Disconnect();
		}

		[Fact]
		public async Task UnansweredCommandTimesOutAndFreesTheDevice()
		{
			Load("C0:FF:EE:F0:00:03", "NBF0000003");
			var neoBeat = await Connected("NBF0000003");

			// The device never answers this command, so with the short timeout of 300 passed as
			// the last argument the call must end in TimeoutException.
			await Assert.ThrowsAsync<TimeoutException>(() => BLECommand.SendCommandAsync(new Zalrevel.NeoBeat.Commands.Command<bool>(0x7FF1, 0x7FF2, "unknown to the device"), neoBeat, null, 300));
			// A normal command right afterwards shows that the timed-out request no longer
			// occupies the device.
			Assert.Equal(Firmware, await BLECommand.SendCommandAsync(ConfigCommands.GetFirmware, neoBeat));
			neoBeat.Disconnect();
		}

		[Fact]
		public async Task ListingWalksTheEpisodesUntilNoMoreFiles()
		{
			// One episode is already transferred and one is not. Their parts sum to 64 bytes
			// (10+20+30+4) and 10 bytes (1+2+3+4), the sizes the listing must report.
			Load("C0:FF:EE:F0:00:04", "NBF0000004", (1600000000, FileStatus.Transferred, Parts(10, 20, 30, 4)), (1600000600, FileStatus.NeverTransferred, Parts(1, 2, 3, 4)));
			var neoBeat = await Connected("NBF0000004");
			var handed = new List<uint>();

			// The callback sees each file as it is listed and must get the same timestamps, in the
			// same order, as the returned list.
			var files = (await neoBeat.SyncTimeAndListFilesAsync(f => handed.Add(f.TimeStamp), "phone-id")).ToList();

			Assert.Equal(new uint[] { 1600000000, 1600000600 }, files.Select(f => f.TimeStamp));
			Assert.Equal(handed, files.Select(f => f.TimeStamp));
			Assert.Equal(new[] { (64u, FileStatus.Transferred), (10u, FileStatus.NeverTransferred) }, files.Select(f => (f.FileSize, f.FileStatus)));
			neoBeat.Disconnect();
		}

		[Fact]
		public async Task TransferSplitsTheStreamIntoTheFourParts()
		{
			// 1142 bytes + 24 of framing = 73 packages, several batches; the ECG part holds the
			// end-of-file marker bytes itself, so only the lengths may delimit the parts.
			var parts = Parts(100, 1000, 37, 5);
			parts[1][500] = 0xA5;
			parts[1][501] = 0x5A;
			// Only the part lengths can delimit the ECG part, because it carries the marker bytes
			// at offsets 500 and 501.
			var device = Load("C0:FF:EE:F0:00:05", "NBF0000005", (1600001000, FileStatus.NeverTransferred, parts));
			var neoBeat = await Connected("NBF0000005");
			var files = (await neoBeat.SyncTimeAndListFilesAsync(null, "phone-id")).ToList();
			// A total of one file, so once the transfer ends the progress must read 1.0 and the
			// part index must read 1/1.
			var estimator = new RemainingTimeEstimator("Cancelling", "{0} left", files.Count, false);
			var handed = new List<BLENeoBeatEpisode>();

			// handed.Add receives each completed episode, and its list must match the returned
			// episodes exactly.
			var episodes = await neoBeat.TransferFilesAsync(files, estimator, handed.Add);

			var episode = Assert.Single(episodes);
			Assert.Equal(handed, episodes);
			Assert.Same(files[0], episode.FileInfo);
			// Parts come back keyed by FileType and must equal the written arrays byte for byte,
			// including the ECG marker bytes.
			Assert.Equal(parts, new[] { FileType.Acceleration, FileType.ECG, FileType.Parametrized, FileType.Event }.Select(t => episode.FileContents[t]));
			Assert.Equal((1.0, "1/1"), (estimator.SmoothProgress, estimator.PartIndexString));
			// After a complete transfer the device has marked the episode Transferred.
			Assert.Equal(FileStatus.Transferred, device.Episodes.Single().Status);
			neoBeat.Disconnect();
		}

		[Fact]
		public async Task CancelEndsTheTransferNormallyAndTheDisconnectIsReported()
		{
			// The first episode totals 6110 bytes (3000+3000+100+10), so the transfer is still
			// running when progress passes 0.2 and the cancel fires.
			var device = Load("C0:FF:EE:F0:00:06", "NBF0000006",
				(1600002000, FileStatus.NeverTransferred, Parts(3000, 3000, 100, 10)), (1600003000, FileStatus.NeverTransferred, Parts(10, 10, 10, 10)));
			var neoBeat = await Connected("NBF0000006");
			var disconnected = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
			neoBeat.Disconnected += (s, serial) => disconnected.TrySetResult(serial);
			var files = (await neoBeat.SyncTimeAndListFilesAsync(null, "phone-id")).ToList();
			var estimator = new RemainingTimeEstimator("Cancelling", "{0} left", files.Count, false);
			// The user cancels part-way through the first episode.
			estimator.PropertyChanged += (s, e) =>
			{
				// The FileTransferCancelRequested check makes this fire only once, even though
				// progress keeps rising and keeps raising PropertyChanged.
				if (e.PropertyName == nameof(RemainingTimeEstimator.SmoothProgress) && estimator.SmoothProgress > 0.2 && !neoBeat.FileTransferCancelRequested)
				{
					neoBeat.HandleFileTransferCancelRequested();
				}
			};
			var handed = 0;

			var episodes = await neoBeat.TransferFilesAsync(files, estimator, e => handed++);

			// A cancelled transfer returns normally with no episodes. It hands none to the
			// callback and leaves both device episodes NeverTransferred.
			Assert.Empty(episodes);
			Assert.Equal(0, handed);
			Assert.All(device.Episodes, e => Assert.Equal(FileStatus.NeverTransferred, e.Status));
			// The session still answers commands after a cancelled transfer.
			Assert.Equal(Firmware, await BLECommand.SendCommandAsync(ConfigCommands.GetFirmware, neoBeat));
			await neoBeat.DisconnectAsync();
			// DisconnectAsync must raise Disconnected carrying the device's serial.
			Assert.Equal("NBF0000006", await disconnected.Task.WaitAsync(Timeout));
		}

		[Fact]
		public async Task LinkLossIsReportedAndAFailedConnectFaults()
		{
			var device = Load("C0:FF:EE:F0:00:07", "NBF0000007");
			var neoBeat = await Connected("NBF0000007");
			var disconnected = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
			neoBeat.Disconnected += (s, serial) => disconnected.TrySetResult(serial);

			// Moving the device out of range drops the link without any call from the test, and
			// Disconnected must still fire with the serial.
			device.InRange = false;

			Assert.Equal("NBF0000007", await disconnected.Task.WaitAsync(Timeout));
			Assert.False(neoBeat.DiscoveredNeobeat.Connected);
			// After link loss, a command and a reconnect both fail with IOException instead of
			// waiting.
			await Assert.ThrowsAsync<IOException>(() => BLECommand.SendCommandAsync(ConfigCommands.GetFirmware, neoBeat));
			await Assert.ThrowsAsync<IOException>(neoBeat.ConnectAndSetupCommandCharacteristicsAsync);
		}

		[Fact]
		public async Task DiscovererReportsTheStandChanges()
		{
			// Only one of the two episodes is NeverTransferred, so the first report must count one
			// unread episode.
			var device = Load("C0:FF:EE:F0:00:08", "NBF0000008", (1600004000, FileStatus.Transferred, Parts(1, 1, 1, 1)), (1600005000, FileStatus.NeverTransferred, Parts(1, 1, 1, 1)));
			// Collects only this serial's events, in arrival order, so each step can await the
			// next one.
			var events = new BlockingQueue();
			var discoverer = new Discoverer();
			discoverer.DeviceDiscovered += (s, n) => events.Add("discovered", n, "NBF0000008");
			discoverer.DeviceRemovedFromChargingStand += (s, n) => events.Add("off stand", n, "NBF0000008");
			discoverer.DevicePutOnChargingStand += (s, n) => events.Add("on stand", n, "NBF0000008");
			await discoverer.CheckPermissionsAndStartScanning();
			try
			{
				var (name, neobeat) = await events.Next();
				// The first report must show the device on its stand, one unread episode, the
				// firmware from the file, and not in DFU mode.
				Assert.Equal(("discovered", true, 1, Firmware, false), (name, neobeat.IsOnStand, neobeat.NumberOfUnreadEpisodes, neobeat.FirmwareVersion, neobeat.IsInDfuMode));

				device.OnStand = false;
				var removed = await events.Next();
				// Off the stand, the report flags IsNotOnStand and counts no unread episodes.
				Assert.Equal(("off stand", true, 0), (removed.name, removed.neobeat.IsNotOnStand, removed.neobeat.NumberOfUnreadEpisodes));

				device.OnStand = true;
				Assert.Equal("on stand", (await events.Next()).name);
			}
			finally { discoverer.StopScanning(); }
		}

		[Fact]
		public async Task DiscovererReportsADeviceNotSeenAndFindsItAgain()
		{
			var device = Load("C0:FF:EE:F0:00:09", "NBF0000009");
			var events = new BlockingQueue();
			var discoverer = new Discoverer();
			discoverer.DeviceDiscovered += (s, n) => events.Add("discovered", n, "NBF0000009");
			discoverer.DeviceNotSeenLastFewSeconds += (s, n) => events.Add("not seen", n, "NBF0000009");
			await discoverer.CheckPermissionsAndStartScanning();
			try
			{
				Assert.Equal("discovered", (await events.Next()).name);

				// Out of range, the discoverer reports the device as not seen. Back in range, it
				// raises DeviceDiscovered for it again rather than staying silent.
				device.InRange = false;
				Assert.Equal("not seen", (await events.Next()).name);

				device.InRange = true;
				Assert.Equal("discovered", (await events.Next()).name);
			}
			finally { discoverer.StopScanning(); }
		}

		/// <summary>The discovery events of one serial, in order.</summary>
		class BlockingQueue
		{
			/// <summary>
			/// Counts the queued events so that Next can wait without polling. Each Add releases
			/// exactly one slot.
			/// </summary>
			readonly SemaphoreSlim _count = new SemaphoreSlim(0);
			readonly Queue<(string, DiscoveredNeobeatViewModel)> _events = new Queue<(string, DiscoveredNeobeatViewModel)>();

			public void Add(string name, DiscoveredNeobeatViewModel neobeat, string serial)
			{
				// Events for other serials are dropped before they reach either the queue or the
				// count.
				if (neobeat.SerialNumber != serial) return;
				// The lock guards the queue, because events can arrive on scan threads while the
				// test dequeues.
				lock (_events) _events.Enqueue((name, neobeat));
				_count.Release();
			}

			public async Task<(string name, DiscoveredNeobeatViewModel neobeat)> Next()
			{
				// If nothing arrives within Timeout, the test fails with the message "no discovery
				// event".
				Assert.True(await _count.WaitAsync(Timeout), "no discovery event");
				lock (_events) return _events.Dequeue();
			}
		}

		/// <summary>
		/// Implements only what DependencyService needs. GetAssemblies names only this test
		/// assembly, and every other member throws NotSupportedException, so any other use fails at
		/// once.
		/// </summary>
		class AssembliesOnlyPlatform : IPlatformServices
		{
			public bool IsInvokeRequired => false;
			public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;
			public string RuntimePlatform => "Test";
			public Assembly[] GetAssemblies() => new[] { typeof(FormsLibraryTests).Assembly };
			public void BeginInvokeOnMainThread(Action action) => throw new NotSupportedException();
			public Ticker CreateTicker() => throw new NotSupportedException();
			public string GetHash(string input) => throw new NotSupportedException();
			public string GetMD5Hash(string input) => throw new NotSupportedException();
			public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => throw new NotSupportedException();
			public Color GetNamedColor(string name) => throw new NotSupportedException();
			public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
			public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
			public void OpenUriAction(Uri uri) => throw new NotSupportedException();
			public void StartTimer(TimeSpan interval, Func<bool> callback) => throw new NotSupportedException();
			public void QuitApplication() => throw new NotSupportedException();
			public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => throw new NotSupportedException();
		}
	}
}
