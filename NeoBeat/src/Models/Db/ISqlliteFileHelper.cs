/*
 * Contract that maps a file name to a local file path string.
 */
namespace NeoBeat.Models.Db
{
    public interface ISqlliteFileHelper
    {
        string GetLocalFilePath(string filename);
    }
}
