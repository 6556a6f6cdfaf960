/*
 * Checks and, when needed, requests Bluetooth being on, fine location permission and storage
 * permission, each as a task of bool. Every request path starts a system prompt through
 * MainActivity.Instance. It then returns the task of a TaskCompletionSource stored on
 * MainActivity, and that task finishes only when something completes the source. A check that
 * finds the feature already on or the permission already granted returns true at once.
 */
using System;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Zalrevel.NeoBeat.Forms.Util;

namespace NeoBeat.Droid.DependencyService
{
    public class PermissionHelper : IPermissionHelper
    {
        /// <summary>
        /// Request codes passed with each request, so the returned results can be told apart.
        /// </summary>
        public const int EnableBluetoothRequest = 201;
        public const int StorageRequestCode = 202;
        public const int LocationRequestCode = 203;

        public async Task<bool> CheckBluetoothEnabledAsync()
        {
            var promptPromise = new TaskCompletionSource<bool>();
            var btAdapter = BluetoothAdapter.DefaultAdapter;
            // A device with no Bluetooth adapter returns false without any prompt.
            if (btAdapter == null)
            {
                return false;
            }

            if (!btAdapter.IsEnabled)
            {
                // The alert runs on the UI thread. promptPromise lets this method wait until the
                // user dismisses it before the system enable request is started.
                MainActivity.Instance.RunOnUiThread(async () =>
                {
                    await Xamarin.Forms.Application.Current.MainPage?.DisplayAlert(AppResources.Localization.TurnOnBluetoothTitle, AppResources.Localization.TurnOnBluetoothPrompt, null, AppResources.Localization.Ok);

                    promptPromise.SetResult(true);
                });
                await promptPromise.Task;
                var enableBtIntent = new Intent(BluetoothAdapter.ActionRequestEnable);
                MainActivity.Instance.StartActivityForResult(enableBtIntent, EnableBluetoothRequest);
            }
            else
            {
                return true;
            }

            // The returned task stays pending until BluetoothEnablePromise is completed. If it
            // never is, the await never finishes.
            MainActivity.Instance.BluetoothEnablePromise = new TaskCompletionSource<bool>();
            return await MainActivity.Instance.BluetoothEnablePromise.Task;
        }

        public Task<bool> CheckForBluetoothPermissionAsync()
        {
            // Bluetooth access is checked through the fine location permission, not a Bluetooth
            // permission.
            if (ContextCompat.CheckSelfPermission(MainActivity.Instance, Manifest.Permission.AccessFineLocation) == Permission.Granted)
            {
                return Task.FromResult(true);
            }
            else
            {
                ActivityCompat.RequestPermissions(MainActivity.Instance, new String[]{Manifest.Permission.AccessFineLocation}, LocationRequestCode);
                MainActivity.Instance.LocationPermissionPromise = new TaskCompletionSource<bool>();
                return MainActivity.Instance.LocationPermissionPromise.Task;
            }
        }

        public async Task<bool> CheckStoragePermissionAsync()
        {
            if (ContextCompat.CheckSelfPermission(MainActivity.Instance, Manifest.Permission.WriteExternalStorage) == Permission.Granted)
            {
                return true;
            }

            // Write and read storage access are requested together, though only the write
            // permission is checked above.
            ActivityCompat.RequestPermissions(MainActivity.Instance, new[] {Manifest.Permission.WriteExternalStorage, Manifest.Permission.ReadExternalStorage}, StorageRequestCode);
            MainActivity.Instance.StoragePermissionPromise = new TaskCompletionSource<bool>();
            return await MainActivity.Instance.StoragePermissionPromise.Task;
        }
    }
}
