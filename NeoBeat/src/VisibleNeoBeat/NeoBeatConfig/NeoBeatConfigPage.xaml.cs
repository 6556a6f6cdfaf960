/*
 * Drives the settings screen for the NeoBeat currently on the charger. The constructor loads its
 * alias, builds the view model and starts fetching metadata in the background before configuration
 * rows are populated on the main thread. The page subscribes to the device's disconnect event and
 * the firmware upgrader in OnAppearing and unsubscribes in OnDisappearing. Any steps that update
 * firmware or leave the page unsubscribe first, so the disconnect popup cannot also fire. A hidden
 * tap sequence on the device icon opens a password prompt that turns on advanced mode, and view
 * model events are turned into alerts or a full reload of the configuration rows.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using NeoBeat.VisibleNeoBeat.NeoBeatConfig.ConfigRow;
using NeoBeat.VisibleNeoBeat.NeoBeatConfig.ViewModel;
using Zalrevel.NeoBeat.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Zalrevel.NeoBeat.Forms.BLE;
using Zalrevel.NeoBeat.Forms.Views.InputBox;
using NeoBeat.Models.Db;

namespace NeoBeat.VisibleNeoBeat.NeoBeatConfig
{
	public partial class NeoBeatConfigPage : ContentPage, IValueChangeListener, IActionCallback, IndicatorStateCallback
	{
		/// <summary>
		/// Bound as the page's BindingContext; it supplies the device number, firmware, GTIN and
		/// UID and holds the pending actions collected from rows.
		/// </summary>
		private NeoBeatConfigViewModel _viewModel;
		/// <summary>
		/// Compared against the Base64 SHA-256 digest that ToSha256 produces from the trimmed
		/// password entry.
		/// </summary>
		private const string PwHash = "kYPCnqATuYL/kj8EvPgbt560gdQmWeoZ/kK7/i0CZNA=";
		/// <summary>
		/// Starts false, matching the chevron-down icon set in the constructor; ExpandClicked flips
		/// it.
		/// </summary>
		private bool _lifeTimeDataSectionExpanded;

		#region neobeat
		/// <summary>
		/// Taken from App.CurrentNeoBeat; the same object gets disconnect subscriptions and is
		/// handed to the firmware upgrader.
		/// </summary>
		private ChargingNeoBeat _chargingNeoBeat;
		private IRemoveNeoBeatCallback _shutdownNeoBeatCallback;
		#endregion

		/// <summary>
		/// The alias is read from settings onto the discovered device before the view model is
		/// built from it.
		/// </summary>
		public NeoBeatConfigPage(IRemoveNeoBeatCallback shutdown)
		{
			InitializeComponent();

			DependencyService.Get<DependencyServices.IScreenLockManager>().DisableScreenLock(true);
			
			//configure neobeat
			_chargingNeoBeat = App.CurrentNeoBeat;
			_chargingNeoBeat.DiscoveredNeobeat.Alias = App.Settings.GetAlias(_chargingNeoBeat.DiscoveredNeobeat.SerialNumber);
			_shutdownNeoBeatCallback = shutdown;
			
			//Setup ViewModel
			_viewModel = new NeoBeatConfigViewModel(_chargingNeoBeat);
			BindingContext = _viewModel;

			//Setupbinding and listeners
			NeoBeatIcon.FontFamily = Zalrevel.NeoBeat.Forms.Icon.NeoBeatOnCharger.FontName;
			NeoBeatIcon.Text = Zalrevel.NeoBeat.Forms.Icon.NeoBeatOnCharger.Symbol.ToString();
			var tapGestureRecognizer = new TapGestureRecognizer();
			tapGestureRecognizer.Tapped += ServiceLabelTapped;
			NeoBeatIcon.GestureRecognizers.Add(tapGestureRecognizer);

			var editIcon = Zalrevel.NeoBeat.Forms.Icon.EditPen;
			EditIcon.FontFamily = editIcon.FontName;
			EditIcon.Text = editIcon.Symbol.ToString();

			AliasContainer.OnClick += EditClicked;

			FactoryTestModeButton.OnClick += FactoryTestOnClick;

			var dropDownIcon = Zalrevel.NeoBeat.Forms.Icon.ChevronDown;
			DropDownIcon.FontFamily = dropDownIcon.FontName;
			DropDownIcon.Text = dropDownIcon.Symbol.ToString();

			_viewModel.ShowErrorMessage += ShowErrorMessage;
			_viewModel.ShowSuccessMessage += ShowSuccessMessage;
			_viewModel.ConfigurationsCommitted += ConfigurationsCommitted;

			DropDownRow.OnClick += ExpandClicked;

			//Setup UI
			SetupUpdateFirmwareButton();
			// Fire-and-forget, so the constructor returns before metadata arrives and rows appear
			// later.
			SetupConfigurationRows().SafeFireAndForget();
			ShowAdvancedSettingsIfApplicable();
		}

		/// <summary>
		/// Both events start with an empty delegate, so invoking them with no outside subscribers
		/// does nothing.
		/// </summary>
		public EventHandler<string> NeoBeatDisconnectedUnexpectedly = delegate {};
		public EventHandler FinishedUpdatingFirmware = delegate { };

		/// <summary>
		/// Undoes the subscriptions made in OnAppearing, so a hidden page neither forwards firmware
		/// completion nor reacts to disconnects.
		/// </summary>
		protected override void OnDisappearing()
		{
			firmwareUpgrader.FinishedUpdatingFirmware -= firmwareupgrader_FinishedUpdatingFirmware;
			_chargingNeoBeat.Disconnected -= _chargingNeoBeat_Disconnected;
			base.OnDisappearing();
		}

		/// <summary>
		/// Counts taps on the device icon for ServiceLabelTapped; starts at 1 so the fifth tap
		/// opens the login popup.
		/// </summary>
		private int _tapped = 1;
		private void FactoryTestOnClick(object sender, EventArgs e)
		{
			// Navigation runs on the main thread and passes the device plus the metadata the view
			// model fetched.
			Device.BeginInvokeOnMainThread(async () =>
				{
					await Navigation.PushAsync(new FactoryTestModePage(_viewModel.ChargingNeoBeat, _viewModel.Gtin, _viewModel.Uid, _viewModel.Firmware));
				
				});
		}

		/// <summary>
		/// Re-raises the upgrader's completion through this page's own FinishedUpdatingFirmware
		/// event.
		/// </summary>
		private void firmwareupgrader_FinishedUpdatingFirmware(object sender, EventArgs e)
		{
			FinishedUpdatingFirmware?.Invoke(sender, e);
		}

		private void _chargingNeoBeat_Disconnected(object sender, string e)
		{
			// Unsubscribing first means only the first Disconnected raise shows a popup until
			// OnAppearing subscribes again.
			_chargingNeoBeat.Disconnected -= _chargingNeoBeat_Disconnected;
			Device.BeginInvokeOnMainThread(() =>
				{
					var popup = new InputBoxDefinition(AppResources.Localization.NeoBeatDisconnected, "", AppResources.Localization.Ok, "", false, true);
					// Only after the user closes the popup is the device number reported and the
					// stack popped to the root page.
					popup.PopupClosed += async (s, args) =>
						{
							NeoBeatDisconnectedUnexpectedly?.Invoke(this, _viewModel.NeoBeatNumber);
							await Navigation.PopToRootAsync(true);
						};
					popup.Show(); 
				});
		}
		#region Fwupdate
		private void SetupUpdateFirmwareButton()
		{
			var tapGestureRecognizer = new TapGestureRecognizer();
			tapGestureRecognizer.Tapped += DfuButton_Tapped;
			dfuUpgradeButton.GestureRecognizers.Add(tapGestureRecognizer);
			// The label is filled with the view model's latest firmware version at construction
			// time.
			dfuUpgradeButtonText.Text = string.Format(AppResources.Localization.UpdateToFirmware, _viewModel.LatestFirmwareVersion);
			dfuUpgradeButtonNeoIcon.Text = Zalrevel.NeoBeat.Forms.Icon.NeoBeatIconNoHeart.Symbol.ToString();
			dfuUpgradeButtonNeoIcon.FontFamily = Zalrevel.NeoBeat.Forms.Icon.NeoBeatIconNoHeart.FontName;
			dfuUpgradeButtonLeftArrowIcon.Text = Zalrevel.NeoBeat.Forms.Icon.ArrowLeftRegular.Symbol.ToString();
			dfuUpgradeButtonLeftArrowIcon.FontFamily = Zalrevel.NeoBeat.Forms.Icon.ArrowLeftRegular.FontName;
		}

		private void DfuButton_Tapped(object sender, EventArgs e)
		{
			var popup = new InputBoxDefinition(AppResources.Localization.FirmwareUpdateTitle, AppResources.Localization.DontRemoveNeoBeatFwUpdate, AppResources.Localization.Ok, AppResources.Localization.Cancel, false, true);
			popup.PopupClosed += (s, args) =>
				{
					// Only the Ok button starts an update; Cancel leaves everything unchanged.
					if (args.Button == AppResources.Localization.Ok)
					{
						NavigationPage.SetHasNavigationBar(this, false);
						// Removed before the upgrade so a Disconnected raise during it does not
						// open the disconnection popup and pop to root.
						_chargingNeoBeat.Disconnected -= _chargingNeoBeat_Disconnected;
						Version fw = null;
						
						// With no known firmware the upgrader gets a null Version; otherwise the
						// string is parsed by Version, which throws on a malformed value.
						if (_viewModel.Firmware != null)
							fw = new Version(_viewModel.Firmware);
						
						firmwareUpgrader.UpgradeDevice(_chargingNeoBeat.Device, _chargingNeoBeat.DiscoveredNeobeat.SerialNumber, fw, false);
					}
				};
			popup.Show();
		}
		#endregion

		#region Edit Alias
		private void EditClicked(object sender, EventArgs e)
		{
			// A missing alias becomes an empty string and is shown as the placeholder text.
			var alias = App.Settings.GetAlias(_viewModel.NeoBeatNumber);
			alias = !string.IsNullOrEmpty(alias) ? alias : "";
			var popup = new InputBoxDefinition(AppResources.Localization.EditAlias, null, AppResources.Localization.Save, AppResources.Localization.Cancel, false, false, placeholder: alias);
			popup.PopupClosed += async (s, eventArgs) =>
				{
					if (eventArgs.Button.Equals(AppResources.Localization.Save))
					{
						// Whitespace-only input trims to empty; the italic AddAlias prompt is then
						// shown, but the empty string is still saved.
						var trimmedName = eventArgs.Text.Trim();
						if (trimmedName.Equals(""))
						{
							_viewModel.NeoBeatName = new FormattedString
							{
								Spans = {new Span {Text = AppResources.Localization.AddAlias, FontAttributes = FontAttributes.Italic}}
							};
						}
						else
						{
							_viewModel.NeoBeatName = new FormattedString
							{
								Spans = {new Span {Text = trimmedName, FontAttributes = FontAttributes.None}}
							};
						}

						// The alias is written to settings, to the device object and to the
						// episode database, then an upload is started if the user is logged in.
						DependencyService.Get<NeoBeatSettings>().SetAlias(_viewModel.NeoBeatNumber, trimmedName);
						_chargingNeoBeat.DiscoveredNeobeat.Alias = trimmedName;
						await EpisodeDatabaseProvider.Database.UpdateNeoBeatAlias(_viewModel.NeoBeatNumber, trimmedName);
						App.StartEpisodeUploadIfLoggedIn();
					}
				};

			popup.Show();
		}
		#endregion

		#region Populate Neobeat config
		/// <summary>
		/// Raised by the view model after it commits configurations; the page is rebuilt from fresh
		/// device data.
		/// </summary>
		private void ConfigurationsCommitted(object sender, EventArgs e)
		{
			ReloadConfiguration();
		}
		
		private async Task SetupConfigurationRows()
		{
			// Metadata must arrive before PopulateConfigurationRows runs, which is then marshalled
			// to the main thread.
			await _viewModel.GetNeoBeatMetaData();
			Device.BeginInvokeOnMainThread(PopulateConfigurationRows);
		}

		private string GetFormattedDuration(int seconds)
		{
			var time = TimeSpan.FromSeconds(seconds);

			// Values of 100 hours and more are rounded to whole hours, for example 360000 s gives
			// "100 hrs". Values from 60 minutes give hours and minutes, so 3700 s gives "01 hrs 01
			// min". Values over 1 minute give minutes and seconds, so 90 s gives "01 min 30 sec".
			// Exactly 60 s falls through to "60 seconds".
			if (time.TotalHours >= 100)
				return string.Format("{0} hrs", ((int)(time.TotalHours + 0.5)));

			if (time.TotalMinutes >= 60)
				return string.Format("{0:D2} hrs {1:D2} min", (int)time.TotalHours, time.Minutes);

			if (time.TotalMinutes > 1)
				return string.Format("{0:D2} min {1:D2} sec", time.Minutes, time.Seconds);

			// Anything below 60 s, including 0 and negative input, also lands here as the raw
			// count, for example 45 gives "45 seconds".
			return string.Format("{0} seconds", seconds);
		}

		#endregion
		private void ShowAdvancedSettingsIfApplicable()
		{
			// Outside advanced mode the XAML visibility defaults are left untouched.
			if (App.IsInAdvancedMode)
			{
				AdvancedConfigSection.IsVisible = true;
				FactoryTestModeButton.IsVisible = true;
				AdvancedLoginPopup.IsVisible = false;
				AdvancedPopupErrorMessage.IsVisible = false;
			}
		}

		private void ServiceLabelTapped(object sender, EventArgs e)
		{
			if (!App.IsInAdvancedMode)
			{
				// Counter starts at 1: taps enter with 1 to 4, and the fifth tap enters with 5 and
				// opens the popup. The reset to 1 is then incremented to 2, so each later popup
				// needs four more taps.
				if (_tapped == 5)
				{
					AdvancedLoginPopup.IsVisible = true;
					_tapped = 1;
				}

				_tapped++;
			}
		}

		private void ExpandClicked(object sender, EventArgs e)
		{
			var down = Zalrevel.NeoBeat.Forms.Icon.ChevronDown;
			var up = Zalrevel.NeoBeat.Forms.Icon.ChevronUp;
			// One handler serves both directions; the new state picks the chevron and the section
			// visibility.
			_lifeTimeDataSectionExpanded = !_lifeTimeDataSectionExpanded;
			if (_lifeTimeDataSectionExpanded)
			{
				DropDownIcon.FontFamily = up.FontName;
				DropDownIcon.Text = up.Symbol.ToString();
				LifeTimeDataExpandSection.IsVisible = true;
			}
			else
			{
				DropDownIcon.FontFamily = down.FontName;
				DropDownIcon.Text = down.Symbol.ToString();
				LifeTimeDataExpandSection.IsVisible = false;
			}
		}


		#region Other UI elems

		private void ShowErrorMessage(object sender, string errorMessage)
		{
			Device.BeginInvokeOnMainThread(async () =>
			{
				// Shown on the main thread through the application's main page, with only an Ok
				// button.
				await Application.Current?.MainPage?.DisplayAlert(AppResources.Localization.Error, errorMessage, null, AppResources.Localization.Ok);
			});
		}

		private void ShowSuccessMessage(object sender, string successMessage)
		{
			Device.BeginInvokeOnMainThread(async () =>
			{
				await Application.Current?.MainPage?.DisplayAlert(AppResources.Localization.Success, successMessage, null, AppResources.Localization.Ok);
			});
		}
		#endregion

		private void SaveConfiguration(object sender, EventArgs e)
		{
			_viewModel.SaveConfiguration(true);
		}

		/// <summary>
		/// Subscriptions here are mirrored in OnDisappearing; the view model is notified after the
		/// base call.
		/// </summary>
		protected override void OnAppearing()
		{
			firmwareUpgrader.FinishedUpdatingFirmware += firmwareupgrader_FinishedUpdatingFirmware;
			_chargingNeoBeat.Disconnected += _chargingNeoBeat_Disconnected;
			base.OnAppearing();
			_viewModel.OnAppearing();
		}

		private void AdvancedOkClicked(object sender, EventArgs eventArgs)
		{
			// A null entry is treated as empty; the result also sets the app-wide advanced mode
			// flag.
			var loggedIn = ToSha256((AdvancedInputEntry.Text ?? "").Trim()) == PwHash;
			App.IsInAdvancedMode = loggedIn;
			AdvancedConfigSection.IsVisible = loggedIn;
			FactoryTestModeButton.IsVisible = loggedIn;
			AdvancedLoginPopup.IsVisible = !loggedIn;
			AdvancedPopupErrorMessage.IsVisible = !loggedIn;
			// The OR means a successful login forces the update button state on, while a failed
			// attempt leaves the earlier value.
			_viewModel.NeedsFirmwareUpdate |= loggedIn;
		}

		/// <summary>
		/// UTF-8 bytes are hashed with SHA-256, and the 32-byte digest is Base64-encoded into 44
		/// characters.
		/// </summary>
		public string ToSha256(string input)
		{
			UTF8Encoding byteConverter = new UTF8Encoding();
			SHA256Managed crypt = new SHA256Managed();
			return Convert.ToBase64String(crypt.ComputeHash(byteConverter.GetBytes(input)));
		}

		private void AdvancedCancelledClicked(object sender, EventArgs eventArgs)
		{
			AdvancedLoginPopup.IsVisible = false;
			AdvancedPopupErrorMessage.IsVisible = false;
			// Clearing the entry keeps a typed password from showing the next time the popup
			// opens.
			AdvancedInputEntry.Text = "";
		}

		/// <summary>
		/// onValueChanged, add command row id and command numeber to list of commands to execute on save
		/// </summary>
		public void FutureActionValueChanged(Tuple<int, CommandRow> tuple)
		{
			_viewModel.AddOrUpdateFutureActionList(tuple);
		}

		/// <summary>
		/// onReset delete command row id if in list
		/// </summary>
		/// <param name="commandId"></param>
		public void FutureActionValueReset(int commandId)
		{
			_viewModel.RemoveFutureAction(commandId);
		}

		public Task PopPage()
		{
			// Unsubscribing before the device is removed keeps any resulting disconnect from
			// opening the popup.
			_chargingNeoBeat.Disconnected -= _chargingNeoBeat_Disconnected;
			_shutdownNeoBeatCallback.RemoveNeoBeat(_chargingNeoBeat.DiscoveredNeobeat.SerialNumber);
			return Navigation.PopToRootAsync(true);
		}

		/// <summary>
		/// Called by rows or actions to show progress; the message and spinner visibility are set
		/// independently.
		/// </summary>
		public void SetIndicatorState(bool running, string message)
		{
			IndicatorText.Text = message;
			ActivityIndicator.IsVisible = running;
		}

		public void ReloadConfiguration()
		{
			// Pending actions and all six containers are cleared on the main thread before rows
			// are rebuilt. The rebuild then follows the same fetch-then-populate path as the
			// constructor.
			Device.BeginInvokeOnMainThread(() =>
			{
				_viewModel.ClearActionsLists();
				ConfigurationContainer.Children.Clear();
				AdvancedConfigContainer.Children.Clear();
				LifeTimeDataSection.Children.Clear();
				LifeTimeDataExpandSection.Children.Clear();
				ServiceConfigContainerTopSection.Children.Clear();
				ServiceConfigContainerBottomSection.Children.Clear();

				SetupConfigurationRows();
			});
		}
	}
}
