// Stand-in for the NeoBeat device (not the project's code): the simulated NeoBeats in radio range
// of the phone, each loaded from one JSON device file, and the device file format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zalrevel.NeoBeat.Files;

namespace NeoBeatSimulator
{
	/// <summary>The simulated NeoBeats around the phone; the Bluetooth stand-in scans and connects to these.</summary>
	public static class Simulator
	{
		static readonly List<SimulatedNeoBeat> _devices = new List<SimulatedNeoBeat>();

		public static IReadOnlyList<SimulatedNeoBeat> Devices { get { lock (_devices) return _devices.ToArray(); } }

		/// <summary>Loads every *.json of the folder as one device; a loaded device replaces one with the same MAC.</summary>
		public static IReadOnlyList<SimulatedNeoBeat> Load(string folder)
		{
			var loaded = Directory.GetFiles(folder, "*.json").OrderBy(f => f)
				.Select(f => new SimulatedNeoBeat(JsonConvert.DeserializeObject<DeviceFile>(File.ReadAllText(f)), folder)).ToList();
			lock (_devices)
			{
				foreach (var device in loaded)
				{
					var old = _devices.FindIndex(d => string.Equals(d.Mac, device.Mac, StringComparison.OrdinalIgnoreCase));
					if (old < 0)
					{
						_devices.Add(device);
						continue;
					}
					_devices[old].InRange = false;
					_devices[old] = device;
				}
			}
			return loaded;
		}

		/// <summary>The device with this serial or MAC, or null.</summary>
		public static SimulatedNeoBeat Find(string serialOrMac) => Devices.FirstOrDefault(d => d.Serial == serialOrMac || string.Equals(d.Mac, serialOrMac, StringComparison.OrdinalIgnoreCase));

		/// <summary>The device advertising at this address now (its MAC, or MAC+1 in DFU mode), or null.</summary>
		public static SimulatedNeoBeat AtAddress(string address) => Devices.FirstOrDefault(d => d.IsAdvertising && string.Equals(d.Address, address, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>One device file (camelCase JSON; every field but mac and serial may be left out).</summary>
	public class DeviceFile
	{
		public string Name = "NeoBeat";
		public string Mac;
		public string Serial;
		/// <summary>"1.2.8.26"; null: the device reports 0.0.0.0 and advertises no version.</summary>
		public string Firmware;
		public bool AdvertiseFirmware = true;
		public bool OnStand = true;
		public int Rssi = -60;
		/// <summary>Starts in DFU mode ("Dfu(NeoB)" at MAC+1).</summary>
		public bool Dfu;
		/// <summary>This many firmware uploads break off after their first part (the device stays in DFU mode).</summary>
		public int FailUploads;
		/// <summary>Command name without Get/Set -> value, e.g. "LiveStreamingEnabled": true.</summary>
		public Dictionary<string, JToken> Settings = new Dictionary<string, JToken>();
		public LifetimeFile Lifetime = new LifetimeFile();
		public List<ErrorEntry> ErrorLog = new List<ErrorEntry>();
		public byte PostResult;
		public SensorsFile Sensors = new SensorsFile();
		public List<EpisodeFile> Episodes = new List<EpisodeFile>();
	}

	/// <summary>The six LifeTimeData fields.</summary>
	public class LifetimeFile
	{
		public short LatestError;
		public int AccumulatedClinicalRunTime;
		public int AccumulatedTimeOnPatient;
		public short NumberOfInacivityTimeouts;
		public short NumberOfExitsDueToChargeMode;
		public short NumberOfExitsDueToLowBatter;
	}

	public class ErrorEntry
	{
		public byte EventId;
		public uint Timestamp;
		public byte State = 1;
	}

	/// <summary>What the measurement and sensor test commands read.</summary>
	public class SensorsFile
	{
		public ushort BatteryMv = 4000;
		public uint Light = 200;
		public short EcgLow = -300;
		public short EcgHigh = 450;
		public short Impedance = 900;
		public byte HeartRate = 140;
		public sbyte SignalQuality = 2;
	}

	/// <summary>An episode: its file info and the file names of its four parts, beside the JSON.</summary>
	public class EpisodeFile
	{
		public uint Timestamp;
		public FileStatus Status = FileStatus.NeverTransferred;
		public ushort EcgHz = 250;
		public ushort AccHz = 50;
		public ushort Length;
		public ushort PatientTime;
		public string Acceleration;
		public string Ecg;
		public string Parametrized;
		public string Event;
	}
}
