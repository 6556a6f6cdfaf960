/*
 * Hosts the Xamarin.Forms app on Android. It starts App Center analytics and crash reporting,
 * initializes Essentials, Forms, Material and OxyPlot, records the screen size in
 * device-independent units, loads App and styles the status bar. Each TaskCompletionSource
 * property is completed by the result callback that matches its request code, so code awaiting it
 * resumes with the outcome. Instance and App.ParentWindow expose this activity to the rest of the
 * app.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Microsoft.Identity.Client;
using Xamarin.Essentials;

namespace NeoBeat.Droid
{
    [Activity(Label = "NeoBeat", Icon = "@mipmap/icon", Theme = "@style/MainTheme.LaunchScreen", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        /// <summary>
        /// SetResult throws if a source is already completed, so each request needs a fresh source
        /// assigned before it starts.
        /// </summary>
        public TaskCompletionSource<bool> BluetoothEnablePromise { get; set; }
        public TaskCompletionSource<bool> LocationPermissionPromise { get; set; }
        public TaskCompletionSource<bool> StoragePermissionPromise { get; set; }
        public TaskCompletionSource<string> SAFPromise { get; set; }
        public static MainActivity Instance { get; private set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            AppCenter.Start("<APP_CENTER_SECRET>",
                            typeof(Analytics),
                            typeof(Crashes));

            // The launch-screen theme from the attribute is swapped for the main theme before
            // base.OnCreate, so the splash theme shows only while the app starts.
            SetTheme(Resource.Style.MainTheme);

            // Assigned before base.OnCreate so the activity uses these layouts for Forms tabs and
            // toolbars.
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            base.OnCreate(savedInstanceState);

            Platform.Init(this, savedInstanceState);

            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            global::Xamarin.Forms.FormsMaterial.Init(this, savedInstanceState);

            // Set before LoadApplication so code that runs while App is built can already reach
            // this activity.
            Instance = this;

            OxyPlot.Xamarin.Forms.Platform.Android.PlotViewRenderer.Init();

            // Min and max make width the shorter side and height the longer side in either
            // orientation; dividing by density gives dp. For example, 1080 by 2340 pixels at
            // density 3 gives 360 by 780.
            App.DisplayScreenWidth = Math.Min(Resources.DisplayMetrics.WidthPixels, Resources.DisplayMetrics.HeightPixels) / Resources.DisplayMetrics.Density;
            App.DisplayScreenHeight = Math.Max(Resources.DisplayMetrics.WidthPixels, Resources.DisplayMetrics.HeightPixels) / Resources.DisplayMetrics.Density;

            LoadApplication(new App());

            App.ParentWindow = this;

            // Without the translucent flag, and with system bar backgrounds drawn,
            // SetStatusBarColor takes effect; LightStatusBar darkens the icons so they stay
            // visible on white.
            Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
            Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);

            Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
            Window.SetStatusBarColor(Android.Graphics.Color.White);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Essentials sees every result first so its own permission requests complete; the
            // switch then answers only the app's two codes and ignores any others.
            Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            switch (requestCode)
            {
                // An empty grant array, which Android delivers when a request is interrupted,
                // counts as a denial, so the waiting check is still answered.
                case DependencyService.PermissionHelper.LocationRequestCode:
                    this.LocationPermissionPromise.SetResult(grantResults.Length > 0 && grantResults[0] == Permission.Granted);
                    break;

                case DependencyService.PermissionHelper.StorageRequestCode:
                    this.StoragePermissionPromise.SetResult(grantResults.Length > 0 && grantResults[0] == Permission.Granted);
                    break;
            }
        }

        /// <summary>
        /// EnableBluetoothRequest is the Bluetooth-enable result and the document-provider code is
        /// the file pick; each returns early so only sign-in results reach the authentication helper.
        /// </summary>
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Android.Content.Intent intent)
        {
            base.OnActivityResult(requestCode, resultCode, intent);

            if (requestCode == DependencyService.PermissionHelper.EnableBluetoothRequest)
            {
                // The enable request answers OK without result data.
                if (resultCode == Result.Ok)
                {
                    BluetoothEnablePromise.SetResult(true);
                }
                else
                {
                    BluetoothEnablePromise.SetResult(false);
                }

                return; // MUST NOT CALL THE OTHER HANDLER
            }
            
            // Checked after the Bluetooth code and before the fallthrough, so a file pick never
            // reaches the sign-in helper.
            if (requestCode == DependencyService.DocumentProvider.DOCUMENT_PROVIDER_REQUEST_CODE)
            {
                // A cancelled pick arrives with no intent or no data; SAFPromise then gets null,
                // which its waiter takes as no file picked.
                var uri = intent?.Data;
                SAFPromise.SetResult(uri?.ToString());

                return; // MUST NOT CALL THE OTHER HANDLER
            }

            // Any other request code is treated as a sign-in result and handed to MSAL to resume
            // its interactive login.
            AuthenticationContinuationHelper.SetAuthenticationContinuationEventArgs(requestCode, resultCode, intent);
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Tells Essentials the activity is in the foreground again.
            Platform.OnResume();
        }
    }
}
