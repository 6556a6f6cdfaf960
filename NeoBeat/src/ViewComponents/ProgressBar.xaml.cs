/*
 * Draws a horizontal progress bar as a bordered Frame holding an AbsoluteLayout with two full-size
 * stacks. The first is a background stack; the second, added later and so drawn above it, is a
 * foreground stack whose width shows progress. Each stack holds a percent label coloured with the
 * other stack's colour, so the text stays readable on either fill. PublishProgress animates the
 * foreground width to a fraction of the frame's width, and FinishUpProgress resets it. The colour
 * setters reach into child views, so they work only after the constructor has created them.
 */
using Zalrevel.NeoBeat.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace NeoBeat.ViewComponents
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public class ProgressBar : Frame
    {
        private int _barHeight;
        public int BarHeight
        {
            get => _barHeight;
            set
            {
                _barHeight = value;
                HeightRequest = _barHeight;
            }
        }

        private Color _progressColor;
        public Color ProgressColor
        {
            get => _progressColor;
            set
            {
                _progressColor = value;
                // The inverted label sits on the background stack, so it takes the progress colour
                // to stand out there.
                ProgressForeground.BackgroundColor = _progressColor;
                ProgressPercentInverted.TextColor = _progressColor;
            }
        }
        private Color _progressBackgroundColor;
        public Color ProgressBackgroundColor
        {
            get => _progressBackgroundColor;
            set
            {
                _progressBackgroundColor = value;
                ProgressBackground.BackgroundColor = _progressBackgroundColor;
                // ProgressPercent sits on the foreground stack, which is filled with the progress
                // colour, so it takes the background colour.
                ProgressPercent.TextColor = _progressBackgroundColor;
            }
        }

        public AbsoluteLayout ProgressContainer;

        public Label ProgressPercentInverted;
        public Label ProgressPercent;

        public StackLayout ProgressBackground;
        public StackLayout ProgressForeground;

        public ProgressBar()
        {
            HorizontalOptions = LayoutOptions.FillAndExpand;
            Padding = 0;
            HasShadow = false;
            BorderColor = StyleGuideBase.NeoBeatBlue;
            CornerRadius = 0;
       
            ProgressPercentInverted = new Label // inverted text
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                BackgroundColor = Color.Transparent
            };

            ProgressBackground = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children
                    =
                    {
                        ProgressPercentInverted, // contains label showing progress
                    }
            };

            AbsoluteLayout.SetLayoutBounds(ProgressBackground, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(ProgressBackground, AbsoluteLayoutFlags.All);

            ProgressPercent = new Label // normal text
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                BackgroundColor = Color.Transparent
            };

            AbsoluteLayout.SetLayoutBounds(ProgressPercent, new Rectangle(0.5, 0.5, 1, 1));
            AbsoluteLayout.SetLayoutFlags(ProgressPercent, AbsoluteLayoutFlags.All);

            ProgressForeground = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                WidthRequest = 0,
                Children
                    = { ProgressPercent }
            };

            AbsoluteLayout.SetLayoutBounds(ProgressForeground, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(ProgressForeground, AbsoluteLayoutFlags.All);

            ProgressContainer = new AbsoluteLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            ProgressContainer.Children.Add(ProgressBackground);
            // Added after the background, so the foreground is drawn on top of it.
            ProgressContainer.Children.Add(ProgressForeground);

            Content = ProgressContainer;
        }

        /// <summary>
        /// progress is a fraction of the whole bar, expected to run from 0 to 1. With Width 300, a
        /// progress of 0.4 lays the foreground out at 120 wide, animated over 10 ms with linear
        /// easing, keeping its position and height. The work is queued onto the main thread, so any
        /// thread can call this.
        /// </summary>
        public void PublishProgress(double progress)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                ProgressForeground.LayoutTo(new Rectangle(
                    ProgressForeground.X, ProgressForeground.Y,
                    Width * progress, ProgressForeground.Height),
                    10,
                    Easing.Linear
                );
            });
        }

        public void FinishUpProgress()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                ProgressPercent.Text = "";
                // Clears the label text and sets the width request back to the zero the
                // constructor gave it.
                ProgressForeground.WidthRequest = 0;
            });
        }
    }
}
