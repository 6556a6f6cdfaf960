/*
 * Checks sign-in through B2CUserProvider and the upload of stored episodes by UploadManager
 * against a LocalCloud, which writes each accepted episode as a JSON file in its folder. The
 * static constructor sets up Forms, the DependencyService registrations and the cloud once for all
 * tests, and collects upload reports into a shared list. Each test signs in with SignInAsync,
 * which answers the host's sign-in prompt, then stores episodes and runs one upload with
 * UploadAsync. Cloud.RefuseWith is shared: a test that sets a refusal code restores 0 afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensibility;
using NeoBeat.Models.Db;
using NeoBeat.Settings.User;
using Newtonsoft.Json.Linq;
using Plugin.Settings;
using StandIn;
using StandIn.Cloud;
using Xamarin.Forms;
using Xunit;

namespace NeoBeat.Tests
{
	/// <summary>
	/// Sign-in (B2CUserProvider on MSAL, handed the sign-in stand-in as the host hands it) and the
	/// episode upload rule of UploadManager against the local cloud replacement.
	/// </summary>
	public class SignInUploadTests
	{
		static readonly LocalCloud Cloud;
		/// <summary>
		/// Each entry is a (flag, text) report raised through UploadManager's upload-failed
		/// subscription, and every read and write locks the list.
		/// </summary>
		static readonly List<Tuple<bool, string>> Reports = new List<Tuple<bool, string>>();

		static SignInUploadTests()
		{
			// When reading PlatformServices throws InvalidOperationException, Forms.Init runs;
			// otherwise the existing initialisation is kept.
			try { _ = Device.PlatformServices; }
			catch (InvalidOperationException) { Forms.Init(null, null); }
			MainLooper.Start();
			// As App's constructor registers them.
			DependencyService.Register<B2CConfigurationProvider>();
			DependencyService.Register<B2CUserProvider>();
			DependencyService.Register<UploadManager>();
			var signIn = new SignInStandIn();
			// Each service is registered only if none is there yet, so earlier registrations in
			// the run are kept; MSAL's HTTP client and its web UI share one sign-in object.
			if (DependencyService.Get<IMsalHttpClientFactory>() == null) DependencyService.RegisterSingleton<IMsalHttpClientFactory>(signIn);
			if (DependencyService.Get<ICustomWebUi>() == null) DependencyService.RegisterSingleton<ICustomWebUi>(signIn);
			if (DependencyService.Get<ISqlliteFileHelper>() == null) DependencyService.RegisterSingleton<ISqlliteFileHelper>(new TempDbFolder());
			// The cloud shares that sign-in object and gets its own temporary folder, which Stored
			// reads from.
			Cloud = new LocalCloud(signIn, Directory.CreateTempSubdirectory("neobeat-cloud").FullName);
			// Subscribed once on the singleton, so the handler serves every test; UploadAsync
			// clears the list before each run.
			UploadManager.GetInstance().SubscribeToUploadFailed((_, report) => { lock (Reports) Reports.Add(report); });
		}

		static async Task SignInAsync(string userName)
		{
			var provider = new B2CUserProvider();
			// Logging out first forces an interactive login even if an earlier test left a user
			// signed in.
			await provider.LogoutAsync();
			var login = provider.GetAuthenticationResultOrLoginAsync();
			// Polls every 50 ms for at most 200 rounds, about 10 s; if no prompt appears, the
			// Answer assertion fails rather than the test hanging.
			for (var i = 0; i < 200 && !HostUi.Prompts.Any(p => p.Kind == "sign-in"); i++) await Task.Delay(50);
			Assert.True(HostUi.Answer("Sign in", userName));
			await login;
		}

		/// <summary>Points the app (both setting sets) at the local cloud, stores the episodes, and runs one upload as App does.</summary>
		static async Task<EpisodesDatabase> UploadAsync(params DbEpisode[] episodes)
		{
			// Both addresses point at the cloud, so the upload reaches it whichever setting is
			// read.
			CrossSettings.Current.AddOrUpdateValue("UploadAddress", Cloud.UploadAddress);
			CrossSettings.Current.AddOrUpdateValue("TestUploadAddress", Cloud.UploadAddress);
			var database = EpisodeDatabaseProvider.Database;
			foreach (var episode in episodes) database.InsertEpisode(episode);
			lock (Reports) Reports.Clear();
			await new UploadManager().UploadCompleteEpisodesInBackgroundIfLoggedInAsync();
			return database;
		}

		/// <summary>
		/// The Id is 32 hex digits of a new Guid plus a serial suffix, so every call is distinct;
		/// random ECG content lets a stored file be matched to its episode.
		/// </summary>
		static DbEpisode Episode(bool isUploaded) => new DbEpisode
		{
			Id = Guid.NewGuid().ToString("N") + "_NB00000001", TimeStamp = 1700000000, NeoBeatSerialNo = "NB00000001",
			ECGDataContentBase64 = Convert.ToBase64String(Guid.NewGuid().ToByteArray()), IsUploaded = isUploaded
		};

		/// <summary>
		/// Single throws when the id is missing or stored twice.
		/// </summary>
		static async Task<bool> IsUploadedAsync(EpisodesDatabase database, DbEpisode episode) =>
			(await database.GetAllEpisodesAsync()).Single(e => e.Id == episode.Id).IsUploaded;

		static string Stored(DbEpisode episode) => Path.Combine(Cloud.Folder, episode.Id + ".json");

		[Fact]
		public async Task SignedIn_UploadsOnlyNotUploadedEpisodes_AndMarksThem()
		{
			Cloud.RefuseWith = 0;
			await SignInAsync("nurse@example.org");
			Assert.Equal("nurse@example.org", (await UploadManager.GetInstance().GetLoggedInUserAsync()).UserName);
			var pending = new[] { Episode(false), Episode(false) };
			var done = Episode(true);

			// The uploaded episode sits between the pending ones, so the check below shows it is
			// skipped.
			var database = await UploadAsync(pending[0], done, pending[1]);

			foreach (var episode in pending)
			{
				Assert.Equal(episode.ECGDataContentBase64, (string)JObject.Parse(File.ReadAllText(Stored(episode)))["ECGDataContentBase64"]);
				Assert.True((await IsUploadedAsync(database, episode)));
			}
			Assert.False(File.Exists(Stored(done)));
			// A successful run raises reports only with a false flag; the refused run below raises
			// one with true and the code.
			Assert.Contains(Reports, r => !r.Item1);
			Assert.DoesNotContain(Reports, r => r.Item1);
			Assert.False(App.IsUploading);
			Assert.True(new NeoBeatSettings().CompletedFirstLogin);
		}

		[Fact]
		public async Task RefusedUpload_ReportsHttpCode_AndLeavesEpisodePending()
		{
			await SignInAsync("nurse@example.org");
			var episode = Episode(false);
			Cloud.RefuseWith = 503;
			// The finally restores acceptance even when an assertion fails.
			try
			{
				var database = await UploadAsync(episode);

				Assert.Equal(Tuple.Create(true, "503"), Reports.Single());
				Assert.False((await IsUploadedAsync(database, episode)));
				Assert.False(File.Exists(Stored(episode)));
			}
			finally { Cloud.RefuseWith = 0; }
		}

		[Fact]
		public async Task SignedOut_SendsNothing_AndSignInWorksAgain()
		{
			await SignInAsync("midwife");
			Assert.True(await new B2CUserProvider().IsUserLoggedIn());
			var provider = new B2CUserProvider();
			var changes = new List<bool>();
			provider.SubscribeUserStatusChanged((_, loggedIn) => changes.Add(loggedIn));
			Assert.NotNull(await App.GetLoggedInUserAsync());

			await provider.LogoutAsync();
			var episode = Episode(false);
			var database = await UploadAsync(episode);

			Assert.Null(App.LoggedInUser);
			Assert.Null(await App.GetLoggedInUserAsync());
			Assert.False(File.Exists(Stored(episode)));
			Assert.False((await IsUploadedAsync(database, episode)));
			// Signed out, no upload is attempted, so no report is raised.
			Assert.Empty(Reports);

			await SignInAsync("midwife");
			Assert.Equal("midwife", (await App.GetLoggedInUserAsync()).UserName);
			Assert.False(changes.First());
			Assert.True(changes.Last());
		}

		/// <summary>
		/// Places the SQLite files in a temporary folder created with this helper.
		/// </summary>
		class TempDbFolder : ISqlliteFileHelper
		{
			readonly string _folder = Directory.CreateTempSubdirectory("neobeat-db").FullName;
			public string GetLocalFilePath(string filename) => Path.Combine(_folder, filename);
		}
	}
}
