/*
 * Contract that maps one path string to another through getRealPath.
 */
namespace NeoBeat.DependencyServices
{
    public interface IExternalUriProvider
    {
        string getRealPath(string path);
    }
}
