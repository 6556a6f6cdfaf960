// Stand-in for the AndroidX core members that 005 calls (runtime permissions: the system's
// permission dialog is a StandIn.HostUi prompt, and the phone remembers what the user granted),
// for Android's Manifest.Permission names and framework resource ids, and for the Android-only
// members of Xamarin.Essentials, MSAL and OxyPlot.Xamarin.Forms that MainActivity calls.
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using StandIn;

namespace AndroidX.Core.Content
{
	public partial class ContextCompat : Java.Lang.Object
	{
		public static Permission CheckSelfPermission(Context context, string permission) => Phone.IsGranted(permission) ? Permission.Granted : Permission.Denied;
	}
}

namespace AndroidX.Core.App
{
	public partial class ActivityCompat : AndroidX.Core.Content.ContextCompat
	{
		/// <summary>Asks the user for the permissions not yet granted (one "permission" prompt, Allow/Deny; a permission the manifest does not declare is denied without asking), then calls the activity's OnRequestPermissionsResult on the main thread.</summary>
		public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
		{
			void Deliver() => MainLooper.Post(() => activity.DispatchRequestPermissionsResult(requestCode, permissions,
				permissions.Select(p => Phone.IsGranted(p) ? Permission.Granted : Permission.Denied).ToArray()));

			var ask = permissions.Where(p => !Phone.IsGranted(p) && Phone.DeclaredPermissions.Contains(p)).ToList();
			if (ask.Count == 0)
			{
				Deliver();
				return;
			}
			HostUi.Show(new Prompt
			{
				Kind = "permission", Title = "Allow " + activity.PackageName + " to use " + string.Join(", ", ask.Select(p => p.Substring(p.LastIndexOf('.') + 1))) + "?",
				Message = string.Join(",", ask), Buttons = { "Allow", "Deny" },
				OnAnswer = (button, text) =>
				{
					if (button == "Allow") ask.ForEach(Phone.Grant);
					activity.DispatchRequestPermissionsResult(requestCode, permissions, permissions.Select(p => Phone.IsGranted(p) ? Permission.Granted : Permission.Denied).ToArray());
				},
			});
		}
	}
}

namespace Android
{
	public static partial class Manifest
	{
		public static partial class Permission
		{
			public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
			public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
			public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
		}
	}

	/// <summary>The framework's public resource ids (android.R).</summary>
	public static partial class Resource
	{
		public static partial class Attribute
		{
			public const int SelectableItemBackground = 0x0101030e;
		}
	}
}

namespace Xamarin.Essentials
{
	/// <summary>Xamarin.Essentials' Android hooks; the rest of Essentials is in stubs/Packages.</summary>
	public static partial class Platform
	{
		/// <summary>The activity in front, which Essentials' Android code works with.</summary>
		public static Activity CurrentActivity { get; private set; }

		public static void Init(Activity activity, Android.OS.Bundle bundle) => CurrentActivity = activity;

		/// <summary>Completes Essentials' own permission requests; the app makes none through Essentials, so none wait here.</summary>
		public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }

		public static void OnResume(Activity activity = null) => CurrentActivity = activity ?? CurrentActivity;
	}
}

namespace Microsoft.Identity.Client
{
	/// <summary>MSAL's Android hand-back of the system browser's sign-in result. On this machine MSAL signs in through the custom web UI (stubs/Cloud), so no browser sign-in waits for a result.</summary>
	public static partial class AuthenticationContinuationHelper
	{
		public static void SetAuthenticationContinuationEventArgs(int requestCode, Result resultCode, Intent data) { }
	}
}

namespace OxyPlot.Xamarin.Forms.Platform.Android
{
	/// <summary>OxyPlot's Android renderer. Its Init only makes sure the renderer's assembly is loaded; the replacement PlotView (stubs/Packages) needs no renderer.</summary>
	public partial class PlotViewRenderer
	{
		public static void Init() { }
	}
}
