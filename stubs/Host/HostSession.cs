// The host stand-in (not the project's code): does Android's part and no more. It puts the phone's
// storage in the data folder, brings the simulated NeoBeats of the devices folder into radio range,
// starts the local cloud replacement and the sign-in stand-in on 127.0.0.1, boots
// NeoBeat.Droid.MainActivity (OnCreate, OnResume) on the main thread, and takes the user's typed
// commands, answering each with the screen as text. Program.cs and the tests drive it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using NeoBeatSimulator;
using StandIn.Cloud;
using Xamarin.Forms;

namespace StandIn.Host
{
	public class HostSession : IDisposable
	{
		public const string Commands =
@"screen                         show the screen again
tap TEXT|NAME[#ROW]            tap an element by its text or #name (row N of a list: NAME#N, or 'row N')
type NAME TEXT                 type TEXT into the entry NAME (or its placeholder, or ""LABEL TEXT"": the entry after that label)
toggle NAME                    flip a switch or check box (by name, or the one after a label text)
swipe NAME left|right|up|down  swipe across an element
answer BUTTON [TEXT]           answer the newest prompt (alert, permission, sign-in, document pick: TEXT is a path)
back                           the phone's back button
pull [NAME]                    pull a list down to refresh it
wait SECONDS                   let the app run
device SERIAL onstand|offstand|gone   move a simulated NeoBeat
flight on|off                  the phone's flight mode (no network while on)
shared                         the files the app handed to the share sheet
quit                           end";

		static readonly TimeSpan MainThreadTimeout = TimeSpan.FromSeconds(30);

		readonly List<SimulatedNeoBeat> _devices = new List<SimulatedNeoBeat>();
		readonly List<string> _errors = new List<string>();

		public string DevicesDir { get; private set; }
		public string DataDir { get; private set; }
		public SignInStandIn SignIn { get; private set; }
		public LocalCloud Cloud { get; private set; }
		public NeoBeat.Droid.MainActivity Activity { get; private set; }
		/// <summary>How long the app is left to run after an action before the screen is read.</summary>
		public TimeSpan Settle { get; set; } = TimeSpan.FromMilliseconds(300);

		/// <summary>Errors the app left unhandled on the main thread.</summary>
		public IReadOnlyList<string> Errors { get { lock (_errors) return _errors.ToArray(); } }

		/// <summary>The user's home/.neobeat, taken before the host points HOME at the app's files folder.</summary>
		public static readonly string DefaultDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".neobeat");

		public static HostSession Start(string devicesDir, string dataDir = null)
		{
			var session = new HostSession();
			session.Boot(devicesDir, dataDir ?? DefaultDataDir);
			return session;
		}

		void Boot(string devicesDir, string dataDir)
		{
			DataDir = Path.GetFullPath(dataDir);
			DevicesDir = devicesDir == null ? null : Path.GetFullPath(devicesDir);

			// The phone's storage: /data/data/<package>/files is .NET's Personal and Documents
			// folder, as on Xamarin.Android.
			Phone.Root = DataDir;
			var files = Phone.FilesDir;
			Environment.SetEnvironmentVariable("HOME", files);
			Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", files);
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(files, ".local", "share")).FullName);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(files, ".config")).FullName);
			AppData.Folder = files;

			// The radio hears exactly the devices of this folder: earlier sessions' devices go out of range,
			// flight mode is off, and prompts left by an earlier session's app are dropped.
			foreach (var device in Simulator.Devices) device.InRange = false;
			Plugin.DeviceInfo.CrossDevice.FlightMode = false;
			ClearPrompts();
			if (DevicesDir != null)
			{
				if (!Directory.Exists(DevicesDir)) throw new DirectoryNotFoundException("No devices folder " + DevicesDir);
				foreach (var device in Simulator.Load(DevicesDir))
				{
					device.InRange = true;
					_devices.Add(device);
				}
			}

			SignIn = new SignInStandIn();
			Cloud = new LocalCloud(SignIn, Path.Combine(DataDir, "cloud"));
			// MSAL signs in through the stand-in (B2CUserProvider takes both from the DependencyService),
			// and the upload address settings (normal and debug) point at the local cloud.
			DependencyService.RegisterSingleton<Microsoft.Identity.Client.IMsalHttpClientFactory>(SignIn);
			DependencyService.RegisterSingleton<Microsoft.Identity.Client.Extensibility.ICustomWebUi>(SignIn);
			Plugin.Settings.CrossSettings.Current.AddOrUpdateValue("UploadAddress", Cloud.UploadAddress);
			Plugin.Settings.CrossSettings.Current.AddOrUpdateValue("TestUploadAddress", Cloud.UploadAddress);
			// The episode database is the platform's, in this session's storage, even where an earlier
			// user of this process registered another.
			DependencyService.RegisterSingleton<NeoBeat.Models.Db.ISqlliteFileHelper>(new NeoBeat.Droid.DependencyService.SqlliteFileHelper());

			MainLooper.OnError = ex =>
			{
				lock (_errors) _errors.Add(ex.GetType().Name + ": " + ex.Message);
				Console.Error.WriteLine("[main thread] " + ex);
			};
			// A new app process opens its episode database afresh, in this session's storage.
			NeoBeat.Models.Db.EpisodeDatabaseProvider.CloseDb().Wait();
			MainLooper.Start();
			OnMain(() =>
			{
				Android.App.Application.Context = new Android.App.Application();
				Activity = new NeoBeat.Droid.MainActivity();
				Activity.PerformCreate(null);
				Activity.PerformResume();
			});
			StandIn.Host.Screen.NativeTap = Xamarin.Forms.Platform.Android.Platform.Tap;
			WaitIdle();
		}

		/// <summary>Runs on the main thread; a main thread blocked longer than 30 s is reported, not waited for.</summary>
		static T OnMain<T>(Func<T> func)
		{
			if (MainLooper.IsMainThread) return func();
			var done = new ManualResetEventSlim();
			T result = default(T);
			Exception error = null;
			MainLooper.Post(() => { try { result = func(); } catch (Exception ex) { error = ex; } finally { done.Set(); } });
			if (!done.Wait(MainThreadTimeout)) throw new TimeoutException("The app's main thread has not answered for " + MainThreadTimeout.TotalSeconds + " s.");
			if (error != null) throw new InvalidOperationException(error.GetType().Name + ": " + error.Message, error);
			return result;
		}

		static void OnMain(Action action) => OnMain<object>(() => { action(); return null; });

		/// <summary>Lets the app run for the settle time, then until the main thread answers at once.</summary>
		public void WaitIdle()
		{
			Thread.Sleep(Settle);
			for (var i = 0; i < 20; i++)
			{
				var watch = Stopwatch.StartNew();
				OnMain(() => { });
				if (watch.ElapsedMilliseconds < 20) return;
				Thread.Sleep(50);
			}
		}

		/// <summary>The screen as text: the page on screen, then the system's prompts.</summary>
		public string Screen() => OnMain(() => StandIn.Host.Screen.Read().ToString());

		/// <summary>Runs one typed command and returns the screen after it (after a line "error: ..." when the command failed).</summary>
		public string Do(string command)
		{
			string error;
			try { error = Run((command ?? "").Trim()); }
			catch (Exception ex) { error = ex.Message; }
			if (error == Quit) return "";
			if (error != null && error.StartsWith(Info)) return error.Substring(Info.Length);
			return (error == null ? "" : "error: " + error + Environment.NewLine) + Screen();
		}

		const string Quit = "\0quit";
		const string Info = "\0info";

		/// <summary>The command's effect; null when done, else what went wrong.</summary>
		string Run(string command)
		{
			var space = command.IndexOf(' ');
			var verb = (space < 0 ? command : command.Substring(0, space)).ToLowerInvariant();
			var rest = space < 0 ? "" : command.Substring(space + 1).Trim();
			string error;
			switch (verb)
			{
				case "":
				case "screen":
					return null;
				case "help":
					return Info + Commands + Environment.NewLine;
				case "quit":
				case "exit":
					Stop();
					return Quit;
				case "tap":
					if (rest == "") return "tap what?";
					error = OnMain(() => StandIn.Host.Screen.Read().Tap(rest));
					break;
				case "type":
					// NAME is one word, or a "quoted label text" (the entry after that label).
					if (rest == "") return "type NAME TEXT";
					var quoted = rest.StartsWith("\"") ? rest.IndexOf('"', 1) : -1;
					var split = quoted > 0 ? quoted + 1 : rest.IndexOf(' ');
					var name = (split < 0 ? rest : rest.Substring(0, split)).Trim('"');
					var text = split < 0 || split >= rest.Length ? "" : rest.Substring(split + 1);
					error = OnMain(() => StandIn.Host.Screen.Read().Type(name, text));
					break;
				case "toggle":
					if (rest == "") return "toggle what?";
					error = OnMain(() => StandIn.Host.Screen.Read().Toggle(rest));
					break;
				case "swipe":
					var last = rest.LastIndexOf(' ');
					if (last < 0) return "swipe NAME left|right|up|down";
					var target = rest.Substring(0, last);
					var direction = rest.Substring(last + 1).ToLowerInvariant();
					error = OnMain(() => StandIn.Host.Screen.Read().Swipe(target, direction));
					break;
				case "answer":
					error = Answer(rest);
					break;
				case "back":
					error = OnMain(Back);
					break;
				case "pull":
					error = OnMain(() => StandIn.Host.Screen.Read().Pull(rest));
					break;
				case "wait":
					if (!double.TryParse(rest, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var seconds) || seconds < 0) return "wait SECONDS";
					Thread.Sleep(TimeSpan.FromSeconds(seconds));
					error = null;
					break;
				case "device":
					error = MoveDevice(rest);
					break;
				case "flight":
					if (rest != "on" && rest != "off") return "flight on|off";
					Plugin.DeviceInfo.CrossDevice.FlightMode = rest == "on";
					error = null;
					break;
				case "shared":
					var shared = HostUi.SharedFiles;
					return Info + (shared.Count == 0 ? "nothing shared" : string.Join(Environment.NewLine, shared.Select(f => f + (File.Exists(f) ? " (" + new FileInfo(f).Length + " bytes)" : " (missing)")))) + Environment.NewLine;
				default:
					return "unknown command \"" + verb + "\"; type help";
			}
			WaitIdle();
			return error;
		}

		string Answer(string rest)
		{
			// The button may be quoted ("Sign in" NAME), as type's label.
			var quote = rest.StartsWith("\"") ? rest.IndexOf('"', 1) : -1;
			if (quote > 0) rest = rest.Substring(1, quote - 1) + rest.Substring(quote + 1);
			// The button is the longest leading text that names a button of a prompt; the rest is the text.
			// A prompt that the app is still bringing up (after an animation or a device read) is waited for, up to 10 s.
			string button;
			var watch = Stopwatch.StartNew();
			while ((button = HostUi.Prompts.SelectMany(p => p.Buttons).Distinct().OrderByDescending(b => b.Length)
				.FirstOrDefault(b => rest.StartsWith(b, StringComparison.OrdinalIgnoreCase) && (rest.Length == b.Length || rest[b.Length] == ' '))) == null
				&& watch.Elapsed < TimeSpan.FromSeconds(10))
				Thread.Sleep(100);
			if (button == null) return HostUi.Prompts.Count == 0 ? "no prompt to answer" : "no prompt has a button \"" + rest + "\"";
			var text = rest.Length > button.Length ? rest.Substring(button.Length + 1) : null;
			if (!HostUi.Answer(button, text)) return "\"" + button + "\" cannot be pressed now";
			WaitIdle();
			return null;
		}

		/// <summary>The hardware back button goes to the activity when it handles it, else to Forms as Android's Forms platform does.</summary>
		string Back()
		{
			var onBackPressed = Activity.GetType().GetMethod("OnBackPressed", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			if (onBackPressed != null)
			{
				onBackPressed.Invoke(Activity, null);
				return null;
			}
			return StandIn.Host.Screen.Back() ? null : "the app is at its first page (Android would close it)";
		}

		string MoveDevice(string rest)
		{
			var words = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (words.Length != 2) return "device SERIAL onstand|offstand|gone";
			var device = Simulator.Find(words[0]);
			if (device == null) return "no simulated NeoBeat " + words[0];
			switch (words[1].ToLowerInvariant())
			{
				case "onstand": device.InRange = true; device.OnStand = true; break;
				case "offstand": device.InRange = true; device.OnStand = false; break;
				case "gone": device.InRange = false; break;
				default: return "device SERIAL onstand|offstand|gone";
			}
			return null;
		}

		/// <summary>Waits until the screen shows the text; returns the screen, or throws with the last screen.</summary>
		public string WaitFor(string text, TimeSpan timeout)
		{
			var watch = Stopwatch.StartNew();
			while (true)
			{
				var screen = Screen();
				if (screen.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0) return screen;
				if (watch.Elapsed > timeout) throw new TimeoutException("\"" + text + "\" not shown within " + timeout.TotalSeconds + " s; the screen:" + Environment.NewLine + screen);
				Thread.Sleep(100);
			}
		}

		public string WaitFor(string text, double seconds = 10) => WaitFor(text, TimeSpan.FromSeconds(seconds));

		static void ClearPrompts()
		{
			var prompts = typeof(HostUi).GetField("_prompts", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)?.GetValue(null) as List<Prompt>;
			if (prompts != null) lock (prompts) prompts.Clear();
		}

		/// <summary>
		/// Ends the session as Android ends the activity: the page on screen disappears (its renderers
		/// leave the window), it stops listening for the app's alerts, the simulated NeoBeats go out of
		/// range and the cloud stops; the main thread stays for the next session in this process.
		/// </summary>
		public void Stop()
		{
			if (Activity != null)
			{
				OnMain(() => Application.Current?.MainPage?.SendDisappearing());
				MessagingCenter.Unsubscribe<Page, Xamarin.Forms.Internals.AlertArguments>(Activity, Page.AlertSignalName);
				MessagingCenter.Unsubscribe<Page, Xamarin.Forms.Internals.ActionSheetArguments>(Activity, Page.ActionSheetSignalName);
				MessagingCenter.Unsubscribe<Page, Xamarin.Forms.Internals.PromptArguments>(Activity, Page.PromptSignalName);
				Activity = null;
			}
			ClearPrompts();
			foreach (var device in _devices) device.InRange = false;
			_devices.Clear();
			Cloud?.Dispose();
			Cloud = null;
		}

		public void Dispose() => Stop();
	}
}
