/*
 * Builds a header from a coloured box and a white row that holds a title and a version label. Its
 * properties write straight to those child views.
 */
using Xamarin.Forms;

namespace NeoBeat.ViewComponents
{
    /// <summary>
    /// Page header: a thin coloured bar over a white strip with the page title and, when asked
    /// for, the app's version number on the right.
    /// </summary>
    public class TitleBar : StackLayout
    {
        readonly BoxView _box = new BoxView { HeightRequest = 4, HorizontalOptions = LayoutOptions.FillAndExpand };
        readonly Label _title = new Label { FontSize = 20, HorizontalOptions = LayoutOptions.StartAndExpand, VerticalTextAlignment = TextAlignment.Center };
        readonly Label _version = new Label { FontSize = 12, IsVisible = false, HorizontalOptions = LayoutOptions.End, VerticalTextAlignment = TextAlignment.Center };

        public string TitleText { get => _title.Text; set => _title.Text = value; }
        /// <summary>
        /// Setting TextColor colours the title and the version alike; reading it returns the
        /// title's colour.
        /// </summary>
        public Color TextColor { get => _title.TextColor; set => _title.TextColor = _version.TextColor = value; }
        public Color BoxColor { get => _box.BackgroundColor; set => _box.BackgroundColor = value; }
        public bool VersionLabelVisibility { get => _version.IsVisible; set => _version.IsVisible = value; }

        public TitleBar()
        {
            // Zero spacing keeps the coloured box flush against the white row.
            Spacing = 0;
            HorizontalOptions = LayoutOptions.FillAndExpand;
            // The version text is read only here, at construction.
            _version.Text = App.VersionNumber;
            Children.Add(_box);
            Children.Add(new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = Color.White,
                Padding = new Thickness(16, 8),
                Children = { _title, _version }
            });
        }
    }
}
