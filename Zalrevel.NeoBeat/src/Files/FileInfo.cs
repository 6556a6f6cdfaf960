/*
 * Describes one stored device file, either decoded from a byte header or given directly:
 * timestamp, size, status, sample frequencies, episode length and patient time. Each instance gets
 * its own Guid, and Equals compares only that Guid, so two instances built from the same bytes are
 * not equal.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Zalrevel.NeoBeat.Files
{
	public class FileInfo
	{
		public Guid Id { get; } = Guid.NewGuid();
		public uint TimeStamp { get; }
		public uint FileSize { get; }
		public FileStatus FileStatus { get; }
		public ushort ECGSampleFrequency { get; }
		public ushort AccelerometerSampleFrequency { get; }
		public ushort EpisodeLength { get; }
		public ushort PatientTime { get; }

		public override bool Equals(object obj)
		{
			return Id == ((FileInfo) obj).Id;
		}

		/// <summary>
		/// Integer division: 60600 bytes over 600 gives 101 and true, while 60000 gives exactly 100
		/// and false.
		/// </summary>
		public bool ContainsRawData { get { return FileSize / EpisodeLength > 100; } }

		public FileInfo(byte[] bytes)
		{
			// Layout: uint timestamp at 0, uint size at 4, status byte at 8, then ushorts for ECG
			// frequency at 9, accelerometer at 11, episode length at 13 and patient time at 15.
			// Arrays of 15 bytes or fewer leave every field zero.
			if (bytes.Length > 15)
			{
				TimeStamp = BitConverter.ToUInt32(bytes, 0);
				FileSize = BitConverter.ToUInt32(bytes, 4);
				FileStatus = (FileStatus)bytes[8];
				ECGSampleFrequency = BitConverter.ToUInt16(bytes, 9);
				// Frequencies above 1000 are replaced, by 500 for ECG and by 50 for the
				// accelerometer.
				if (ECGSampleFrequency > 1000)
				{
					ECGSampleFrequency = 500;
				}
				AccelerometerSampleFrequency = BitConverter.ToUInt16(bytes, 11);
				if (AccelerometerSampleFrequency > 1000)
				{
					AccelerometerSampleFrequency = 50;
				}
				EpisodeLength = BitConverter.ToUInt16(bytes, 13);

				PatientTime = BitConverter.ToUInt16(bytes, 15);
			}
		}

		public FileInfo(uint timeStamp, uint fileSize, FileStatus status, ushort ecgSampleFrequency, ushort accelerometerSampleFrequency, ushort episodeLength, ushort patientTime)
		{
			this.TimeStamp = timeStamp;
			this.FileSize = fileSize;
			this.FileStatus = status;
			ECGSampleFrequency = ecgSampleFrequency;
			AccelerometerSampleFrequency = accelerometerSampleFrequency;
			EpisodeLength = episodeLength;
			PatientTime = patientTime;
		}

		public override string ToString()
		{
			return $"\n\tTimestamp: {TimeStamp}\n\tFileSize: {FileSize}\n\tFileStatus: {FileStatus.ToString()}\n\t" +
			       $"ECGSampleFrequency: {ECGSampleFrequency}\n\tAccelerometerSampleFrequency: {AccelerometerSampleFrequency}\n\t" +
			       $"EpisodeLength: {EpisodeLength}\n\tPatientTime: {PatientTime}";

		}
	}
}
