using System;
using System.Collections.Generic;
using Zalrevel.NeoBeat.Files.EventData;

namespace Zalrevel.NeoBeat.Files
{
	public class Episode
	{
		public string NeoBeatSerialNo { get; set; }
		public FileInfo FileInfo { get; set; }
		public byte[] ECGData { get; set; }
		public byte[] AccelerometerData { get; set; }
		public byte[] ParameterData { get; set; }
		public byte[] EventData { get; set; }
		public string NeoBeatAlias { get; set; }

		public Episode(FileInfo fileInfo, Dictionary<FileType, byte[]> files, string neoBeatSerialNo, string neoBeatAlias, Version version)
		{
			this.FileInfo = fileInfo;
			// Each indexer throws KeyNotFoundException when that file type is missing from the
			// dictionary, so all four types must be present.
			this.ECGData = files[FileType.ECG];
			this.AccelerometerData = files[FileType.Acceleration];
			this.ParameterData = files[FileType.Parametrized];
			this.EventData = GetEventDataByteContent(files, version);
			this.NeoBeatSerialNo = neoBeatSerialNo;
			this.NeoBeatAlias = neoBeatAlias;
		}

		/// <summary>
		/// Flip ranges of values in event data because of firmware issue. If the issue exists in "new" example data, the episode has been collected with an unfixed device.
		/// </summary>
		private byte[] GetEventDataByteContent(Dictionary<FileType, byte[]> files, Version version)
		{
			byte[] byteContent = files[FileType.Event];

			//If device fw does not contain flipping bug we must not flip Range values on read.
			bool requiresByteFlipping = false;
			// Flipping applies only when the parsed firmware version equals the flagged version;
			// with no version entry the false default stands and the bytes are returned unchanged.
			requiresByteFlipping = EventDataFlipper.CheckIfByteFlippingIsRequired(EventDataFlipper.ParseWithoutByteFlipping(byteContent), requiresByteFlipping);
			if (requiresByteFlipping)
			{
				byteContent = EventDataFlipper.GetRangesAndFlip(byteContent);
			}

			return byteContent;
		}

        public static Version FlippedVersionOfFw_1_1_3_0 = new Version("1.1.0.3");
    }
}
