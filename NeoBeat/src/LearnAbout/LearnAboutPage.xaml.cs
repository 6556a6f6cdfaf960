/*
 * Shows a full-screen web view with back and forward arrow buttons, a loading indicator and the
 * bottom menu set to Learn. The constructor hides the navigation bar, places the menu in row 2 of
 * the content grid, then wires the arrows. The Navigating and Navigated handlers show and hide the
 * indicator around each page load.
 */
using NeoBeat.LearnAbout.Style;
using Zalrevel.NeoBeat.Forms;
using NeoBeat.Util;
using NeoBeat.ViewComponents;
using Xamarin.Forms;

namespace NeoBeat.LearnAbout
{
	public partial class LearnAboutPage : ContentPage
	{
		private static LearnAboutPage _instance;

		/// <summary>
		/// Builds the page on the first call and returns that same instance afterwards, so its web
		/// view and history are kept between visits; the public constructor can still make separate
		/// instances.
		/// </summary>
		public static LearnAboutPage GetInstance()
		{
			if (_instance == null) { _instance = new LearnAboutPage(); }
			return _instance;
		}

		public LearnAboutPage()
		{
			InitializeComponent();

			NavigationPage.SetHasNavigationBar(this, false);
			BackgroundColor = StyleGuide.ContentBackground;
			
			ContentGrid.Children.Add(new BottomMenu(BottomMenu.MenuItem.Learn), 0, 2);

			SetUpNavigationArrows();
		}

		private void SetUpNavigationArrows()
		{
			// iOS gets chevron glyphs; every other platform gets the regular arrow glyphs.
			var backIcon = Device.RuntimePlatform == Device.iOS ? Zalrevel.NeoBeat.Forms.Icon.ChevronLeft : Zalrevel.NeoBeat.Forms.Icon.ArrowLeftRegular;
			var forwardIcon = Device.RuntimePlatform == Device.iOS ? Zalrevel.NeoBeat.Forms.Icon.ChevronRight : Zalrevel.NeoBeat.Forms.Icon.ArrowRightRegular;

			BackArrow.Text = backIcon.Symbol.ToString();
			BackArrow.FontFamily = backIcon.FontName;
			BackArrow.GestureRecognizers.Add(new TapGestureRecognizer
				{
					Command = new Command(async () =>
					{
						// Both color steps are awaited, so the web view moves back only after the
						// white-to-gray-to-white flash ends.
						await BackArrow.ColorTo(Color.White, StyleGuideBase.LighterGray, c => BackArrow.BackgroundColor = c, 50);
						await BackArrow.ColorTo(StyleGuideBase.LighterGray, Color.White, c => BackArrow.BackgroundColor = c, 50);
						WebView.GoBack();
					})
				}
			);

			ForwardArrow.Text = forwardIcon.Symbol.ToString();
			ForwardArrow.FontFamily = forwardIcon.FontName;
			ForwardArrow.GestureRecognizers.Add(new TapGestureRecognizer
				{
					Command = new Command(async () =>
					{
						await ForwardArrow.ColorTo(Color.White, StyleGuideBase.LighterGray, c => ForwardArrow.BackgroundColor = c, 50);
						await ForwardArrow.ColorTo(StyleGuideBase.LighterGray, Color.White, c => ForwardArrow.BackgroundColor = c, 50);
						WebView.GoForward();
					}),
				}
			);
		}

		private void Handle_Navigated(object sender, WebNavigatedEventArgs e)
		{
			// Hides the indicator that Handle_Navigating showed when the load began.
			NavigationLoadingIndicator.IsVisible = false;
		}

		private void Handle_Navigating(object sender, WebNavigatingEventArgs e)
		{
			NavigationLoadingIndicator.IsVisible = true;
		}
	}
}
