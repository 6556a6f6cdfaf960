/*
 * Builds one list row for a discovered device. An AbsoluteLayout stacks a four-column grid under a
 * full-size overlay. The columns hold an icon with a signal indicator, the serial and alias
 * labels, the episode status, and the config status. Sizes switch between phone and larger values
 * through App.IsPhone. Taps on the episode status and the settings control are re-raised as this
 * cell's events with the bound view model's DiscoveredNeobeat. They fire only when BindingContext
 * is a NeoBeatViewModel. Both overlays start hidden, and outside code shows them through the
 * public fields.
 */
using System;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Views;
using Zalrevel.NeoBeat.Views;
using NeoBeat.Util;
using NeoBeat.ViewComponents;
using Xamarin.Forms;

namespace NeoBeat.VisibleNeoBeat
{
    public class NeoBeatViewCell : ViewCell
    {
        /// <summary>
        /// Used both as the grid's padding and as an offset in the icon's vertical constraint.
        /// </summary>
        private static readonly double _padding = 2;
        /// <summary>
        /// Row height is 72 on phones and 112 otherwise. It sets the grid's single row and the
        /// icon's centering math.
        /// </summary>
        public static double RowHeight = App.IsPhone ? 72 : 112;
        public static double NeoBeatIconSize = App.IsPhone ? 58 : 92;
        public Label AliasLabel;
        public Label SerialNumberLabel;

        public SignalStrengthIndicator SignalStrengthIndicator;
        public NeoBeatIcon NeoBeatIcon;
        public ConfigStatus ConfigStatus;
        public EpisodeStatus EpisodeStatus;
        public StackLayout EpisodeStatusInterceptor;
        public StackLayout Interceptor;
        public AbsoluteLayout CellContainer;

        /// <summary>
        /// These start as empty delegates, and ?. also guards them. As public fields, assigning
        /// replaces the handler rather than adding to it.
        /// </summary>
        public EventHandler<DiscoveredNeobeatViewModel> SettingsClickedEvent = (c, d) => { };
        public EventHandler<DiscoveredNeobeatViewModel> EpisodeClickedEvent = (c, d) => { };

        public NeoBeatViewCell() {
            // Its children are drawn in insertion order, so Interceptor, added after the grid,
            // sits on top of it.
            CellContainer = new AbsoluteLayout() {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            var grid = new Grid() {
                Margin = new Thickness(App.IsPhone ? 3 : 40, 0),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                RowSpacing = 0,
                ColumnSpacing = 0,
                Padding = new Thickness(_padding)
            };

            // Proportional bounds (0,0,1,1) with AbsoluteLayoutFlags.All make the grid fill the
            // container.
            AbsoluteLayout.SetLayoutBounds(grid, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(grid, AbsoluteLayoutFlags.All);

            grid.RowDefinitions.Add(new RowDefinition { Height = RowHeight });
            // The star weights add up to 1.0, splitting the width 25%, 30%, 22.5% and 22.5% across
            // the four columns.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.25, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.3, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.225, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.225, GridUnitType.Star) });

            var iconSize = NeoBeatIconSize;
            NeoBeatIcon = new NeoBeatIcon(iconSize) {
                WidthRequest = iconSize,
                HeightRequest = iconSize,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
            };

            // The Small named size is scaled by App.SizeMultiplier, and the serial label reuses
            // the result.
            var fontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) * App.SizeMultiplier;

            SignalStrengthIndicator = new SignalStrengthIndicator(App.IsPhone ? 20 : 30);
            
            var neoBeatIconRelativeLayout = new RelativeLayout() {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.StartAndExpand,
            };

            // The y constraint centers the icon in the row. On a phone with parent Bottom 72, it
            // gives 72 - 36 - 29 - 2 = 5.
            neoBeatIconRelativeLayout.Children.Add(NeoBeatIcon,
                Constraint.RelativeToParent(parent => parent.X),
                Constraint.RelativeToParent(parent => parent.Bounds.Bottom - RowHeight / 2 - NeoBeatIconSize / 2 - _padding)
            );
            // The indicator's left edge is at the icon's right edge. It is half the icon's width
            // and 0.4 of its height, so a 58 icon gives 29 by 23.2.
            neoBeatIconRelativeLayout.Children.Add(SignalStrengthIndicator,
                Constraint.RelativeToView(NeoBeatIcon, (parent, sibling) => sibling.Bounds.Right),
                Constraint.RelativeToView(NeoBeatIcon, (parent, sibling) => {
                        // Subtracting 0.1 and 0.4 of the icon height puts the top at the icon's
                        // midpoint. With a height of 0.4, the indicator ends 10% above the icon's
                        // bottom.
                        return sibling.Bounds.Bottom - sibling.Height * .1 - sibling.Height * .4;
                    }),
                Constraint.RelativeToView(NeoBeatIcon, (parent, sibling) => sibling.Width * 0.5),
                Constraint.RelativeToView(NeoBeatIcon, (parent, sibling) => sibling.Height * 0.4)
            );

            AliasLabel = new NeoLabel(App.IsPhone) {
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Start,
                FontSize = fontSize,
            };
            // Copying AliasLabel.FontSize keeps both labels the same size, so this label must be
            // built after AliasLabel.
            SerialNumberLabel = new NeoLabel(App.IsPhone) {
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Start,
                FontSize = AliasLabel.FontSize,
            };

            // Children order shows the serial number above the alias.
            var deviceInfoStackLayout = new StackLayout() {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Margin = new Thickness(16, 0, 16, 0),
                Children = { SerialNumberLabel, AliasLabel }
            };

            // A third of the row height gives 24 on phones and about 37.3 otherwise. ConfigStatus
            // uses the same size.
            var episodeStatusIconSize = RowHeight / 3;
            EpisodeStatus = new EpisodeStatus(episodeStatusIconSize, App.IsPhone) {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };

            // BindingContext is checked when the tap happens, so a cell bound to any other type
            // ignores the tap.
            EpisodeStatus.GestureRecognizers.Add(new TapGestureRecognizer {
                Command = new Command(() => {
                    if(BindingContext is NeoBeatViewModel viewModel) {
                        EpisodeClickedEvent?.Invoke(this, viewModel.DiscoveredNeobeat);
                    }
                })
            });

            AbsoluteLayout.SetLayoutBounds(EpisodeStatus, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(EpisodeStatus, AbsoluteLayoutFlags.All);

            // This overlay covers only the episode status column.
            EpisodeStatusInterceptor = new StackLayout() {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.FromHex("#C0FFFFFF"), // 75% opacity
                IsVisible = false,
            };
            
            AbsoluteLayout.SetLayoutBounds(EpisodeStatusInterceptor, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(EpisodeStatusInterceptor, AbsoluteLayoutFlags.All);

            // EpisodeStatusInterceptor is added after EpisodeStatus, so when visible it is drawn
            // over it.
            var episodeStatusFrame = new AbsoluteLayout {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { EpisodeStatus, EpisodeStatusInterceptor }
            };

            ConfigStatus = new ConfigStatus(episodeStatusIconSize, App.IsPhone) {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };

            // ConfigStatus's own event is re-raised with this cell as the sender, after the same
            // BindingContext check.
            ConfigStatus.SettingsClickedEvent += (sender, e) => {
                if (BindingContext is NeoBeatViewModel viewModel) {
                    SettingsClickedEvent?.Invoke(this, viewModel.DiscoveredNeobeat);
                }
            };

            // Column indexes 0 to 3 match the four column definitions above.
            grid.Children.Add(neoBeatIconRelativeLayout, 0, 0);
            grid.Children.Add(deviceInfoStackLayout, 1, 0);
            grid.Children.Add(episodeStatusFrame, 2, 0);
            grid.Children.Add(ConfigStatus, 3, 0);

            // When visible, this overlay covers the whole row, grid included.
            Interceptor = new StackLayout() {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.FromHex("#C0FFFFFF"), // 75% opacity
                IsVisible = false,
            };
            
            AbsoluteLayout.SetLayoutBounds(Interceptor, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(Interceptor, AbsoluteLayoutFlags.All);
            
            CellContainer.Children.Add(grid);
            CellContainer.Children.Add(Interceptor);

            // Makes the container the cell's displayed content.
            View = CellContainer;
        }

        /// <summary>
        /// Builds a centered label that shows the icon's Symbol in the icon's FontName at the given
        /// size.
        /// </summary>
        private Label GetFontIcon(Icon icon, double iconSize) {
            var iconLabel = new NeoLabel(App.IsPhone) {
                FontSize = iconSize,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                FontFamily = icon.FontName,
                VerticalTextAlignment = TextAlignment.Center,
                Text = icon.Symbol.ToString()
            };
            return iconLabel;
        }

        /// <summary>
        /// Builds a centered button showing the icon's symbol in its font, with font size 32 and
        /// colored StyleGuide.MenuDeselected.
        /// </summary>
        private Button GetFontButton(Icon icon, double iconSize) {
            var textButton = new Button {
                FontSize = 32,
                FontFamily = icon.FontName,
                Text = icon.Symbol.ToString(),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                TextColor = Util.StyleGuide.MenuDeselected,
            };
            return textButton;
        }
    }
}
