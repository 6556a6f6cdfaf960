using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NeoBeat.AppResources;
using NeoBeat.DFU;
using NeoBeat.VisibleNeoBeat.NeoBeatConfig.ConfigRow;
using NeoBeat.VisibleNeoBeat.NeoBeatConfig.Style;
using Xamarin.Forms;
using Zalrevel.NeoBeat.Commands;
using Zalrevel.NeoBeat.Forms.BLE;
using Log = Zalrevel.BLE.Log;

namespace NeoBeat.VisibleNeoBeat.NeoBeatConfig.ViewModel
{
	/// <summary>
	/// Binding context of NeoBeatConfigPage: the device info shown at the top of the page, and the
	/// row writes that wait for the Save button, keyed by the row's read command id.
	/// </summary>
	public class NeoBeatConfigViewModel : BindableObject
	{
		private readonly List<Tuple<int, CommandRow>> _futureActions = new List<Tuple<int, CommandRow>>();
		private string _firmware;
		private string _gtin;
		private string _uid;
		private string _macAddress;
		private FormattedString _neoBeatName;
		private bool _needsFirmwareUpdate;

		public event EventHandler<string> ShowErrorMessage;
		public event EventHandler<string> ShowSuccessMessage;
		public event EventHandler ConfigurationsCommitted;

		public NeoBeatConfigViewModel(ChargingNeoBeat chargingNeoBeat)
		{
			ChargingNeoBeat = chargingNeoBeat;
			NeoBeatNumber = chargingNeoBeat.DiscoveredNeobeat.SerialNumber;
			NeoBeatName = FormatAlias(chargingNeoBeat.DiscoveredNeobeat.Alias);
			IsAndroid = Device.RuntimePlatform == Device.Android;
			LatestFirmwareVersion = DependencyService.Get<IPlatformFirmwareUpgrader>()?.GetLatestFirmwareVersion();
			// The advertised version stands in until GetNeoBeatMetaData has read the device.
			_firmware = chargingNeoBeat.DiscoveredNeobeat.FirmwareVersion?.ToString();
			_needsFirmwareUpdate = FirmwareIsOutdated();
		}

		public ChargingNeoBeat ChargingNeoBeat { get; }

		public string NeoBeatNumber { get; }

		public bool IsAndroid { get; }

		public Version LatestFirmwareVersion { get; }

		public string Firmware
		{
			get => _firmware;
			private set { _firmware = value; OnPropertyChanged(); }
		}

		public string Gtin
		{
			get => _gtin;
			private set { _gtin = value; OnPropertyChanged(); }
		}

		public string Uid
		{
			get => _uid;
			private set { _uid = value; OnPropertyChanged(); }
		}

		public string MacAddress
		{
			get => _macAddress;
			private set { _macAddress = value; OnPropertyChanged(); }
		}

		public FormattedString NeoBeatName
		{
			get => _neoBeatName;
			set { _neoBeatName = value; OnPropertyChanged(); }
		}

		public bool NeedsFirmwareUpdate
		{
			get => _needsFirmwareUpdate;
			set { _needsFirmwareUpdate = value; OnPropertyChanged(); }
		}

		public bool SaveButtonVisible
		{
			get { lock (_futureActions) return _futureActions.Count > 0; }
		}

		/// <summary>
		/// Leaves room under the scrolling content for the Save button while it shows.
		/// </summary>
		public Thickness GridBottomMargin => SaveButtonVisible ? new Thickness(0, 0, 0, NeoBeatConfigPageStyle.SaveButtonHeight) : new Thickness(0);

		/// <summary>
		/// An empty alias shows the italic add-alias prompt, as the page's alias editor does.
		/// </summary>
		internal static FormattedString FormatAlias(string alias)
		{
			var empty = string.IsNullOrWhiteSpace(alias);
			return new FormattedString
			{
				Spans = {new Span {Text = empty ? Localization.AddAlias : alias, FontAttributes = empty ? FontAttributes.Italic : FontAttributes.None}}
			};
		}

		/// <summary>
		/// Reads firmware, GTIN and UID (the device's serial number field) one after another, then
		/// takes the MAC from the link. Throws only when no firmware version is known at all, since
		/// the rows cannot be built without one.
		/// </summary>
		public async Task GetNeoBeatMetaData()
		{
			try
			{
				var version = await BLECommand.SendCommandAsync(ConfigCommands.GetFirmware, ChargingNeoBeat);
				Firmware = version.ToString();
			}
			catch (Exception ex)
			{
				Log.Error("config.metadata.firmware_read_error", ex, "CVM01");
				if (Firmware == null)
					throw;
			}

			var firmwareVersion = new Version(Firmware);
			Gtin = await ReadTextAsync(ConfigCommands.GetGTIN, firmwareVersion);
			Uid = await ReadTextAsync(ConfigCommands.GetSerialNumber, firmwareVersion);
			MacAddress = ChargingNeoBeat.Device?.Address;
			NeedsFirmwareUpdate = FirmwareIsOutdated() || App.IsInAdvancedMode;
		}

		private async Task<string> ReadTextAsync(Zalrevel.NeoBeat.Commands.Command<string> command, Version firmwareVersion)
		{
			try
			{
				var text = await BLECommand.SendCommandAsync(command, ChargingNeoBeat, firmwareVersion);
				// The device fields are fixed-width ASCII, padded with zeros or blanks.
				return text?.Trim('\0', ' ');
			}
			catch (Exception ex)
			{
				Log.Error("config.metadata.read_error", ex, "CVM02", new Dictionary<string, string> {{"command_description", command.Description}});
				return null;
			}
		}

		private bool FirmwareIsOutdated()
		{
			return LatestFirmwareVersion != null && Version.TryParse(Firmware, out var current) && LatestFirmwareVersion > current;
		}

		public void OnAppearing()
		{
			// The factory test page can rename the device, so the alias is read again on return.
			NeoBeatName = FormatAlias(ChargingNeoBeat.DiscoveredNeobeat.Alias);
		}

		/// <summary>
		/// A row with a pending write; a second change of the same row replaces its entry.
		/// </summary>
		public void AddOrUpdateFutureActionList(Tuple<int, CommandRow> futureAction)
		{
			lock (_futureActions)
			{
				_futureActions.RemoveAll(a => a.Item1 == futureAction.Item1);
				_futureActions.Add(futureAction);
			}
			NotifyPendingChanged();
		}

		public void RemoveFutureAction(int commandId)
		{
			lock (_futureActions)
				_futureActions.RemoveAll(a => a.Item1 == commandId);
			NotifyPendingChanged();
		}

		public void ClearActionsLists()
		{
			lock (_futureActions)
				_futureActions.Clear();
			NotifyPendingChanged();
		}

		/// <summary>
		/// Runs each pending write in the order the rows were changed. The list is emptied first,
		/// which hides the Save button and keeps a second tap from writing twice. A row whose value
		/// could not be turned into a write, or whose write throws, counts as failed.
		/// </summary>
		public async Task SaveConfiguration(bool showResultMessage)
		{
			List<Tuple<int, CommandRow>> actions;
			lock (_futureActions)
				actions = _futureActions.ToList();
			ClearActionsLists();

			var failed = 0;
			foreach (var action in actions)
			{
				var write = action.Item2.WriteCommand;
				if (write == null)
				{
					failed++;
					continue;
				}

				try
				{
					await write();
				}
				catch (Exception ex)
				{
					failed++;
					Log.Error("config.save.write_error", ex, "CVM03", new Dictionary<string, string> {{"command_id", action.Item1.ToString()}});
				}
			}

			if (showResultMessage)
			{
				if (failed == 0)
					ShowSuccessMessage?.Invoke(this, "Configuration saved.");
				else
					ShowErrorMessage?.Invoke(this, string.Format("{0} of {1} settings could not be saved.", failed, actions.Count));
			}

			ConfigurationsCommitted?.Invoke(this, EventArgs.Empty);
		}

		private void NotifyPendingChanged()
		{
			// Rows report changes from background tasks too, and these two properties drive views.
			void Notify()
			{
				OnPropertyChanged(nameof(SaveButtonVisible));
				OnPropertyChanged(nameof(GridBottomMargin));
			}

			if (Device.IsInvokeRequired)
				Device.BeginInvokeOnMainThread(Notify);
			else
				Notify();
		}
	}
}
