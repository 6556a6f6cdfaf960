// Stand-in for Nordic Semiconductor's Android DFU library (no.nordicsemi.android.dfu): the members
// that 001's NordicDfu calls. The DFU service uploads the firmware file of a raw resource to a
// simulated NeoBeat (stubs/NeoBeatSimulator), switching it to DFU mode first when it runs its
// application, and reports through the registered progress listeners.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using NeoBeatSimulator;

namespace StandIn
{
	/// <summary>Android raw resources as files: resource id -> path; the Android resource stand-in fills it.</summary>
	public static class RawResources
	{
		public static readonly Dictionary<int, string> Paths = new Dictionary<int, string>();
	}
}

namespace NO.Nordicsemi.Android.Dfu
{
	public partial class DfuServiceInitiator : Java.Lang.Object
	{
		internal readonly string DeviceAddress;
		internal int ZipResourceId;

		public DfuServiceInitiator(string deviceAddress)
		{
			DeviceAddress = deviceAddress;
		}

		public DfuServiceInitiator SetZip(int rawResId)
		{
			ZipResourceId = rawResId;
			return this;
		}

		/// <summary>Starts the app's DFU service (a DfuBaseService) in the background.</summary>
		public void Start(Context context, Type service)
		{
			var dfu = (DfuBaseService)Activator.CreateInstance(service);
			Task.Run(() => dfu.Run(DeviceAddress, ZipResourceId));
		}
	}

	public abstract partial class DfuBaseService : Java.Lang.Object
	{
		const int ErrorDeviceDisconnected = 0x1000, ErrorFileNotFound = 0x1001, ErrorFileInvalid = 0x1003;
		const int Parts = 20, PartMs = 150;

		/// <summary>
		/// The upload in 20 parts. The version the device adopts: the bundled image is a blank
		/// placeholder, so it is taken from the resource's file name (fw_neb_1_2_8_26 -> 1.2.8.26),
		/// the name 005 derives its latest version from.
		/// </summary>
		internal void Run(string address, int rawResId)
		{
			Report(l => l.OnDeviceConnecting(address));
			if (!StandIn.RawResources.Paths.TryGetValue(rawResId, out var path) || !File.Exists(path))
			{
				Error(address, ErrorFileNotFound, "DFU FILE NOT FOUND");
				return;
			}
			var image = File.ReadAllBytes(path);
			var name = Regex.Match(Path.GetFileNameWithoutExtension(path), @"(\d+)_(\d+)_(\d+)_(\d+)$");
			if (!name.Success)
			{
				Error(address, ErrorFileInvalid, "DFU FILE INVALID");
				return;
			}
			var version = new Version(string.Join(".", name.Groups.Cast<Group>().Skip(1).Select(g => g.Value)));

			var device = Enumerable.Range(0, 20).Select(_ => Simulator.AtAddress(address) ?? Wait()).FirstOrDefault(d => d != null);
			if (device == null)
			{
				Error(address, ErrorDeviceDisconnected, "DFU DEVICE DISCONNECTED");
				return;
			}
			Report(l => l.OnDfuProcessStarting(address));
			if (!device.InDfuMode)
			{
				Report(l => l.OnEnablingDfuMode(address));
				device.EnterDfuMode();
				address = device.Address;
			}
			Report(l => l.OnDfuProcessStarted(address));
			var ok = device.BeginFirmwareUpload(image.Length);
			for (var part = 1; ok && part <= Parts; part++)
			{
				Thread.Sleep(PartMs);
				var from = image.Length * (part - 1) / Parts;
				ok = device.UploadFirmware(image.Skip(from).Take(image.Length * part / Parts - from).ToArray());
				var percent = part * 100 / Parts;
				if (ok) Report(l => l.OnProgressChanged(address, percent, 0, 0, 1, 1));
			}
			if (!ok)
			{
				Error(address, ErrorDeviceDisconnected, "DFU DEVICE DISCONNECTED");
				return;
			}
			Report(l => l.OnFirmwareValidating(address));
			if (!device.ActivateFirmware(version))
			{
				Error(address, ErrorFileInvalid, "DFU FILE INVALID");
				return;
			}
			Report(l => l.OnDeviceDisconnecting(address));
			Report(l => l.OnDfuCompleted(address));
		}

		static SimulatedNeoBeat Wait()
		{
			Thread.Sleep(250);
			return null;
		}

		static void Error(string address, int error, string message) => Report(l => l.OnError(address, error, 0, message));

		static void Report(Action<DfuProgressListenerAdapter> report) => DfuServiceListenerHelper.Report(report);
	}

	/// <summary>Listeners are called on the thread they registered from when it has a synchronization context (Android's main thread), else on the service's.</summary>
	public static partial class DfuServiceListenerHelper
	{
		static readonly Dictionary<DfuProgressListenerAdapter, SynchronizationContext> _listeners = new Dictionary<DfuProgressListenerAdapter, SynchronizationContext>();

		public static void RegisterProgressListener(Context context, DfuProgressListenerAdapter listener)
		{
			lock (_listeners) _listeners[listener] = SynchronizationContext.Current;
		}

		public static void UnregisterProgressListener(Context context, DfuProgressListenerAdapter listener)
		{
			lock (_listeners) _listeners.Remove(listener);
		}

		internal static void Report(Action<DfuProgressListenerAdapter> report)
		{
			KeyValuePair<DfuProgressListenerAdapter, SynchronizationContext>[] listeners;
			lock (_listeners) listeners = _listeners.ToArray();
			foreach (var listener in listeners)
			{
				if (listener.Value == null) report(listener.Key);
				else listener.Value.Post(_ => report(listener.Key), null);
			}
		}
	}

	public abstract partial class DfuProgressListenerAdapter : Java.Lang.Object
	{
		public virtual void OnDeviceConnecting(string deviceAddress) { }
		public virtual void OnDfuProcessStarting(string deviceAddress) { }
		public virtual void OnEnablingDfuMode(string deviceAddress) { }
		public virtual void OnDfuProcessStarted(string deviceAddress) { }
		public virtual void OnProgressChanged(string deviceAddress, int percent, float speed, float avgSpeed, int currentPart, int partsTotal) { }
		public virtual void OnFirmwareValidating(string deviceAddress) { }
		public virtual void OnDeviceDisconnecting(string deviceAddress) { }
		public virtual void OnDfuCompleted(string deviceAddress) { }
		public virtual void OnDfuAborted(string deviceAddress) { }
		public virtual void OnError(string deviceAddress, int error, int errorType, string message) { }
	}
}
