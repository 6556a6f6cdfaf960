/*
 * Reads the app's version name and version code from the package manager once, when the object is
 * built. Both getters return values from that stored PackageInfo, so they show the installed
 * package as it was at construction.
 */
#region

using Android.App;
using Android.Content.PM;
using NeoBeat.DependencyServices;

#endregion

namespace NeoBeat.Droid.DependencyService
{
    public class VersionAndBuild_Android : IAppVersionAndBuild
    {
        private readonly PackageInfo _appInfo;

        public VersionAndBuild_Android()
        {
            var context = Application.Context;
            _appInfo = context.PackageManager.GetPackageInfo(context.PackageName, 0);
        }

        public string GetBuildNumber()
        {
            return _appInfo.VersionCode.ToString();
        }

        public string GetVersionNumber()
        {
            return _appInfo.VersionName;
        }
    }
}
