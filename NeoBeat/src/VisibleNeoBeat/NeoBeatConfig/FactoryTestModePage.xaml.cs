/*
 * Shows factory test controls for a NeoBeat on a charger. The constructor builds and binds a
 * FactoryTestModeViewModel, forces test mode off, sets the icon glyphs, wires alias editing and
 * tap and swipe toggling, then fills CommandRowContainer with one CommandActionRow per test
 * command. The page hands itself to every row as its IndicatorStateCallback, so rows can show
 * progress through SetIndicatorState. TestModeSwitch and the view model's FactoryTestModeEnabled
 * flag are kept equal by the tap handler, the swipe callbacks and OnDisappearing. Alias edits are
 * trimmed and then written both to the settings service and to the device's discovery record.
 */
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Commands;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.BLE;
using Zalrevel.NeoBeat.Forms.Util.SwipeGesture;
using Zalrevel.NeoBeat.Forms.Views.InputBox;
using NeoBeat.AppResources;
using NeoBeat.VisibleNeoBeat.NeoBeatConfig;
using NeoBeat.VisibleNeoBeat.NeoBeatConfig.ConfigRow;
using NeoBeat.VisibleNeoBeat.NeoBeatConfig.ViewModel;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace NeoBeat.VisibleNeoBeat.NeoBeatConfig
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FactoryTestModePage : ContentPage, IndicatorStateCallback, ISwipeCallBack
    {
        private FactoryTestModeViewModel _viewModel;
        /// <summary>
        /// Kept for EditClicked, which writes a new alias onto this device's DiscoveredNeobeat
        /// record.
        /// </summary>
        private ChargingNeoBeat _chargingNeoBeat;
        public FactoryTestModePage(ChargingNeoBeat chargingNeoBeat, string gtin, string uid, string firmwareVersion)
        {
            InitializeComponent();
            _viewModel = new FactoryTestModeViewModel(chargingNeoBeat, gtin, uid, firmwareVersion);
            BindingContext = _viewModel;
            _chargingNeoBeat = chargingNeoBeat;
            // The flag is forced false before the switch copies it, so the page always opens with
            // test mode off.
            _viewModel.FactoryTestModeEnabled = false;
            TestModeSwitch.IsToggled = _viewModel.FactoryTestModeEnabled;
            NeoBeatIcon.FontFamily = Zalrevel.NeoBeat.Forms.Icon.NeoBeatOnCharger.FontName;
            NeoBeatIcon.Text = Zalrevel.NeoBeat.Forms.Icon.NeoBeatOnCharger.Symbol.ToString();
            var editIcon = Zalrevel.NeoBeat.Forms.Icon.EditPen;
            EditIcon.FontFamily = editIcon.FontName;
            EditIcon.Text = editIcon.Symbol.ToString();
            AliasContainer.OnClick += EditClicked;
            ToggleLayout.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    // Flips the switch first and then copies its new state into the view model, so
                    // the two always end up equal.
                    TestModeSwitch.IsToggled = !TestModeSwitch.IsToggled;
                    _viewModel.FactoryTestModeEnabled = TestModeSwitch.IsToggled;
                })
            });
            // The page passes itself as the callback, because it implements ISwipeCallBack;
            // horizontal swipes on ToggleLayout then reach onLeftSwipe and onRightSwipe.
            new SwipeListener(ToggleLayout, this, App.DisplayScreenWidth);
            // Runs last, because it reads _viewModel.Firmware and passes this page to each row.
            InitializeCommandViews(chargingNeoBeat);
        }
        private void InitializeCommandViews(ChargingNeoBeat chargingNeoBeat)
        {
            // System.Version throws if Firmware is null or not a dotted number. For example,
            // "1.2.3" parses to Major 1, Minor 2, Build 3. The one parsed value is shared by every
            // row below.
            var version = new Version(_viewModel.Firmware);
            CommandRowContainer.Children.Add(new CommandActionRow<PostErrorList, string>(TestCommands.PerformPost, null, chargingNeoBeat, Localization.PowerOnTestPrompt, false, this, version, false, BLECommand.DefaultTimeoutMs, null, null, "", true));
            // The three deletion rows pass a SimpleDisplayMessage with Yes/No confirmation text.
            // They pass 300000 where most other rows pass BLECommand.DefaultTimeoutMs, and they
            // show Localization.Deleting as their busy text.
            CommandRowContainer.Children.Add(new CommandActionRow<bool, string>(TestCommands.DeleteAllDataEpisodes, null, chargingNeoBeat, Localization.DeleteAllDataPrompt, false, this, version, true, 300000, new SimpleDisplayMessage(Localization.AppName, Localization.ConfirmAllEpisodeDeletion, Localization.Yes, Localization.No), null, Localization.Deleting, false));
            CommandRowContainer.Children.Add(new CommandActionRow<bool, string>(TestCommands.DeleteErrorLog, null, chargingNeoBeat, Localization.DeleteErrorLogPrompt, false, this, version, true, 300000, new SimpleDisplayMessage(Localization.AppName, Localization.ConfirmErrorLogDeletion, Localization.Yes, Localization.No), null, Localization.Deleting, false));
            CommandRowContainer.Children.Add(new CommandActionRow<bool, string>(TestCommands.DeleteBluetoothBonds, null, chargingNeoBeat, Localization.DeletBluetoothBondsPrompt, false, this, version, true, 300000, new SimpleDisplayMessage(Localization.AppName, Localization.ConfirmBluetoothBondsDeletion, Localization.Yes, Localization.No), null, Localization.Deleting, false));
            // Passes 10000 in the slot where most rows use BLECommand.DefaultTimeoutMs.
            CommandRowContainer.Children.Add(new CommandActionRow<bool, string>(TestCommands.PerformAccelerometerSelfTest, null, chargingNeoBeat, Localization.AcclerometerTestPrompt, false, this, version, false, 10000, null, null, "", false));
            CommandRowContainer.Children.Add(new CommandActionRow<ECGMeasurement, string>(TestCommands.MeasureECGFor3Seconds, null, chargingNeoBeat, Localization.ECGMaxMin, false, this, version, true, BLECommand.DefaultTimeoutMs, null, null, Localization.Measuring, false));
            CommandRowContainer.Children.Add(new CommandActionRow<HeartRateParametrized, string>(TestCommands.GetCurrentParametrizedData, null, chargingNeoBeat, Localization.CurrentDataPrompt, false, this, version, false, BLECommand.DefaultTimeoutMs, null, null, "", false));
            CommandRowContainer.Children.Add(new CommandActionRow<BatteryVoltageAndExtPowerStatus, string>(TestCommands.GetBatteryVoltageAndPowerIndicator, null, chargingNeoBeat, Localization.BatteryVoltageExtPowerPrompt, false, this, version, false, BLECommand.DefaultTimeoutMs, null, null, "", false));
            CommandRowContainer.Children.Add(new CommandActionRow<uint, string>(TestCommands.GetLightSensorOutput, null, chargingNeoBeat, Localization.LightSensorOutputPrompt, false, this, version, false, BLECommand.DefaultTimeoutMs, null, null, "", false));

            // Six rows share SetLEDMatrixGui and differ only in the byte argument, 0 through 5,
            // and in the prompt label that goes with each value.
            CommandRowContainer.Children.Add(new CommandActionRow<byte, byte>(TestCommands.SetLEDMatrixGui, 0, chargingNeoBeat, Localization.LedMatrixOffPrompt, true, this, version, false, BLECommand.DefaultTimeoutMs, null, null, "", false));
            CommandRowContainer.Children.Add(new CommandActionRow<byte, byte>(TestCommands.SetLEDMatrixGui, 1, chargingNeoBeat, Localization.LedMatrixOnPrompt, true, this, version, false, BLECommand.DefaultTimeoutMs, null, null, "", false));
            CommandRowContainer.Children.Add(new CommandActionRow<byte, byte>(TestCommands.SetLEDMatrixGui, 2, chargingNeoBeat, Localization.LedMatrixSnowstormPrompt, true, this, version, false, BLECommand.DefaultTimeoutMs, null, null, "", false));
            CommandRowContainer.Children.Add(new CommandActionRow<byte, byte>(TestCommands.SetLEDMatrixGui, 3, chargingNeoBeat, Localization.LedMatrixQuestionmarkPrompt, true, this, version, false, BLECommand.DefaultTimeoutMs, null, null, "", false));
            CommandRowContainer.Children.Add(new CommandActionRow<byte, byte>(TestCommands.SetLEDMatrixGui, 4, chargingNeoBeat, Localization.LedMatrixNumbersPrompt, true, this, version, false, BLECommand.DefaultTimeoutMs, null, null, "", false));
            CommandRowContainer.Children.Add(new CommandActionRow<byte, byte>(TestCommands.SetLEDMatrixGui, 5, chargingNeoBeat, Localization.LedMatrixNumbersQuestionablePrompt, true, this, version, false, BLECommand.DefaultTimeoutMs, null, null, "", false));

            // Same pattern as the LED matrix rows: SetStatusAndWarningLED is sent bytes 0 through
            // 5, each with its own prompt.
            CommandRowContainer.Children.Add(new CommandActionRow<byte, byte>(TestCommands.SetStatusAndWarningLED, 0, chargingNeoBeat, Localization.LedWarningStatusOffPrompt, true, this, version, false, BLECommand.DefaultTimeoutMs, null, null, "", false));
            CommandRowContainer.Children.Add(new CommandActionRow<byte, byte>(TestCommands.SetStatusAndWarningLED, 1, chargingNeoBeat, Localization.LedWarningStatusOnPrompt, true, this, version, false, BLECommand.DefaultTimeoutMs, null, null, "", false));
            CommandRowContainer.Children.Add(new CommandActionRow<byte, byte>(TestCommands.SetStatusAndWarningLED, 2, chargingNeoBeat, Localization.LedWarningStatusErrorPrompt, true, this, version, false, BLECommand.DefaultTimeoutMs, null, null, "", false));
            CommandRowContainer.Children.Add(new CommandActionRow<byte, byte>(TestCommands.SetStatusAndWarningLED, 3, chargingNeoBeat, Localization.LedWarningStatusBluetoothPrompt, true, this, version, false, BLECommand.DefaultTimeoutMs, null, null, "", false));
            CommandRowContainer.Children.Add(new CommandActionRow<byte, byte>(TestCommands.SetStatusAndWarningLED, 4, chargingNeoBeat, Localization.LedWarningStatusBatteryRedPrompt, true, this, version, false, BLECommand.DefaultTimeoutMs, null, null, "", false));
            CommandRowContainer.Children.Add(new CommandActionRow<byte, byte>(TestCommands.SetStatusAndWarningLED, 5, chargingNeoBeat, Localization.LedWarningStatusBatteryGreenPrompt, true, this, version, false, BLECommand.DefaultTimeoutMs, null, null, "", false));
            CommandRowContainer.Children.Add(new CommandActionRow<bool, string>(TestCommands.TestMotionActivation, null, chargingNeoBeat, Localization.MotionActivationPrompt, false, this, version, false, BLECommand.DefaultTimeoutMs, null, null, "", false));
            CommandRowContainer.Children.Add(new CommandActionRow<bool, string>(TestCommands.TestPatientContact, null, chargingNeoBeat, Localization.PatientContactPrompt, false, this, version, false, BLECommand.DefaultTimeoutMs, null, null, "", false));
            CommandRowContainer.Children.Add(new CommandActionRow<bool, string>(TestCommands.TestDarknessDetection, null, chargingNeoBeat, Localization.DarknessDetectionPrompt, false, this, version, false, BLECommand.DefaultTimeoutMs, null, null, "", false));
        }

        /// <summary>
        /// Implements IndicatorStateCallback for the command rows. The message text is set even
        /// when running is false, so whatever is passed then stays in IndicatorText while the
        /// spinner hides.
        /// </summary>
        public void SetIndicatorState(bool running, string message)
        {
            IndicatorText.Text = message;
            ActivityIndicator.IsVisible = running;
        }
        /// <summary>
        /// Opens an input box prefilled with the stored alias. Only the Save button has any effect;
        /// on Save, the label, the settings service and the device record are all updated.
        /// </summary>
        private void EditClicked(object sender, EventArgs e)
        {
            // Reads through App.Settings, while the save below writes through
            // DependencyService.Get<NeoBeatSettings>().
            var alias = App.Settings.GetAlias(_viewModel.NeoBeatNumber);
            // Turns a null alias into "", so the input box never receives null.
            alias = !string.IsNullOrEmpty(alias) ? alias : "";
            var box = new InputBoxDefinition(Localization.EditAlias, null, Localization.Save, Localization.Cancel, false, false, alias, false, 0);
            box.PopupClosed += (s, eventArgs) =>
            {
                // Compares the pressed button against the localized Save caption, so any other
                // button, such as Cancel, leaves everything unchanged.
                if (eventArgs.Button.Equals(Localization.Save))
                {
                    // Trimming means an entry of only spaces counts as empty and takes the
                    // placeholder branch.
                    var name = eventArgs.Text.Trim();
                    if (name.Equals(""))
                    {
                        // An empty name shows the localized AddAlias text in italics instead of a
                        // blank label.
                        _viewModel.NeoBeatName = new FormattedString { Spans = { new Span { Text = Localization.AddAlias, FontAttributes = FontAttributes.Italic } } };
                    }
                    else
                    {
                        _viewModel.NeoBeatName = new FormattedString { Spans = { new Span { Text = name, FontAttributes = FontAttributes.None } } };
                    }
                    // The trimmed name is stored even when empty, so clearing the field saves ""
                    // as the alias rather than keeping the old one.
                    DependencyService.Get<NeoBeatSettings>().SetAlias(_viewModel.NeoBeatNumber, name);
                    // Also updates the in-memory discovery record, so other code holding this
                    // ChargingNeoBeat sees the new alias.
                    _chargingNeoBeat.DiscoveredNeobeat.Alias = name;
                }
            };
            box.Show();
        }

        /// <summary>
        /// A left swipe only turns test mode off. If it is already off, nothing is reassigned.
        /// </summary>
        public void onLeftSwipe(View view)
        {
            if (TestModeSwitch.IsToggled)
            {
                TestModeSwitch.IsToggled = false;
                _viewModel.FactoryTestModeEnabled = TestModeSwitch.IsToggled;
            }
        }

        /// <summary>
        /// A right swipe only turns test mode on, mirroring onLeftSwipe. Repeated right swipes
        /// change nothing.
        /// </summary>
        public void onRightSwipe(View view)
        {
            if (!TestModeSwitch.IsToggled)
            {
                TestModeSwitch.IsToggled = true;
                _viewModel.FactoryTestModeEnabled = TestModeSwitch.IsToggled;
            }
        }

        /// <summary>
        /// Vertical swipes and unrecognized gestures are ignored; these empty bodies exist to
        /// satisfy ISwipeCallBack.
        /// </summary>
        public void onTopSwipe(View view)
        {
        }

        public void onBottomSwipe(View view)
        {
        }

        public void onNothingSwiped(View view)
        {
        }

        /// <summary>
        /// Leaving the page turns test mode off in both the view model and the switch, so coming
        /// back never finds it left on. The base handler runs first.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            if (_viewModel.FactoryTestModeEnabled)
            {
                _viewModel.FactoryTestModeEnabled = false;
                TestModeSwitch.IsToggled = false;
            }
        }
    }
}
