/*
 * Sets up the app at launch: it records device sizing and the version number, registers services
 * with the Forms dependency service, loads settings and shows a navigation page rooted at the
 * visible page. Background work, such as clearing stored files and uploading complete episodes,
 * runs fire-and-forget, and any failures go to a handler that logs them. Static members hold
 * shared state, including the signed-in user, which is looked up on start and cached for later
 * callers. Static helpers also check the device's network type to decide whether the internet is
 * reachable.
 */
using NeoBeat.VisibleNeoBeat;
using System;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using Zalrevel.BLE;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.BLE;
using Zalrevel.NeoBeat.Forms.Util;
using NeoBeat.DependencyServices;
using NeoBeat.Settings.User;
using NeoBeat.Util;
using Plugin.DeviceInfo;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace NeoBeat
{
    public partial class App : Application
    {
        public static bool IsPhone;
        public static bool IsUploading;

        public static object ParentWindow { get; set; }
        public static string VersionNumber;
        public static double DisplayScreenWidth;
        public static double DisplayScreenHeight;
        public static double SizeMultiplier;
        public static bool IsInAdvancedMode;
        public static NeoBeatSettings Settings { get; private set; }
        public static ContentPage RootPage { get; private set; }
        public static ChargingNeoBeat CurrentNeoBeat { get; set; }
        public static bool IsUpgradingFirmware { get; set; }

        public App()
        {
            IsPhone = Device.Idiom == TargetIdiom.Phone;
            // Phones scale sizes down to 0.63; every other idiom keeps a factor of 1.
            SizeMultiplier = IsPhone ? 0.63 : 1;
            VersionNumber = DependencyService.Get<IAppVersionAndBuild>(DependencyFetchTarget.NewInstance).GetVersionNumber();

            // These registrations must come before any Get of these types, such as the
            // UploadManager used for uploads and the user lookup.
            DependencyService.Register<B2CConfigurationProvider>();
            DependencyService.Register<B2CUserProvider>();
            DependencyService.Register<UploadManager>();
            DependencyService.Register<Discoverer>();
            Settings = DependencyService.Get<NeoBeatSettings>(DependencyFetchTarget.NewInstance);
            DeleteFiles().SafeFireAndForget();
            RootPage = new VisibleNeoBeatPage();
            MainPage = new NavigationPage(RootPage);

            SafeFireAndForgetExtensions.SetDefaultExceptionHandling(ExceptionHandler);
            Log.SetLogger(new LoggerService());

            StartEpisodeUploadIfLoggedIn();

            InitializeComponent();
        }

        private async Task DeleteFiles()
        {
            var permissionHelper = DependencyService.Get<IPermissionHelper>(DependencyFetchTarget.GlobalInstance);
            var hasPermission = await permissionHelper.CheckStoragePermissionAsync();
            
            // Without storage permission, the stored files are left in place and the method ends
            // quietly.
            if (hasPermission == false)
            {
                return;
            }
            
            Episodes.FileShareHelper.DeleteStoredFiles();
        }

        private void ExceptionHandler(Exception ex)
        {
            Log.Error("fire_and_forget_failed", ex, "FAF01");
        }

        public static void StartEpisodeUploadIfLoggedIn()
        {
            DependencyService.Get<UploadManager>(DependencyFetchTarget.NewInstance).UploadCompleteEpisodesInBackgroundIfLoggedInAsync().SafeFireAndForget();
        }

        internal static bool IsConnectedToInternet()
        {
            var networkType = CrossDevice.Network.InternetNetworkType;

            return GetInternetConnectivity(networkType);
        }

        public static bool GetInternetConnectivity(Plugin.DeviceInfo.NetworkType networkType)
        {
            // Both None and Unknown count as offline, so for example Wifi gives true while an
            // undetermined type gives false.
            return networkType != Plugin.DeviceInfo.NetworkType.None
                   && networkType != Plugin.DeviceInfo.NetworkType.Unknown;
        }

        public static LivebornUser LoggedInUser
        {
            get;
            internal set;
        }

        public static async Task<LivebornUser> GetLoggedInUserAsync()
        {
            // A cached user is returned without a lookup. A null result is stored too, so the next
            // call asks the upload manager again.
            if (LoggedInUser != null)
            {
                return LoggedInUser;
            }

            var user = await DependencyService.Get<UploadManager>(DependencyFetchTarget.GlobalInstance).GetLoggedInUserAsync();
            LoggedInUser = user;
            return user;
        }

        protected override async void OnStart()
        {
            // An id is generated only when none is set, so an existing one is kept.
            if (Settings.DeviceId == null)
            {
                Settings.DeviceId = Guid.NewGuid().ToString();
            }

            // The lookup runs on the thread pool, and its exceptions are caught and logged because
            // this method is async void and nothing awaits it.
            await Task.Run(async () =>
            {
                try
                {
                    await GetLoggedInUserAsync();
                }
                catch (Exception ex)
                {
                    Log.Error("onstart_failed", ex, "ONS01");
                }
            });
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }
    }
}
