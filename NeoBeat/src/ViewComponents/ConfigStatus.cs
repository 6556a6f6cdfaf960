/*
 * Stacks three views in one grid cell: a settings cog glyph, a colored count badge pushed toward
 * its upper right by margins, and a hidden semi-transparent white overlay. Tapping the cog raises
 * SettingsClickedEvent. The badge ignores input so it does not block taps meant for the cog. The
 * badge and overlay are public so other code can change the count or show the overlay.
 */
using System;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Views;
using Xamarin.Forms;

namespace NeoBeat.ViewComponents
{
    public class ConfigStatus : Grid
    {
        public Label SettingsLabel;
        public Badge OrangeCountBadge;
        public StackLayout SettingsLayoutInterceptor { get; }

        public EventHandler SettingsClickedEvent = delegate { };

        public ConfigStatus(double height, bool isPhone)
        {
            SettingsLabel = GetFontIcon(Icon.SettingsCogSolid, isPhone);
            SettingsLabel.TextColor = StyleGuideBase.DarkerGrayText;
            SettingsLabel.VerticalOptions = LayoutOptions.FillAndExpand;
            SettingsLabel.HorizontalOptions = LayoutOptions.FillAndExpand;
            SettingsLabel.HorizontalTextAlignment = TextAlignment.Center;
            SettingsLabel.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => 
                {
                    SettingsClickedEvent?.Invoke(this, null);
                })
            });

            // Example: a height of 40 gives iconSize 20, so the badge is built with 24 and 16.
            var iconSize = height / 2;

            OrangeCountBadge = new Badge(iconSize * 1.2, iconSize * 0.8)
            {
                BoxColor = StyleGuideBase.DeletedColor,
                HorizontalOptions = LayoutOptions.Center,
                InputTransparent = true,
                Text = "1",
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(height - 5, 0, 0, height - 5)
            };

            SettingsLayoutInterceptor = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.FromHex("#C0FFFFFF"),
                IsVisible = false,
            };

            Children.Add(SettingsLabel);
            Children.Add(OrangeCountBadge);
            Children.Add(SettingsLayoutInterceptor);
        }

        public Label GetFontIcon(Icon icon, bool isPhone)
        {
            // The font size is the platform's Micro size on phones and Large otherwise, multiplied
            // by 1.5 in both cases.
            return new Xamarin.Forms.Label()
            {
                FontSize = Device.GetNamedSize(isPhone ? NamedSize.Micro : NamedSize.Large, typeof(Xamarin.Forms.Label)) * 1.5,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                FontFamily = icon.FontName,
                VerticalTextAlignment = TextAlignment.Center,
                Text = icon.Symbol.ToString(),
                TextColor = StyleGuideBase.DarkGreyText
            };
        }
    }
}
