/*
 * A settings row that pairs a label with a numeric entry. It reads a value from a charging device,
 * shows it, and turns user edits into a deferred write that a listener is told about. SendCommand
 * must run first. It sends the read command, and on the main thread it fills the entry, records
 * the original text and only then attaches the text-changed handler. After that, each edit is
 * compared with the original. A real change is parsed by the write command id, and the parsed type
 * picks which typed send the WriteCommand closure will perform.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalrevel.BLE;
using Zalrevel.NeoBeat.Commands;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.BLE;
using NeoBeat.VisibleNeoBeat.NeoBeatConfig;
using NeoBeat.VisibleNeoBeat.NeoBeatConfig.ConfigRow;
using Xamarin.Forms;

namespace NeoBeat.VisibleNeoBeat.ConfigRow
{
	public class InputRow<T> : CommandRow
	{
		/// <summary>
		/// Device that both the read and the write command are sent to.
		/// </summary>
		private readonly ChargingNeoBeat _chargingNeoBeat;

		private readonly Zalrevel.NeoBeat.Commands.Command<T> _readCommand;
		private readonly Zalrevel.NeoBeat.Commands.Command<T> _writeCommand;

		/// <summary>
		/// Text of the last successful read; it is the baseline that decides whether an edit counts
		/// as a change.
		/// </summary>
		private string _originalValue;
		private bool _valueChanged;

		private readonly IValueChangeListener _changeListener;

		private StackLayout _contentContainer;
		private Label _textLabel;
		private Entry _inputBox;

		private readonly string _rowText;

		/// <summary>
		/// Starts as an empty delegate, so invoking it never needs a null check.
		/// </summary>
		public EventHandler<Tuple<string,Action>> ValueChanged = delegate{ };

		/// <summary>
		/// The text-changed handler is not attached here; only a successful read in SendCommand
		/// attaches it, so edits before then are not tracked.
		/// </summary>
		public InputRow(Zalrevel.NeoBeat.Commands.Command<T> readCommand, Zalrevel.NeoBeat.Commands.Command<T> writeCommand, ChargingNeoBeat chargingNeoBeat, string rowText, IValueChangeListener changeListener, Version firmwareVersion) : base (firmwareVersion)
		{
			HasOnClickListener = false;
			_readCommand = readCommand;
			_writeCommand = writeCommand;
			_chargingNeoBeat = chargingNeoBeat;
			_changeListener = changeListener;
			_rowText = rowText;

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
				TextColor = Zalrevel.NeoBeat.Forms.StyleGuideBase.LightGrayText
			};

			// A numeric keyboard and a fixed 60-unit width, with right-aligned text so short
			// numbers sit against the row's end.
			_inputBox = new Entry
			{
				HorizontalOptions = LayoutOptions.EndAndExpand,
				VerticalOptions = LayoutOptions.Center,
				Keyboard = Keyboard.Numeric,
				HorizontalTextAlignment = TextAlignment.End,
				WidthRequest = 60
			};

			_contentContainer = new StackLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Orientation = StackOrientation.Horizontal,
				Padding = new Thickness(16, 0, 16, 0),
				Spacing = 0,
				Children = { _textLabel, _inputBox }
			};

			var divider = new BoxView
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				HeightRequest = 1,
				Margin = new Thickness(8, 0, 8, 0),
				BackgroundColor = Zalrevel.NeoBeat.Forms.StyleGuideBase.Gray
			};

			// The divider is added after the content so it follows the label and entry row.
			Children.Add(_contentContainer);
			Children.Add(divider);
		}

		private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Example: with original "30", typing "30" or clearing the box gives false and resets
			// the listener, while "45" gives true.
			_valueChanged = !e.NewTextValue.Equals(_originalValue) && !e.NewTextValue.Equals("");
			// Background changes are marshalled to the main thread because this handler is not
			// assumed to run there.
			Device.BeginInvokeOnMainThread(() => {
				BackgroundColor = _valueChanged ? Zalrevel.NeoBeat.Forms.StyleGuideBase.NeoBeatBlueOpacity10 : Color.White;
			});

			if (_valueChanged)
			{
				// Parsing is keyed by the write command id. If the parser refuses the text (null,
				// or an overflow or format error such as "-1" for a short), no WriteCommand is
				// left, but the row is still reported as changed.
				object convertedValue = null;
				try { convertedValue = InputRowValueParser.ParseValue(_writeCommand.CommandId, _inputBox.Text); }
				catch (Exception ex) when (ex is OverflowException || ex is FormatException) { }
				// Cleared first, so a write built for an earlier edit cannot survive when this
				// text fails to parse or yields an unmatched type.
				WriteCommand = null;
				if (convertedValue != null)
				{
					// Unboxing needs the exact boxed type, so each branch matches one type; a
					// parsed value of any other type leaves WriteCommand null.
					if (convertedValue is UInt16)
					{
						WriteCommand = async () =>
						{
							try
							{
								// The closure captures the value parsed at edit time, not the
								// entry text at the time the write runs.
								await BLECommand.SendCommandWithValueAsync(_writeCommand, _chargingNeoBeat, (UInt16)convertedValue, FirmwareVersion);
								Log.Info("config.input_row.write_value_success", new Dictionary<string, string>() {
									{ "command_value", ((UInt16)convertedValue).ToString() },{ "command_description", _writeCommand.Description }
								});
							}
							catch (Exception ex)
							{
								Log.Error("config.input_row.write_value_error", ex, "CR409", new Dictionary<string, string>() {
									{ "command_description", _writeCommand.Description }
								});
								// Rethrown after logging so whoever runs WriteCommand still sees
								// the failure.
								throw;
							}
						};
					}

					if (convertedValue is UInt32)
					{
						WriteCommand = async () =>
						{
							try
							{
								await BLECommand.SendCommandWithValueAsync(_writeCommand, _chargingNeoBeat, (UInt32)convertedValue, FirmwareVersion);
								Log.Info("config.input_row.write_value_success", new Dictionary<string, string>() {
									{ "command_value", ((UInt32)convertedValue).ToString() },{ "command_description", _writeCommand.Description }
								});
							}
							catch (Exception ex)
							{
								Log.Error("config.input_row.write_value_error", ex, "CR410", new Dictionary<string, string>() {
									{ "command_description", _writeCommand.Description }
								});
								throw;
							}
						};
					}

					if (convertedValue is byte)
					{
						WriteCommand = async () =>
						{
							try
							{
								await BLECommand.SendCommandWithValueAsync(_writeCommand, _chargingNeoBeat, (byte)convertedValue, FirmwareVersion);
								Log.Info("config.input_row.write_value_success", new Dictionary<string, string>() {
									{ "command_value", ((byte)convertedValue).ToString() },{ "command_description", _writeCommand.Description }
								});
							}
							catch (Exception ex)
							{
								Log.Error("config.input_row.write_value_error", ex, "CR411", new Dictionary<string, string>() {
									{ "command_description", _writeCommand.Description }
								});
								throw;
							}
						};
					}

					if (convertedValue is float)
					{
						WriteCommand = async () =>
						{
							try
							{
								await BLECommand.SendCommandWithValueAsync(_writeCommand, _chargingNeoBeat, (float)convertedValue, FirmwareVersion);
								Log.Info("config.input_row.write_value_success", new Dictionary<string, string>() {
									{ "command_value", ((float)convertedValue).ToString() },{ "command_description", _writeCommand.Description }
								});
							}
							catch (Exception ex)
							{
								Log.Error("config.input_row.write_value_error", ex, "CR412", new Dictionary<string, string>() {
									{ "command_description", _writeCommand.Description }
								});
								throw;
							}
						};
					}
				}
				// Keyed by the read command id, not the write id; the reset branch below uses the
				// same key.
				var futureAction = Tuple.Create<int, CommandRow>(_readCommand.CommandId, this);
				_changeListener.FutureActionValueChanged(futureAction);
			}
			else
			{
				_changeListener.FutureActionValueReset(_readCommand.CommandId);
			}
		}

		/// <summary>
		/// Reads the current device value into the entry; it must complete successfully before
		/// edits are tracked.
		/// </summary>
		public async Task SendCommand()
		{
			// Remove box listener to set value successfully.
			_inputBox.TextChanged -= InputBox_TextChanged;

			// ContinueWith swallows a faulted read after logging it, so awaiting this completes
			// normally. The handler then stays detached and edits in this row are not reported.
			await BLECommand.SendCommandAsync(_readCommand, _chargingNeoBeat, FirmwareVersion).ContinueWith(task => {
				if (task.Exception != null) {
					Log.Error("config.input_row.read_value_error", task.Exception, "CR407", new Dictionary<string, string>() {
						{ "command_description", _readCommand.Description }
					});
				} else {
					// The text is set before the handler is reattached, so loading the read value
					// does not count as a user change.
					Device.BeginInvokeOnMainThread(() => {
						_inputBox.Text = task.Result.ToString();
						_originalValue = task.Result.ToString();
						_inputBox.TextChanged += InputBox_TextChanged;
					});
					// This runs on the continuation thread and may be logged before the queued UI
					// update applies.
					Log.Info("config.input_row.read_value_success", new Dictionary<string, string>() {
						{ "command_value", task.Result.ToString() },{ "command_description", _readCommand.Description }
					});
				}
			});
		}
	}
}
