// Stand-in for Xamarin.Forms.Platform.Android's start-up: Forms.Init (Device.PlatformServices with
// the phone's main thread, timers, named sizes and text measurement with the fixed font metric of
// Android.Graphics.Paint; the system styles; the exported renderers), FormsMaterial.Init, and
// FormsAppCompatActivity (LoadApplication, lifecycle, and Forms' alerts, action sheets and prompts
// shown as StandIn.HostUi prompts, as Android's platform shows them as dialogs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using StandIn;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using AContext = Android.Content.Context;
using Bundle = Android.OS.Bundle;

namespace Xamarin.Forms
{
	public static partial class Forms
	{
		public static bool IsInitialized { get; private set; }

		/// <summary>The activity that Forms runs in.</summary>
		internal static AContext Context { get; private set; }

		public static void Init(AContext activity, Bundle bundle)
		{
			Context = activity;
			Device.PlatformServices = new AndroidPlatformServices();
			Device.Info = new AndroidDeviceInfo();
			Device.SetIdiom(TargetIdiom.Phone);
			Device.SetFlowDirection(FlowDirection.LeftToRight);
			DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
			Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
			// On the phone nothing uses DependencyService before Forms.Init; here something may have, before the app's
			// assemblies were loaded, so their [assembly: Dependency] registrations are made known now.
			var register = typeof(DependencyService).GetMethods().First(m => m.Name == nameof(DependencyService.Register) && m.GetGenericArguments().Length == 1);
			foreach (var data in Device.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a => a.GetCustomAttributesData()).Where(d => d.AttributeType == typeof(DependencyAttribute)))
				register.MakeGenericMethod((Type)data.ConstructorArguments[0].Value).Invoke(null, null);
			IsInitialized = true;
		}

		/// <summary>Text and font size of the elements that show text (Label with its spans, Button, Entry, Editor).</summary>
		internal static (string Text, double FontSize) TextOf(Element element)
		{
			switch (element)
			{
				case Label label: return (label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text, label.FontSize);
				case Button button: return (button.Text, button.FontSize);
				case Entry entry: return (string.IsNullOrEmpty(entry.Text) ? entry.Placeholder : entry.Text, entry.FontSize);
				case Editor editor: return (string.IsNullOrEmpty(editor.Text) ? editor.Placeholder : editor.Text, editor.FontSize);
				default: return (null, 0);
			}
		}

		/// <summary>The text's lines, wrapped at the width with the font metric of Android.Graphics.Paint (0.55 em a character).</summary>
		internal static List<string> Lines(string text, double fontSize, double width)
		{
			var perLine = width > 0 && !double.IsInfinity(width) ? Math.Max(1, (int)(width / (0.55 * fontSize))) : int.MaxValue;
			return text.Split('\n').SelectMany(line => Enumerable.Range(0, Math.Max(1, (line.Length + perLine - 1) / perLine))
				.Select(i => line.Substring(i * perLine, Math.Min(perLine, line.Length - i * perLine)))).ToList();
		}

		class AndroidPlatformServices : IPlatformServices
		{
			static readonly HttpClient Http = new HttpClient();

			public bool IsInvokeRequired => !MainLooper.IsMainThread;
			public string RuntimePlatform => Device.Android;
			public OSAppTheme RequestedTheme => OSAppTheme.Light;

			public void BeginInvokeOnMainThread(Action action) => MainLooper.Post(action);

			/// <summary>Runs the callback on the main thread after each interval until it returns false.</summary>
			public void StartTimer(TimeSpan interval, Func<bool> callback) =>
				Task.Delay(interval).ContinueWith(_ => MainLooper.Post(() => { if (callback()) StartTimer(interval, callback); }));

			public Ticker CreateTicker() => new MainThreadTicker();
			public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
			public string GetHash(string input) => GetMD5Hash(input);

			public string GetMD5Hash(string input)
			{
				using (var md5 = MD5.Create())
					return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
			}

			/// <summary>Android's text appearance sizes in sp.</summary>
			public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
			{
				switch (size)
				{
					case NamedSize.Micro: return 10;
					case NamedSize.Small: return 14;
					case NamedSize.Medium: return 17;
					case NamedSize.Large: return 22;
					case NamedSize.Body: return 16;
					case NamedSize.Caption: return 12;
					case NamedSize.Header: return 96;
					case NamedSize.Title: return 24;
					case NamedSize.Subtitle: return 16;
					default: return 14;
				}
			}

			public Color GetNamedColor(string name) => Color.Default;
			public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Http.GetStreamAsync(uri);
			public IIsolatedStorageFile GetUserStoreForApplication() => new IsolatedStorage();

			/// <summary>Opening a link shows the browser, which the host lists as a prompt.</summary>
			public void OpenUriAction(Uri uri) => HostUi.Show(new Prompt { Kind = "browser", Title = uri.ToString(), Buttons = { "Close" } });

			public void QuitApplication() => Environment.Exit(0);

			/// <summary>The size the native view asks for: text measured with the fixed font metric, fixed sizes for the other widgets.</summary>
			public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
			{
				var (text, fontSize) = TextOf(view);
				if (text != null)
				{
					var lines = Lines(text, fontSize, view is Label ? widthConstraint : double.PositiveInfinity);
					var padding = view is Label ? 0 : 16;
					var size = new Size(lines.Max(l => l.Length) * 0.55 * fontSize + 2 * padding, lines.Count * 1.2 * fontSize + 2 * padding);
					return new SizeRequest(size, new Size(Math.Min(size.Width, 4 * fontSize), size.Height));
				}
				switch (view)
				{
					case Switch _: return new SizeRequest(new Size(52, 32));
					case CheckBox _: return new SizeRequest(new Size(32, 32));
					case ActivityIndicator _: return new SizeRequest(new Size(48, 48));
					case ProgressBar _: return new SizeRequest(new Size(double.IsInfinity(widthConstraint) ? 100 : widthConstraint, 4));
					default: return new SizeRequest(new Size(0, 0));
				}
			}
		}

		class AndroidDeviceInfo : DeviceInfo
		{
			static Android.Util.DisplayMetrics Metrics => Android.Content.Res.Resources.System.DisplayMetrics;

			public override Size PixelScreenSize => new Size(Metrics.WidthPixels, Metrics.HeightPixels);
			public override Size ScaledScreenSize => new Size(Metrics.WidthPixels / Metrics.Density, Metrics.HeightPixels / Metrics.Density);
			public override double ScalingFactor => Metrics.Density;
		}

		/// <summary>Animation frames, about 60 a second, on the main thread.</summary>
		class MainThreadTicker : Ticker
		{
			bool _enabled;

			protected override void EnableTimer()
			{
				if (_enabled) return;
				_enabled = true;
				Tick();
			}

			protected override void DisableTimer() => _enabled = false;

			void Tick() => Task.Delay(16).ContinueWith(_ => MainLooper.Post(() =>
			{
				if (!_enabled) return;
				SendSignals(16);
				Tick();
			}));
		}

		/// <summary>Forms' isolated storage in the app's files folder.</summary>
		class IsolatedStorage : IIsolatedStorageFile
		{
			static string Full(string path) => Path.Combine(Phone.FilesDir, ".isolated-storage", path);

			public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));
			public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
			public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
			public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
			public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);
			public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
		}

		/// <summary>Device.Styles as Android's text appearances.</summary>
		class SystemResourcesProvider : ISystemResourcesProvider
		{
			public IResourceDictionary GetSystemResources()
			{
				var styles = new ResourceDictionary();
				foreach (var (key, size) in new[] { (Device.Styles.TitleStyleKey, 22.0), (Device.Styles.SubtitleStyleKey, 18.0), (Device.Styles.BodyStyleKey, 14.0),
					(Device.Styles.CaptionStyleKey, 12.0), (Device.Styles.ListItemTextStyleKey, 16.0), (Device.Styles.ListItemDetailTextStyleKey, 14.0) })
					styles[key] = new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontSizeProperty, Value = size } } };
				return styles;
			}
		}
	}

	public static partial class FormsMaterial
	{
		/// <summary>The Material visual draws with the same stand-in views, so it only needs Forms to be up.</summary>
		public static void Init(AContext context, Bundle bundle)
		{
			if (!Forms.IsInitialized) throw new InvalidOperationException("Call Forms.Init() before FormsMaterial.Init()");
		}
	}
}

namespace Xamarin.Forms.Platform.Android
{
	public partial class FormsAppCompatActivity : global::Android.App.Activity
	{
		Application _application;

		public static int TabLayoutResource { get; set; }
		public static int ToolbarResource { get; set; }

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			SubscribeToPopups();
		}

		/// <summary>Makes the app current and starts it (its OnStart), as the activity's start does on Android.</summary>
		protected void LoadApplication(Application application)
		{
			if (!Forms.IsInitialized) throw new InvalidOperationException("Call Forms.Init() before LoadApplication()");
			_application = application ?? throw new ArgumentNullException(nameof(application));
			Application.Current = application;
			application.SendStart();
			application.PropertyChanged += (sender, e) => { if (e.PropertyName == nameof(Application.MainPage)) ShowPage(application.MainPage); };
			ShowPage(application.MainPage);
		}

		Page _page;

		/// <summary>Shows the app's main page: renderers for it and all it holds (so Forms treats them as on screen), laid out on the screen below the status and navigation bars, and Appearing / Disappearing as pages come and go in a NavigationPage.</summary>
		void ShowPage(Page page)
		{
			_page?.SendDisappearing();
			_page = page;
			if (page == null) return;
			if (Platform.GetRenderer(page) == null) Platform.CreateRendererWithContext(page, this);
			if (page is NavigationPage nav)
			{
				nav.Pushed += (sender, e) => { nav.Navigation.NavigationStack.Reverse().Skip(1).FirstOrDefault()?.SendDisappearing(); e.Page.SendAppearing(); };
				nav.Popped += (sender, e) => { e.Page.SendDisappearing(); nav.CurrentPage.SendAppearing(); };
				nav.PoppedToRoot += (sender, e) => { ((PoppedToRootEventArgs)e).PoppedPages.LastOrDefault()?.SendDisappearing(); nav.CurrentPage.SendAppearing(); };
			}
			var metrics = Resources.DisplayMetrics;
			var layoutPending = false;
			page.MeasureInvalidated += (sender, e) =>
			{
				if (layoutPending) return;
				layoutPending = true;
				Device.BeginInvokeOnMainThread(() => { layoutPending = false; page.ForceLayout(); });
			};
			page.Layout(new Rectangle(0, 0, metrics.WidthPixels / metrics.Density, metrics.HeightPixels / metrics.Density - 24 - 48));
			page.SendAppearing();
		}

		/// <summary>Forms' DisplayAlert, DisplayActionSheet and DisplayPromptAsync arrive by MessagingCenter; each becomes a prompt at the host.</summary>
		void SubscribeToPopups()
		{
			MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) => HostUi.Show(new Prompt
			{
				Title = args.Title, Message = args.Message, Buttons = new[] { args.Accept, args.Cancel }.Where(b => b != null).ToList(),
				OnAnswer = (button, text) => args.SetResult(button == args.Accept),
			}));
			MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, args) => HostUi.Show(new Prompt
			{
				Kind = "actionsheet", Title = args.Title, Buttons = new[] { args.Destruction }.Concat(args.Buttons).Concat(new[] { args.Cancel }).Where(b => b != null).ToList(),
				OnAnswer = (button, text) => args.SetResult(button),
			}));
			MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, (page, args) => HostUi.Show(new Prompt
			{
				Title = args.Title, Message = args.Message, HasText = true, Text = args.InitialValue, Buttons = new[] { args.Accept, args.Cancel }.Where(b => b != null).ToList(),
				OnAnswer = (button, text) => args.SetResult(button == args.Accept ? text : null),
			}));
		}
	}
}
