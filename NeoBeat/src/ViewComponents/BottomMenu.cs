/*
 * Builds a bottom navigation bar of three equal grid columns, each an icon stacked over a
 * localized caption, for the NeoBeat, Episodes and Settings destinations. The constructor is given
 * the item the host page represents: that item is drawn in the highlight colors and gets no tap
 * handler. Each other item, when tapped, first raises MenuItemClicked and then runs its navigation
 * action. Navigation makes the chosen page the only page left on the navigation stack.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Views;
using NeoBeat.AppResources;
using NeoBeat.Episodes;
using NeoBeat.Settings;
using NeoBeat.Util;
using Xamarin.Forms;

namespace NeoBeat.ViewComponents
{
    public class BottomMenu : ContentView
    {
        public enum MenuItem
        {
            NeoBeat,
            Episodes,
            Learn,
            Settings,
        }

        private readonly MenuItem _currentMenuItem;

        /// <summary>
        /// Starts as an empty delegate, so the null-conditional invoke below has a handler even
        /// when no one subscribes. It fires before navigation starts.
        /// </summary>
        public EventHandler MenuItemClicked = delegate { };

        /// <summary>
        /// Static, so the named size is looked up once per process and shared by every menu
        /// instance.
        /// </summary>
        private static double IconSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));

        public BottomMenu(MenuItem currentMenuItem)
        {
            VerticalOptions = LayoutOptions.End;

            _currentMenuItem = currentMenuItem;

            // Three columns of 0.33 star each are equal proportional shares, so each item gets a
            // third of the width whatever the screen size.
            var grid = new Grid
            {
                Padding = new Thickness(0),
                RowDefinitions = 
                {
                    new RowDefinition { Height = GridLength.Star },
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(0.33, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(0.33, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(0.33, GridUnitType.Star) },
                }
            };

            // Each action is a lambda, so a page is only built when its item is tapped. Episodes
            // and Settings get a fresh page on each tap, while NeoBeat reuses App.RootPage.
            var neoBeatMenuItem = GetMenuItem(Icon.NeoBeatIconNoHeart, Localization.NeoBeatMenuItem, MenuItem.NeoBeat, () => { return GotoPageAsync(App.RootPage); });

            var episodesMenuItem = GetMenuItem(Icon.List, Localization.EpisodesMenuItem, MenuItem.Episodes, () => { return GotoPageAsync(new LocalEpisodesPage()); });

            var settingsMenuItem = GetMenuItem(Icon.Settings, Localization.SettingsMenuItem, MenuItem.Settings, () => { return GotoPageAsync(new SettingsPage()); });

            grid.Children.Add(neoBeatMenuItem, 0, 0);
            grid.Children.Add(episodesMenuItem, 1, 0);
            grid.Children.Add(settingsMenuItem, 2, 0);

            Content = grid;
        }

        private async Task GotoPageAsync(ContentPage page)
        {
            // Inserting the target below the current first page makes it the new root. The
            // non-animated pop to root then removes every page above it. Example: stack [Home,
            // Episodes, Detail], Settings tapped, becomes [Settings, Home, Episodes, Detail], then
            // [Settings].
            Navigation.InsertPageBefore(page, Navigation.NavigationStack.First());
            await Navigation.PopToRootAsync(false);
        }

        private View GetMenuItem(Icon icon, string text, MenuItem menuItem, Func<Task> clickAction)
        {
            var fontIcon = GetFontIcon(icon);
            // The NeoBeat glyph gets a larger scale than the others. Combined with the 0.8 item
            // scale below, the effective sizes are 1.04 and 0.88.
            fontIcon.Scale = menuItem == MenuItem.NeoBeat ? 1.3 : 1.1;

            var textLabel = new NeoLabel(App.IsPhone)
            {
                Text = text, 
                HorizontalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.None
            };

            var menuItemView = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    fontIcon,
                    textLabel
                }
            };

            // The current item has no recognizer, so tapping it cannot navigate the page onto
            // itself.
            if (_currentMenuItem == menuItem)
            {
                fontIcon.TextColor = StyleGuideBase.NeoBeatBlue;
                textLabel.TextColor = StyleGuide.MenuSelected;
            }
            else
            {
                menuItemView.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(() =>
                    {
                        MenuItemClicked?.Invoke(this, null);

                        // The returned task is not awaited, so the command returns as soon as
                        // navigation starts.
                        clickAction();
                    })
                });
            }

            menuItemView.Scale = 0.8;

            return menuItemView;
        }

        private Label GetFontIcon(Icon icon)
        {
            return new NeoLabel(App.IsPhone)
            {
                FontSize = IconSize,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                FontFamily = icon.FontName,
                VerticalTextAlignment = TextAlignment.Center,
                Text = icon.Symbol.ToString(),
            };
        }
    }
}
