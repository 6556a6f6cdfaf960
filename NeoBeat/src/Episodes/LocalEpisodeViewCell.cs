/*
 * Builds one fixed-height list row for an episode as a six-column grid: an upload-status indicator
 * with a hidden checkbox on top of it, date and time side by side, on-patient time, serial number
 * above name, episode id, and a bold check glyph. The constructor creates every view and keeps
 * each in a public field, while GetLabel gives the text labels a shared look. Tapping the
 * indicator or the checkbox flips IsInEditMode on a bound EpisodesViewModel and then raises
 * EditModeStateChanged.
 */
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Views;
using NeoBeat.Episodes.Style;
using NeoBeat.ViewComponents;
using System;
using Xamarin.Forms;

namespace NeoBeat.Episodes
{
    public class LocalEpisodeViewCell : ViewCell
    {

        /// <summary>
        /// Read when a cell is built, for the row height and the checkbox size, so changing it
        /// affects only cells made afterwards; with 64 the checkbox and status get 48.
        /// </summary>
        public static double RowHeight = 64;

        public Grid ContentGrid;
        public Label DateLabel;
        public Label TimeLabel;
        public Label OnPatientTimeLabel;
        public StackLayout NeoBeatIdContainer;
        public Label SerialNumberLabel;
        public Label NeoBeatNameLabel;
        public Label EpisodeIdLabel;
        public Label ClinicalSessionLabel;
        public UploadStatus UploadStatus;
        public CircleCheckbox CircleCheckbox;
        /// <summary>
        /// Starts as an empty delegate; the field is public and can be replaced, and the raise in
        /// the tap handler uses a null check.
        /// </summary>
        public EventHandler EditModeStateChanged = delegate {};

        public LocalEpisodeViewCell()
        {
            ContentGrid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                RowSpacing = 0
            };

            this.ContentGrid.RowDefinitions.Add(new RowDefinition { Height = RowHeight });
            // The six star weights add up to exactly 1.0, so each is that column's share of the
            // width; the fourth column, for example, gets 19.4 percent.
            this.ContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.13, GridUnitType.Star )});
            this.ContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.174, GridUnitType.Star) });
            this.ContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.174, GridUnitType.Star) });
            this.ContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.194, GridUnitType.Star) });
            this.ContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.174, GridUnitType.Star) });
            this.ContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.154, GridUnitType.Star) });

            DateLabel = GetLabel();
            TimeLabel = GetLabel();
            var DateTimeContainer = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Center,
                Spacing = 0
            };
            DateTimeContainer.Children.Add(DateLabel);
            DateTimeContainer.Children.Add(TimeLabel);


            OnPatientTimeLabel = GetLabel();
            OnPatientTimeLabel.HorizontalTextAlignment = TextAlignment.Center;

            SerialNumberLabel = GetLabel();
            NeoBeatNameLabel = GetLabel();
            NeoBeatIdContainer = new StackLayout
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0
            };
            NeoBeatIdContainer.Children.Add(SerialNumberLabel);
            NeoBeatIdContainer.Children.Add(NeoBeatNameLabel);

            EpisodeIdLabel = GetLabel();
            ClinicalSessionLabel = GetLabel();
            // The glyph and the font family come from the same icon entry; with any other font the
            // symbol would draw as a different character.
            ClinicalSessionLabel.Text = Icon.CheckBold.Symbol.ToString();
            ClinicalSessionLabel.FontFamily = Icon.CheckBold.FontName;
            ClinicalSessionLabel.TextColor = StyleGuideBase.NeoBeatBlue;
            ClinicalSessionLabel.HorizontalTextAlignment = TextAlignment.Center;
            // Scales the row font size set by GetLabel by 1.5, so this setting must come after the
            // label is created.
            ClinicalSessionLabel.FontSize = ClinicalSessionLabel.FontSize * 1.5;

                    // Sixteen less than the row height, so 64 gives 48.
                    double checkBoxHeight = RowHeight - 16;


            UploadStatus = new UploadStatus(checkBoxHeight, App.IsPhone)
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
            };


            CircleCheckbox = new CircleCheckbox(checkBoxHeight, StyleGuideBase.NeoBeatBlue, true)
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                IsVisible = false
            };

            // Both views share column 0, row 0; the checkbox is added second and so sits above the
            // status indicator when it is shown.
            this.ContentGrid.Children.Add(UploadStatus, 0, 0);
            this.ContentGrid.Children.Add(CircleCheckbox, 0, 0);
            this.ContentGrid.Children.Add(DateTimeContainer, 1, 0);
            this.ContentGrid.Children.Add(OnPatientTimeLabel, 2, 0);
            this.ContentGrid.Children.Add(NeoBeatIdContainer, 3, 0);
            this.ContentGrid.Children.Add(EpisodeIdLabel, 4, 0);
            this.ContentGrid.Children.Add(ClinicalSessionLabel, 5, 0);

            // One recognizer serves both views, so a tap on either reaches the same handler.
            var CheckListener = new TapGestureRecognizer();
            CheckListener.Tapped += CheckListener_Tapped;
            this.UploadStatus.GestureRecognizers.Add(CheckListener);
            this.CircleCheckbox.GestureRecognizers.Add(CheckListener);

            View = ContentGrid;
        }

        /// <summary>
        /// If the binding context is not an EpisodesViewModel, the tap does nothing and no event is
        /// raised. The flag is toggled before the event fires, so handlers see the new state.
        /// </summary>
        private void CheckListener_Tapped(object sender, EventArgs e)
        {
            var ContextViewModel = this.BindingContext as EpisodesViewModel;
            if(null != ContextViewModel)
            {
                ContextViewModel.IsInEditMode = !ContextViewModel.IsInEditMode;
                this.EditModeStateChanged?.Invoke(this, e);
            }
        }

        /// <summary>
        /// Each call returns a new label, so no two cells or fields share an instance.
        /// </summary>
        private Label GetLabel()
        {
            var label = new NeoLabel(App.IsPhone)
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                TextColor = StyleGuideBase.LightGrayText,
                FontSize = EpisodesPageStyles.RowFontSize,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start
            };

            return label;
        }
    }
}
