/*
 * Builds a one-row list cell with three columns: stacked date and time labels, an on-patient
 * duration label, and a tappable download icon. The labels are public fields so that code outside
 * the cell can fill or bind them. A tap on the icon flashes its background. Then, if the cell's
 * binding context is a NeoBeatFileInfoModel, the tap raises EpisodeDataClicked when that episode
 * exists locally, or DownloadClicked otherwise. The text labels and the icon label come from two
 * factory methods that shrink fonts on phones.
 */
using System;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Util;
using NeoBeat.Episodes.ViewModel;
using Xamarin.Forms;

namespace NeoBeat.Episodes
{
    public class NeoBeatEpisodeViewCell : ViewCell
    {
        /// <summary>
        /// Static, so every cell shares this height. The value is read once, when each cell's grid
        /// row is created.
        /// </summary>
        public static double RowHeight                                  = 56d;
        /// <summary>
        /// Both events start with an empty handler, so they never start out null. They can still be
        /// null only if a subscriber assigns null.
        /// </summary>
        public System.EventHandler<NeoBeatFileInfoModel> DownloadClicked     = (sender, model) => { };
        public System.EventHandler<NeoBeatFileInfoModel> EpisodeDataClicked = (sender, model) => { };
        
        public Label DateLabel;
        public Label TimeLabel;
        public Label DownloadLabel;
        public Label DurationOnPatientLabel;

        public NeoBeatEpisodeViewCell()
        {
            var mainGrid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = RowHeight});

            // The star weights 0.25, 0.5 and 0.25 split the width 1:2:1, giving the duration
            // column half the row and each outer column a quarter.
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition{Width = new GridLength(0.25, GridUnitType.Star)});
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition{Width = new GridLength(0.5, GridUnitType.Star)});
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition{Width = new GridLength(0.25, GridUnitType.Star)});

            DateLabel = GetLabel();
            TimeLabel = GetLabel();

            var dateAndTimeStackLayout = new StackLayout
            {
                Spacing = 0,
                Orientation = Xamarin.Forms.StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
            };
            
            dateAndTimeStackLayout.Children.Add(DateLabel);
            dateAndTimeStackLayout.Children.Add(TimeLabel);
            
            DurationOnPatientLabel = GetLabel();
            
            DownloadLabel = GetFontIcon(Icon.DownloadTwo);
            // The tap handler is attached to the icon label only, so a tap on the date or duration
            // column does nothing.
            var tapRecognizer = new TapGestureRecognizer();
            tapRecognizer.Tapped += DownloadTapped;
            DownloadLabel.GestureRecognizers.Add(tapRecognizer);
  
            mainGrid.Children.Add(dateAndTimeStackLayout, 0, 0);
            mainGrid.Children.Add(DurationOnPatientLabel, 1, 0);
            mainGrid.Children.Add(DownloadLabel, 2, 0);
                
            View = mainGrid;
        }

        /// <summary>
        /// The method is async void because it is an event handler. Its exceptions cannot be
        /// awaited by the caller.
        /// </summary>
        async void DownloadTapped(object sender, EventArgs e)
        {

            var bindingContext = BindingContext;
            // Any other binding context, including null, makes the tap do nothing at all, not even
            // the flash.
            if(bindingContext is NeoBeatFileInfoModel fileInfoViewModel) {
                // The two awaited ColorTo calls run one after the other, taking the background
                // from white to LighterGray and back before either event fires.
                await DownloadLabel.ColorTo(Color.White, StyleGuideBase.LighterGray, (c) => DownloadLabel.BackgroundColor = c, 50);
                await DownloadLabel.ColorTo(StyleGuideBase.LighterGray, Color.White, (c) => DownloadLabel.BackgroundColor = c, 50);
                
                if (fileInfoViewModel.EpisodeExistsLocally) {
                    EpisodeDataClicked?.Invoke(sender, fileInfoViewModel);
                } else {
                    DownloadClicked?.Invoke(sender, fileInfoViewModel);
                }
            }
        }

        Label GetLabel()
        {
            var label = new Zalrevel.NeoBeat.Views.NeoLabel(App.IsPhone)
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                TextColor = StyleGuideBase.LightGrayText,
                FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label)) * (App.IsPhone ? 0.7 : 1),
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
            };
            return label;
        }

        Label GetFontIcon(Icon icon) {
            var label = new Zalrevel.NeoBeat.Views.NeoLabel(App.IsPhone)
            {
                FontSize = App.IsPhone ? 24 : 32,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontFamily = icon.FontName,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = icon.Symbol.ToString()
            };
            return label;
        }
    }
}
