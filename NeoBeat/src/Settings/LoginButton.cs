/*
 * Builds a tappable login control: a frame holding a horizontal row with a user icon and a
 * vertical pair of labels for the log-in/out text and a user name. Both text labels are public and
 * left without text here, so their content comes from whoever holds the button. A tap plays a
 * two-step background animation, white to a light gray and back, and raises LoginClicked only
 * after both steps finish, with this button as sender and null event args.
 */
using NeoBeat.Settings.Style;
using System;
using Xamarin.Forms;
using static Zalrevel.NeoBeat.Forms.ViewExtensions;

namespace NeoBeat.Settings
{
    public class LoginButton : Frame
    {
        public Label LoginIcon;
        public Label LogInOutTextLabel;
        public Label UserNameLabel;
        /// <summary>
        /// Starts as an empty delegate, so raising it with no subscribers does nothing; the
        /// null-conditional call at the tap also covers a caller setting it to null.
        /// </summary>
        public EventHandler LoginClicked = delegate {};

        public LoginButton()
        {
            HorizontalOptions = LayoutOptions.EndAndExpand;
            VerticalOptions = LayoutOptions.FillAndExpand;
            Padding = 0;


            Visual = VisualMarker.Material;

            // The icon text is the single symbol character of the user icon, drawn in that icon's
            // own font family.
            LoginIcon = new Label
            {
                FontSize = SettingsPageStyle.LoginButtonIconFontSize,
                Margin = SettingsPageStyle.LoginButtonIconMargin,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Text = Zalrevel.NeoBeat.Forms.Icon.User.Symbol.ToString(),
                FontFamily = Zalrevel.NeoBeat.Forms.Icon.User.FontName,
                VerticalTextAlignment = TextAlignment.Center,
            };

            LogInOutTextLabel = new Label
            {
                FontSize = SettingsPageStyle.LoginButtonTextFontSize,
                TextColor = SettingsPageStyle.LightGrayText,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            UserNameLabel = new Label
            {
                FontSize = SettingsPageStyle.LoginButtonTextFontSize,
                TextColor = SettingsPageStyle.LightGrayText,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            // Stacks the log-in/out text above the user name, centred vertically beside the icon.
            var logInOutTextLayout = new StackLayout
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Children =
                {
                    LogInOutTextLabel,
                    UserNameLabel,
                }
            };

            var internalLayout = new StackLayout
            {
                HeightRequest = SettingsPageStyle.LoginButtonHeight,
                Padding = SettingsPageStyle.LoginButtonPadding,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = {
                    LoginIcon,
                    logInOutTextLayout
                }
            };

            var tapColor = Zalrevel.NeoBeat.Forms.StyleGuideBase.LighterGray;

            GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    // The two awaits run in sequence, so the flash goes to gray and fully back to
                    // white before LoginClicked is raised.
                    await this.ColorTo(Color.White, tapColor, c => BackgroundColor = c);
                    await this.ColorTo(tapColor, Color.White, c => BackgroundColor = c);
                    LoginClicked?.Invoke(this, null);
                })
            });


            // The whole visible content is the inner layout; the frame itself adds no padding.
            Content = internalLayout;
        }
    }
}
