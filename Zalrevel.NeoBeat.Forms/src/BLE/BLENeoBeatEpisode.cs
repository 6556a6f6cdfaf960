using System.Collections.Generic;
using Zalrevel.NeoBeat.Files;

namespace Zalrevel.NeoBeat.Forms.BLE
{
    /// <summary>One episode downloaded from a NeoBeat: its file info and its four parts.</summary>
    public class BLENeoBeatEpisode
    {
        public BLENeoBeatEpisode(FileInfo fileInfo, Dictionary<FileType, byte[]> fileContents)
        {
            FileInfo = fileInfo;
            FileContents = fileContents;
        }

        public FileInfo FileInfo { get; }
        public Dictionary<FileType, byte[]> FileContents { get; }
    }
}
