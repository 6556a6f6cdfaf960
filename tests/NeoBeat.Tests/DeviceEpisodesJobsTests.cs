// A NeoBeat's episodes listed, downloaded and opened (issue 13, jobs J8-J10), driven through the host
// as a user would, against simulated NeoBeats whose episode files are written here; then the rules
// these jobs rest on at the app's level (the library's own stream split and cancel are in
// FormsLibraryTests).
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using NeoBeat.Episodes.ViewModel;
using NeoBeat.Models.Db;
using NeoBeatSimulator;
using Newtonsoft.Json;
using StandIn;
using StandIn.Host;
using Xunit;
using Zalrevel.NeoBeat.Files;

namespace NeoBeat.Tests
{
	/// <summary>
	/// Tests in xunit's "host" collection never run in parallel with each other; each test still
	/// starts and disposes its own host session and device folder.
	/// </summary>
	[Collection("host")]
	public class DeviceEpisodesJobsTests
	{
		/// <summary>
		/// Base start time of the episodes, in Unix seconds; each test adds its own offset so
		/// timestamps, file names and stored ids stay apart, e.g. T + 1000 gives the files
		/// "1762001000.nba" to "1762001000.nbt".
		/// </summary>
		const uint T = 1762000000;

		/// <summary>A started app showing one simulated NeoBeat on the stand, in its own temp folder.</summary>
		sealed class Session : IDisposable
		{
			/// <summary>
			/// Temp folder holding both the "devices" folder the host reads and the "data" folder
			/// the app writes, so deleting it removes everything the session made.
			/// </summary>
			public string Root;
			public string Serial;
			public HostSession Host;
			/// <summary>
			/// The simulator's own object for this serial: tests set its Clock or an episode's
			/// Status or Timestamp to act as the NeoBeat would, and read them back to see what the
			/// app did to it.
			/// </summary>
			public SimulatedNeoBeat Device;

			/// <summary>
			/// The host is disposed before its folder is deleted; a folder that cannot be deleted
			/// is left behind rather than failing the test.
			/// </summary>
			public void Dispose()
			{
				Host?.Dispose();
				try { Directory.Delete(Root, true); } catch (IOException) { }
			}
		}

		/// <summary>An episode's four parts in FileType order: acceleration, ECG (ecgBytes long), one 16-byte slow-data record per heart rate, event data.</summary>
		static byte[][] Parts(string serial, uint start, int ecgBytes, params byte[] heartRates) => new[]
		{
			new byte[8 * 50],
			new byte[ecgBytes],
			heartRates.SelectMany((hr, i) => BitConverter.GetBytes((ushort)i).Concat(new byte[] { hr, 1, 36, 0, 44, 1, 0, 0, 0, 0, 0xD4, 3, 77, 0 })).ToArray(),
			EpisodeParsingTests.EventBytes(serial, "1.2.8.26", start)
		};

		/// <summary>
		/// Builds the device folder the host reads, then starts the app on it: each episode's four
		/// parts become "&lt;timestamp&gt;.nba/.nbe/.nbp/.nbt", a "&lt;serial&gt;.json" lists the
		/// device and its episodes with those file names, and the call returns only after two Allow
		/// answers and once the serial is on screen (up to 30 s). Each episode's parts must hold
		/// four arrays in Parts' order, or parts[i] throws.
		/// </summary>
		static Session Start(string serial, string firmware, params (uint timestamp, FileStatus status, int length, int patientTime, byte[][] parts)[] episodes)
		{
			var session = new Session { Root = Directory.CreateTempSubdirectory("neobeat-episodes").FullName, Serial = serial };
			var devices = Directory.CreateDirectory(Path.Combine(session.Root, "devices")).FullName;
			// Indexed like Parts: acceleration, ECG, slow data, event; the JSON below maps each
			// extension back to the same kind.
			var names = new[] { "nba", "nbe", "nbp", "nbt" };
			foreach (var e in episodes)
				for (var i = 0; i < 4; i++) File.WriteAllBytes(Path.Combine(devices, e.timestamp + "." + names[i]), e.parts[i]);
			// The MAC ends with the serial's last two characters, e.g. "NBEP130001" gives
			// "…:13:01", so the tests' devices differ as long as their serials do; the status is
			// written as its FileStatus number.
			File.WriteAllText(Path.Combine(devices, serial + ".json"), JsonConvert.SerializeObject(new
			{
				mac = "C0:FF:EE:00:13:" + serial.Substring(serial.Length - 2), serial, firmware, onStand = true,
				episodes = episodes.Select(e => new
				{
					e.timestamp, status = (int)e.status, length = e.length, patientTime = e.patientTime,
					acceleration = e.timestamp + ".nba", ecg = e.timestamp + ".nbe", parametrized = e.timestamp + ".nbp", @event = e.timestamp + ".nbt"
				})
			}));
			session.Host = HostSession.Start(devices, Path.Combine(session.Root, "data"));
			session.Device = Simulator.Find(serial);
			session.Host.Do("answer Allow");
			session.Host.Do("answer Allow");
			session.Host.WaitFor(serial, 30);
			return session;
		}

		/// <summary>Taps the NeoBeat's episode status and waits until its episode page has listed.</summary>
		static string OpenEpisodes(Session s)
		{
			// "#1" addresses the first NeoBeat shown, the only one in a session.
			s.Host.Do("tap EpisodeStatus#1");
			// The page name alone is not enough: rows are read only once the activity-indicator
			// overlay of the listing is gone.
			return WaitUntil(s.Host, screen => screen.Contains("(NeoBeatEpisodesPage)") && !screen.Contains("overlay #ActivityIndicator"), 30);
		}

		/// <summary>
		/// Polls every 100 ms; the condition is tried before the deadline, so a screen that matches
		/// on the last poll still returns, and a timeout carries the last screen in its message.
		/// </summary>
		static string WaitUntil(HostSession host, Func<string, bool> shown, double seconds = 20)
		{
			var until = DateTime.UtcNow.AddSeconds(seconds);
			while (true)
			{
				var screen = host.Screen();
				if (shown(screen)) return screen;
				if (DateTime.UtcNow > until) throw new TimeoutException("not shown within " + seconds + " s; the screen:" + Environment.NewLine + screen);
				Thread.Sleep(100);
			}
		}

		/// <summary>The rows' "on patient / duration" texts, top to bottom.</summary>
		static string[] Rows(string screen) => Regex.Matches(screen, "\"([^\"]+)\" #DurationOnPatientLabel#\\d+").Select(m => m.Groups[1].Value).ToArray();

		/// <summary>
		/// Icon name of a row's download label: "Phone" once the episode is stored on the phone,
		/// "DownloadTwo" while it is not. The literal "*" after the number keeps row 1 from
		/// matching row 10 and up.
		/// </summary>
		static string RowIcon(string screen, int row) => Regex.Match(screen, "\\{(\\w+)\\} #DownloadLabel#" + row + "\\*").Groups[1].Value;

		/// <summary>
		/// Stored episodes are keyed "&lt;timestamp&gt;_&lt;serial&gt;", e.g. T + 100 on
		/// "NBEP130002" gives "1762000100_NBEP130002"; null means it was never stored. Blocks on
		/// the database task.
		/// </summary>
		static DbEpisode Stored(string serial, uint timestamp) =>
			EpisodeDatabaseProvider.Database.GetAllEpisodesAsync().Result.SingleOrDefault(e => e.Id == timestamp + "_" + serial);

		/// <summary>
		/// Reads the simulator's state, not the app's, so it shows whether the app marked the
		/// episode on the NeoBeat.
		/// </summary>
		static FileStatus StatusOnDevice(Session s, uint timestamp) => s.Device.Episodes.Single(e => e.Timestamp == timestamp).Status;

		static bool TransferWindowShown(string screen) => screen.Contains("overlay #FileTransferWindow");

		[Fact]
		public void List_SetsTheClock_ShowsNewEpisodesFirst_FilterAndSortsBothWays()
		{
			const string serial = "NBEP130001";
			using var s = Start(serial, "1.2.8.26",
				(T, FileStatus.NeverTransferred, 900, 600, Parts(serial, T, 10, 120)),
				(T + 1000, FileStatus.Transferred, 300, 120, Parts(serial, T + 1000, 10, 120)),
				(T + 2000, FileStatus.NeverTransferred, 60, 30, Parts(serial, T + 2000, 10, 120)));
			// A clock far from now, so the range check after listing proves that opening the page
			// set it.
			s.Device.Clock = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);

			var screen = OpenEpisodes(s);

			Assert.InRange(s.Device.Clock, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
			// The filter starts on and hides the one Transferred episode: two of three are
			// offered.
			Assert.Contains("Switch #FilerSwitch: on", screen);
			Assert.Contains("\"Download 2 episodes\"", screen);
			var start = DateTimeOffset.FromUnixTimeSeconds(T + 2000).ToLocalTime();
			// Newest first, so row 1 is T + 2000; its text is patient time over length in m:ss, 30
			// s and 60 s giving "0:30 / 1:00".
			Assert.Contains($"row 1: \"{start:yyyy-MM-dd}\" #DateLabel#1 | \"{start:HH\\:mm\\:ss}\" #TimeLabel#1 | \"0:30 / 1:00\"", screen);
			Assert.Equal(new[] { "0:30 / 1:00", "10:00 / 15:00" }, Rows(screen));

			Assert.Equal(new[] { "0:30 / 1:00", "2:00 / 5:00", "10:00 / 15:00" }, Rows(s.Host.Do("toggle FilerSwitch")));
			// Each tap on a column header flips that column's order: Start ascending, then
			// descending again.
			Assert.Equal(new[] { "10:00 / 15:00", "2:00 / 5:00", "0:30 / 1:00" }, Rows(s.Host.Do("tap Start")));
			Assert.Equal(new[] { "0:30 / 1:00", "2:00 / 5:00", "10:00 / 15:00" }, Rows(s.Host.Do("tap Start")));
			// Ordered by time on patient, 600 s first, then the other way.
			Assert.Equal(new[] { "10:00 / 15:00", "2:00 / 5:00", "0:30 / 1:00" }, Rows(s.Host.Do("tap On patient / duration")));
			Assert.Equal(new[] { "0:30 / 1:00", "2:00 / 5:00", "10:00 / 15:00" }, Rows(s.Host.Do("tap On patient / duration")));
			// New before transferred, then the other way; the order within a status is kept.
			Assert.Equal(new[] { "0:30 / 1:00", "10:00 / 15:00", "2:00 / 5:00" }, Rows(s.Host.Do("tap Status")));
			Assert.Equal(new[] { "2:00 / 5:00", "0:30 / 1:00", "10:00 / 15:00" }, Rows(s.Host.Do("tap Status")));
			// Turning the filter back on hides the transferred row again.
			Assert.Equal(new[] { "0:30 / 1:00", "10:00 / 15:00" }, Rows(s.Host.Do("toggle FilerSwitch")));
			Assert.Empty(s.Host.Errors);
		}

		[Fact]
		public void Download_AllNewThenOne_ShowsProgress_StoresEachEpisodeParsed_RowsTurnLocal()
		{
			const string serial = "NBEP130002";
			// Heart rates 120, 0, 130 and 140: the expected 120 / 140 / 130 shows the zero is left
			// out, the mean being (120 + 130 + 140) / 3.
			var small = Parts(serial, T + 100, 2000, 120, 0, 130, 140);
			// The large episode's 2,000,000 ECG bytes keep the transfer open long enough to see
			// "1/2"; the Transferred episode at T is not among the new ones.
			using var s = Start(serial, "1.2.8.26",
				(T, FileStatus.Transferred, 60, 50, Parts(serial, T, 10, 90)),
				(T + 50, FileStatus.NeverTransferred, 900, 800, Parts(serial, T + 50, 2000000, 100, 110)),
				(T + 100, FileStatus.NeverTransferred, 240, 200, small));
			OpenEpisodes(s);

			// Newest first: the small episode, then the large one, during which one of two is done.
			// A warm run downloads both within the host's settle time, so the tap does not wait for it.
			var settle = s.Host.Settle;
			// With no settle time the tap returns at once, before the download can end; the old
			// value is put back for the later steps.
			s.Host.Settle = TimeSpan.Zero;
			s.Host.Do("tap DownloadAllEpisodesButton");
			// Waiting also ends when the window closes, so a run too fast to show progress fails
			// on the assertions below instead of timing out.
			var during = WaitUntil(s.Host, screen => screen.Contains("\"Progress: 1/2 ") || !TransferWindowShown(screen));
			s.Host.Settle = settle;
			Assert.Contains("\"Downloading 2 episodes\"", during);
			Assert.Contains("\"Progress: 1/2 episodes downloaded\"", during);
			Assert.Matches("\"Time remaining \\d+:\\d\\d\"", during);
			var after = WaitUntil(s.Host, screen => !TransferWindowShown(screen), 30);

			Assert.Equal(new[] { "Phone", "Phone" }, new[] { RowIcon(after, 1), RowIcon(after, 2) });
			// Nothing new is left, so the Download all button is gone.
			Assert.DoesNotContain("#DownloadAllEpisodesButton", after);
			var episode = Stored(serial, T + 100);
			Assert.Equal((120, 140, 130), (episode.HeartRateMin, episode.HeartRateMax, episode.HeartRateMean));
			// Battery voltage, live streaming, inactivity and post result exist only in the event
			// part that EventBytes wrote.
			Assert.Equal(("1.2.8.26", 3900, true, 600, 19), (episode.Firmware, episode.BatteryVoltage, episode.LiveStreaming, episode.Inactivity, episode.PostResult));
			Assert.Equal((240, 200, serial), (episode.EpisodeLength, episode.PatientTime, episode.NeoBeatSerialNo));
			// Each part of the stream lands in its own column.
			Assert.Equal(small, new[] { episode.AccelerometerDataContentBase64, episode.ECGDataContentBase64, episode.ParameterDataContentBase64, episode.EventDataContentBase64 }.Select(Convert.FromBase64String));
			// The large ECG is stored whole, and its two rates give 100 and 110.
			Assert.Equal((2000000, 100, 110), (Convert.FromBase64String(Stored(serial, T + 50).ECGDataContentBase64).Length, Stored(serial, T + 50).HeartRateMin, Stored(serial, T + 50).HeartRateMax));
			// A finished download marks each episode Transferred on the NeoBeat.
			Assert.Equal(FileStatus.Transferred, StatusOnDevice(s, T + 50));
			Assert.Equal(FileStatus.Transferred, StatusOnDevice(s, T + 100));

			// One episode by its row's icon: the one transferred earlier to another phone.
			Assert.Equal("DownloadTwo", RowIcon(s.Host.Do("toggle FilerSwitch"), 3));
			s.Host.Do("tap DownloadLabel#3");
			WaitUntil(s.Host, screen => RowIcon(screen, 3) == "Phone");
			// 90 is its only heart rate, so this row's own download stored it.
			Assert.Equal(90, Stored(serial, T).HeartRateMax);
			Assert.Empty(s.Host.Errors);
		}

		[Fact]
		public void Open_ADownloadedRowShowsItsDetailsAndCharts_BackReturnsToTheList()
		{
			const string serial = "NBEP130003";
			using var s = Start(serial, "1.2.8.26", (T + 300, FileStatus.NeverTransferred, 120, 90, Parts(serial, T + 300, 500, 120, 125, 130)));
			OpenEpisodes(s);
			// The first tap downloads the row; the same tap on a stored row opens it.
			s.Host.Do("tap DownloadLabel#1");
			WaitUntil(s.Host, screen => RowIcon(screen, 1) == "Phone");

			s.Host.Do("tap DownloadLabel#1");
			var details = s.Host.WaitFor("(EpisodeDetailsPage)");

			var start = DateTimeOffset.FromUnixTimeSeconds(T + 300).ToLocalTime();
			Assert.Contains($"\"{start:yyyy-MM-dd HH\\:mm\\:ss}\"", details);
			// One point per slow-data record: three heart rates, three points.
			Assert.Contains("Chart #Plot: 1 series, 3 points", details);
			// Length 120 s appears as "2:00"; the firmware, battery voltage and live-streaming
			// texts come from the event part.
			foreach (var text in new[] { "\"Heart rate\"", "\"2:00\"", "\"1.2.8.26\"", "\"" + serial + "\"", "\"3900 mV\"", "\"On\"", "\"10:00\"" })
				Assert.Contains(text, details);
			s.Host.Do("back");
			s.Host.WaitFor("(NeoBeatEpisodesPage)");
			Assert.Empty(s.Host.Errors);
		}

		[Fact]
		public void FirmwareOlderThan1214_BothDownloadsShowTransferNotPossible()
		{
			const string serial = "NBEP130004";
			using var s = Start(serial, "1.2.1.3", (T + 400, FileStatus.NeverTransferred, 60, 50, Parts(serial, T + 400, 10, 120)));
			OpenEpisodes(s);

			s.Host.Do("tap DownloadAllEpisodesButton");
			s.Host.WaitFor("! alert: File transfer - Update the NeoBeat firmware to download episodes. [OK]");
			s.Host.Do("answer OK");
			s.Host.Do("tap DownloadLabel#1");
			s.Host.WaitFor("! alert: File transfer - Update the NeoBeat firmware to download episodes. [OK]");
			s.Host.Do("answer OK");

			// No window opened, the NeoBeat's mark is unchanged and nothing is stored.
			Assert.False(TransferWindowShown(s.Host.Screen()));
			Assert.Equal(FileStatus.NeverTransferred, StatusOnDevice(s, T + 400));
			Assert.Null(Stored(serial, T + 400));
		}

		[Fact]
		public void EpisodeAlreadyOnThePhone_ByTimestamp_IsNotOfferedAgainAndOpens()
		{
			const string serial = "NBEP130005";
			using var s = Start(serial, "1.2.8.26", (T + 500, FileStatus.NeverTransferred, 60, 50, Parts(serial, T + 500, 10, 120)));
			OpenEpisodes(s);
			s.Host.Do("tap DownloadLabel#1");
			WaitUntil(s.Host, screen => RowIcon(screen, 1) == "Phone");
			// The NeoBeat still reports the episode new (its mark got lost), the phone has it.
			s.Device.Episodes.Single().Status = FileStatus.NeverTransferred;
			s.Host.Do("back");
			s.Host.WaitFor("(VisibleNeoBeatPage)");
			// The list page drops the old link when it appears; a tap before that loses its connect.
			ListPageJobsTests.WaitUntil(() => !s.Device.IsConnected, "the link was not dropped");

			var screen = OpenEpisodes(s);

			// The phone already holds "<timestamp>_<serial>", so the NeoBeat's NeverTransferred
			// mark no longer counts as unread.
			Assert.Contains("\"No unread episodes\"", screen);
			Assert.DoesNotContain("#DownloadAllEpisodesButton", screen);
			Assert.Equal("Phone", RowIcon(s.Host.Do("toggle FilerSwitch"), 1));
			s.Host.Do("tap DownloadLabel#1");
			s.Host.WaitFor("(EpisodeDetailsPage)");
			// Opening a stored episode leaves the NeoBeat's mark as it was.
			Assert.Equal(FileStatus.NeverTransferred, StatusOnDevice(s, T + 500));
		}

		[Fact]
		public void Cancel_StopsDisconnectsAndReconnects_ALinkLostLaterShowsThePopupAndReturnsToTheList()
		{
			const string serial = "NBEP130006";
			using var s = Start(serial, "1.2.8.26",
				(T + 600, FileStatus.NeverTransferred, 60, 50, Parts(serial, T + 600, 10, 120)),
				(T + 700, FileStatus.NeverTransferred, 900, 800, Parts(serial, T + 700, 4000000, 120)));
			OpenEpisodes(s);

			s.Host.Do("tap DownloadLabel#1");
			s.Host.WaitFor("[Cancel]");
			s.Host.Do("tap Cancel");
			s.Host.WaitFor("\"Cancelling…\"");

			Assert.True(SpinWait.SpinUntil(() => !s.Device.IsConnected, 3000), "the cancel disconnects");
			// The window closes once the page has reconnected.
			var reconnected = WaitUntil(s.Host, screen => !TransferWindowShown(screen), 10);
			Assert.True(s.Device.IsConnected);
			Assert.Equal("DownloadTwo", RowIcon(reconnected, 1));
			// A cancelled download stores nothing and leaves the NeoBeat's mark unchanged.
			Assert.Null(Stored(serial, T + 700));
			Assert.Equal(FileStatus.NeverTransferred, StatusOnDevice(s, T + 700));

			// The reconnected NeoBeat serves the next download.
			s.Host.Do("tap DownloadLabel#2");
			WaitUntil(s.Host, screen => RowIcon(screen, 2) == "Phone");
			Assert.NotNull(Stored(serial, T + 600));

			// The link lost during a transfer is not a cancel: the popup, then the NeoBeat list.
			s.Host.Do("tap DownloadLabel#1");
			s.Host.WaitFor("[Cancel]");
			// The host takes the NeoBeat out of reach in the middle of the transfer.
			s.Host.Do("device " + serial + " gone");
			s.Host.WaitFor("! alert: The NeoBeat disconnected. [OK]");
			s.Host.Do("answer OK");
			s.Host.WaitFor("(VisibleNeoBeatPage)");
			Assert.Null(Stored(serial, T + 700));
			Assert.Empty(s.Host.Errors);
		}

		[Fact]
		public void Listing_again_shows_each_episode_once_fills_the_list_on_the_main_thread_and_a_listing_that_fails_ends()
		{
			const string serial = "NBEP130007";
			using var s = Start(serial, "1.2.8.26",
				(T + 800, FileStatus.NeverTransferred, 60, 50, Parts(serial, T + 800, 10, 120)),
				(T + 900, FileStatus.Transferred, 120, 90, Parts(serial, T + 900, 10, 120)));
			OpenEpisodes(s);
			var model = MainLooper.Invoke(() => (NeoBeatEpisodesViewModel)Screen.CurrentPage().BindingContext);
			var offMainThread = 0;
			// Counts collection changes raised off the main thread; the listing must raise none.
			model.FileInfoList.CollectionChanged += (sender, e) => { if (!MainLooper.IsMainThread) offMainThread++; };

			// A second listing (a refresh) replaces the first.
			Assert.True(MainLooper.Invoke(model.GetUnreadEpisodes).Wait(30000));
			// The filter shows one new row, not two: the refresh replaced the first listing's rows
			// rather than adding to them.
			Assert.Equal(new[] { "0:50 / 1:00" }, Rows(s.Host.Screen()));
			// Sorted before comparing, since only which rows show is checked here.
			Assert.Equal(new[] { "0:50 / 1:00", "1:30 / 2:00" }, Rows(s.Host.Do("toggle FilerSwitch")).OrderBy(r => r));
			Assert.Equal(0, offMainThread);

			// A listing whose NeoBeat is lost fails at its first command and stops fetching.
			s.Host.Do("device " + serial + " gone");
			s.Host.WaitFor("! alert: The NeoBeat disconnected.");
			var listing = MainLooper.Invoke(model.GetUnreadEpisodes);
			// The listing's task faults, so Wait throws AggregateException within 10 s instead of
			// hanging.
			Assert.Throws<AggregateException>(() => listing.Wait(10000));
			// A failed listing still clears the fetching flag.
			Assert.False(model.IsFetchingFiles);
			Assert.Empty(s.Host.Errors);
		}

		[Fact]
		public void Download_that_fails_on_the_NeoBeat_closes_the_window_keeps_the_episodes_that_came_and_shows_back()
		{
			const string serial = "NBEP130008";
			using var s = Start(serial, "1.2.8.26",
				(T + 1100, FileStatus.NeverTransferred, 60, 50, Parts(serial, T + 1100, 10, 120)),
				(T + 1200, FileStatus.NeverTransferred, 120, 90, Parts(serial, T + 1200, 10, 120)));
			OpenEpisodes(s);
			// The older episode has left the NeoBeat since the listing: its download gets no data.
			s.Device.Episodes.Single(e => e.Timestamp == T + 1100).Timestamp = T + 1150;

			s.Host.Do("tap DownloadAllEpisodesButton");
			var after = WaitUntil(s.Host, screen => !TransferWindowShown(screen));

			// Row 1 (T + 1200) arrived; row 2, whose timestamp the NeoBeat no longer has, is not
			// on the phone and is still offered.
			Assert.Equal(new[] { "Phone", "DownloadTwo" }, new[] { RowIcon(after, 1), RowIcon(after, 2) });
			Assert.Contains("\"Download 1 episode\"", after);
			// The page's back button shows again after the failed download.
			Assert.True(MainLooper.Invoke(() => Xamarin.Forms.NavigationPage.GetHasBackButton(Screen.CurrentPage())));
			Assert.NotNull(Stored(serial, T + 1200));
			Assert.Empty(s.Host.Errors);
		}
	}
}
