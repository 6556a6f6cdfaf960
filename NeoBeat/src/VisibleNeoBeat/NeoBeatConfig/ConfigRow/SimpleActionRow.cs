/*
 * Builds a tappable settings row: a horizontal strip with the row text on the left and a status
 * label on the right, a response label beneath it that starts hidden, and a one-pixel divider. The
 * constructor stores the action and optional message, builds these views top to bottom, and only
 * then subscribes RowTapped to OnClick. On a tap, RowTapped either asks for confirmation first or
 * runs the action directly. Only a confirmed run changes the status text and flashes the
 * background.
 */
using System;
using Zalrevel.NeoBeat.Commands;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.BLE;
using Xamarin.Forms;

using Zalrevel.NeoBeat.Files;
using Zalrevel.NeoBeat;
using NeoBeat.AppResources;
using NeoBeat.ViewComponents;

namespace NeoBeat.VisibleNeoBeat.NeoBeatConfig.ConfigRow
{
    /// <summary>
    /// Row that runs an action on tap, optionally behind a confirmation dialog described by a
    /// SimpleDisplayMessage.
    /// </summary>
    public class SimpleActionRow : TouchableStackLayout
    {
        /// <summary>
        /// These parts are public, so owning code can reach them. ContentContainer holds TextLabel,
        /// with CommandStateTextLabel pushed to the far end by EndAndExpand.
        /// </summary>
        public StackLayout ContentContainer;
        public Label TextLabel;
        public Label CommandResponseLabel;
        /// <summary>
        /// In this class it is only set to Localization.Success or cleared to an empty string.
        /// </summary>
        public Label CommandStateTextLabel;

        /// <summary>
        /// It must not be null, because both tap branches call Invoke on it.
        /// </summary>
        public Action _action;

        /// <summary>
        /// When null, a tap runs the action at once with no status text or colour flash.
        /// </summary>
        public SimpleDisplayMessage _displayMessage;

        public SimpleActionRow(string rowText, Action action, SimpleDisplayMessage displayMessage = null) 
        {
            _action = action;
            _displayMessage = displayMessage;

            this.VerticalOptions = LayoutOptions.StartAndExpand;
            this.HorizontalOptions = LayoutOptions.FillAndExpand;
            // Vertical with zero spacing, so the strip, the response label and the divider stack
            // with no gaps.
            this.Orientation = StackOrientation.Vertical;
            this.Spacing = 0d;
            CommandStateTextLabel = new Label
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                HorizontalTextAlignment = TextAlignment.End,
                VerticalOptions = LayoutOptions.Center,
                TextColor = StyleGuideBase.LightGrayText
            };
            TextLabel = new Label
            {
                Text = rowText,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.Start,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = StyleGuideBase.LightGrayText
            };

            // Uses CommandRow.CommandRowHeight so that this row, which does not derive from
            // CommandRow, has the same height as the command rows.
            ContentContainer = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(16f, 0f, 16f, 0f),
                BackgroundColor = Color.Transparent,
                Spacing = 0d,
                HeightRequest = CommandRow.CommandRowHeight
            };
            ContentContainer.Children.Add(TextLabel);
            ContentContainer.Children.Add(CommandStateTextLabel);

            CommandResponseLabel = new Label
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
            // The order of adding sets the order on screen: the strip, then the response label,
            // then the divider.
            Children.Add(ContentContainer);
            Children.Add(CommandResponseLabel);
            Children.Add(horizontalRule);
            // Subscribed last, so a tap can only arrive once every label it touches exists.
            OnClick += RowTapped;
        }

        private async void RowTapped(object sender, EventArgs e)
        {
            if (_displayMessage != null)
            {
                // DisplayAlert returns true for the positive button. If MainPage is null, the
                // awaited task is null and the await throws.
                if (!await Application.Current.MainPage?.DisplayAlert(_displayMessage.Title,_displayMessage.Message,_displayMessage.PositiveButtonText,_displayMessage.NegativeButtonText))
                {
                    // Cancelling clears any earlier "Success" text.
                    CommandStateTextLabel.Text = "";
                }
                else
                {
                    // The action runs synchronously on the UI thread before the status updates. If
                    // it throws, no success is shown.
                    _action.Invoke();
                    CommandStateTextLabel.Text = Localization.Success;
                    // No duration is passed, so the helper's default is used to fade from
                    // translucent green back to white.
                    await this.ColorTo(StyleGuideBase.LGHGreenOpacity50, Color.White,
                        c => BackgroundColor = c);

                }
            }
            else
            {
                _action.Invoke();
            }

        }
    }
}
