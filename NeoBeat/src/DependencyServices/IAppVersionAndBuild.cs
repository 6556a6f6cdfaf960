/*
 * Contract returning the app's version number and build number as strings.
 */
namespace NeoBeat.DependencyServices
{
    public interface IAppVersionAndBuild
    {
        string GetVersionNumber();

        string GetBuildNumber();
    }
}
