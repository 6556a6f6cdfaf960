// The settings page and the episode upload (issue 15, jobs J2 and J33-J36), driven through the host
// as a user would, with episodes stored as the download stores them from the sample NeoBeat's files;
// then the rules the jobs rest on. The upload rule itself is tested in SignInUploadTests.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NeoBeat.AppResources;
using NeoBeat.Episodes.ViewModel;
using NeoBeat.Models.Db;
using NeoBeat.Settings.User;
using NeoBeat.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StandIn;
using StandIn.Host;
using Xunit;
using Zalrevel.NeoBeat.Files;

namespace NeoBeat.Tests
{
	/// <summary>
	/// The shared "host" collection keeps these tests from running alongside the other host-driven
	/// tests. They all share the app's static episode database, sign-in and shared-files list.
	/// </summary>
	[Collection("host")]
	public class SettingsJobsTests
	{
		/// <summary>
		/// The serial given to every stored episode. The Episodes page shows it, and the alias
		/// rename matches on it.
		/// </summary>
		const string Serial = "NBSETTIN15";
		/// <summary>
		/// Two episode timestamps exactly 86400 apart. The rename test steps on from Jan1 in
		/// increments of 600.
		/// </summary>
		const uint Jan1 = 1735722000, Jan2 = 1735808400;
		static readonly Version Firmware = new Version("1.2.8.26");
		/// <summary>
		/// Resolved from this source file's folder, so the sample devices are found whatever the
		/// test run's working directory is.
		/// </summary>
		static readonly string SampleDevices = Path.GetFullPath(Path.Combine(SourceFolder(), "..", "..", "stubs", "NeoBeatSimulator", "devices"));
		static readonly JObject SampleDevice = JObject.Parse(File.ReadAllText(Path.Combine(SampleDevices, "neobeat-1.json")));

		/// <summary>
		/// CallerFilePath fills in this file's compile-time path, so the result is the test source
		/// folder, not the build output folder.
		/// </summary>
		static string SourceFolder([CallerFilePath] string path = null) => Path.GetDirectoryName(path);

		sealed class Session : IDisposable
		{
			public string Root;
			public HostSession Host;
			/// <summary>
			/// The app's data folder inside Root. A later host process pointed at it sees the same
			/// stored settings.
			/// </summary>
			public string Data => Path.Combine(Root, "data");

			public void Dispose()
			{
				// The sign-in lives on in this process (as MSAL's cache does on a phone): later tests start signed out.
				if (Host != null) Task.Run(() => new B2CUserProvider().LogoutAsync()).Wait();
				// Host stays null when Start fails before the host runs, hence the null checks.
				Host?.Dispose();
				// Deleting Root is best effort: a file still held open leaves the folder behind
				// instead of failing the test.
				try { Directory.Delete(Root, true); } catch (IOException) { }
			}
		}

		/// <summary>Starts the app with no NeoBeat near, allows the location prompt and answers the storage prompt.</summary>
		static Session Start(bool grantStorage = true)
		{
			// Root is created before the host starts, so Dispose can remove whatever a failed
			// start leaves behind.
			var session = new Session { Root = Directory.CreateTempSubdirectory("neobeat-settings").FullName };
			try
			{
				session.Host = HostSession.Start(null, session.Data);
				// The location prompt comes first. The storage prompt follows and is answered
				// according to grantStorage.
				session.Host.Do("answer Allow");
				session.Host.WaitFor("STORAGE");
				session.Host.Do(grantStorage ? "answer Allow" : "answer Deny");
				return session;
			}
			catch
			{
				// using never receives a session whose start failed, so the half-built session is
				// disposed here before the exception is rethrown.
				session.Dispose();
				throw;
			}
		}

		/// <summary>A sample NeoBeat 1 episode at another time, as the download makes it (Episode, DbEpisode).</summary>
		static DbEpisode Episode(int sample, uint timeStamp)
		{
			// Reads the part file named for this sample entry in neobeat-1.json.
			byte[] Part(string name) => File.ReadAllBytes(Path.Combine(SampleDevices, (string)SampleDevice["episodes"][sample][name]));
			var files = new Dictionary<FileType, byte[]>
			{
				[FileType.Acceleration] = Part("acceleration"), [FileType.ECG] = Part("ecg"),
				[FileType.Parametrized] = Part("parametrized"), [FileType.Event] = Part("event")
			};
			// FileSize is the sum of the four part lengths. The two sample rates come from the
			// sample entry, and the last two numbers are passed as they stand.
			var info = new Zalrevel.NeoBeat.Files.FileInfo(timeStamp, (uint)files.Values.Sum(f => f.Length), FileStatus.Transferred,
				(ushort)SampleDevice["episodes"][sample]["ecgHz"], (ushort)SampleDevice["episodes"][sample]["accHz"], 15, 13);
			// The episode is built with the fixed Serial and Firmware and then wrapped as a
			// DbEpisode, the way the download stores it.
			return new DbEpisode(new Zalrevel.NeoBeat.Files.Episode(info, files, Serial, null, Firmware), Firmware);
		}

		static DbEpisode Store(int sample, uint timeStamp, string caseId = null)
		{
			var episode = Episode(sample, timeStamp);
			// EpisodeId holds the case ID that the edit page types. null leaves the case ID unset.
			episode.EpisodeId = caseId;
			// Inserts straight into the static database that the running host reads, with no
			// download involved.
			EpisodeDatabaseProvider.Database.InsertEpisode(episode);
			return episode;
		}

		/// <summary>
		/// Re-reads the row by Id so assertions see the database state rather than the in-memory
		/// object. Single fails if the row is missing or duplicated.
		/// </summary>
		static DbEpisode Stored(DbEpisode episode) => EpisodeDatabaseProvider.Database.GetAllEpisodesAsync().Result.Single(e => e.Id == episode.Id);

		/// <summary>
		/// The host's cloud stores each accepted upload as Id.json in its folder.
		/// </summary>
		static string InCloud(Session s, DbEpisode episode) => Path.Combine(s.Host.Cloud.Folder, episode.Id + ".json");

		/// <summary>
		/// Polls every 100 ms and throws a TimeoutException naming what it awaited once the given
		/// seconds (10 by default) have passed.
		/// </summary>
		static void WaitUntil(Func<bool> condition, string what, double seconds = 10)
		{
			var watch = Stopwatch.StartNew();
			while (!condition())
			{
				if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException(what);
				Thread.Sleep(100);
			}
		}

		/// <summary>Taps the login row on the settings page and signs in with the typed name (first signing out a user left by another test).</summary>
		static void SignIn(Session s, string name)
		{
			// If a user left by an earlier test is still signed in, the row reads "Log out", and
			// tapping it signs that user out first.
			if (s.Host.Do("tap Settings").Contains("\"Log out\""))
			{
				s.Host.Do("tap LoginSection");
				s.Host.WaitFor("\"Log in\"");
			}
			s.Host.Do("tap LoginSection");
			// The host raises its sign-in prompt, the answer types the name, and the signed-in
			// name then appears on screen.
			s.Host.WaitFor("! sign-in");
			s.Host.Do("answer \"Sign in\" " + name);
			s.Host.WaitFor("\"" + name + "\"");
		}

		[Fact]
		public void Login_row_signs_in_with_the_typed_name_signs_out_and_signs_in_again()
		{
			using var s = Start();
			SignIn(s, "nurse@example.org");
			Assert.Contains("\"Log out\"", s.Host.Screen());

			s.Host.Do("tap LoginSection");
			var screen = s.Host.WaitFor("\"Log in\"");
			Assert.DoesNotContain("nurse@example.org", screen);

			SignIn(s, "midwife");
			// The second sign-in replaces the first user instead of keeping it.
			Assert.Equal("midwife", App.LoggedInUser.UserName);
		}

		[Fact]
		public void Signed_in_the_stored_episodes_go_to_the_cloud_after_a_refusal_that_shows_its_HTTP_code()
		{
			using var s = Start();
			var episodes = new[] { Store(0, Jan1), Store(1, Jan2) };
			// Every upload is refused with 503 until RefuseWith is reset to 0.
			s.Host.Cloud.RefuseWith = 503;

			SignIn(s, "nurse");
			s.Host.Do("tap Episodes");
			// The refusal shows on the Episodes page with its HTTP code. Both episodes count as
			// not transferred, and nothing has reached the cloud.
			var screen = s.Host.WaitFor(Localization.EpisodeUploadFailed + " (HTTP 503)");
			Assert.Contains(string.Format(Localization.EpisodesNotTransferred, 2), screen);
			Assert.Empty(Directory.GetFiles(s.Host.Cloud.Folder));

			// The settings page starts the upload again when it appears.
			s.Host.Cloud.RefuseWith = 0;
			s.Host.Do("tap Settings");
			WaitUntil(() => episodes.All(e => File.Exists(InCloud(s, e))), "both episodes in the cloud");
			s.Host.Do("tap Episodes");
			WaitUntil(() => !s.Host.Screen().Contains("not uploaded") && !s.Host.Screen().Contains("HTTP"), "the banners gone");
			foreach (var episode in episodes)
			{
				var sent = JObject.Parse(File.ReadAllText(InCloud(s, episode)));
				// The cloud copy carries the same base64 ECG and event data as the stored row, and
				// the stored row is now flagged as uploaded.
				Assert.Equal(episode.ECGDataContentBase64, (string)sent["ECGDataContentBase64"]);
				Assert.Equal(episode.EventDataContentBase64, (string)sent["EventDataContentBase64"]);
				Assert.True(Stored(episode).IsUploaded);
			}
		}

		[Fact]
		public void An_edited_episode_is_sent_again_but_only_once_the_phone_is_back_online()
		{
			using var s = Start();
			var episode = Store(0, Jan1);
			SignIn(s, "nurse");
			WaitUntil(() => File.Exists(InCloud(s, episode)), "the episode in the cloud");

			// Flight mode takes the phone offline, so the edit made below cannot be sent yet.
			s.Host.Do("flight on");
			s.Host.Do("tap Episodes");
			s.Host.WaitFor(Serial);
			s.Host.Do("tap row 1");
			s.Host.Do("type \"Case ID\" CASE-15");
			s.Host.Do("tap Save changes");
			s.Host.Do("back");
			// Saving marks the episode as not uploaded at once, while the cloud copy still lacks
			// the new case ID.
			s.Host.WaitFor(string.Format(Localization.EpisodeNotTransferred, 1));
			Assert.False(Stored(episode).IsUploaded);
			Assert.DoesNotContain("CASE-15", File.ReadAllText(InCloud(s, episode)));

			s.Host.Do("flight off");
			// Once the phone is back online, the edited episode is sent without any further tap,
			// and the cloud JSON now carries the new EpisodeId.
			WaitUntil(() => File.ReadAllText(InCloud(s, episode)).Contains("\"EpisodeId\":\"CASE-15\""), "the edited episode in the cloud");
			WaitUntil(() => !s.Host.Screen().Contains("not uploaded"), "the banner gone");
			Assert.True(Stored(episode).IsUploaded);
		}

		[Fact]
		public void Episodes_opened_offline_show_the_no_internet_banner_and_opened_online_do_not()
		{
			using var s = Start();
			SignIn(s, "nurse");
			s.Host.Do("flight on");
			// The banners show only above a list with episodes.
			Store(0, Jan1);
			s.Host.Do("tap Episodes");
			s.Host.WaitFor("\"" + Localization.NoInternetMessage + "\"");

			s.Host.Do("flight off");
			s.Host.Do("tap Settings");
			s.Host.Do("tap Episodes");
			s.Host.WaitFor(Serial);
			// The wait of 1 returns the screen after a pause, which gives a banner time to appear
			// before its absence is checked.
			Assert.DoesNotContain(Localization.NoInternetMessage, s.Host.Do("wait 1"));
		}

		[Fact]
		public void Backup_asks_for_storage_and_a_password_of_four_and_shares_the_encrypted_episodes()
		{
			// Storage is denied at start, so the backup has to ask for the permission itself.
			using var s = Start(grantStorage: false);
			s.Host.Do("tap Settings");
			// An empty database is refused before any permission is asked.
			s.Host.Do("tap BackUpRow");
			s.Host.WaitFor(Localization.DatabaseEmptyErrorMessage);
			// The empty-database check runs before any permission prompt appears.
			Assert.DoesNotContain("! permission", s.Host.Do("answer OK"));
			var episodes = new[] { Store(0, Jan1, "CASE-1"), Store(1, Jan2) };

			s.Host.Do("tap BackUpRow");
			s.Host.WaitFor("STORAGE");
			s.Host.Do("answer Allow");
			s.Host.WaitFor(Localization.SetDatabasePasswordTitle);
			// The Backup button stays off below four characters.
			s.Host.Do("answer Backup 123");
			// With only three characters the password dialog stays up and asks again.
			s.Host.WaitFor(Localization.SetDatabasePasswordTitle);
			s.Host.Do("answer Backup 1234");

			// The backup is shared through HostUi.SharedFiles. Filtering on Root ignores files
			// shared by earlier tests.
			WaitUntil(() => HostUi.SharedFiles.Any(f => f.StartsWith(s.Root)), "a shared backup");
			var backup = HostUi.SharedFiles.Single(f => f.StartsWith(s.Root));
			// The shared name carries a date and time stamp and ends in .json.aes.
			Assert.Matches(@"^NEOB_BACKUP_\d{4}-\d\d-\d\d_\d{6}\.json\.aes$", Path.GetFileName(backup));
			// The case ID must not appear in the shared bytes, which are encrypted.
			Assert.DoesNotContain("CASE-1", File.ReadAllText(backup));
			var json = Path.Combine(s.Root, "backup.json");
			AESFileCryptographyHelper.DecryptFile(backup, json, "1234");
			var backedUp = JsonConvert.DeserializeObject<List<DbEpisode>>(File.ReadAllText(json));
			// Decrypted with its password, the backup holds exactly the stored episodes, compared
			// through their JSON.
			Assert.Equal(episodes.Select(JsonConvert.SerializeObject), backedUp.Select(JsonConvert.SerializeObject));
		}

		[Fact]
		public void Restore_takes_an_aes_backup_with_its_password_adds_only_episodes_not_stored_and_uploads_them()
		{
			using var s = Start();
			// The backup as the backup writes it: the stored episodes as JSON, encrypted.
			var backedUp = new List<DbEpisode> { Episode(0, Jan1), Episode(1, Jan2) };
			var json = Path.Combine(s.Root, "episodes.json");
			File.WriteAllText(json, JsonConvert.SerializeObject(backedUp));
			// EncryptFile writes the output with .aes appended and returns that path.
			var backup = AESFileCryptographyHelper.EncryptFile(json, "secret", Path.Combine(s.Root, "NEOB_BACKUP_2025-01-03_120000.json"));
			// One in about 256 wrong passwords passes AES's padding check and gives garbage instead: take one that does not.
			var wrong = Enumerable.Range(0, 20).Select(i => "wrong" + i).First(p => !Decrypts(backup, p));
			// Matches the first backed-up episode. The restore must keep this row and its case ID
			// and must not add that episode a second time.
			var kept = Store(0, Jan1, "KEPT");
			SignIn(s, "nurse");
			WaitUntil(() => File.Exists(InCloud(s, kept)), "the stored episode in the cloud");

			s.Host.Do("tap RestoreRow");
			s.Host.Do("answer Open " + json);
			// A plain JSON file is refused as the wrong format before any password is asked for.
			s.Host.WaitFor(Localization.WrongFileFormatErrorMessag);
			s.Host.Do("answer OK");
			s.Host.Do("tap RestoreRow");
			s.Host.Do("answer Open " + backup);
			s.Host.WaitFor(Localization.UnlockDatabase);
			s.Host.Do("answer Unlock " + wrong);
			// A wrong password ends in the restore-failed message, and the same backup can then be
			// opened again.
			s.Host.WaitFor(Localization.DatabaseRestoredFailedMessage);
			s.Host.Do("answer OK");
			s.Host.Do("tap RestoreRow");
			s.Host.Do("answer Open " + backup);
			s.Host.Do("answer Unlock secret");
			s.Host.WaitFor(Localization.DatabaseRestoredMessage);

			// The restore starts the upload of what it added.
			WaitUntil(() => File.Exists(InCloud(s, backedUp[1])) && Stored(backedUp[1]).IsUploaded, "the restored episode uploaded");
			var stored = EpisodeDatabaseProvider.Database.GetAllEpisodesAsync().Result;
			// Only the episode that was not already stored is added, after the kept row, and the
			// kept row still holds KEPT.
			Assert.Equal(new[] { kept.Id, backedUp[1].Id }, stored.Select(e => e.Id));
			Assert.Equal("KEPT", stored[0].EpisodeId);
			// The restored row equals the backed-up episode except for IsUploaded, which the
			// upload has set.
			backedUp[1].IsUploaded = true;
			Assert.Equal(JsonConvert.SerializeObject(backedUp[1]), JsonConvert.SerializeObject(stored[1]));
			s.Host.Do("answer OK");
			s.Host.Do("tap Episodes");
			s.Host.WaitFor("List: 2 rows");
		}

		static bool Decrypts(string file, string password)
		{
			// A CryptographicException counts as not decrypting. Any output without an exception
			// counts as decrypting, even if it is garbage.
			try { AESFileCryptographyHelper.DecryptFile(file, file + ".try", password); return true; }
			catch (CryptographicException) { return false; }
		}

		[Fact]
		public void Fifth_title_tap_shows_the_debug_switch_which_is_stored_and_makes_the_next_start_use_the_test_sign_in()
		{
			using var s = Start();
			s.Host.Do("tap Settings");
			// Four taps on the title leave the debug check box hidden. The fifth tap shows it,
			// unchecked.
			for (var i = 0; i < 4; i++) Assert.DoesNotContain("CheckBox", s.Host.Do("tap title"));
			s.Host.Do("tap title");
			s.Host.WaitFor("CheckBox: off");
			s.Host.Do("toggle \"Use test webserver\"");
			s.Host.WaitFor("CheckBox: on");
			// The toggle is persisted, as a freshly constructed NeoBeatSettings reads it back.
			Assert.True(new NeoBeatSettings().IsInDebugMode);
			// Ends this app session before a separate process starts on the same data folder.
			s.Host.Dispose();

			// The next start is a new app process on the same phone storage (the start command).
			var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
			{
				RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
				WorkingDirectory = AppContext.BaseDirectory,
			};
			// Host.dll starts with --data pointing at the same folder, so it reads the stored
			// debug setting.
			foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--data", s.Data }) start.ArgumentList.Add(arg);
			using var host = Process.Start(start);
			// Stderr is read concurrently so that neither pipe fills up and blocks the child while
			// stdout is read to the end.
			var errors = host.StandardError.ReadToEndAsync();
			// All commands are written at once and stdin is closed, so the host runs them, reaches
			// quit and exits.
			host.StandardInput.Write("tap Settings\ntap LoginSection\nquit\n");
			host.StandardInput.Close();
			var output = host.StandardOutput.ReadToEnd();
			Assert.True(host.WaitForExit(60000), "the host did not end");
			// With debug mode on, the sign-in prompt names the test sign-in server. The text may
			// appear on either stream.
			Assert.Contains("! sign-in: Sign in - https://neobeattest.b2clogin.com/", output + errors.Result);
		}

		[Fact]
		public void Aes_backup_file_decrypts_to_its_bytes_only_with_its_password_and_is_free_again_after_a_wrong_one()
		{
			var root = Directory.CreateTempSubdirectory("neobeat-aes").FullName;
			// The app's error log goes here, not to an earlier session's storage.
			AppData.Folder = root;
			try
			{
				var plain = Path.Combine(root, "db.json");
				// Mixes non-ASCII letters into several kilobytes of text, so the plaintext
				// includes multi-byte UTF-8 characters.
				var bytes = Encoding.UTF8.GetBytes(new string('e', 40) + "ÆØÅ" + string.Join(",", Enumerable.Range(0, 3000)));
				File.WriteAllBytes(plain, bytes);
				var first = AESFileCryptographyHelper.EncryptFile(plain, "pass word", Path.Combine(root, "first"));
				var second = AESFileCryptographyHelper.EncryptFile(plain, "pass word", Path.Combine(root, "again"));
				Assert.Equal(Path.Combine(root, "again.aes"), second);
				// A new random salt each time: the same file and password never give the same bytes.
				Assert.NotEqual(File.ReadAllBytes(first).Take(32), File.ReadAllBytes(second).Take(32));
				// The remainder also differs, not only the first 32 bytes, so the whole ciphertext
				// changes with each encryption.
				Assert.NotEqual(File.ReadAllBytes(first).Skip(32), File.ReadAllBytes(second).Skip(32));

				foreach (var file in new[] { first, second })
				{
					var output = Path.Combine(root, "out");
					// DecryptFile returns the output path it wrote to.
					Assert.Equal(output, AESFileCryptographyHelper.DecryptFile(file, output, "pass word"));
					Assert.Equal(bytes, File.ReadAllBytes(output));
				}

				var rejected = 0;
				// Near misses that differ by case, a space, one letter or length, plus unrelated
				// short passwords.
				foreach (var wrong in new[] { "pass Word", "password", "pass word ", "x", "1234", "pass wore" })
				{
					var output = Path.Combine(root, "wrong");
					try { AESFileCryptographyHelper.DecryptFile(second, output, wrong); }
					catch (CryptographicException) { rejected++; }
					// Whether or not the wrong password throws, an output file must exist and must
					// never hold the plaintext.
					Assert.NotEqual(bytes, File.ReadAllBytes(output));
					// The backup can be opened again at once (a retry with the right password).
					using (new FileStream(second, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
				}
				// At least one of the six must be rejected outright, because a wrong key can still
				// pass the padding check.
				Assert.True(rejected > 0);
			}
			finally
			{
				try { Directory.Delete(root, true); } catch (IOException) { }
			}
		}

		[Fact]
		public void Episodes_page_fills_its_list_on_the_main_thread()
		{
			using var s = Start();
			Store(0, Jan1);
			Store(1, Jan2);
			var offMainThread = 0;
			// Runs on the main looper, so the tap and the handler subscription happen before the
			// list can fill.
			MainLooper.Invoke(() =>
			{
				Assert.Null(Screen.Read().Tap("Episodes"));
				((LocalEpisodesViewModel)Screen.CurrentPage().BindingContext).EpisodesList.CollectionChanged += (sender, e) => { if (!MainLooper.IsMainThread) offMainThread++; };
			});
			s.Host.WaitFor("List: 2 rows");
			// Any CollectionChanged raised off the main thread is counted. The list must reach two
			// rows with nothing counted.
			Assert.Equal(0, offMainThread);
		}

		[Fact]
		public void Renaming_a_NeoBeat_has_renamed_its_stored_episodes_and_marked_them_not_uploaded_when_the_update_returns()
		{
			using var s = Start();
			// 100 episodes 600 apart, all flagged as uploaded, so the rename has to reach every
			// row.
			for (var i = 0u; i < 100; i++)
			{
				var episode = Episode(0, Jan1 + i * 600);
				episode.IsUploaded = true;
				EpisodeDatabaseProvider.Database.InsertEpisode(episode);
			}

			// Wait blocks until the update completes, so the check that follows needs no polling.
			EpisodeDatabaseProvider.Database.UpdateNeoBeatAlias(Serial, "Cot 3").Wait();

			Assert.All(EpisodeDatabaseProvider.Database.GetAllEpisodesAsync().Result, e => Assert.Equal(("Cot 3", false), (e.NeoBeatAlias, e.IsUploaded)));
		}
	}
}
