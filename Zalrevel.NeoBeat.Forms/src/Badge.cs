/*
 * Draws a fixed-size circular badge: a grid stacks a rounded BoxView under a centred Label whose
 * text follows the badge's own Text bindable property. The colour properties read and write
 * straight through to those child views.
 */
using Xamarin.Forms;

namespace Zalrevel.NeoBeat.Forms.Views
{
    public class Badge : Grid
    {
        /// <summary>
        /// The default is a single space, the same as the label's starting text.
        /// </summary>
        public static readonly BindableProperty TextProperty = BindableProperty.Create("Text", typeof(string), typeof(Badge), " ");

        private readonly Label _badgeCountLabel;

        private BoxView _circle;

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public Color BoxColor
        {
            get => _circle.BackgroundColor;
            set => _circle.BackgroundColor = value;
        }

        public Color BoxTextColor
        {
            get => _badgeCountLabel.TextColor;
            set => _badgeCountLabel.TextColor = value;
        }

        public Badge(double size, double fontSize)
        {
            HeightRequest = size;
            WidthRequest = size;
            InputTransparent = true;

            // A corner radius of half the size makes the box a circle; size 20 gives radius 10,
            // and the int cast truncates, so size 25 gives 12.
            _circle = new BoxView
            {
                CornerRadius = (int)(size / 2),
                WidthRequest = size,
                HeightRequest = size,
                InputTransparent = true
            };

            // Added before the label so the circle is drawn underneath it.
            Children.Add(_circle);

            _badgeCountLabel = new Label
            {
                WidthRequest = size,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
                FontSize = fontSize,
                InputTransparent = true,
                Text = " "
            };

            Children.Add(_badgeCountLabel);

            // The source is this badge, so the label follows Badge.Text one way whatever
            // BindingContext the badge has.
            _badgeCountLabel.SetBinding(Label.TextProperty, new Binding("Text", BindingMode.OneWay, null, null, null, this));

            // These defaults run only after both children exist, because the colour setters write
            // to them.
            BoxTextColor = Color.White;
            BoxColor = Color.Red;
        }
    }
}
