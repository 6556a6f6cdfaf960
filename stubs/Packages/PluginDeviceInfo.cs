// Replacement for the Plugin.DeviceInfo package, the members NeoBeat calls, written from the
// callers: the network type is read from this machine's network interfaces (None in the host's
// flight mode); a new subscriber gets the current type first, then its changes.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reactive.Linq;

namespace Plugin.DeviceInfo
{
	public enum NetworkType
	{
		Unknown,
		None,
		Wifi,
		Mobile,
		Ethernet,
		Other
	}

	public interface INetwork
	{
		/// <summary>The type of the first interface that is up and reaches beyond this machine; None when there is none.</summary>
		NetworkType InternetNetworkType { get; }

		/// <summary>The current InternetNetworkType, then the new one each time a change of the machine's addresses or availability changes it.</summary>
		IObservable<NetworkType> WhenNetworkTypeChanged();
	}

	public static class CrossDevice
	{
		public static INetwork Network { get; } = new MachineNetwork();

		/// <summary>The phone's flight mode, switched at the host: while on, the network type is None.</summary>
		public static bool FlightMode
		{
			get => _flightMode;
			set { _flightMode = value; FlightModeChanged?.Invoke(); }
		}

		static bool _flightMode;
		internal static event Action FlightModeChanged;
	}

	class MachineNetwork : INetwork
	{
		public NetworkType InternetNetworkType
		{
			get
			{
				if (CrossDevice.FlightMode) return NetworkType.None;
				try
				{
					var up = NetworkInterface.GetAllNetworkInterfaces()
						.Where(n => n.OperationalStatus == OperationalStatus.Up
							&& n.NetworkInterfaceType != NetworkInterfaceType.Loopback
							&& n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
							&& n.GetIPProperties().UnicastAddresses.Count > 0)
						.ToList();
					if (up.Count == 0) return NetworkType.None;
					if (up.Any(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)) return NetworkType.Wifi;
					if (up.Any(n => n.NetworkInterfaceType.ToString().StartsWith("Ethernet") || n.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet || n.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT || n.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx)) return NetworkType.Ethernet;
					if (up.Any(n => n.NetworkInterfaceType == NetworkInterfaceType.Wwanpp || n.NetworkInterfaceType == NetworkInterfaceType.Wwanpp2 || n.NetworkInterfaceType == NetworkInterfaceType.Ppp)) return NetworkType.Mobile;
					return NetworkType.Other;
				}
				catch (NetworkInformationException)
				{
					return NetworkType.Unknown;
				}
			}
		}

		public IObservable<NetworkType> WhenNetworkTypeChanged()
		{
			return Observable.Create<NetworkType>(observer =>
			{
				var gate = new object();
				var last = InternetNetworkType;
				void Check()
				{
					lock (gate)
					{
						var now = InternetNetworkType;
						if (now == last) return;
						last = now;
						observer.OnNext(now);
					}
				}
				NetworkAddressChangedEventHandler onAddress = (s, e) => Check();
				NetworkAvailabilityChangedEventHandler onAvailability = (s, e) => Check();
				NetworkChange.NetworkAddressChanged += onAddress;
				NetworkChange.NetworkAvailabilityChanged += onAvailability;
				CrossDevice.FlightModeChanged += Check;
				// As Android's connectivity broadcast reaches a new receiver, the current type comes
				// first, posted to the main thread so that it arrives after the subscriber has returned.
				StandIn.MainLooper.Post(() => { lock (gate) observer.OnNext(last); });
				return () =>
				{
					CrossDevice.FlightModeChanged -= Check;
					NetworkChange.NetworkAddressChanged -= onAddress;
					NetworkChange.NetworkAvailabilityChanged -= onAvailability;
				};
			});
		}
	}
}
