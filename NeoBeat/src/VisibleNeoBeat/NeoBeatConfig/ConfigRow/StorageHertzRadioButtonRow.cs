/*
 * Presents a settings row with two radio buttons choosing between two storage rates, kept on the
 * device as one boolean where true means the 250 Hz button. ReadInitialValue reads that boolean,
 * remembers it as the original value and checks the matching button. Each selection change
 * compares the 250 Hz button with the original: a difference stores a deferred WriteCommand and
 * reports a pending change to the listener under the read command's id, while a match withdraws
 * it. Nothing is written to the device here; the stored WriteCommand sends the value only when
 * something else invokes it.
 */
using System;
using System.Collections.Generic;
using Zalrevel.NeoBeat.Commands;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.BLE;
using Plugin.InputKit.Shared.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Log = Zalrevel.BLE.Log;
using System.Threading.Tasks;
using NeoBeat.AppResources;
using Object = System.Object;
using NeoBeat.VisibleNeoBeat.NeoBeatConfig;

namespace NeoBeat.VisibleNeoBeat.NeoBeatConfig.ConfigRow
{
    public class StorageHertzRadioButtonRow : CommandRow
    {
        /// <summary>
        /// Both commands carry a bool; the read command's id also keys this row's pending change in
        /// the listener.
        /// </summary>
        Zalrevel.NeoBeat.Commands.Command<bool> _readCommand, _writeCommand;
        ChargingNeoBeat _chargingNeoBeat;
        RadioButtonGroupView _radioButtonGroup;
        /// <summary>
        /// The 500 Hz button shows the left caption and the 250 Hz button the right one, both taken
        /// from the constructor.
        /// </summary>
        Plugin.InputKit.Shared.Controls.RadioButton _500HertzButton, _250HertzButton;
        StackLayout _contentContainer;
        Label _textLabel;
        StackLayout _buttonContainer;
        string _rowText, _leftButtonText, _rightButtonText;
        private IValueChangeListener _changeListener;
        private int _radioButtonHeight = 24;
        /// <summary>
        /// Value last read from the device; it stays false if ReadInitialValue fails, so then
        /// picking 250 Hz counts as a change and 500 Hz does not.
        /// </summary>
        private bool _originallySetTo250Hertz;
        /// <summary>
        /// Drawn over the row content in the same AbsoluteLayout; public, so code outside the row
        /// can reach it.
        /// </summary>
        public StackLayout InterceptorLayout;

        public StorageHertzRadioButtonRow(Zalrevel.NeoBeat.Commands.Command<bool> readCommand, Zalrevel.NeoBeat.Commands.Command<bool> writeCommand,
            ChargingNeoBeat chargingNeoBeat, string rowText, string leftButtonText, string rightButtonText,
            IValueChangeListener changeListener, Version firmwareVersion) : base(firmwareVersion)
        {
            // Cleared before the layout is built; input arrives through the radio group's
            // SelectedItemChanged event instead.
            HasOnClickListener = false;
            _readCommand = readCommand;
            _writeCommand = writeCommand;
            _chargingNeoBeat = chargingNeoBeat;
            _changeListener = changeListener;
            _rowText = rowText;
            _leftButtonText = leftButtonText;
            _rightButtonText = rightButtonText;
            ConfigureLayout();
        }

        /// <summary>
        /// Sealed, so the call from the constructor always runs this version.
        /// </summary>
        public sealed override void ConfigureLayout()
        {
            HeightRequest = CommandRowHeight;
            _textLabel = new Label
            {
                Text = _rowText,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = StyleGuideBase.LightGrayText
            };
            _500HertzButton = new Plugin.InputKit.Shared.Controls.RadioButton
            {
                Text = _leftButtonText,
                HeightRequest = _radioButtonHeight,
                TextFontSize = 16,
                Color = StyleGuideBase.NeoBeatBlue,
                BackgroundColor = Color.Transparent,
                TextColor = StyleGuideBase.LightGrayText,
                VerticalOptions = LayoutOptions.Center

            };
            _250HertzButton = new Plugin.InputKit.Shared.Controls.RadioButton
            {
                Text = _rightButtonText,
                HeightRequest = _radioButtonHeight,
                TextFontSize = 16,
                Color = StyleGuideBase.NeoBeatBlue,
                TextColor = StyleGuideBase.LightGrayText,
                BackgroundColor = Color.Transparent,
                VerticalOptions = LayoutOptions.Center
            };
            // Buttons sit 8 units apart on phones and 16 elsewhere.
            var spacing = App.IsPhone ? 8 : 16;
            _radioButtonGroup = new RadioButtonGroupView
            {
                Spacing = spacing,
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            _radioButtonGroup.Children.Add(_500HertzButton);
            _radioButtonGroup.Children.Add(_250HertzButton);
            // Every selection change, whichever button caused it, goes to SaveNewHertzValue.
            _radioButtonGroup.SelectedItemChanged += RadioButtonGroupOnSelectedItemChanged;

            _buttonContainer = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(16f, 0f, 16f, 0f),
                Spacing = 0,
            };
            _buttonContainer.Children.Add(_textLabel);
            _buttonContainer.Children.Add(_radioButtonGroup);

            var horizontalRule = new BoxView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 1,
                Margin = new Thickness(8d, 0d, 8d, 0d),
                BackgroundColor = StyleGuideBase.Gray
            };

            _contentContainer = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Spacing = 0,
            };


            _contentContainer.Children.Add(_buttonContainer);
            _contentContainer.Children.Add(horizontalRule);
            // Proportional bounds 0,0,1,1 with all flags make the content fill the whole
            // AbsoluteLayout; the interceptor gets the same bounds below.
            AbsoluteLayout.SetLayoutBounds(_contentContainer, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(_contentContainer, AbsoluteLayoutFlags.All);

            InterceptorLayout = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.FromHex("#C0FFFFFF")
            };
            AbsoluteLayout.SetLayoutBounds(InterceptorLayout, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(InterceptorLayout, AbsoluteLayoutFlags.All);

            // InterceptorLayout is added second, so it is drawn on top of the content.
            var crossOutLayout = new AbsoluteLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { _contentContainer, InterceptorLayout }
            };
            Children.Add(crossOutLayout);
        }


        private void RadioButtonGroupOnSelectedItemChanged(Object sender, EventArgs e)
        {
            Log.Debug("Saving new Hertz value", nameof(RadioButtonGroupOnSelectedItemChanged));
            SaveNewHertzValue();
        }

        private void SaveNewHertzValue()
        {
            // Example: the device reported true (250 Hz) and the user picks 500 Hz; IsChecked is
            // false, which differs from true, so a write of false is queued. Picking 250 Hz again
            // matches the original and withdraws it.
            if (_originallySetTo250Hertz != _250HertzButton.IsChecked)
            {
                // Only stored here; the lambda reads IsChecked when it runs, so it sends whatever
                // selection is current at that moment.
                WriteCommand = async () =>
                {
                    try
                    {
                        await BLECommand.SendCommandWithValueAsync(_writeCommand, _chargingNeoBeat,
                            _250HertzButton.IsChecked, FirmwareVersion);
                        Log.Info("config.radio_button_row.value_write_success", new Dictionary<string, string>
                        {
                            {"command_value", _250HertzButton.IsChecked.ToString()},
                            {"command_description", _writeCommand.Description}
                        });
                    }
                    catch (Exception e)
                    {
                        Log.Error("config.radio_button_row.value_write_error", e, "CR409",
                            new Dictionary<string, string>
                            {
                                {"command_description", _writeCommand.Description}
                            });
                        // Rethrown after logging so whoever runs WriteCommand sees the failure.
                        throw;
                    }
                };
                // The listener gets the read command id paired with this row, and the same id is
                // used to reset the entry below.
                var futureAction = Tuple.Create(_readCommand.CommandId, (CommandRow) this);
                _changeListener.FutureActionValueChanged(futureAction);
                // The background change is posted to the main thread; the tinted color marks a
                // pending change and white clears it.
                Device.BeginInvokeOnMainThread(() => { BackgroundColor = StyleGuideBase.NeoBeatBlueOpacity10; });
                return;
            }

            _changeListener.FutureActionValueReset(_readCommand.CommandId);
            Device.BeginInvokeOnMainThread(() => { BackgroundColor = Color.White; });
        }


        /// <summary>
        /// Reads the current rate within the default command timeout and checks the matching button.
        /// On failure it only logs and leaves the buttons unset.
        /// </summary>
        public async Task ReadInitialValue()
        {
            try
            {
                // The original value is stored before the buttons are updated, so any selection
                // event they raise compares against the freshly read value.
                _originallySetTo250Hertz = await BLECommand.SendCommandAsync<bool>
                    (_readCommand, _chargingNeoBeat, FirmwareVersion, BLECommand.DefaultTimeoutMs);
                Device.BeginInvokeOnMainThread(() =>
                {
                    // The two buttons are set to opposite states, so exactly one of them is
                    // checked.
                    _250HertzButton.IsChecked = _originallySetTo250Hertz;
                    _500HertzButton.IsChecked = !_originallySetTo250Hertz;
                });
                Log.Info("config.radio_button_row.value_read_success", new Dictionary<string, string>
                {
                    {"command_description", _readCommand.Description}
                });
            }
            catch (Exception e)
            {
                Log.Error("config.radio_button_row.value_read_error", e, "CR401",
                    new Dictionary<string, string>
                    {
                        {"command_description", _readCommand.Description}
                    });
            }
        }
    }
}
