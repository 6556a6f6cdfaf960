/*
 * Shows one on/off setting of a connected device as a labelled switch row and tracks whether the
 * user has changed it. SendCommand(false) reads the current value over BLE and keeps it as the
 * baseline in _originalValue. Taps and left or right swipes flip the switch and call
 * SendCommand(true), which compares the switch with that baseline. A differing value is staged as
 * a WriteCommand delegate and reported to the change listener, keyed by the read command's id; a
 * value that matches the baseline withdraws the staged change. The read must therefore come before
 * edits for a real write to be staged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Zalrevel.BLE;
using Zalrevel.NeoBeat.Commands;
using Zalrevel.NeoBeat.Forms.BLE;
using Zalrevel.NeoBeat.Forms.Util.SwipeGesture;
using NeoBeat;
using NeoBeat.ViewComponents;
using NeoBeat.VisibleNeoBeat.NeoBeatConfig;
using NeoBeat.VisibleNeoBeat.NeoBeatConfig.ConfigRow;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Zalrevel.NeoBeat.Forms;

namespace NeoBeat.VisibleNeoBeat.ConfigRow
{
    /// <summary>
    /// Row hosted in the configuration list; it raises its own PropertyChanged for IsToggled and
    /// receives swipe callbacks through ISwipeCallBack.
    /// </summary>
    public class SwitchRow<T> : CommandRow, INotifyPropertyChanged, ISwipeCallBack
    {
        private readonly ChargingNeoBeat _chargingNeoBeat;
        private readonly Zalrevel.NeoBeat.Commands.Command<bool> _readCommand;
        private readonly Zalrevel.NeoBeat.Commands.Command<bool> _writeCommand;
        private readonly string _rowText;

        private IValueChangeListener _changeListener;
        private StackLayout _contentContainer;
        private Label _textLabel;

        private CustomSwitch _toggleSwitch;
        /// <summary>
        /// Baseline from the last successful read. With a null baseline, the lifted comparison in
        /// SendCommand counts any switch state as different.
        /// </summary>
        private bool? _originalValue;

        private bool _isToggled;
        /// <summary>
        /// Bindable copy of the switch state, set only at the end of each SendCommand, so it lags
        /// the visible switch while a command runs.
        /// </summary>
        public bool IsToggled
        {
            get => _isToggled;
            set
            {
                _isToggled = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Hides the inherited event, so NotifyPropertyChanged notifies only handlers attached
        /// through this type.
        /// </summary>
        public new event PropertyChangedEventHandler PropertyChanged;

        public SwitchRow(Zalrevel.NeoBeat.Commands.Command<bool> readCommand, Zalrevel.NeoBeat.Commands.Command<bool> writeCommand, ChargingNeoBeat chargingNeoBeat, string rowText, IValueChangeListener changeListener, Version firmwareVersion) : base(firmwareVersion)
        {
            // Turned off because the row handles its own taps through the overlay built in
            // ConfigureLayout.
            HasOnClickListener = false;

            _readCommand = readCommand;
            _writeCommand = writeCommand;
            _chargingNeoBeat = chargingNeoBeat;
            _changeListener = changeListener;
            _rowText = rowText;

            // Builds the view tree immediately, so the switch and label fields are set before any
            // command can run.
            ConfigureLayout();
        }

        public override void ConfigureLayout()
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

            _toggleSwitch = new CustomSwitch
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TintColor = StyleGuideBase.NeoBeatBlue,
            };

            // Proportional bounds 0,0,1,1 with all flags make the switch fill the AbsoluteLayout;
            // the overlay gets the same bounds so it covers the switch and receives the touches.
            AbsoluteLayout.SetLayoutBounds(_toggleSwitch, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(_toggleSwitch, AbsoluteLayoutFlags.All);

            var touchOverlay = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = { _toggleSwitch }
            };

            AbsoluteLayout.SetLayoutBounds(touchOverlay, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(touchOverlay, AbsoluteLayoutFlags.All);

            // A tap flips the switch by hand and then stages the change.
            touchOverlay.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Xamarin.Forms.Command(() =>
                {
                    SwitchToggled();
                }),
            });

            // Passes the overlay and this row as the swipe callback, so horizontal swipes reach
            // onLeftSwipe and onRightSwipe.
            new SwipeListener(touchOverlay, this, App.DisplayScreenWidth);

            // The overlay is listed after the switch so it is drawn above it; the area is twice
            // the row height wide.
            var switchView = new AbsoluteLayout
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                WidthRequest = CommandRowHeight * 2,
                Children = { _toggleSwitch, touchOverlay }
            };

            _contentContainer = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(16, 0, 16, 0),
                BackgroundColor = Color.Transparent,
                Spacing = 0,
                Children = { _textLabel, switchView }
            };

            // One-pixel separator under the content, inset 8 on each side.
            var bottomLine = new BoxView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 1,
                Margin = new Thickness(8, 0, 8, 0),
                BackgroundColor = StyleGuideBase.Gray
            };

            Children.Add(_contentContainer);
            Children.Add(bottomLine);
        }

        /// <summary>
        /// async void because it is called from the gesture command. The switch is flipped first so
        /// that SendCommand(true) compares the new state against the baseline.
        /// </summary>
        private async void SwitchToggled()
        {
            _toggleSwitch.IsToggled = !_toggleSwitch.IsToggled;
            await SendCommand(true);
        }

        /// <summary>
        /// setValue false reads the device value and adopts it as the baseline; setValue true
        /// stages or withdraws a write for the switch's current state. The work runs on a
        /// thread-pool thread, two promises carry the resulting value and the success flag back,
        /// and IsToggled and the switch are then set to that value.
        /// </summary>
        public async Task SendCommand(bool setValue)
        {
            var commandCompletionPromise = new TaskCompletionSource<bool>();
            var commandValuePromise = new TaskCompletionSource<bool>();

            await Task.Run(async () =>
            {
                try
                {
                    //SHARED STATE MUTATIONS HAPPEN FIRST - NO EXCEPTIONS BEFORE!!!
                    if (setValue)
                    {
                        // Example: the baseline is true and a tap makes the switch show false;
                        // false != true, so a write is staged and the row is tinted. Tapping again
                        // makes it true, equal to the baseline, so the else branch withdraws the
                        // change and restores white.
                        if (_originalValue != _toggleSwitch.IsToggled)
                        {
                            // The delegate reads _toggleSwitch.IsToggled when it runs, not when it
                            // is staged, so later flips change the value written. A failure is
                            // logged with the command description and rethrown to whoever invokes
                            // WriteCommand.
                            WriteCommand =
                                async () =>
                                {
                                    try
                                    {
                                        await BLECommand.SendCommandWithValueAsync(
                                            _writeCommand,
                                            _chargingNeoBeat,
                                            _toggleSwitch.IsToggled,
                                            FirmwareVersion,
                                            35000);
                                        
                                        Log.Info(
                                            messageTemplate: "config.switch_row.value_write_success",
                                            propertyValues: new Dictionary<string, string>
                                            {
                                                ["command_value"] = _toggleSwitch.IsToggled.ToString(),
                                                ["command_description"] = _writeCommand.Description,
                                            });
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Error(
                                            messageTemplate: "config.switch_row.value_write_error",
                                            exception:  ex,
                                            errorCode: "CR408",
                                            propertyValues: new Dictionary<string, string>
                                            {
                                                ["command_description"] = _writeCommand.Description
                                            });
                                        throw;
                                    }
                                };
                            // Without a value read there is nothing to write against, so the
                            // change is staged without a write and Save counts it as not saved.
                            if (_originalValue == null) WriteCommand = null;

                            // The listener gets the read command's id together with this row, so
                            // it can reach the row's WriteCommand later; the same id is used to
                            // withdraw the change.
                            var futureValue = Tuple.Create(_readCommand.CommandId, (CommandRow)this);
                            _changeListener.FutureActionValueChanged(futureValue);

                            // Colour changes are marshalled to the main thread because this code
                            // runs inside Task.Run.
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                BackgroundColor = StyleGuideBase.NeoBeatBlueOpacity10;
                            });
                        }
                        else
                        {
                            _changeListener.FutureActionValueReset(_readCommand.CommandId);
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                BackgroundColor = Color.White;
                            });
                        }

                        // For edits, the reported value is just the switch's own state; no device
                        // traffic happens on this path.
                        commandValuePromise.SetResult(_toggleSwitch.IsToggled);
                    }
                    else
                    {
                        // Waits for the device answer, with 35000 passed as the timeout argument.
                        // A thrown exception jumps to the catch and leaves _originalValue as it
                        // was.
                        var isToggled = await BLECommand.SendCommandAsync(_readCommand, _chargingNeoBeat, FirmwareVersion, 35000);
                        // This is the only place the baseline is set. Before a successful read, it
                        // stays null.
                        _originalValue = isToggled;
                        commandValuePromise.SetResult(isToggled);
                    }

                    commandCompletionPromise.SetResult(true);
                }
                catch (Exception ex)
                {
                    Log.Debug($"Command {_readCommand} failed.", "SendCommand");
                    Log.Debug(ex.StackTrace, "SendCommand");
                    // TrySetResult is used because the value promise may already be resolved if
                    // the failure came after it. The fallback is the switch's current state, so a
                    // failed read keeps whatever the switch shows.
                    commandValuePromise.TrySetResult(_toggleSwitch.IsToggled);
                    commandCompletionPromise.SetResult(false);
                }
            });

            // Both promises are settled inside the Task.Run body before it returns, so these
            // awaits finish at once; the success flag is awaited but not used.
            var toggleState = await commandValuePromise.Task;
            await commandCompletionPromise.Task;

            // Setting IsToggled raises PropertyChanged; the visible switch is then set to match on
            // the main thread.
            IsToggled = toggleState;
            Device.BeginInvokeOnMainThread(() =>
            {
                _toggleSwitch.IsToggled = IsToggled;
            });
        }

        /// <summary>
        /// CallerMemberName fills in the caller's name, so the IsToggled setter reports
        /// "IsToggled".
        /// </summary>
        protected virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Acts only when the switch is on: it turns the switch off and stages the change on a
        /// background task without awaiting it.
        /// </summary>
        public void onLeftSwipe(View view)
        {
            if (_toggleSwitch.IsToggled)
            {
                _toggleSwitch.IsToggled = false;
                Task.Run(async () => { await SendCommand(true); });
            }
        }

        /// <summary>
        /// Mirror of the left swipe: acts only when the switch is off, turns it on and stages the
        /// change.
        /// </summary>
        public void onRightSwipe(View view)
        {
            if (!_toggleSwitch.IsToggled)
            {
                _toggleSwitch.IsToggled = true;
                Task.Run(async () => { await SendCommand(true); });
            }
        }

        /// <summary>
        /// Vertical swipes and non-swipes are ignored, so only horizontal swipes change the value.
        /// </summary>
        public void onTopSwipe(View view) {}

        public void onBottomSwipe(View view) {}

        public void onNothingSwiped(View view) {}
    }
}
