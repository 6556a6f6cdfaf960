/*
 * Builds a header made of a white 56-unit toolbar row and a one-unit gray divider below it. On the
 * left sits a back glyph, iOS-style on iOS and an arrow elsewhere, with the back text shown only
 * on iOS. Tapping anywhere in that left group briefly fades both labels and raises BackPressed. On
 * the right are a caption and a CustomSwitch, both exposed as public fields; the switch starts
 * disabled.
 */
using System;

using Zalrevel.NeoBeat.Forms;
using NeoBeat.Util;
using Xamarin.Forms;

namespace NeoBeat.ViewComponents
{
    public class CustomSwitchToolbar : StackLayout
    {
        public EventHandler BackPressed = delegate { };

        public EventHandler ResetZoomPressed = delegate { };

        public CustomSwitch Switch;
        public Label SwitchLabel;

        public CustomSwitchToolbar(string backButtonText, string switchLabelText)
        {
            // This is evaluated once. It picks the glyph, its font and the back text's visibility.
            var isIos = Device.RuntimePlatform == Device.iOS;

            Orientation = StackOrientation.Vertical;
            VerticalOptions = LayoutOptions.StartAndExpand;
            HorizontalOptions = LayoutOptions.FillAndExpand;
            Spacing = 0;

            var leftHalf = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
                Padding = new Thickness(16, 0, 0, 0),
                Children =
                {
                    new Label
                    {
                        // The symbol and the font family must come from the same Icon, or the
                        // glyph would render in the wrong font.
                        Text = isIos ? Icon.Back.Symbol.ToString() : Icon.ArrowLeftRegular.Symbol.ToString(),
                        FontFamily = isIos ? Icon.Back.FontName : Icon.ArrowLeftRegular.FontName,
                        FontSize = 18,
                        Margin = new Thickness(0,0,8, 0),
                        TextColor = StyleGuideBase.NeoBeatBlue,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        VerticalTextAlignment = TextAlignment.Center
                    },
                    new Label
                    {
                        Text = backButtonText,
                        FontSize = 18,
                        IsVisible = isIos,
                        TextColor = StyleGuideBase.NeoBeatBlue,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        VerticalTextAlignment = TextAlignment.Center
                    }
                }
            };

            // Indexes follow the initializer order: 1 is the text label and 0 is the glyph.
            // Reordering those children would pass the wrong label, or null if a child is not a
            // Label.
            leftHalf.GestureRecognizers.Add(AddBackClickListener(leftHalf.Children[1] as Label, leftHalf.Children[0] as Label));

            SwitchLabel = new Label
            {
                    Text = switchLabelText,
                    FontSize = 18,
                    Margin = new Thickness(0, 0, 8, 0),
                    TextColor = StyleGuideBase.DarkGreyText,
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.CenterAndExpand
            };

            // It starts disabled and stays that way until other code enables it through the public
            // field.
            Switch = new CustomSwitch
            { 
                    TintColor = StyleGuideBase.NeoBeatBlue,
                    HorizontalOptions = LayoutOptions.End,
                    IsEnabled = false,
                    VerticalOptions = LayoutOptions.CenterAndExpand
            };

            // Because leftHalf is StartAndExpand it takes the spare width, pushing the caption and
            // switch to the right edge. The 16 right padding mirrors the left group's 16 left
            // padding.
            var toolbar = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HeightRequest = 56,
                Padding = new Thickness(0, 0, 16, 0),
                BackgroundColor = Color.White,
                Children = { leftHalf, SwitchLabel, Switch }
            };

            Children.Add(toolbar);
            Children.Add(new BoxView { BackgroundColor = StyleGuideBase.DarkGreyText, HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand });
        }

        /// <summary>
        /// Despite the name, this only creates the recognizer; the caller attaches it.
        /// </summary>
        private TapGestureRecognizer AddBackClickListener(Label textLabel, Label iconLabel)
        {
            return new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    // None of the fades are awaited, so all four start back to back and
                    // BackPressed fires immediately, without waiting for the animation.
                    textLabel.FadeTo(0.5, 50, Easing.Linear);
                    textLabel.FadeTo(1, 50, Easing.Linear);
                    iconLabel.FadeTo(0.5, 50, Easing.Linear);
                    iconLabel.FadeTo(1, 50, Easing.Linear);
                    BackPressed?.Invoke(this, null);
                })
            };
        }
    }
}
