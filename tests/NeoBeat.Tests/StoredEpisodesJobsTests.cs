// The stored episodes section (issue 14, jobs J27-J32: LocalEpisodesPage, EpisodeDetailsPage,
// FileShareHelper, ExcelGenerator, EpisodePdfView), driven through the host as a user would, with
// episodes downloaded from a simulated NeoBeat or stored as the download stores them; then the rules
// the jobs rest on.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using NeoBeat.Episodes;
using NeoBeat.Episodes.EpisodeDetails;
using NeoBeat.Episodes.Sort;
using NeoBeat.Models.Db;
using NeoBeat.Settings.User;
using Newtonsoft.Json.Linq;
using NPOI.XSSF.UserModel;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Forms;
using StandIn;
using StandIn.Host;
using Xamarin.Forms;
using Xunit;
using Zalrevel.NeoBeat.Files;
using Zalrevel.NeoBeat.Files.EventData;

namespace NeoBeat.Tests
{
	/// <summary>
	/// The xUnit collection keeps these tests from running in parallel with each other or with
	/// other classes in it, since they share the host UI, settings and database.
	/// </summary>
	[Collection("host")]
	public class StoredEpisodesJobsTests
	{
		/// <summary>
		/// Given to the copied device and to every stored row, so list columns and export names
		/// carry it.
		/// </summary>
		const string Serial = "NBSTORED14";
		// The two episodes of the sample NeoBeat 1, and two more days for stored copies.
		const uint Jan1 = 1735722000, Jan2 = 1735808400, Jan3 = 1735894800, Jan4 = 1735981200;
		/// <summary>
		/// Passed to DbEpisode and to ParameterizedDataParser; the details page, workbook and PDF
		/// show it as 1.2.8.26.
		/// </summary>
		static readonly Version Firmware = new Version("1.2.8.26");
		/// <summary>
		/// Built from this source file's folder through CallerFilePath, so the path does not depend
		/// on the working directory of the test run.
		/// </summary>
		static readonly string SampleDevices = Path.GetFullPath(Path.Combine(SourceFolder(), "..", "..", "stubs", "NeoBeatSimulator", "devices"));
		static readonly JObject SampleDevice = JObject.Parse(File.ReadAllText(Path.Combine(SampleDevices, "neobeat-1.json")));
		/// <summary>
		/// JSON keys naming an episode's four part files, which Start copies for each episode.
		/// </summary>
		static readonly string[] Parts = { "acceleration", "ecg", "parametrized", "event" };

		static string SourceFolder([CallerFilePath] string path = null) => Path.GetDirectoryName(path);

		sealed class Session : IDisposable
		{
			public string Root;
			public HostSession Host;

			public void Dispose()
			{
				// Advanced mode is turned off first so a test that switched it on does not carry
				// it into the next test.
				App.IsInAdvancedMode = false;
				Host?.Dispose();
				// An IOException is ignored so a folder still in use does not fail a test whose
				// assertions passed.
				try { Directory.Delete(Root, true); } catch (IOException) { }
				// The export folder is fixed at the first session of the test run, whose temp folder
				// the exports of later sessions bring back: removed with its emptied parents.
				var exports = new DirectoryInfo(FileShareHelper.FileFolderName);
				try
				{
					// Only folders under the temp path are removed; the loop then climbs the
					// parents and deletes each while it is empty, stopping at the first non-empty
					// one or one outside the temp path.
					if (exports.Exists && exports.FullName.StartsWith(Path.GetTempPath())) exports.Delete(true);
					for (var dir = exports.Parent; dir != null && dir.FullName.StartsWith(Path.GetTempPath()) && dir.Exists && !dir.EnumerateFileSystemInfos().Any(); dir = dir.Parent)
						dir.Delete();
				}
				catch (IOException) { }
			}
		}

		/// <summary>
		/// Starts the app with a copy of the sample NeoBeat 1 (its own serial, both episodes unread),
		/// answers the location prompt with Allow, runs beforeStorageAnswer, then answers the storage
		/// prompt.
		/// </summary>
		static Session Start(bool grantStorage = true, Action beforeStorageAnswer = null)
		{
			var session = new Session { Root = Directory.CreateTempSubdirectory("neobeat-stored").FullName };
			try
			{
				var devices = Directory.CreateDirectory(Path.Combine(session.Root, "devices")).FullName;
				// DeepClone leaves the shared sample untouched, so every session starts from the
				// same JSON.
				var device = (JObject)SampleDevice.DeepClone();
				device["serial"] = Serial;
				device["mac"] = "C0:FF:EE:00:14:01";
				foreach (var episode in device["episodes"])
				{
					// Both episodes are marked never transferred so the app lists them as new,
					// ready to download.
					episode["status"] = "NeverTransferred";
					foreach (var part in Parts) File.Copy(Path.Combine(SampleDevices, (string)episode[part]), Path.Combine(devices, (string)episode[part]));
				}
				File.WriteAllText(Path.Combine(devices, "nb.json"), device.ToString());
				session.Host = HostSession.Start(devices, Path.Combine(session.Root, "data"));
				session.Host.Do("answer Allow");
				// Location is asked first and storage second; the single-prompt assertion shows
				// the location answer was taken before storage is asked.
				session.Host.WaitFor("STORAGE");
				Assert.Contains("STORAGE", Assert.Single(HostUi.Prompts).Message);
				// The callback runs while the app still waits on the storage answer, so a test can
				// place files before the app's start work goes on.
				beforeStorageAnswer?.Invoke();
				session.Host.Do(grantStorage ? "answer Allow" : "answer Deny");
				// Waiting up to 30 s for the serial means the app has found the device before the
				// test acts.
				session.Host.WaitFor(Serial, 30);
				return session;
			}
			catch
			{
				// The using in the caller never receives the session on failure, so it is removed
				// here before the exception goes on.
				session.Dispose();
				throw;
			}
		}

		/// <summary>Stores a sample episode under another time as the download stores it (Episode, DbEpisode, InsertEpisode).</summary>
		static DbEpisode Store(int sample, uint timeStamp, ushort patientTime = 10, ushort? length = null, Action<DbEpisode> change = null)
		{
			var files = SampleFiles(sample);
			// Size is the sum of the four parts' lengths; rates and length come from the sample's
			// JSON unless length is given, so one field can be pushed to its limit.
			var info = new Zalrevel.NeoBeat.Files.FileInfo(timeStamp, (uint)files.Values.Sum(f => f.Length), FileStatus.Transferred,
				(ushort)SampleDevice["episodes"][sample]["ecgHz"], (ushort)SampleDevice["episodes"][sample]["accHz"], length ?? (ushort)SampleDevice["episodes"][sample]["length"], patientTime);
			var episode = new DbEpisode(new Episode(info, files, Serial, null, Firmware), Firmware);
			// change runs before the insert, so edited fields are what the database stores.
			change?.Invoke(episode);
			EpisodeDatabaseProvider.Database.InsertEpisode(episode);
			return episode;
		}

		static Dictionary<FileType, byte[]> SampleFiles(int sample)
		{
			byte[] Part(string name) => File.ReadAllBytes(Path.Combine(SampleDevices, (string)SampleDevice["episodes"][sample][name]));
			return new Dictionary<FileType, byte[]>
			{
				[FileType.Acceleration] = Part("acceleration"), [FileType.ECG] = Part("ecg"),
				[FileType.Parametrized] = Part("parametrized"), [FileType.Event] = Part("event")
			};
		}

		/// <summary>
		/// Blocks with Result, as these tests run synchronously.
		/// </summary>
		static List<DbEpisode> StoredEpisodes() => EpisodeDatabaseProvider.Database.GetAllEpisodesAsync().Result;

		/// <summary>
		/// Unix seconds in the machine's local time, the form the list and export names use.
		/// </summary>
		static DateTime Local(uint timeStamp) => DateTimeOffset.FromUnixTimeSeconds(timeStamp).LocalDateTime;

		/// <summary>The export name: NEOB_date_time_serial.extension, in local time.</summary>
		static string ExportName(uint timeStamp, string extension) =>
			"NEOB_" + Local(timeStamp).ToString("yyyy-MM-dd") + "_" + Local(timeStamp).ToString("HHmmss") + "_" + Serial + "." + extension;

		/// <summary>The texts of one named element in each list row, top to bottom (null where the row does not show it).</summary>
		static List<string> Column(string screen, string name) =>
			screen.Split('\n').Where(l => Regex.IsMatch(l, @"^\s*row \d+:")).Select(l =>
			{
				// Matches a quoted text or a braced icon name followed by #name#index; only one
				// group succeeds, so joining both gives the value, e.g. "0:13"
				// #OnPatientTimeLabel#2 yields 0:13 and {Phone} #DownloadLabel#1 yields Phone.
				var m = Regex.Match(l, "(?:\"([^\"]*)\"|\\{([^}]*)\\}) #" + name + "#\\d+");
				return m.Success ? m.Groups[1].Value + m.Groups[2].Value : null;
			}).ToList();

		static List<string> Dates(params uint[] timeStamps) => timeStamps.Select(t => Local(t).ToString("yyyy-MM-dd")).ToList();

		static void WaitUntil(Func<bool> condition, string what, double seconds = 15)
		{
			var end = DateTime.UtcNow.AddSeconds(seconds);
			// Polls every 100 ms; the exception message tells what was awaited.
			while (!condition())
			{
				if (DateTime.UtcNow > end) throw new TimeoutException(what);
				Thread.Sleep(100);
			}
		}

		/// <summary>Runs the action (tapping a share icon) and returns the files it handed to the share sheet.</summary>
		static List<string> Shared(HostSession host, string tap, int count)
		{
			// Counting before the tap returns only this tap's files, though HostUi.SharedFiles
			// keeps every earlier share of the run.
			var before = HostUi.SharedFiles.Count;
			host.Do(tap);
			WaitUntil(() => HostUi.SharedFiles.Count >= before + count, "nothing shared after " + tap + "; the screen:\n" + host.Screen());
			return HostUi.SharedFiles.Skip(before).ToList();
		}

		/// <summary>
		/// Waits for logout so the next step sees a signed-out user.
		/// </summary>
		static void LogOut() => new B2CUserProvider().LogoutAsync().Wait();

		[Fact]
		public void Browse_lists_the_episodes_downloaded_from_the_NeoBeat_newest_first_and_sorts_a_column_both_ways()
		{
			using var session = Start();
			var host = session.Host;
			host.Do("tap Episodes");
			// Nothing is stored yet, so the empty message must appear before the download.
			host.WaitFor("No stored episodes");

			host.Do("tap NeoBeat");
			host.WaitFor(Serial, 30);
			host.Do("tap EpisodeStatus#1");
			host.WaitFor("#DownloadAllEpisodesButton", 30);
			host.Do("tap DownloadAllEpisodesButton");
			// Both rows showing the Phone icon in DownloadLabel is taken as both episodes
			// downloaded; the wait allows 30 s.
			WaitUntil(() => Column(host.Screen(), "DownloadLabel").Count(icon => icon == "Phone") == 2, "the episodes were not downloaded", 30);
			host.Do("back");
			host.Do("tap Episodes");
			// Waiting for the second row's date makes sure both rows are rendered before the
			// columns are read.
			var screen = host.WaitFor("#DateLabel#2");
			Assert.DoesNotContain("No stored episodes", screen);
			// Jan2 is 86400 s after Jan1, so newest first puts it on top.
			Assert.Equal(Dates(Jan2, Jan1), Column(screen, "DateLabel"));
			Assert.Equal(new[] { Local(Jan2).ToString("HH:mm:ss"), Local(Jan1).ToString("HH:mm:ss") }, Column(screen, "TimeLabel"));
			Assert.Equal(new[] { "0:10", "0:13" }, Column(screen, "OnPatientTimeLabel"));
			Assert.Equal(new[] { Serial, Serial }, Column(screen, "SerialNumberLabel"));
			// Neither episode is clinical, so neither row shows the label and Column gives null.
			Assert.Equal(new string[] { null, null }, Column(screen, "ClinicalSessionLabel"));
			Assert.Contains("\"Case ID\"", screen);

			// The list came sorted newest first, so the first tap on Start sorts oldest first.
			screen = host.Do("tap Start");
			Assert.Equal(Dates(Jan1, Jan2), Column(screen, "DateLabel"));
			Assert.Contains("{SortVerticalUpBold} #sortByDateTimeLabel", screen);
			screen = host.Do("tap Start");
			Assert.Equal(Dates(Jan2, Jan1), Column(screen, "DateLabel"));
			Assert.Contains("{SortVerticalDownBold} #sortByDateTimeLabel", screen);

			// A new column starts largest first, and the previous column loses its sort icon.
			screen = host.Do("tap On patient");
			Assert.Equal(new[] { "0:13", "0:10" }, Column(screen, "OnPatientTimeLabel"));
			Assert.Contains("{SortVerticalDownBold} #sortByOnPatientTimeLabel", screen);
			Assert.DoesNotContain("#sortByDateTimeLabel", screen);
			screen = host.Do("tap On patient");
			Assert.Equal(new[] { "0:10", "0:13" }, Column(screen, "OnPatientTimeLabel"));
			Assert.Contains("{SortVerticalUpBold} #sortByOnPatientTimeLabel", screen);
			Assert.Empty(host.Errors);
		}

		[Fact]
		public void Delete_removes_confirmed_rows_singly_all_at_once_and_from_the_details_page_while_corrupt_rows_stay_hidden()
		{
			using var session = Start();
			var host = session.Host;
			Store(0, Jan1);
			Store(1, Jan2);
			Store(0, Jan3);
			// Rows at the corrupt limits: patient time, episode length, file size.
			var corrupt = new[]
			{
				Store(1, Jan4, patientTime: 65535), Store(1, Jan4 + 60, length: 65535),
				Store(1, Jan4 + 120, change: e => e.FileSize = 4200000000)
			};
			// The three later rows each differ from a valid one in a single field set to its
			// limit; the list must hide all three yet leave them in the database.
			host.Do("tap Episodes");
			var screen = host.WaitFor("#DateLabel#3");
			Assert.Equal(Dates(Jan3, Jan2, Jan1), Column(screen, "DateLabel"));

			// One row: declined, then confirmed.
			screen = host.Do("tap UploadStatus#1");
			Assert.Contains("\"1 selected\"", screen);
			host.Do("tap DeleteEpisodesIcon");
			host.WaitFor("Delete the selected episodes?");
			screen = host.Do("answer No");
			Assert.Equal(Dates(Jan3, Jan2, Jan1), Column(screen, "DateLabel"));
			host.Do("tap DeleteEpisodesIcon");
			screen = host.Do("answer Yes");
			// The selected top row was Jan3, so Jan2 and Jan1 remain.
			Assert.Equal(Dates(Jan2, Jan1), Column(screen, "DateLabel"));
			Assert.DoesNotContain("selected\"", screen);

			// From the details page.
			host.Do("tap row 1");
			host.WaitFor("(EpisodeDetailsPage)");
			host.Do("tap DeleteIcon");
			host.WaitFor("Delete this episode?");
			host.Do("answer Yes");
			screen = host.WaitFor("(LocalEpisodesPage)");
			Assert.Equal(Dates(Jan1), Column(screen, "DateLabel"));

			// All.
			host.Do("tap All");
			// All selects only the visible row, so the hidden rows are not deleted.
			host.WaitFor("\"1 selected\"");
			host.Do("tap DeleteEpisodesIcon");
			host.Do("answer Yes");
			host.WaitFor("No stored episodes");
			// Sorted ids show that exactly the three hidden rows survive.
			Assert.Equal(corrupt.Select(e => e.Id).OrderBy(id => id), StoredEpisodes().Select(e => e.Id).OrderBy(id => id));
			Assert.Empty(host.Errors);
		}

		[Fact]
		public void Export_in_simple_mode_shares_an_xlsx_per_selected_episode_that_NPOI_opens()
		{
			using var session = Start();
			var host = session.Host;
			// Signed out and not in advanced mode, each selected episode is exported as a single
			// xlsx instead of a zip.
			LogOut();
			// A clinical sign-off episode with case id C-1, which the workbook shows as Yes.
			Store(0, Jan1, patientTime: 13, change: e => { e.EpisodeId = "C-1"; e.EpisodeType = EpisodeType.ClinicalSignOff; });
			Store(1, Jan2);
			host.Do("tap Episodes");
			host.WaitFor("#DateLabel#2");
			host.Do("tap All");

			// Two selected episodes give two files, newest first, all in
			// FileShareHelper.FileFolderName.
			var files = Shared(host, "tap ShareEpisodeIcon", 2);
			Assert.Equal(new[] { ExportName(Jan2, "xlsx"), ExportName(Jan1, "xlsx") }, files.Select(Path.GetFileName));
			Assert.All(files, f => Assert.Equal(FileShareHelper.FileFolderName, Path.GetDirectoryName(f)));
			using (var stream = File.OpenRead(files[1]))
				AssertWorkbook(new XSSFWorkbook(stream), ExportName(Jan1, "xlsx"), "C-1", "Yes", SampleFiles(0)[FileType.Parametrized]);
			using (var stream = File.OpenRead(files[0]))
				AssertWorkbook(new XSSFWorkbook(stream), ExportName(Jan2, "xlsx"), null, "No", SampleFiles(1)[FileType.Parametrized]);
			Assert.Empty(host.Errors);
		}

		/// <summary>Six label/value rows, a blank row, the seven-column header, then one row per heart-rate sample.</summary>
		static void AssertWorkbook(XSSFWorkbook workbook, string fileName, string caseId, string clinical, byte[] parametrized)
		{
			var sheet = workbook.GetSheetAt(0);
			// Excel's 31-character limit cuts the name.
			Assert.Equal(Path.GetFileNameWithoutExtension(fileName).Substring(0, 31), sheet.SheetName);
			Assert.Equal("Case ID", sheet.GetRow(0).GetCell(0).StringCellValue);
			Assert.Equal(caseId ?? "", sheet.GetRow(0).GetCell(1).StringCellValue);
			Assert.Equal("1.2.8.26", sheet.GetRow(3).GetCell(1).StringCellValue);
			Assert.Equal(clinical, sheet.GetRow(4).GetCell(1).StringCellValue);
			// Row 6 is the blank row between the labels and the table, so it is never created.
			Assert.Null(sheet.GetRow(6));
			Assert.Equal(7, (int)sheet.GetRow(7).LastCellNum);
			var samples = ParameterizedDataParser.Parse(parametrized, Firmware);
			// The header is row 7 and samples start at row 8, so the last index is 7 plus the
			// sample count; 100 samples would end at row 107.
			Assert.Equal(7 + samples.Count, sheet.LastRowNum);
			Assert.Equal((double)samples.Last().HeartRate, sheet.GetRow(sheet.LastRowNum).GetCell(1).NumericCellValue);
		}

		[Fact]
		public void Export_in_advanced_mode_shares_a_zip_with_the_xlsx_the_csv_the_raw_parts_and_the_event_text()
		{
			using var session = Start();
			var host = session.Host;
			// Only the case id changes; the type stays as stored, which the workbook shows as No.
			Store(0, Jan1, patientTime: 13, change: e => e.EpisodeId = "C-7");
			Store(1, Jan2);
			// Advanced mode makes the export a zip; Session.Dispose switches it off again.
			App.IsInAdvancedMode = true;
			host.Do("tap Episodes");
			host.WaitFor("#DateLabel#2");
			// The list is newest first, so the second row is the Jan1 episode.
			host.Do("tap UploadStatus#2");

			var zip = Assert.Single(Shared(host, "tap ShareEpisodeIcon", 1));
			Assert.Equal(ExportName(Jan1, "zip"), Path.GetFileName(zip));
			using var archive = ZipFile.OpenRead(zip);
			// Entries are checked in order: workbook, csv, the raw acceleration, ECG and parameter
			// parts, and the event text, all named like the export.
			Assert.Equal(new[] { "xlsx", "csv", "nba", "nbe", "nbp", "nbt" }.Select(x => ExportName(Jan1, x)), archive.Entries.Select(e => e.FullName));
			var sample = SampleFiles(0);
			Assert.Equal(sample[FileType.Acceleration], Read(archive, "nba"));
			Assert.Equal(sample[FileType.ECG], Read(archive, "nbe"));
			Assert.Equal(sample[FileType.Parametrized], Read(archive, "nbp"));
			// The event part as "name: value" lines.
			var events = EventDataParser.Parse(sample[FileType.Event]);
			var lines = Encoding.UTF8.GetString(Read(archive, "nbt")).TrimEnd().Split(Environment.NewLine);
			// Each line's prefix up to and including ": " must equal the parsed event key, in the
			// same order.
			Assert.Equal(events.Select(e => e.Key + ": "), lines.Select(l => l.Substring(0, l.IndexOf(": ") + 2)));
			// The device identifier line carries the sample's own identifier, not the session
			// serial.
			Assert.Contains("NB00000001", lines.Single(l => l.StartsWith(EventDataNames.GetName(EventDataType.DEVICE_IDENTIFIER) + ": ")));
			Assert.Contains("C-7", Encoding.UTF8.GetString(Read(archive, "csv")));
			using (var stream = new MemoryStream(Read(archive, "xlsx")))
				AssertWorkbook(new XSSFWorkbook(stream), ExportName(Jan1, "xlsx"), "C-7", "No", sample[FileType.Parametrized]);
			Assert.Empty(host.Errors);
		}

		static byte[] Read(ZipArchive archive, string extension)
		{
			using var entry = archive.Entries.Single(e => e.FullName.EndsWith("." + extension)).Open();
			using var copy = new MemoryStream();
			entry.CopyTo(copy);
			return copy.ToArray();
		}

		[Fact]
		public void Signed_in_the_list_shows_the_not_uploaded_and_upload_failed_banners_and_exports_zips_without_csv()
		{
			using var session = Start();
			var host = session.Host;
			try
			{
				// Refusing every upload with 500 keeps both episodes pending after sign-in, which
				// brings up the failure banner.
				host.Cloud.RefuseWith = 500;
				Store(0, Jan1);
				Store(1, Jan2);
				host.Do("tap Settings");
				host.Do("tap Log in");
				host.WaitFor("! sign-in");
				host.Do("answer Sign in nurse14");
				WaitUntil(() => new B2CUserProvider().IsUserLoggedIn().Result, "not signed in");

				host.Do("tap Episodes");
				var screen = host.WaitFor("Episode upload failed (HTTP ");
				Assert.Contains("\"2 episodes not uploaded\"", screen);
				Assert.DoesNotContain("No internet connection", screen);
				Assert.Equal(new[] { "Phone", "Phone" }, Column(screen, "NotUploadedView"));
				// Flight mode must show the no-internet banner, and turning it off must clear it.
				host.Do("flight on");
				host.WaitFor("\"No internet connection\"");
				host.Do("flight off");
				WaitUntil(() => !host.Screen().Contains("No internet connection"), "the no internet banner stayed");

				host.Do("tap All");
				var zips = Shared(host, "tap ShareEpisodeIcon", 2);
				Assert.Equal(new[] { ExportName(Jan2, "zip"), ExportName(Jan1, "zip") }, zips.Select(Path.GetFileName));
				using var archive = ZipFile.OpenRead(zips[1]);
				// Signed in, the zip has no csv entry, unlike the advanced-mode export.
				Assert.Equal(new[] { "xlsx", "nba", "nbe", "nbp", "nbt" }.Select(x => ExportName(Jan1, x)), archive.Entries.Select(e => e.FullName));
				Assert.All(StoredEpisodes(), e => Assert.False(e.IsUploaded));
				Assert.Empty(host.Errors);
			}
			finally
			{
				// Signs out even when an assertion fails, so later tests start signed out.
				LogOut();
			}
		}

		[Fact]
		public void Details_show_the_facts_and_the_charts_of_the_data_and_a_zoom_or_pan_moves_every_chart_until_Reset()
		{
			using var session = Start();
			var host = session.Host;
			Store(0, Jan1, patientTime: 13);
			host.Do("tap Episodes");
			host.WaitFor("#DateLabel#1");
			host.Do("tap row 1");
			var screen = host.WaitFor("(EpisodeDetailsPage)");
			foreach (var fact in new[] { Local(Jan1).ToString("yyyy-MM-dd HH:mm:ss"), "10:15", Serial, "1.2.8.26", "NB00000001", "3950 mV", "On", "250 Hz", "10:00" })
				Assert.Contains("\"" + fact + "\"", screen);
			Assert.DoesNotContain("[Save changes]", screen);
			// Heart rate, activity, orientation and the time line; the raw data switch shows ECG,
			// signal quality, acceleration energy and acceleration instead of activity and orientation.
			Assert.Equal(4, Regex.Matches(screen, @"Chart[^:]*: \d+ series, [1-9]\d* points").Count);
			Assert.DoesNotContain("\"ECG\"", screen);
			screen = host.Do("toggle Switch");
			foreach (var title in new[] { "Heart rate", "ECG", "Signal quality", "Acceleration energy", "Acceleration" })
				Assert.Contains("\"" + title + "\"", screen);
			Assert.DoesNotContain("\"Orientation\"", screen);
			// After the switch six charts hold data.
			Assert.Equal(6, Regex.Matches(screen, @"Chart[^:]*: \d+ series, [1-9]\d* points").Count);
			Assert.DoesNotContain("\"Reset\"", screen);

			// Two fingers spread, then move, on the heart-rate chart, as its renderer passes touches to its PlotView.
			var plots = MainLooper.Invoke(() => Descendants(Application.Current.MainPage.Navigation.NavigationStack.Last()).OfType<PlotView>().ToList());
			var heartRate = plots[0];
			// The orientation areas close on their own time axis: each lower edge runs under its upper edge.
			var areas = plots.SelectMany(p => p.Model.Series.OfType<AreaSeries>()).Where(a => a.Points2.Count > 0).ToList();
			Assert.Equal(3, areas.Count);
			Assert.All(areas, a => Assert.Equal(a.Points.Select(p => p.X), a.Points2.Select(p => p.X)));
			// The full time window the charts show before any gesture and after Reset.
			var shown = Tuple.Create(0d, 17d);
			// First a spread of scale 2 with no move zooms in, then a 40-pixel move with scale 1
			// pans; after each, the heart-rate window must lie strictly inside 0 to 17 and differ
			// from the last.
			foreach (var (move, scale) in new[] { (0d, 2d), (40d, 1d) })
			{
				MainLooper.Invoke(() =>
				{
					var at = new ScreenPoint(heartRate.Width / 2, heartRate.Height / 2);
					heartRate.HandleTouchStarted(new OxyTouchEventArgs { Position = at });
					heartRate.HandleTouchDelta(new OxyTouchEventArgs { Position = at + new ScreenVector(move, 0), DeltaTranslation = new ScreenVector(move, 0), DeltaScale = new ScreenVector(scale, 1) });
					heartRate.HandleTouchCompleted(new OxyTouchEventArgs { Position = at + new ScreenVector(move, 0) });
				});
				var window = MainLooper.Invoke(() => plots.Select(TimeWindow).ToList());
				Assert.True(window[0].Item1 > 0 && window[0].Item2 < 17 && !window[0].Equals(shown), "the heart-rate chart shows " + window[0]);
				shown = window[0];
				// All charts must share the heart-rate window to six decimal places, so one
				// gesture moves every chart.
				Assert.All(window, w => Assert.Equal(window[0].Item1, w.Item1, 6));
				Assert.All(window, w => Assert.Equal(window[0].Item2, w.Item2, 6));
			}
			Assert.Contains("\"Reset\"", host.Screen());

			host.Do("tap Reset");
			// Reset returns every chart to 0 to 17 and hides its button.
			Assert.All(MainLooper.Invoke(() => plots.Select(TimeWindow).ToList()), w => Assert.Equal(Tuple.Create(0d, 17d), w));
			Assert.DoesNotContain("\"Reset\"", host.Screen());
			Assert.Empty(host.Errors);
		}

		[Fact]
		public void Details_and_the_PDF_of_an_episode_with_a_beat_in_its_first_ECG_samples_and_no_heart_rate_or_acceleration_samples_show_its_ECG()
		{
			using var session = Start();
			var host = session.Host;
			// Sample 10 of the ECG flagged as a beat, nearer the start than the delay its marker goes back by.
			var ecg = SampleFiles(0)[FileType.ECG];
			// The 0x87 mask keeps bits 7 and 0 to 2 of byte 21, and 6 << 3 writes 6 into bits 3 to
			// 6.
			ecg[21] = (byte)(ecg[21] & 0x87 | 6 << 3);
			// Empty parameter and accelerometer content leaves those charts with nothing to plot.
			Store(0, Jan1, change: e => { e.ECGDataContentBase64 = System.Convert.ToBase64String(ecg); e.ParameterDataContentBase64 = e.AccelerometerDataContentBase64 = ""; });
			host.Do("tap Episodes");
			host.WaitFor("#DateLabel#1");
			host.Do("tap row 1");
			host.WaitFor("(EpisodeDetailsPage)");
			Assert.Contains("\"ECG\"", host.Do("toggle Switch"));

			// The charts of the parameter data, without a plot, follow the ECG's time window and Reset as a no-op.
			MainLooper.Invoke(() =>
			{
				var charts = Descendants(Application.Current.MainPage.Navigation.NavigationStack.Last()).ToList();
				var axis = charts.OfType<Episodes.EpisodeDetails.Graph.Ecg.EcgChart>().Single().EcgPlot.XAxis;
				var heartRate = charts.OfType<Episodes.EpisodeDetails.Graph.HeartRate.HeartRateChart>().Single();
				// Each chart is given the ECG axis and then reset; an exception in any call fails
				// the Invoke.
				heartRate.SetScale(axis);
				heartRate.ReSetScale();
				var activity = charts.OfType<Episodes.EpisodeDetails.Graph.Motion.ActivityChart>().Single();
				activity.SetScale(axis);
				activity.ReSetScale();
				var orientation = charts.OfType<Episodes.EpisodeDetails.Graph.Orientation.OrientationChart>().Single();
				orientation.SetScale(axis);
				orientation.ReSetScale();
				var signalQuality = charts.OfType<Episodes.EpisodeDetails.Graph.SignalQuality.SignalQualityChart>().Single();
				signalQuality.SetScale(axis);
				signalQuality.ReSetScale();
			});
			// The PDF of such an episode must still be written and shared.
			Assert.Equal(ExportName(Jan1, "pdf"), Path.GetFileName(Assert.Single(Shared(host, "tap ShareIcon", 1))));
			Assert.Empty(host.Errors);
		}

		static Tuple<double, double> TimeWindow(PlotView plot)
		{
			// The first bottom axis is taken as the time axis.
			var axis = plot.Model.Axes.First(a => a.Position == AxisPosition.Bottom);
			return Tuple.Create(axis.ActualMinimum, axis.ActualMaximum);
		}

		/// <summary>
		/// Walks the logical tree depth first, each element before its children.
		/// </summary>
		static IEnumerable<Xamarin.Forms.Element> Descendants(Xamarin.Forms.Element element) =>
			new[] { element }.Concat(((IElementController)element).LogicalChildren.SelectMany(Descendants));

		[Fact]
		public void Editing_the_case_id_and_clinical_flag_shows_Save_which_stores_them_marks_the_episode_not_uploaded_and_updates_the_list()
		{
			using var session = Start();
			var host = session.Host;
			var stored = Store(0, Jan1, change: e => e.IsUploaded = true);
			host.Do("tap Episodes");
			// No case id is stored, so the row shows none.
			Assert.Equal(new string[] { null }, Column(host.WaitFor("#DateLabel#1"), "EpisodeIdLabel"));
			host.Do("tap row 1");
			host.WaitFor("(EpisodeDetailsPage)");

			host.Do("type \"Case ID\" C-17");
			host.WaitFor("[Save changes]");
			// Back to what is stored: nothing to save.
			Assert.DoesNotContain("[Save changes]", host.Do("type \"Case ID\" "));
			host.Do("type \"Case ID\" C-17");
			host.Do("toggle \"Clinical session\"");
			host.WaitFor("CheckBox: on");
			var screen = host.Do("tap Save changes");
			Assert.DoesNotContain("[Save changes]", screen);
			var saved = StoredEpisodes().Single();
			// Saving clears IsUploaded so the changed episode is uploaded again.
			Assert.Equal((stored.Id, "C-17", EpisodeType.ClinicalSignOff, false), (saved.Id, saved.EpisodeId, saved.EpisodeType, saved.IsUploaded));

			screen = host.Do("back");
			Assert.Contains("(LocalEpisodesPage)", screen);
			Assert.Equal(new[] { "C-17" }, Column(screen, "EpisodeIdLabel"));
			Assert.Equal(new[] { "CheckBold" }, Column(screen, "ClinicalSessionLabel"));
			Assert.Equal(new[] { "Phone" }, Column(screen, "NotUploadedView"));
			Assert.Empty(host.Errors);
		}

		[Fact]
		public void Share_as_PDF_writes_the_report_of_the_details_page_and_hands_it_to_the_share_sheet()
		{
			using var session = Start();
			var host = session.Host;
			Store(0, Jan1, patientTime: 13, change: e => e.EpisodeId = "C-9");
			host.Do("tap Episodes");
			host.WaitFor("#DateLabel#1");
			host.Do("tap row 1");
			host.WaitFor("(EpisodeDetailsPage)");

			var pdf = Assert.Single(Shared(host, "tap ShareIcon", 1));
			Assert.Equal(ExportName(Jan1, "pdf"), Path.GetFileName(pdf));
			Assert.Equal("NEOB_COMP", Path.GetFileName(Path.GetDirectoryName(pdf)));
			// Latin1 maps each byte to one character, so the PDF's text operators survive
			// decoding.
			var text = Encoding.Latin1.GetString(File.ReadAllBytes(pdf));
			Assert.StartsWith("%PDF-", text);
			// Each shown string must appear as a PDF text operator, (text) Tj.
			foreach (var shown in new[] { Local(Jan1).ToString("yyyy-MM-dd HH:mm:ss"), "10:15", Serial, "C-9", "Heart rate", "1.2.8.26", "3950 mV" })
				Assert.Contains("(" + shown + ") Tj", text);
			Assert.DoesNotContain("(busy)", host.Screen());
			Assert.Empty(host.Errors);
		}

		[Fact]
		public void Old_export_files_are_deleted_at_start_only_when_storage_permission_is_granted()
		{
			// Denied first, then granted; each pass runs its own session.
			foreach (var grant in new[] { false, true })
			{
				string old = null;
				using (Start(grant, () =>
				{
					// The app waits on the storage prompt; an earlier run's export is in the folder.
					old = Path.Combine(Directory.CreateDirectory(FileShareHelper.FileFolderName).FullName, ExportName(Jan1, "zip"));
					File.WriteAllText(old, "old");
				}))
				{
					// The old export survives only when storage is denied.
					Assert.Equal(!grant, File.Exists(old));
				}
				// Removes the file the denied pass left behind.
				if (File.Exists(old)) File.Delete(old);
			}
		}

		[Fact]
		public void Sorting_a_column_goes_newest_or_largest_first_then_toggles_and_the_icon_shows_the_next_direction()
		{
			// The two rows differ in every sorted field, so each column has one descending order.
			var older = new EpisodesViewModel(null) { TimeStamp = Jan1, OnPatientTime = 90, NeoBeatSerialNo = "NB00000002", EpisodeId = "B", IsClinicalSession = true };
			var newer = new EpisodesViewModel(null) { TimeStamp = Jan2, OnPatientTime = 30, NeoBeatSerialNo = "NB00000001", EpisodeId = "A", IsClinicalSession = false };
			var cases = new Dictionary<SortPriority, EpisodesViewModel[]>
			{
				[SortPriority.ByDate] = new[] { newer, older },
				[SortPriority.OnPatientTime] = new[] { older, newer },
				[SortPriority.ByNeoBeatId] = new[] { older, newer },
				[SortPriority.ByEpisodeId] = new[] { older, newer },
				[SortPriority.ByClinicalSession] = new[] { older, newer },
			};
			var helper = new LocalEpisodeSortHelper();
			// Every column starts flagged true, showing the down icon.
			foreach (var column in cases.Keys) helper.SortColumns.Add(column.ToString(), true);

			foreach (var (column, descending) in cases)
			{
				var key = column.ToString();
				Assert.Equal(Zalrevel.NeoBeat.Forms.Icon.SortVerticalDownBold, helper.GetIconForSortPriority(key));
				// The first sort of reversed input gives descending order and flips the icon to
				// up, the direction of the next tap.
				Assert.Equal(descending, helper.Sort(new[] { descending[1], descending[0] }, column));
				Assert.Equal(Zalrevel.NeoBeat.Forms.Icon.SortVerticalUpBold, helper.GetIconForSortPriority(key));
				// The second sort gives ascending order and the icon returns to down.
				Assert.Equal(descending.Reverse(), helper.Sort(descending, column));
				Assert.Equal(Zalrevel.NeoBeat.Forms.Icon.SortVerticalDownBold, helper.GetIconForSortPriority(key));
			}
			// A missing case id or serial sorts as empty rather than failing.
			var blank = new EpisodesViewModel(null) { TimeStamp = Jan3 };
			// After its two sorts ByEpisodeId is descending again; the missing id sorts after A.
			Assert.Equal(new[] { newer, blank }, helper.Sort(new[] { blank, newer }, SortPriority.ByEpisodeId));
			Assert.Equal(new[] { newer, blank }, helper.Sort(new[] { blank, newer }, SortPriority.ByNeoBeatId));
		}
	}
}
