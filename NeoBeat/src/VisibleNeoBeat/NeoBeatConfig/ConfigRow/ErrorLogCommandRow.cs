/*
 * Shows one tappable settings row that reads the device's error log over BLE and lists it below
 * the row. SendCommand asks for the first error event, then keeps asking for the next one until an
 * event reports NoError, logging each read. The collected events are filtered to those timestamped
 * before now, reversed, capped at ErrorEventLimit and joined into the response label. The state
 * label doubles as a busy flag: it reads Waiting during a read and Success or Error afterwards,
 * and the row background is animated in a matching color.
 */
using System;
using System.Collections.Generic;
using NeoBeat.AppResources;
using Zalrevel.NeoBeat.Commands;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.BLE;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;
using System.Threading.Tasks;
using Zalrevel.NeoBeat.Files;
using Zalrevel.NeoBeat;

namespace NeoBeat.VisibleNeoBeat.NeoBeatConfig.ConfigRow
{
    public class ErrorLogCommandRow : CommandRow
    {
        /// <summary>
        /// Device handle passed to every command sent from SendCommand.
        /// </summary>
        private readonly ChargingNeoBeat _chargingNeoBeat;
        string _rowText;
        StackLayout _contentContainer;
        Label _textLabel;
        /// <summary>
        /// Hidden until the first read finishes; afterwards it stays visible and keeps the last
        /// successful listing.
        /// </summary>
        Label _commandResponseLabel;
        Label _commandStateTextLabel;
        /// <summary>
        /// At most this many events are joined into the response text.
        /// </summary>
        private const int ErrorEventLimit = 10;
        public ErrorLogCommandRow(ChargingNeoBeat chargingNeoBeat, string rowText, Version firmwareVersion)
            : base(firmwareVersion)
        {
            _chargingNeoBeat = chargingNeoBeat;
            _rowText = rowText;
            ConfigureLayout();
            // Subscribed only after the layout exists, since a tap works on the labels built
            // there.
            OnClick += RowTapped;
        }

        /// <summary>
        /// Builds a horizontal strip with the row text and the state label, then the hidden
        /// response label indented 32 units, then a 1-unit divider.
        /// </summary>
        public override void ConfigureLayout()
        {
            _textLabel = new Label
            {
                Text = _rowText,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = StyleGuideBase.LightGrayText
            };
            _commandStateTextLabel = new Label
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = StyleGuideBase.LightGrayText
            };

            _contentContainer = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(16f, 0f, 16f, 0f),
                BackgroundColor = Color.Transparent,
                Spacing = 0d,
                HeightRequest = CommandRowHeight
            };
            _contentContainer.Children.Add(_textLabel);
            _contentContainer.Children.Add(_commandStateTextLabel);

            _commandResponseLabel = new Label
            {
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(32f, 0f, 0f, 16f),
                IsVisible = false,
                TextColor = StyleGuideBase.LightGrayText
            };
            BoxView horizontalRule = new BoxView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 1,
                Margin = new Thickness(8d, 0d, 8d, 0d),
                BackgroundColor = StyleGuideBase.Gray
            };
            Children.Add(_contentContainer);
            Children.Add(_commandResponseLabel);
            Children.Add(horizontalRule);
        }

        /// <summary>
        /// Starts SendCommand without awaiting it; SendCommand handles its own outcome.
        /// </summary>
        private async void RowTapped(object sender, EventArgs eventArgs)
        {
            SendCommand();
        }

        /// <summary>
        /// A tap while a read is in progress is ignored: the state label shows Waiting until it ends.
        /// </summary>
        private async void SendCommand()
        {
            if (_commandStateTextLabel.Text == Localization.Waiting)
                return;
            // Carries success or failure from the background work to the UI updates after the try
            // block.
            var commandCompletionPromise = new TaskCompletionSource<bool>();
            // Set before the first await, so a second tap arriving during the read already sees
            // Waiting.
            _commandStateTextLabel.Text = Localization.Waiting;
            // Stays empty when the read throws, which leaves the previous listing in the label.
            var responseText = "";
            try
            {
                // The BLE reads run on a thread-pool task; an exception inside them surfaces at
                // this await and lands in the catch block.
                await Task.Run(async () =>
                {
                    var errorEvent = await BLECommand.SendCommandAsync<ErrorEvent>
                        (DataTransferCommands.GetFirstErrorEvent, _chargingNeoBeat, FirmwareVersion);

                    Zalrevel.BLE.Log.Info("config.error_log_command_row.read_value_success", new Dictionary<string, string>
                    {
                        {"command_value", errorEvent.ToString()},
                        {"command_description", DataTransferCommands.GetFirstErrorEvent.Description}
                    });
                    var errorEventList = new List<ErrorEvent>();
                    // The NoError event ends the walk and is not stored; if the first event is
                    // already NoError the list stays empty and the row reports no logged errors.
                    while (errorEvent.ErrorState != ErrorState.NoError)
                    {
                        errorEventList.Add(errorEvent);
                        errorEvent = await BLECommand.SendCommandAsync<ErrorEvent>(
                            DataTransferCommands.GetNextErrorEvent, _chargingNeoBeat, FirmwareVersion);
                        Zalrevel.BLE.Log.Info("config.error_log_command_row.read_value_success", new Dictionary<string, string>
                        {
                            {"command_value", errorEvent.ToString()},
                            {"command_description", DataTransferCommands.GetNextErrorEvent.Description}
                        });
                    }

                    // Example: with 14 events read and 2 of them timestamped in the future, 12
                    // remain; Reverse puts the last-read event first and Take keeps ten of them.
                    var displayedErrorEvents = errorEventList.Where(e => TimestampParser
                        .GetDateWithOffsetFromTimeStamp(e.TimeStamp, 0).ToLocalTime() < DateTime.Now).Reverse().Take(ErrorEventLimit).ToList();
                    if (displayedErrorEvents.Any())
                    {
                        // Each ErrorEvent is rendered through its ToString, separated from the
                        // next by a blank line.
                        responseText = string.Join("\n\n", displayedErrorEvents);
                    }
                    else
                    {
                        responseText = "No logged errors";
                    }
                    commandCompletionPromise.SetResult(true);
                });
            }
            catch (Exception e)
            {
                Zalrevel.BLE.Log.Error("config.error_log_command_row.read_value_error", e, "CR406");
                commandCompletionPromise.SetResult(false);
            }
            _commandResponseLabel.IsVisible = true;
            if (!responseText.Equals(""))
            {
                _commandResponseLabel.Text = responseText;
            }
            // The promise is already completed at this point, so this await does not wait.
            if (await commandCompletionPromise.Task)
            {
                _commandStateTextLabel.Text = Localization.Success;
                await this.ColorTo(StyleGuideBase.LGHGreenOpacity50, Color.White,
                    c => BackgroundColor = c);
            }
            else
            {
                _commandStateTextLabel.Text = Localization.Error;
                // The error fade is given a duration of 2000, where the success fade leaves
                // ColorTo's own default.
                await this.ColorTo(StyleGuideBase.HardRed, Color.White,
                    c => BackgroundColor = c, 2000);
            }
        }

    }
}
