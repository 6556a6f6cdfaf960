using Zalrevel.NeoBeat.Files;

namespace Zalrevel.NeoBeat.Commands
{
    /// <summary>
    /// Episode and log reads work like cursors. Call "first" before "next", since "next" continues
    /// after the last file or event fetched.
    /// </summary>
    public class DataTransferCommands
    {
        // C06: FileInfo for FIRST File ("OLDEST" TRANSMITTED OR NON-TRANSMITTED FILE)
        public static Command<FileInfo> GetInfoForFirstEpisode = new Command<FileInfo>(0x2001, 0x2002, "Get info for first episode");

        // C07: FileInfo for NEXT File (AFTER LAST CALLED FILE)
        public static Command<FileInfo> GetInfoForNextEpisode = new Command<FileInfo>(0x2011, 0x2012, "Get info for next episode");

        // C08: FileInfo for LAST File ("NEWEST" TRANSMITTED OR NON-TRANSMITTED FILE)
        public static Command<FileInfo> GetInfoForLastEpisode = new Command<FileInfo>(0x2021, 0x2022, "Get info for last episode");

        // C09: SET number of packages in one transfer, and the Min/Max UART timeouts in milliseconds
        public static Command<EmptyReturnValue> SetFileDataTransferParameters = new Command<EmptyReturnValue>(0x2030, 0x2032, "Set filedata transfer parameters");

        // C10: Get FIRST FilePackage-of-Data ["X" packages in each transfer]
        public static Command<FilePackage> GetFirstPackageOfFileData = new Command<FilePackage>(0x2041, 0x2042, "Get first package(s) of file data");

        // C11: Get NEXT FilePackage-of-Data ["X" packages in each transfer]
        public static Command<FilePackage> GetNextPackageOfFileData = new Command<FilePackage>(0x2051, 0x2052, "Get next package(s) of file data");

        // C19: Get CURRENT FilePackage-of-Data ["X" packages in each transfer]
        public static Command<FilePackage> GetCurrentPackageOfFileData = new Command<FilePackage>(0x2061, 0x2062, "Get current package(s) of file data (re-read)");

        // C12: Get Device (battery-) lifetime data
        public static Command<LifeTimeData> GetDeviceLifetimeData = new Command<LifeTimeData>(0x2081, 0x2082, "Get device lifetime data");

        // C13: Get FIRST "Error Event" FilePackage-of-Data (all "X" packages in each transfer) 
        public static Command<ErrorEvent> GetFirstErrorEvent = new Command<ErrorEvent>(0x2091, 0x2092, "Get first error event");

        // C14: Get NEXT "Error Event" FilePackage-of-Data (all "X" packages in each transfer) 
        public static Command<ErrorEvent> GetNextErrorEvent = new Command<ErrorEvent>(0x20A1, 0x20A2, "Get next error event");

        // C15: Get LAST "Error Event" FilePackage-of-Data (all "X" packages in each transfer) 
        public static Command<ErrorEvent> GetLastErrorEvent = new Command<ErrorEvent>(0x20B1, 0x20B2, "Get last error event");


        /// <summary>
        /// This is a marker value that appears in file data, not a command code. It must not
        /// overlap with any real payload value that is checked for it.
        /// </summary>
        public static int EndOfInternalFile = 0x5AA5;

        /// <summary>
        /// Code 0x2072 belongs to no command above. It marks the end of a package sequence, so do
        /// not assign it to a new command.
        /// </summary>
        public static int NoMorePackagesResponseCode = 0x2072;
    }
}
