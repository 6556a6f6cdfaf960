/*
 * Builds a round upload-status badge: a grid holding an absolute layout that stacks a light gray
 * circular frame, then a phone icon (NotUploadedView), then UploadedView, which sets a large cloud
 * icon under a smaller white-backed phone icon at its lower left. The three layers all fill the
 * badge, and this constructor leaves both public views visible. They are exposed as fields so each
 * state's visibility can be set on the instance.
 */
using Zalrevel.NeoBeat.Forms;
using Xamarin.Forms;

namespace NeoBeat.ViewComponents
{
    public class UploadStatus : Grid
    {
        public Label NotUploadedView;
        public AbsoluteLayout UploadedView;
        public UploadStatus(double height, bool isPhone)
        {
            // The size depends on App.IsPhone, not on the isPhone argument, which only picks the
            // icons' default font size; on a phone a height of 60 gives a 40 by 40 badge.
            HeightRequest = (App.IsPhone) ? height / 1.5 : height;
            WidthRequest = HeightRequest;
            var absolute = new AbsoluteLayout()
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                HeightRequest = HeightRequest,
                WidthRequest = WidthRequest
            };
            var stackBackground = new Frame()
            {
                HeightRequest = HeightRequest,
                WidthRequest = WidthRequest,
                CornerRadius = (float)(HeightRequest / 2),
                HasShadow = false,
                VerticalOptions = LayoutOptions.Center,
                BackgroundColor = StyleGuideBase.LightestGray
            };
            // Proportional bounds (0, 0, 1, 1) with all flags set make the child fill the whole
            // absolute layout.
            AbsoluteLayout.SetLayoutBounds(stackBackground, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackBackground, AbsoluteLayoutFlags.All);

            NotUploadedView = GetFontIcon(Icon.Phone, isPhone);
            NotUploadedView.TextColor = StyleGuideBase.LightGrayText;
            // Uses the raw height, not HeightRequest: on a phone with height 60 this icon gets
            // size 30 while the cloud icon gets 40 / 2 = 20.
            NotUploadedView.FontSize = height / 2;

            AbsoluteLayout.SetLayoutBounds(NotUploadedView, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(NotUploadedView, AbsoluteLayoutFlags.All);

            UploadedView = new AbsoluteLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            AbsoluteLayout.SetLayoutBounds(UploadedView, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(UploadedView, AbsoluteLayoutFlags.All);

            var UploadedIconLarge = GetFontIcon(Icon.CloudRegular, isPhone);
            UploadedIconLarge.TextColor = StyleGuideBase.LightGrayText;
            UploadedIconLarge.FontSize = HeightRequest / 2;

            AbsoluteLayout.SetLayoutBounds(UploadedIconLarge, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(UploadedIconLarge, AbsoluteLayoutFlags.All);

            var UploadedIconSmall = GetFontIcon(Icon.Phone, isPhone);
            UploadedIconSmall.TextColor = StyleGuideBase.LightGrayText;
            UploadedIconSmall.FontSize = HeightRequest / 3;
            // The white background lets the small phone cut visibly into the cloud drawn beneath
            // it.
            UploadedIconSmall.BackgroundColor = Color.White;

            // Proportional size 0.33 of a 40 badge is about 13.2; proportional x places its left
            // edge at 0.25 × (40 − 13.2) ≈ 6.7 and y at 0.75 × 26.8 ≈ 20.1, the lower left.
            AbsoluteLayout.SetLayoutBounds(UploadedIconSmall, new Rectangle(0.25, 0.75, 0.33, 0.33));
            AbsoluteLayout.SetLayoutFlags(UploadedIconSmall, AbsoluteLayoutFlags.All);

            UploadedView.Children.Add(UploadedIconLarge);
            UploadedView.Children.Add(UploadedIconSmall);


            // Children added later are drawn on top, so the circle is the bottom layer and
            // UploadedView the top one.
            absolute.Children.Add(stackBackground);
            absolute.Children.Add(NotUploadedView);
            absolute.Children.Add(UploadedView);

            Children.Add(absolute);
        }

        /// <summary>
        /// Default size is the platform's Micro (phone) or Large named size times 1.5. The text is
        /// the icon's symbol character in its own font family; the constructor overwrites FontSize
        /// and TextColor on every icon it makes.
        /// </summary>
        public Label GetFontIcon(Icon icon, bool isPhone)
        {
            return new Label
            {
                FontSize = Device.GetNamedSize(isPhone ? NamedSize.Micro : NamedSize.Large, typeof(Label)) * 1.5,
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
