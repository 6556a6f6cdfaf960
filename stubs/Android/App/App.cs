// Stand-in for the android.app / android.os members that 005 calls: the Activity lifecycle that the
// host drives (PerformCreate, PerformResume), activities started for a result (Bluetooth enabling
// and document picks answered at the host's StandIn.HostUi), AlertDialog shown as a HostUi prompt,
// Bundle, Environment's storage folders and Build.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using StandIn;

namespace Android.App
{
	[AttributeUsage(AttributeTargets.Class)]
	public partial class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public bool MainLauncher { get; set; }
		public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
	}

	public enum Result
	{
		Canceled = 0,
		FirstUser = 1,
		Ok = -1,
	}

	public partial class Activity
	{
		public Window Window { get; } = new Window();

		/// <summary>The host starts the activity: Android's performCreate.</summary>
		public void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);

		/// <summary>The host brings the activity to the front: Android's performResume.</summary>
		public void PerformResume() => OnResume();

		protected virtual void OnCreate(Bundle savedInstanceState)
		{
			if (Application.Context == null) Application.Context = new Application();
			// The installed app's raw resources, for the services that open them by id (Nordic's DFU service).
			foreach (var raw in Phone.RawResources) StandIn.RawResources.Paths[raw.Key] = raw.Value;
		}

		protected virtual void OnResume() { }

		protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults) { }

		public void RunOnUiThread(Action action)
		{
			if (MainLooper.IsMainThread) action();
			else MainLooper.Post(action);
		}

		/// <summary>The system activities this phone has: Bluetooth's enable request and the document picker, each asking the user at the host; the result comes back later on the main thread.</summary>
		public virtual void StartActivityForResult(Intent intent, int requestCode)
		{
			if (intent.Action == Android.Bluetooth.BluetoothAdapter.ActionRequestEnable)
				HostUi.Show(new Prompt
				{
					Kind = "bluetooth", Title = "An app wants to turn on Bluetooth", Buttons = { "Allow", "Deny" },
					OnAnswer = (button, text) =>
					{
						var enabled = button == "Allow" && Android.Bluetooth.BluetoothAdapter.DefaultAdapter.Enable();
						OnActivityResult(requestCode, enabled ? Result.Ok : Result.Canceled, enabled ? new Intent() : null);
					},
				});
			else if (intent.Action == Intent.ActionGetContent)
				HostUi.Show(new Prompt
				{
					Kind = "document", Title = "Open from", Message = "Type the path of a file (" + intent.Type + ")", HasText = true, Buttons = { "Open", "Cancel" },
					OnAnswer = (button, text) =>
					{
						var picked = button == "Open" && !string.IsNullOrEmpty(text);
						OnActivityResult(requestCode, picked ? Result.Ok : Result.Canceled, picked ? new Intent { Data = Android.Net.Uri.FromFile(new Java.IO.File(Phone.Receive(text))) } : null);
					},
				});
			else
				throw new ActivityNotFoundException("No Activity found to handle " + intent);
		}

		/// <summary>Delivers a permission request's result, as the system does after its dialog (see AndroidX.Core.App.ActivityCompat).</summary>
		internal void DispatchRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults) =>
			OnRequestPermissionsResult(requestCode, permissions, grantResults);
	}

	/// <summary>An alert dialog that the host shows as a prompt: its buttons, and the text of an EditText it holds.</summary>
	public partial class AlertDialog : Java.Lang.Object
	{
		readonly Builder _builder;
		readonly Dictionary<DialogButtonType, Button> _buttons = new Dictionary<DialogButtonType, Button>();

		AlertDialog(Builder builder)
		{
			_builder = builder;
			foreach (var b in builder.Buttons) _buttons[b.Key] = new Button(builder.Context) { Text = b.Value.Text };
		}

		public Button GetButton(int whichButton) => _buttons.TryGetValue((DialogButtonType)whichButton, out var button) ? button : null;

		public void Show()
		{
			var edit = Descendants(_builder.View).OfType<EditText>().FirstOrDefault();
			var prompt = new Prompt
			{
				Kind = "alert", Title = _builder.Title, Message = _builder.Message, Buttons = _buttons.Values.Select(b => b.Text).Where(t => !string.IsNullOrEmpty(t)).ToList(),
				HasText = edit != null, Text = edit?.Text, IsSecure = edit != null && (edit.InputType & Android.Text.InputTypes.TextVariationPassword) != 0,
			};
			prompt.OnAnswer = (label, text) =>
			{
				if (edit != null && text != edit.Text) edit.Text = text;
				var which = _buttons.First(b => b.Value.Text == label).Key;
				// A disabled button does nothing and the dialog stays up.
				if (!_buttons[which].Enabled) { prompt.Text = edit?.Text; HostUi.Show(prompt); return; }
				_builder.Buttons[which].Handler?.Invoke(this, new DialogClickEventArgs((int)which));
			};
			HostUi.Show(prompt);
		}

		static IEnumerable<View> Descendants(View view) =>
			view == null ? Enumerable.Empty<View>() : new[] { view }.Concat((view as ViewGroup)?.Children.SelectMany(Descendants) ?? Enumerable.Empty<View>());

		public partial class Builder : Java.Lang.Object
		{
			internal readonly Dictionary<DialogButtonType, (string Text, EventHandler<DialogClickEventArgs> Handler)> Buttons = new Dictionary<DialogButtonType, (string, EventHandler<DialogClickEventArgs>)>();

			public Builder(Context context) { Context = context; }

			internal Context Context { get; }
			internal string Title { get; private set; }
			internal string Message { get; private set; }
			internal View View { get; private set; }

			public Builder SetTitle(string title) { Title = title; return this; }
			public Builder SetMessage(string message) { Message = message; return this; }
			public Builder SetView(View view) { View = view; return this; }
			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { Buttons[DialogButtonType.Positive] = (text, handler); return this; }
			public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { Buttons[DialogButtonType.Negative] = (text, handler); return this; }

			public AlertDialog Create() => new AlertDialog(this);

			public AlertDialog Show()
			{
				var dialog = Create();
				dialog.Show();
				return dialog;
			}
		}
	}
}

namespace Android.OS
{
	public partial class Bundle : Java.Lang.Object
	{
	}

	public enum BuildVersionCodes
	{
		P = 28,
	}

	public static partial class Build
	{
		public static partial class VERSION
		{
			/// <summary>The phone runs Android 9 (API 28), the app's target in its manifest.</summary>
			public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
		}
	}

	/// <summary>Shared storage on this machine (StandIn.Phone.ExternalStorage).</summary>
	public static partial class Environment
	{
		public const string DirectoryDownloads = "Download";

		public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(Phone.ExternalStorage);

		public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new Java.IO.File(ExternalStorageDirectory, type);
	}
}

namespace Android.Runtime
{
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public partial class GeneratedEnumAttribute : Attribute
	{
	}
}
