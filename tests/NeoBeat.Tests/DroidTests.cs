// Tests of 005 (NeoBeat.Droid), driven as the host drives the app: MainActivity started on the
// phone's main thread, system dialogs answered at StandIn.HostUi. They check the rules of 005's
// own code that the app's jobs rest on.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NeoBeat.Droid;
using NeoBeat.Droid.DependencyService;
using StandIn;
using Xunit;
using Zalrevel.NeoBeat.Forms.Views.InputBox;

namespace NeoBeat.Tests
{
	/// <summary>The phone with the app started: its storage in a fresh folder, MainActivity created and its OnCreate run.</summary>
	public class DroidPhone
	{
		/// <summary>
		/// Holds what OnCreate threw instead of letting the fixture fail, so
		/// MainActivityStartsTheApp reports it as one failed assertion.
		/// </summary>
		public Exception StartError { get; }

		public DroidPhone()
		{
			// A new folder per run, so no storage from an earlier run is seen.
			Phone.Root = Path.Combine(Path.GetTempPath(), "neobeat-droid-tests-" + Guid.NewGuid().ToString("N"));
			// Anything that reads HOME now lands in the phone's files folder.
			Environment.SetEnvironmentVariable("HOME", Phone.FilesDir);
			// The looper runs before Invoke hands it work.
			MainLooper.Start();
			// Created and started on the main thread; null is no saved state.
			try { MainLooper.Invoke(() => new MainActivity().PerformCreate(null)); }
			catch (Exception ex) { StartError = ex; }
		}
	}

	// Alone: the app's start, the phone's storage and its Bluetooth adapter are the process's.
	[CollectionDefinition("Droid", DisableParallelization = true)]
	public class DroidCollection : ICollectionFixture<DroidPhone> { }

	[Collection("Droid")]
	public class DroidTests
	{
		/// <summary>
		/// One phone per collection, made once: every test finds the app started and sees what
		/// earlier tests left, hence the unique titles and file names.
		/// </summary>
		readonly DroidPhone _phone;

		public DroidTests(DroidPhone phone) { _phone = phone; }

		/// <summary>
		/// Polls HostUi's prompts every 20 ms, 100 times (about 2 s), taking the newest prompt of
		/// the kind that matches.
		/// </summary>
		static Prompt Shown(string kind, Func<Prompt, bool> match = null)
		{
			for (var i = 0; i < 100; i++, Thread.Sleep(20))
			{
				var prompt = HostUi.Prompts.LastOrDefault(p => p.Kind == kind && (match == null || match(p)));
				if (prompt != null) return prompt;
			}
			throw new TimeoutException("no " + kind + " prompt");
		}

		static void Answer(string button, string text = null)
		{
			Assert.True(HostUi.Answer(button, text));
			// An empty Invoke returns only once the main thread has run what was queued before it,
			// so the answer's effects are done when Answer returns.
			MainLooper.Invoke(() => { });
		}

		static T Result<T>(Task<T> task)
		{
			// A bounded wait: a task that never ends fails the test after 5 s instead of hanging
			// it.
			Assert.True(task.Wait(5000), "the app's task did not finish");
			return task.Result;
		}

		[Fact]
		public void MainActivityStartsTheApp()
		{
			Assert.Null(_phone.StartError);
			Assert.Same(MainActivity.Instance, Xamarin.Essentials.Platform.CurrentActivity);
			Assert.IsType<App>(Xamarin.Forms.Application.Current);
			Assert.NotNull(App.Settings);
			Assert.IsType<Xamarin.Forms.NavigationPage>(Xamarin.Forms.Application.Current.MainPage);
			Assert.Equal(411.43, App.DisplayScreenWidth, 2);
		}

		[Fact]
		public void BundledFirmwareIsTheRawResourceThatTheUpgraderNames()
		{
			Assert.Equal(2131623936, Resource.Raw.fw_neb_1_2_8_26);
			// The latest firmware version matches the raw resource's name fw_neb_1_2_8_26.
			Assert.Equal(new Version(1, 2, 8, 26), new FirmwareUpgrader().GetLatestFirmwareVersion());
		}

		// ExternalUriProvider: turning a picked location into a file path.

		[Fact]
		public void RawDocumentIdIsThePathItCarries()
		{
			// A "raw:" document id carries the path itself, percent-encoded.
			var uri = "content://com.android.providers.downloads.documents/document/raw%3A%2Fstorage%2Femulated%2F0%2FDownload%2Fnb.db";
			Assert.Equal("/storage/emulated/0/Download/nb.db", new ExternalUriProvider().getRealPath(uri));
		}

		[Fact]
		public void PickedFileIsFoundInSharedStorageByItsName()
		{
			// Found by its name, so the file has to exist; the GUID keeps the name unique in
			// shared storage.
			var path = Path.Combine(Phone.ExternalStorage, "Download", "backups", "picked-" + Guid.NewGuid().ToString("N") + ".db");
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
			Assert.Equal(path, new ExternalUriProvider().getRealPath("file://" + path));
		}

		[Fact]
		public void ExternalStorageDocumentIsFoundByItsDisplayName()
		{
			var name = "doc-" + Guid.NewGuid().ToString("N") + ".db";
			var path = Path.Combine(Phone.ExternalStorage, "Documents", name);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(path, new byte[] { 4 });
			Assert.Equal(path, new ExternalUriProvider().getRealPath("content://com.android.externalstorage.documents/document/primary%3ADocuments%2F" + name));
		}

		[Fact]
		public void FileOutsideSharedStorageIsNotFound()
		{
			var path = Path.Combine(Phone.FilesDir, "outside-" + Guid.NewGuid().ToString("N") + ".db");
			File.WriteAllBytes(path, new byte[] { 5 });
			// A file under FilesDir, outside shared storage, gives null.
			Assert.Null(new ExternalUriProvider().getRealPath("file://" + path));
		}

		// InputBoxPopupLoader: OK needs MinChars characters; Cancel always closes.

		static (InputBoxDefinition Box, System.Collections.Generic.List<InputBoxArgs> Closed) ShowInputBox(string title, string initial, int minChars, bool secure = false)
		{
			// The last argument is minChars; secure is passed both here and to ShowPopup.
			var box = new InputBoxDefinition(title, "text", "OK", "Cancel", secure, false, initial, false, minChars);
			var closed = new System.Collections.Generic.List<InputBoxArgs>();
			// Each close is recorded; an empty list means the popup is still open.
			box.PopupClosed += (s, e) => closed.Add(e);
			MainLooper.Invoke(() => new InputBoxPopupLoader().ShowPopup(box, secure));
			return (box, closed);
		}

		[Fact]
		public void OkStaysDisabledUntilMinCharsAreTyped()
		{
			var title = "pin-" + Guid.NewGuid().ToString("N");
			var (_, closed) = ShowInputBox(title, null, 4, secure: true);
			Assert.True(Shown("alert", p => p.Title == title).IsSecure);

			// Three characters are fewer than four: OK does not close and the prompt is still
			// shown.
			Answer("OK", "abc");
			Assert.Empty(closed);
			Shown("alert", p => p.Title == title);

			Answer("OK", "abcd");
			Assert.Equal(("OK", "abcd"), (closed.Single().Button, closed.Single().Text));
		}

		[Fact]
		public void OkStartsDisabledEvenWhenTheInitialTextIsLongEnough()
		{
			var title = "name-" + Guid.NewGuid().ToString("N");
			// "NeoBeat" has seven characters, more than four, yet OK answered without typing
			// leaves the box open.
			var (_, closed) = ShowInputBox(title, "NeoBeat", 4);
			Assert.Equal("NeoBeat", Shown("alert", p => p.Title == title).Text);

			Answer("OK");
			Assert.Empty(closed);

			// Cancel closes with any text and hands that text back.
			Answer("Cancel", "ab");
			Assert.Equal(("Cancel", "ab"), (closed.Single().Button, closed.Single().Text));
		}

		[Fact]
		public void WithoutMinCharsOkTakesAnEmptyText()
		{
			var title = "note-" + Guid.NewGuid().ToString("N");
			var (_, closed) = ShowInputBox(title, null, 0);
			Shown("alert", p => p.Title == title);

			Answer("OK", "");
			Assert.Equal("OK", closed.Single().Button);
		}

		// PermissionHelper and MainActivity: request codes 202 (storage), 203 (location), 201 (Bluetooth enable).

		[Fact]
		public void LocationPermissionIsAskedOnceAndThenRemembered()
		{
			var helper = new PermissionHelper();
			// The first check asks for ACCESS_FINE_LOCATION; the second gives true with no prompt
			// answered.
			var asked = MainLooper.Invoke(() => helper.CheckForBluetoothPermissionAsync());
			Shown("permission", p => p.Message.Contains("ACCESS_FINE_LOCATION"));
			Answer("Allow");
			Assert.True(Result(asked));

			Assert.True(Result(MainLooper.Invoke(() => helper.CheckForBluetoothPermissionAsync())));
		}

		[Fact]
		public void DeniedStoragePermissionAnswersFalseAndIsAskedAgain()
		{
			var helper = new PermissionHelper();
			var asked = MainLooper.Invoke(() => helper.CheckStoragePermissionAsync());
			Shown("permission", p => p.Message.Contains("WRITE_EXTERNAL_STORAGE"));
			// Deny gives false, and the next check asks again instead of remembering the denial.
			Answer("Deny");
			Assert.False(Result(asked));

			asked = MainLooper.Invoke(() => helper.CheckStoragePermissionAsync());
			Shown("permission", p => p.Message.Contains("WRITE_EXTERNAL_STORAGE"));
			Answer("Allow");
			Assert.True(Result(asked));
		}

		[Fact]
		public void BluetoothIsTurnedOnWhenTheUserAllowsIt()
		{
			var adapter = Android.Bluetooth.BluetoothAdapter.DefaultAdapter;
			// Switched off first and back on in finally, since the adapter is the process's and
			// later tests expect it on.
			adapter.Disable();
			try
			{
				var enabled = MainLooper.Invoke(() => new PermissionHelper().CheckBluetoothEnabledAsync());
				// Two prompts in order: the app's own alert, then the system's request to turn
				// Bluetooth on.
				Shown("alert", p => p.Title == NeoBeat.AppResources.Localization.TurnOnBluetoothTitle);
				Answer(NeoBeat.AppResources.Localization.Ok);
				Shown("bluetooth");
				Answer("Allow");
				Assert.True(Result(enabled));
				Assert.True(adapter.IsEnabled);
			}
			finally { adapter.Enable(); }
		}

		[Fact]
		public void PickedDocumentComesBackAsAFileUri()
		{
			var picked = MainLooper.Invoke(() => new DocumentProvider().PickDocument());
			Shown("document");
			// The picked path returns as a file URI with its space percent-encoded; Cancel gives
			// null.
			Answer("Open", "/storage/emulated/0/Download/my backup.db");
			Assert.Equal("file:///storage/emulated/0/Download/my%20backup.db", Result(picked));

			picked = MainLooper.Invoke(() => new DocumentProvider().PickDocument());
			Shown("document");
			Answer("Cancel");
			Assert.Null(Result(picked));
		}

		// MainActivity's results and the switch renderer's release, as Android delivers them.

		class ResultActivity : MainActivity
		{
			/// <summary>
			/// Exposes the protected OnActivityResult so a result can be delivered as Android
			/// would.
			/// </summary>
			public void Deliver(int requestCode, Android.App.Result resultCode, Android.Content.Intent data) => OnActivityResult(requestCode, resultCode, data);
		}

		class ReleasedSwitchRenderer : NeoBeat.Droid.Renderers.CustomSwitchRenderer
		{
			public ReleasedSwitchRenderer() : base(MainActivity.Instance) { }
			/// <summary>
			/// Dispose(true) on a renderer that never made a control must not throw.
			/// </summary>
			public void Release() => Dispose(true);
		}

		[Fact]
		public void BluetoothEnableAnsweredOkWithoutResultDataIsTrue()
		{
			// A waiting promise is set first; Ok with no Intent data must complete it with true.
			var activity = new ResultActivity { BluetoothEnablePromise = new TaskCompletionSource<bool>() };
			MainLooper.Invoke(() => activity.Deliver(PermissionHelper.EnableBluetoothRequest, Android.App.Result.Ok, null));
			Assert.True(Result(activity.BluetoothEnablePromise.Task));
		}

		[Fact]
		public void SwitchRendererThatMadeNoControlIsReleased()
		{
			MainLooper.Invoke(() => new ReleasedSwitchRenderer().Release());
		}

		[Fact]
		public void LocalTimeZoneNameIsAnIanaId()
		{
			// Succeeds only for an id known as an IANA time zone.
			Assert.True(TimeZoneInfo.TryConvertIanaIdToWindowsId(new TimeZoneProvider().GetLocalIanaTimezoneName(), out _));
		}
	}
}
