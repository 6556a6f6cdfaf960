using System;
using System.Threading;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using Xamarin.Forms;
using Zalrevel.NeoBeat.Commands;
using Zalrevel.NeoBeat.Forms.BLE;
using Log = Zalrevel.BLE.Log;

namespace NeoBeat.VisibleNeoBeat.NeoBeatConfig.ViewModel
{
	/// <summary>
	/// Binding context of FactoryTestModePage. The factory rows never enter or leave test mode
	/// themselves, so the test mode switch does it here.
	/// </summary>
	public class FactoryTestModeViewModel : BindableObject
	{
		private readonly SemaphoreSlim _testModeLock = new SemaphoreSlim(1);
		private bool _factoryTestModeEnabled;
		private FormattedString _neoBeatName;

		public FactoryTestModeViewModel(ChargingNeoBeat chargingNeoBeat, string gtin, string uid, string firmwareVersion)
		{
			ChargingNeoBeat = chargingNeoBeat;
			Gtin = gtin;
			Uid = uid;
			Firmware = firmwareVersion;
			NeoBeatNumber = chargingNeoBeat.DiscoveredNeobeat.SerialNumber;
			NeoBeatName = NeoBeatConfigViewModel.FormatAlias(chargingNeoBeat.DiscoveredNeobeat.Alias);
			MacAddress = chargingNeoBeat.Device?.Address;
			IsAndroid = Device.RuntimePlatform == Device.Android;
		}

		public ChargingNeoBeat ChargingNeoBeat { get; }
		public string Gtin { get; }
		public string Uid { get; }
		public string Firmware { get; }
		public string NeoBeatNumber { get; }
		public string MacAddress { get; }
		public bool IsAndroid { get; }

		public FormattedString NeoBeatName
		{
			get => _neoBeatName;
			set { _neoBeatName = value; OnPropertyChanged(); }
		}

		/// <summary>
		/// A change sends EnterTestMode or ExitTestMode in the background; setting the current
		/// value again sends nothing.
		/// </summary>
		public bool FactoryTestModeEnabled
		{
			get => _factoryTestModeEnabled;
			set
			{
				if (_factoryTestModeEnabled == value)
					return;
				_factoryTestModeEnabled = value;
				OnPropertyChanged();
				OnPropertyChanged(nameof(OverlayVisible));
				SetDeviceTestModeAsync(value).SafeFireAndForget();
			}
		}

		/// <summary>
		/// The white overlay covers the rows while test mode is off.
		/// </summary>
		public bool OverlayVisible => !FactoryTestModeEnabled;

		/// <summary>
		/// Commands are sent one at a time, so a quick on-off sends Enter before Exit.
		/// </summary>
		private async Task SetDeviceTestModeAsync(bool enable)
		{
			await _testModeLock.WaitAsync();
			try
			{
				if (enable)
					await BLECommand.SendCommandAsync(TestCommands.EnterTestMode, ChargingNeoBeat, null, 35000);
				else
					await ChargingNeoBeat.ExitTestModeAndReconnectIfNeeded();
			}
			catch (Exception ex)
			{
				Log.Error("factory.test_mode_error", ex, "FTM01");
			}
			finally
			{
				_testModeLock.Release();
			}
		}
	}
}
