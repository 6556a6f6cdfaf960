/*
 * Builds a tappable configuration row that sends one BLE command to a NeoBeat and shows whether it
 * worked. A tap runs SendCommand, which may ask for confirmation and may turn on a progress
 * indicator. It then runs a background Task.Run that may enter test mode, sends the command with
 * or without a value, may exit test mode, and for the delete-bonds command drops the stored bond
 * record. The background work and the UI code share responseText and commandCompletionPromise, and
 * the UI waits on that promise before showing Success or Fail. Afterwards the default-values
 * command triggers a configuration reload, and the shutdown command pops the page after two
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalrevel.BLE;
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Commands;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.BLE;
using NeoBeat.AppResources;
using NeoBeat.DependencyServices;
using NeoBeat.VisibleNeoBeat.NeoBeatConfig.ConfigRow;
using Xamarin.Forms;

namespace NeoBeat.VisibleNeoBeat.NeoBeatConfig
{
    public class CommandActionRow<T, Z> : CommandRow
    {
        /// <summary>
        /// Used only when _isLongRunningTask is true: switched on before the background work and
        /// off after it returns.
        /// </summary>
        private readonly IndicatorStateCallback _taskStateCallback;
        private readonly Zalrevel.NeoBeat.Commands.Command<T> command;
        private readonly Z value;
        private readonly ChargingNeoBeat chargingNeoBeat;
        private readonly string _rowText;
        /// <summary>
        /// Chooses between SendCommandWithValueAsync, which passes value, and SendCommandAsync,
        /// which ignores value.
        /// </summary>
        private readonly bool _sendValue;
        private readonly bool _isLongRunningTask;
        private readonly int _timeOut;
        /// <summary>
        /// When not null, its title, message and two button texts make up the confirmation dialog
        /// shown before sending.
        /// </summary>
        private readonly SimpleDisplayMessage _simpleDisplayMessage;
        private readonly IActionCallback _actionCallback;
        /// <summary>
        /// Passed to the indicator callback both when it is switched on and when it is switched
        /// off.
        /// </summary>
        private readonly string _progressMessage;
        /// <summary>
        /// When true, the row skips entering and exiting test mode for every command.
        /// </summary>
        private readonly bool _isInTestMode;

        /// <summary>
        /// The public layout pieces are created by ConfigureLayout, which the constructor calls, so
        /// they are set once construction finishes.
        /// </summary>
        public StackLayout ContentContainer;
        public Label TextLabel;
        public Label CommandResponseLabel;
        public Label CommandStateTextLabel;

        /// <summary>
        /// timeOut is in milliseconds and applies only to the command itself; entering test mode
        /// uses its own 35000 ms limit. actionCallback handles both the configuration
        /// reload and the page pop, so without it neither happens.
        /// </summary>
        public CommandActionRow(Zalrevel.NeoBeat.Commands.Command<T> command, Z value, ChargingNeoBeat chargingNeoBeat, string rowText,
            bool sendValue, IndicatorStateCallback taskStateCallback, Version firmwareVersion,
            bool isLongRunningTask = false, int timeOut = BLECommand.DefaultTimeoutMs, SimpleDisplayMessage displayMessage = null,
            IActionCallback actionCallback = null,  string progressMessage = "", 
            bool isInTestMode = false) : base(firmwareVersion)
        {
            this.command = command;
            this.value = value;
            this.chargingNeoBeat = chargingNeoBeat;
            this._rowText = rowText;
            this._sendValue = sendValue;
            this._isLongRunningTask = isLongRunningTask;
            this._timeOut = timeOut;
            this._simpleDisplayMessage = displayMessage;
            this._actionCallback = actionCallback;
            this._taskStateCallback = taskStateCallback;
            this._progressMessage = progressMessage;
            this._isInTestMode = isInTestMode;

            // Hooks the base row's click event, so each tap starts a new send.
            OnClick += RowTapped;

            ConfigureLayout();
        }

        /// <summary>
        /// Lays out a horizontal line with the row text on the left and the state label pushed to
        /// the right by EndAndExpand. Below it comes the hidden response label, indented 32, then a
        /// 1-unit divider; the order of the Children.Add calls sets this vertical order.
        /// </summary>
        public override void ConfigureLayout()
        {
            CommandStateTextLabel = new Label
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                HorizontalTextAlignment = TextAlignment.End,
                VerticalOptions = LayoutOptions.Center,
                TextColor = StyleGuideBase.LightGrayText
            };

            TextLabel = new Label
            {
                Text = _rowText,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.Start,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = StyleGuideBase.LightGrayText,
            };

            ContentContainer = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(16.0, 0.0, 16.0, 0.0),
                BackgroundColor = Color.Transparent,
                Spacing = 0,
                HeightRequest = CommandRowHeight
            };

            ContentContainer.Children.Add(TextLabel);
            ContentContainer.Children.Add(CommandStateTextLabel);

            CommandResponseLabel = new Label
            {
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(32.0, 0.0, 0.0, 16.0),
                TextColor = StyleGuideBase.LightGrayText,
                IsVisible = false
            };

            var dividerLine = new BoxView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 1,
                Margin = new Thickness(8.0, 0.0, 8.0, 0.0),
                BackgroundColor = StyleGuideBase.Gray
            };

            Children.Add(ContentContainer);
            Children.Add(CommandResponseLabel);
            Children.Add(dividerLine);
        }

        /// <summary>
        /// SendCommand is async void and is not awaited, so this handler returns before the command
        /// finishes, and a second tap starts a second, independent run.
        /// </summary>
        private async void RowTapped(object sender, EventArgs eventArgs)
        {
            SendCommand();
        }

        private async void SendCommand()
        {
            TaskCompletionSource<bool> commandCompletionPromise = new TaskCompletionSource<bool>();
            TaskCompletionSource<bool> confirmationPromise = new TaskCompletionSource<bool>();

            // Shows Waiting at once, before any prompt; if the user declines, the label is cleared
            // again.
            CommandStateTextLabel.Text = Localization.Waiting;
            
            // Decided before the background work so the continuations know whether to capture the
            // result text.
            var hasDisplayableResponse = HasDisplayableResponse();
            var responseText = "";

            if (ShouldPromptUser())
            {
                // DisplayAlert returns true when the positive button is pressed.
                var confirmed = await Application.Current.MainPage?.DisplayAlert(
                    _simpleDisplayMessage.Title,
                    _simpleDisplayMessage.Message,
                    _simpleDisplayMessage.PositiveButtonText,
                    _simpleDisplayMessage.NegativeButtonText);

                // Declining returns before the indicator is touched or anything is sent.
                if (!confirmed)
                {
                    CommandStateTextLabel.Text = "";
                    return;
                }

                confirmationPromise.SetResult(confirmed);
            }
            else
            {
                confirmationPromise.SetResult(true);
            }
            
            // Both branches complete the promise before this await, so execution always continues
            // straight on.
            await confirmationPromise.Task;

            // This is matched by the call that switches it off after Task.Run. The catch below
            // swallows exceptions, so the off call is reached even when sending fails.
            if (_isLongRunningTask)
            {
                _taskStateCallback?.SetIndicatorState(true, _progressMessage);
            }

            // Send the command
            await Task.Run(async () =>
            {
                // Any exception in these steps is caught below, logged, and reported to the UI as
                // a failure.
                try
                {
                    // For example, PerformPost with _isInTestMode false gives enter and exit both
                    // true. Shutdown gives enter true and exit false. With _isInTestMode true,
                    // both are false.
                    var requiresTestModeEnter = RequiresTestModeEnter();
                    var requiresTestModeExit = RequiresTestModeExit();
                    
                    if (requiresTestModeEnter)
                    {
                       // Entering test mode uses a fixed 35000 ms limit and a null firmware
                       // argument. A failure here is only logged, and the command below is still
                       // sent.
                       await BLECommand.SendCommandAsync(TestCommands.EnterTestMode, chargingNeoBeat, null, 35000)
                           .ContinueWith(
                               task =>
                               {
                                   if (task.Exception == null)
                                   {
                                       Log.Info("config.command_action_row.enter_test_mode_success",
                                           new Dictionary<string, string>
                                           {
                                               {"command_description", TestCommands.EnterTestMode.Description},
                                           }, "SendCommand");  
                                   }
                                   else
                                   {
                                       Log.Error("config.command_action_row.enter_test_mode_error", task.Exception,
                                           "CR404", new Dictionary<string, string>
                                           {
                                               {"command_description", TestCommands.EnterTestMode.Description},
                                           });
                                   }
                               });
                    }
                    
                    if (_sendValue)
                    {
                         // On success, the result's ToString becomes the response text, but only
                         // for the five commands HasDisplayableResponse lists; other commands
                         // leave it empty.
                         await BLECommand.SendCommandWithValueAsync(command, chargingNeoBeat,value, FirmwareVersion, _timeOut)
                             .ContinueWith(task =>
                                {
                                    if (task.Exception == null)
                                    {
                                        if (hasDisplayableResponse)
                                        {
                                            responseText = task.Result.ToString();
                                        }
                                        // Completing the promise here is what lets the UI code
                                        // further down decide between Success and Fail.
                                        commandCompletionPromise.SetResult(true);
                                        Log.Info("config.command_action_row.value_send_success",
                                            new Dictionary<string, string>
                                            {
                                                {"command_description", command.Description},
                                            }, "SendCommand");
                                    }
                                    else
                                    {
                                        // An empty response text means the response label keeps
                                        // whatever text it showed before.
                                        responseText = "";
                                        commandCompletionPromise.SetResult(false);
                                        Log.Error("config.command_action_row.value_send_error", task.Exception, "CR403",
                                            new Dictionary<string, string>
                                            {
                                                {"command_description", command.Description},
                                            });
                                    }
                                });
                    }
                    else
                    {
                        // Same handling as the value branch, but it sends no value and logs under
                        // the read event names and code CR402.
                        await BLECommand.SendCommandAsync(command, chargingNeoBeat, FirmwareVersion,  _timeOut).ContinueWith(
                            task =>
                            {
                                if (task.Exception == null)
                                {
                                    if (hasDisplayableResponse)
                                    {
                                        responseText = task.Result.ToString();
                                    }
                                    commandCompletionPromise.SetResult(true);
                                    Log.Info("config.command_action_row.value_read_success",
                                        new Dictionary<string, string>
                                        {
                                            {"command_description", command.Description},
                                        }, "SendCommand");
                                }
                                else
                                {
                                    responseText = "";
                                    commandCompletionPromise.SetResult(false);
                                    Log.Error("config.command_action_row.value_read_error",
                                        task.Exception, "CR402",
                                        new Dictionary<string, string>
                                        {
                                            {"command_description", command.Description},
                                        });
                                }
                            });
                    }

                    if (requiresTestModeExit)
                    {
                        // Runs after the command whether it succeeded or failed.
                        await chargingNeoBeat.ExitTestModeAndReconnectIfNeeded();
                        Log.Info("config.command_action_row.exit_test_mode_success",
                            new Dictionary<string, string>
                            {
                                {"command_description", TestCommands.ExitTestMode.Description},
                            }, "SendCommand");
                    }
                    
                    // The local bond record for this serial number is removed after the
                    // delete-bonds command, whatever the command's outcome.
                    if (command.CommandId == TestCommands.DeleteBluetoothBonds.CommandId)
                    {
                        if (App.Settings.HasNeoBeatBeenBonded(chargingNeoBeat.DiscoveredNeobeat.SerialNumber))
                        {
                            App.Settings.RemoveBondedNeoBeat(chargingNeoBeat.DiscoveredNeobeat.SerialNumber);
                        }
                        
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("config.command_action_row.error", ex, "CR414");
                    // TrySetResult is used because the continuation may already have completed the
                    // promise. If it was set to true and a later step such as exiting test mode
                    // throws, the row still shows Success.
                    commandCompletionPromise.TrySetResult(false);
                }
            });
            
            if (_isLongRunningTask)
            {
                _taskStateCallback?.SetIndicatorState(false, _progressMessage);
            }
            
            // Visibility depends only on the command type. The text is replaced only when a new
            // non-empty response arrived, so after a failure the previous response stays visible.
            CommandResponseLabel.IsVisible = hasDisplayableResponse;
            if (!responseText.Equals(""))
            {
                CommandResponseLabel.Text = responseText;
            }

            // Change Row UI accordingly
            var isSuccessful = await commandCompletionPromise.Task;
            // Measures the Success and Fail texts joined together at the label's font size and
            // reserves that width for the state label.
            var estimatedWidth = DependencyService.Get<ITextWidthCalculator>().CalculateWidth(Localization.Success + Localization.Fail, (float)CommandStateTextLabel.FontSize);
            CommandStateTextLabel.WidthRequest = estimatedWidth;
            if (isSuccessful)
            {
                CommandStateTextLabel.Text = Localization.Success;
                // Animates the row background from a green tint to white, passing each color to
                // BackgroundColor, with 1000 for success and 2000 for failure.
                await this.ColorTo(StyleGuideBase.LGHGreenOpacity50, Color.White, c => BackgroundColor = c, 1000);
            }
            else
            {
                CommandStateTextLabel.Text = Localization.Fail;
                await this.ColorTo(StyleGuideBase.HardRed, Color.White, c => BackgroundColor = c, 2000);
            }
            
            // Only the set-default-values command reloads, and with no callback nothing happens.
            if (RequiresConfigReload())
            {
                _actionCallback?.ReloadConfiguration();
            }

            if (RequiresPageExit())
            {
                // Go back to the previous page after waiting 2 seconds
                await Task.Delay(2000);
                // Without a callback the row waits the two seconds but stays on the page.
                if (_actionCallback != null)
                {
                    await _actionCallback.PopPage();
                }
            }
        }

        /// <summary>
        /// Lists the five commands whose reply is shown as text under the row.
        /// </summary>
        private bool HasDisplayableResponse()
        {
            return command.CommandId == TestCommands.PerformPost.CommandId ||
                   command.CommandId == TestCommands.MeasureECGFor3Seconds.CommandId ||
                   command.CommandId == TestCommands.GetCurrentParametrizedData.CommandId ||
                   command.CommandId == TestCommands.GetBatteryVoltageAndPowerIndicator.CommandId ||
                   command.CommandId == TestCommands.GetLightSensorOutput.CommandId;
        }

        /// <summary>
        /// A prompt is shown exactly when a display message was supplied.
        /// </summary>
        private bool ShouldPromptUser()
        {
            return _simpleDisplayMessage != null;
        }

        /// <summary>
        /// Lists four commands that need test mode, unless the row was created already in test
        /// mode.
        /// </summary>
        private bool RequiresTestModeEnter()
        {
            return (command.CommandId == TestCommands.PerformPost.CommandId ||
                   command.CommandId == TestCommands.Shutdown.CommandId ||
                   command.CommandId == TestCommands.DeleteBluetoothBonds.CommandId ||
                   command.CommandId == TestCommands.DeleteAllDataEpisodes.CommandId) && !_isInTestMode;
        }
        
        /// <summary>
        /// Lists the same commands as RequiresTestModeEnter except Shutdown, so after Shutdown no
        /// exit is sent and RequiresPageExit pops the page instead.
        /// </summary>
        private bool RequiresTestModeExit()
        {
            return (command.CommandId == TestCommands.PerformPost.CommandId ||
                   command.CommandId == TestCommands.DeleteBluetoothBonds.CommandId ||
                   command.CommandId == TestCommands.DeleteAllDataEpisodes.CommandId) && !_isInTestMode;
         }
        
        /// <summary>
        /// Only Shutdown leads back to the previous page.
        /// </summary>
        private bool RequiresPageExit()
        {
            return command.CommandId == TestCommands.Shutdown.CommandId;
        }
        
        /// <summary>
        /// Only the set-default-values command needs the configuration reloaded afterwards.
        /// </summary>
        private bool RequiresConfigReload()
        {
            return command.CommandId == ConfigCommands.SetDefaultConfigurationValues.CommandId;
        }
    }
}
