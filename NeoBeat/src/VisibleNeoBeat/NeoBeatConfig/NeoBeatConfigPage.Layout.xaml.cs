/*
 * Builds the whole device configuration page in code rather than from markup. A header grid shows
 * device details and a firmware update button. Below it, configuration, lifetime data, advanced
 * and service sections are stacked inside a scroll view. A save button and three full-page
 * overlays (a password prompt, the firmware upgrader view and a waiting indicator) sit above that
 * content in an absolute layout. Most shown values come from string-path bindings resolved against
 * the page's BindingContext. Containers that start empty, panels that start hidden and labels
 * created without text are kept in fields so other members of the class can reach them.
 */
using AsyncAwaitBestPractices;

using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

using NeoBeat.AppResources;
using NeoBeat.ViewComponents;
using NeoBeat.VisibleNeoBeat.NeoBeatConfig.Style;

using Xamarin.Forms;

namespace NeoBeat.VisibleNeoBeat.NeoBeatConfig {
	public partial class NeoBeatConfigPage : ContentPage, IValueChangeListener, IActionCallback, IndicatorStateCallback{
		/// <summary>
		/// Every field below is null until InitializeComponent runs and is assigned only there, so
		/// any member that touches one of them must run after it.
		/// </summary>
		private Grid TopSectionGrid;
		private Label NeoBeatIcon;
		/// <summary>
		/// Touchable horizontal row in the header that holds the bound alias text and EditIcon; it
		/// takes the place of a plain value label in row 1, column 1 of the info grid.
		/// </summary>
		private TouchableStackLayout AliasContainer;
		private Label EditIcon;
		private Frame dfuUpgradeButton;
		private Label dfuUpgradeButtonNeoIcon;
		private Label dfuUpgradeButtonLeftArrowIcon;
		private Label dfuUpgradeButtonText;
		private StackLayout ConfigurationContainer;
		private StackLayout LifetimeDataContainer;
		private StackLayout LifeTimeDataSection;
		private StackLayout LifeTimeDataExpandSection;
		/// <summary>
		/// Touchable row under the lifetime data parts; its only child is a fixed-height horizontal
		/// strip holding DropDownIcon.
		/// </summary>
		private TouchableStackLayout DropDownRow;
		private Label DropDownIcon;
		/// <summary>
		/// Frame around the advanced section that starts hidden; its Redish background shows only
		/// through its padding, because the inner stack paints white over the rest, so it reads as
		/// a colored border.
		/// </summary>
		private Frame AdvancedConfigSection;
		private StackLayout AdvancedConfigContainer;
		/// <summary>
		/// Touchable entry into factory test mode at the end of the advanced section; it starts
		/// hidden and carries ViewComponentClassId.FactoryTestModeButtonId as its ClassId.
		/// </summary>
		private TouchableStackLayout FactoryTestModeButton;
		private StackLayout ServiceConfigContainer;
		private StackLayout ServiceConfigContainerTopSection;
		private StackLayout ServiceConfigContainerBottomSection;
		/// <summary>
		/// Full-page password prompt that starts hidden; it is added to the root after the save
		/// button, so it draws above the main content and the save button when shown.
		/// </summary>
		private ContentView AdvancedLoginPopup;
		private Entry AdvancedInputEntry;
		private Label AdvancedPopupErrorMessage;
		private FirmwareUpgraderView firmwareUpgrader;
		/// <summary>
		/// Full-page waiting overlay, a ContentView and not the Xamarin.Forms spinner type despite
		/// its name; as the last child of the root layout it draws above every other view, the
		/// password prompt and firmware upgrader included.
		/// </summary>
		private ContentView ActivityIndicator;
		private Label IndicatorText;

		/// <summary>
		/// Builds the view tree, wires the three button handlers and sets Content last; the local
		/// helpers below only cut repetition among the section headings, rules and info rows.
		/// </summary>
		void InitializeComponent ()
		{
			// Bold section heading; each of the four lower sections starts with one of these
			// followed by a Separator.
			Label SectionTitle (string text)
			{
				return new Label {
					Text = text,
					TextColor = NeoBeatConfigPageStyle.DarkGrayText,
					FontSize = NeoBeatConfigPageStyle.NeoBeatSectionTitleFontSize,
					Margin = NeoBeatConfigPageStyle.NeoBeatSectionTitleMargin,
					FontAttributes = FontAttributes.Bold
				};
			}

			// Returns a fresh thin rule on each call, because a Xamarin.Forms view can have only
			// one parent and one instance cannot be placed in several sections.
			BoxView Separator ()
			{
				return new BoxView {
					HorizontalOptions = LayoutOptions.FillAndExpand,
					HeightRequest = NeoBeatConfigPageStyle.SeparatorHeight,
					BackgroundColor = NeoBeatConfigPageStyle.DarkGrayText,
					Margin = NeoBeatConfigPageStyle.SeparatorMargin
				};
			}

			// Creates a gray info-grid label and sets its Grid column and row before it is added,
			// so infoGrid.Children.Add places it in that cell; callers set the text or binding
			// afterwards. Example: InfoLabel (1, 3, ...) puts the device ID value in the second
			// column of the fourth row.
			Label InfoLabel (int column, int row, double fontSize)
			{
				var label = new Label {
					TextColor = NeoBeatConfigPageStyle.LightGrayText,
					FontSize = fontSize
				};
				Grid.SetColumn (label, column);
				Grid.SetRow (label, row);
				return label;
			}

			Title = Localization.NeoBeatConfigTitle;
			// Asks iOS to lay the page out inside the safe area so content avoids the notch and
			// home indicator; other platforms ignore this platform-specific value.
			SetValue (Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.UseSafeAreaProperty, true);
			BackgroundColor = NeoBeatConfigPageStyle.ContentPageBackground;

			// Device information at the top of the page
			NeoBeatIcon = new Label {
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				FontSize = NeoBeatConfigPageStyle.NeoBeatImageSize,
				Margin = NeoBeatConfigPageStyle.NeoBeatImageMargin
			};
			// The icon takes the left cell of the header's first row; these attached values take
			// effect when it is added to TopSectionGrid further down.
			Grid.SetRow (NeoBeatIcon, 0);
			Grid.SetColumn (NeoBeatIcon, 0);

			// Five Auto rows by two Auto columns: captions in column 0, values in column 1, with 8
			// units between the columns and no gap between rows.
			var infoGrid = new Grid {
				RowSpacing = 0d,
				ColumnSpacing = 8d,
				RowDefinitions = {
					new RowDefinition { Height = GridLength.Auto },
					new RowDefinition { Height = GridLength.Auto },
					new RowDefinition { Height = GridLength.Auto },
					new RowDefinition { Height = GridLength.Auto },
					new RowDefinition { Height = GridLength.Auto }
				},
				ColumnDefinitions = {
					new ColumnDefinition { Width = GridLength.Auto },
					new ColumnDefinition { Width = GridLength.Auto }
				}
			};

			var serialNumberCaption = InfoLabel (0, 0, NeoBeatConfigPageStyle.NeoBeatLabelFontSize);
			// The serial number and alias captions use FormattedText at the larger label font,
			// while the remaining captions use plain Text at the smaller sub-label font.
			serialNumberCaption.FormattedText = Localization.SNColon;
			infoGrid.Children.Add (serialNumberCaption);

			var aliasCaption = InfoLabel (0, 1, NeoBeatConfigPageStyle.NeoBeatLabelFontSize);
			aliasCaption.FormattedText = Localization.AliasColon;
			infoGrid.Children.Add (aliasCaption);

			var firmwareCaption = InfoLabel (0, 2, NeoBeatConfigPageStyle.NeoBeatSubLabelFontSize);
			firmwareCaption.Text = Localization.FirmwareColon;
			infoGrid.Children.Add (firmwareCaption);

			var deviceIdCaption = InfoLabel (0, 3, NeoBeatConfigPageStyle.NeoBeatSubLabelFontSize);
			deviceIdCaption.Text = Localization.DeviceIdColon;
			infoGrid.Children.Add (deviceIdCaption);

			var macCaption = InfoLabel (0, 4, NeoBeatConfigPageStyle.NeoBeatSubLabelFontSize);
			macCaption.Text = Localization.MACColon;
			// The MAC row shows only while the binding context reports IsAndroid; caption and
			// value are both bound, so the whole row disappears together.
			macCaption.SetBinding (VisualElement.IsVisibleProperty, "IsAndroid");
			infoGrid.Children.Add (macCaption);

			var serialNumberValue = InfoLabel (1, 0, NeoBeatConfigPageStyle.NeoBeatLabelFontSize);
			// This binds FormattedTextProperty, so NeoBeatNumber is expected to supply a
			// FormattedString rather than a plain string; the same holds for NeoBeatName below.
			serialNumberValue.SetBinding (Label.FormattedTextProperty, "NeoBeatNumber");
			infoGrid.Children.Add (serialNumberValue);

			// InfoLabel returns a single label and cannot hold two views, so the alias cell is a
			// horizontal container with its own attached row and column.
			AliasContainer = new TouchableStackLayout {
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.Start,
				Orientation = StackOrientation.Horizontal,
				Spacing = 0d
			};
			Grid.SetColumn (AliasContainer, 1);
			Grid.SetRow (AliasContainer, 1);

			var aliasValue = new Label {
				VerticalTextAlignment = TextAlignment.Center,
				VerticalOptions = LayoutOptions.Center,
				TextColor = NeoBeatConfigPageStyle.LightGrayText,
				FontSize = NeoBeatConfigPageStyle.NeoBeatLabelFontSize
			};
			aliasValue.SetBinding (Label.FormattedTextProperty, "NeoBeatName");
			AliasContainer.Children.Add (aliasValue);

			// Created without text; StartAndExpand lets it take the leftover width of the alias
			// row while keeping the icon right after the alias text.
			EditIcon = new Label {
				Margin = NeoBeatConfigPageStyle.EditIconMargin,
				TextColor = NeoBeatConfigPageStyle.LightGrayText,
				FontSize = NeoBeatConfigPageStyle.NeoBeatLabelFontSize,
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				VerticalTextAlignment = TextAlignment.Center
			};
			AliasContainer.Children.Add (EditIcon);
			infoGrid.Children.Add (AliasContainer);

			var firmwareValue = InfoLabel (1, 2, NeoBeatConfigPageStyle.NeoBeatSubLabelFontSize);
			// Bindings are string paths, so renaming Firmware, Uid or MacAddress on the binding
			// source breaks them without a compile error and the labels just stay empty.
			firmwareValue.SetBinding (Label.TextProperty, "Firmware");
			infoGrid.Children.Add (firmwareValue);

			var deviceIdValue = InfoLabel (1, 3, NeoBeatConfigPageStyle.NeoBeatSubLabelFontSize);
			deviceIdValue.SetBinding (Label.TextProperty, "Uid");
			infoGrid.Children.Add (deviceIdValue);

			var macValue = InfoLabel (1, 4, NeoBeatConfigPageStyle.NeoBeatSubLabelFontSize);
			macValue.SetBinding (Label.TextProperty, "MacAddress");
			macValue.SetBinding (VisualElement.IsVisibleProperty, "IsAndroid");
			infoGrid.Children.Add (macValue);

			// Wraps the info grid so it sits in the header's Star column, to the right of the
			// icon, and takes the remaining width.
			var infoContainer = new StackLayout {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.StartAndExpand,
				Orientation = StackOrientation.Vertical,
				Spacing = 0d
			};
			Grid.SetRow (infoContainer, 0);
			Grid.SetColumn (infoContainer, 1);
			infoContainer.Children.Add (infoGrid);

			// Firmware update button
			dfuUpgradeButtonNeoIcon = new Label {
				VerticalOptions = LayoutOptions.Center,
				TextColor = Color.White,
				FontSize = NeoBeatConfigPageStyle.NeoBeatFirmwareButtonNeoBeatIconSize
			};
			// The three button labels are created without text and differ only in font size; all
			// are drawn white on the frame's fixed hex background.
			dfuUpgradeButtonLeftArrowIcon = new Label {
				VerticalOptions = LayoutOptions.Center,
				TextColor = Color.White,
				FontSize = NeoBeatConfigPageStyle.NeoBeatFirmwareButtonArrowIconSize
			};
			dfuUpgradeButtonText = new Label {
				VerticalOptions = LayoutOptions.Center,
				TextColor = Color.White,
				FontSize = NeoBeatConfigPageStyle.NeoBeatFirmwareButtonTextSize
			};

			// A Frame stands in for the update button; no tap handler is attached to it in this
			// method.
			dfuUpgradeButton = new Frame {
				BackgroundColor = Color.FromHex ("#175EAB"),
				HasShadow = false,
				Margin = new Thickness (0d, 10d, 0d, 0d),
				Content = new StackLayout {
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.Center,
					Orientation = StackOrientation.Horizontal,
					Spacing = NeoBeatConfigPageStyle.NeoBeatFirmwareButtonSpacing,
					Children = {
						dfuUpgradeButtonNeoIcon,
						dfuUpgradeButtonLeftArrowIcon,
						dfuUpgradeButtonText
					}
				}
			};
			// Shown only while the binding context's NeedsFirmwareUpdate is true; it fills the
			// header's second row across both columns, under the icon and the info block.
			dfuUpgradeButton.SetBinding (VisualElement.IsVisibleProperty, "NeedsFirmwareUpdate");
			Grid.SetRow (dfuUpgradeButton, 1);
			Grid.SetColumn (dfuUpgradeButton, 0);
			Grid.SetColumnSpan (dfuUpgradeButton, 2);

			// Header grid: the Auto column sizes to the icon and the Star column gives the info
			// block the rest of the width; row 1 holds only the update button.
			TopSectionGrid = new Grid {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.StartAndExpand,
				RowSpacing = 0d,
				ColumnSpacing = 0d,
				ColumnDefinitions = {
					new ColumnDefinition { Width = GridLength.Auto },
					new ColumnDefinition { Width = GridLength.Star }
				},
				RowDefinitions = {
					new RowDefinition { Height = GridLength.Auto },
					new RowDefinition { Height = GridLength.Auto }
				}
			};
			TopSectionGrid.Children.Add (NeoBeatIcon);
			TopSectionGrid.Children.Add (infoContainer);
			TopSectionGrid.Children.Add (dfuUpgradeButton);

			var topSection = new StackLayout {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.StartAndExpand,
				BackgroundColor = NeoBeatConfigPageStyle.WhiteColor,
				Padding = NeoBeatConfigPageStyle.NeoBeatConfigTitleContainerPadding,
				Children = { TopSectionGrid }
			};

			// Configuration section
			ConfigurationContainer = new StackLayout {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.StartAndExpand,
				Spacing = 0d
			};

			// ConfigurationContainer is left empty here, so the section shows just its title and
			// rule until children are added through that field.
			var configurationSection = new StackLayout {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.StartAndExpand,
				BackgroundColor = NeoBeatConfigPageStyle.WhiteColor,
				Spacing = 0d,
				Children = {
					SectionTitle (Localization.NeoBeatConfigTitle),
					Separator (),
					ConfigurationContainer
				}
			};

			// Lifetime data section
			LifeTimeDataSection = new StackLayout {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.StartAndExpand,
				Orientation = StackOrientation.Vertical,
				Spacing = 0d
			};

			// Starts hidden below the always-visible LifeTimeDataSection; DropDownRow comes after
			// both, so it stays at the bottom whether or not this part is shown.
			LifeTimeDataExpandSection = new StackLayout {
				IsVisible = false,
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.StartAndExpand,
				Spacing = 0d
			};

			// Created without text; EndAndExpand together with end-aligned text pushes it to the
			// right edge of the drop-down row.
			DropDownIcon = new Label {
				WidthRequest = NeoBeatConfigPageStyle.DropDownIconWidth,
				TextColor = NeoBeatConfigPageStyle.NeoBeatBlue,
				BackgroundColor = Color.Transparent,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.End,
				HorizontalOptions = LayoutOptions.EndAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand
			};

			DropDownRow = new TouchableStackLayout {
				VerticalOptions = LayoutOptions.StartAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Orientation = StackOrientation.Vertical
			};
			DropDownRow.Children.Add (new StackLayout {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.StartAndExpand,
				Orientation = StackOrientation.Horizontal,
				HeightRequest = NeoBeatConfigPageStyle.NeoBeatConfigContainerHeight,
				Padding = NeoBeatConfigPageStyle.NeoBeatConfigContainerPadding,
				Children = { DropDownIcon }
			});

			LifetimeDataContainer = new StackLayout {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.StartAndExpand,
				Orientation = StackOrientation.Vertical,
				Spacing = 0d,
				BackgroundColor = NeoBeatConfigPageStyle.WhiteColor,
				Children = {
					SectionTitle (Localization.LifetimeData),
					Separator (),
					LifeTimeDataSection,
					LifeTimeDataExpandSection,
					DropDownRow
				}
			};

			// Advanced section
			AdvancedConfigContainer = new StackLayout {
				VerticalOptions = LayoutOptions.StartAndExpand,
				Orientation = StackOrientation.Vertical,
				Spacing = 0d
			};

			var factoryTestModeLabel = new Label {
				Text = Localization.FactoryTestModePrompt,
				TextColor = NeoBeatConfigPageStyle.LightGrayText,
				BackgroundColor = Color.Transparent,
				VerticalOptions = LayoutOptions.FillAndExpand,
				VerticalTextAlignment = TextAlignment.Center
			};

			// Icon glyph drawn with the FontAwesomeSolid family and pushed to the right edge like
			// DropDownIcon; both labels fill the row's height so their text centers vertically.
			var factoryTestModeArrow = new Label {
				WidthRequest = NeoBeatConfigPageStyle.ArrowIconWidth,
				Text = "\uF054",
				TextColor = NeoBeatConfigPageStyle.NeoBeatBlue,
				BackgroundColor = Color.Transparent,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.End,
				HorizontalOptions = LayoutOptions.EndAndExpand,
				FontFamily = "FontAwesomeSolid",
				VerticalOptions = LayoutOptions.FillAndExpand
			};

			FactoryTestModeButton = new TouchableStackLayout {
				ClassId = ViewComponentClassId.FactoryTestModeButtonId,
				Spacing = 0d,
				IsVisible = false,
				VerticalOptions = LayoutOptions.StartAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Orientation = StackOrientation.Vertical
			};
			// The tappable row is a fixed-height horizontal strip with a separator beneath it;
			// both sit inside the touchable container, so the rule hides along with the button.
			FactoryTestModeButton.Children.Add (new StackLayout {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.StartAndExpand,
				Orientation = StackOrientation.Horizontal,
				HeightRequest = NeoBeatConfigPageStyle.NeoBeatConfigContainerHeight,
				Padding = NeoBeatConfigPageStyle.NeoBeatConfigContainerPadding,
				Spacing = 0d,
				Children = {
					factoryTestModeLabel,
					factoryTestModeArrow
				}
			});
			FactoryTestModeButton.Children.Add (Separator ());

			AdvancedConfigSection = new Frame {
				IsVisible = false,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.StartAndExpand,
				HasShadow = false,
				CornerRadius = 0f,
				Padding = NeoBeatConfigPageStyle.NeoBeatAdvancedSectionContainerPadding,
				BackgroundColor = NeoBeatConfigPageStyle.Redish,
				Content = new StackLayout {
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.StartAndExpand,
					Orientation = StackOrientation.Vertical,
					Margin = new Thickness (0d),
					BackgroundColor = NeoBeatConfigPageStyle.WhiteColor,
					Spacing = 0d,
					Children = {
						SectionTitle (Localization.Advanced),
						Separator (),
						AdvancedConfigContainer,
						FactoryTestModeButton
					}
				}
			};

			// Service section
			ServiceConfigContainerTopSection = new StackLayout {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.StartAndExpand,
				Orientation = StackOrientation.Vertical,
				Spacing = 0d
			};

			// Unlike the top part, this bottom part keeps the default Spacing between its
			// children.
			ServiceConfigContainerBottomSection = new StackLayout {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.StartAndExpand,
				Orientation = StackOrientation.Vertical
			};

			ServiceConfigContainer = new StackLayout {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.StartAndExpand,
				BackgroundColor = NeoBeatConfigPageStyle.WhiteColor,
				Spacing = 0d,
				Children = {
					SectionTitle (Localization.Service),
					Separator (),
					ServiceConfigContainerTopSection,
					ServiceConfigContainerBottomSection
				}
			};

			// Fixed top-to-bottom order of the page: header, configuration, lifetime data,
			// advanced and service, separated by NeoBeatConfigContainerSpacing; a StackLayout
			// skips invisible children, so the hidden advanced frame takes no room.
			var sections = new StackLayout {
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Spacing = NeoBeatConfigPageStyle.NeoBeatConfigContainerSpacing,
				Children = {
					topSection,
					configurationSection,
					LifetimeDataContainer,
					AdvancedConfigSection,
					ServiceConfigContainer
				}
			};

			// Only the sections scroll; the save button and the overlays are children of the root
			// layout outside the scroll view, so they stay in place.
			var scrollView = new ScrollView {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Content = sections
			};
			// The scroll view goes in the second of mainGrid's four Auto rows and is the grid's
			// only child.
			Grid.SetColumn (scrollView, 0);
			Grid.SetRow (scrollView, 1);

			var mainGrid = new Grid {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				RowSpacing = NeoBeatConfigPageStyle.NeoBeatConfigGridRowSpacing,
				RowDefinitions = {
					new RowDefinition { Height = GridLength.Auto },
					new RowDefinition { Height = GridLength.Auto },
					new RowDefinition { Height = GridLength.Auto },
					new RowDefinition { Height = GridLength.Auto }
				},
				ColumnDefinitions = {
					new ColumnDefinition { Width = GridLength.Star }
				}
			};
			// The margin comes from the bound GridBottomMargin, a Thickness, so the binding source
			// decides how much space the grid leaves; the save button is a separate root child
			// laid over the same area.
			mainGrid.SetBinding (View.MarginProperty, "GridBottomMargin");
			// Proportional bounds (0, 0, 1, 1) with every flag set make the grid fill the whole
			// root layout; the three overlays below use the same values.
			AbsoluteLayout.SetLayoutBounds (mainGrid, new Rectangle (0d, 0d, 1d, 1d));
			AbsoluteLayout.SetLayoutFlags (mainGrid, AbsoluteLayoutFlags.All);
			mainGrid.Children.Add (scrollView);

			// Save button
			var saveButton = new Button {
				Text = Localization.SaveConfig,
				BackgroundColor = NeoBeatConfigPageStyle.NeoBeatBlue,
				CornerRadius = 0,
				TextColor = NeoBeatConfigPageStyle.WhiteColor,
				HeightRequest = NeoBeatConfigPageStyle.SaveButtonHeight,
				VerticalOptions = LayoutOptions.EndAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			// Visibility follows SaveButtonVisible, and a click runs SaveConfiguration.
			saveButton.SetBinding (VisualElement.IsVisibleProperty, "SaveButtonVisible");
			saveButton.Clicked += SaveConfiguration;
			AbsoluteLayout.SetLayoutBounds (saveButton, new Rectangle (0d, 1d, 1d, 1d));
			AbsoluteLayout.SetLayoutFlags (saveButton, AbsoluteLayoutFlags.All);

			// Password popup for the advanced section
			AdvancedInputEntry = new Entry {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.StartAndExpand
			};

			// The error text starts hidden and sits in red between the entry and the buttons;
			// nothing in this method shows it.
			AdvancedPopupErrorMessage = new Label {
				IsVisible = false,
				Text = Localization.WrongPassword,
				TextColor = NeoBeatConfigPageStyle.Redish,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.StartAndExpand
			};

			// Cancel and OK share width and colors and sit side by side under the error text;
			// their clicks go to AdvancedCancelledClicked and AdvancedOkClicked.
			var cancelButton = new Button {
				Text = Localization.Cancel,
				WidthRequest = NeoBeatConfigPageStyle.PasswordButtonWidth,
				TextColor = NeoBeatConfigPageStyle.NeoBeatBlue,
				BackgroundColor = NeoBeatConfigPageStyle.WhiteColor
			};
			cancelButton.Clicked += AdvancedCancelledClicked;

			var okButton = new Button {
				Text = Localization.Ok,
				WidthRequest = NeoBeatConfigPageStyle.PasswordButtonWidth,
				TextColor = NeoBeatConfigPageStyle.NeoBeatBlue,
				BackgroundColor = NeoBeatConfigPageStyle.WhiteColor
			};
			okButton.Clicked += AdvancedOkClicked;

			// Full-size overlay in the loading background color; its centered white box holds the
			// prompt text, the entry, the error text and the buttons.
			AdvancedLoginPopup = new ContentView {
				BackgroundColor = NeoBeatConfigPageStyle.LoadingOverlayBackgroundColor,
				Padding = new Thickness (0d),
				IsVisible = false,
				Content = new StackLayout {
					VerticalOptions = LayoutOptions.Center,
					HorizontalOptions = LayoutOptions.Center,
					Orientation = StackOrientation.Vertical,
					BackgroundColor = NeoBeatConfigPageStyle.WhiteColor,
					Padding = NeoBeatConfigPageStyle.PasswordInputBoxContainerPadding,
					Children = {
						new Label {
							HorizontalOptions = LayoutOptions.FillAndExpand,
							VerticalOptions = LayoutOptions.StartAndExpand,
							HorizontalTextAlignment = TextAlignment.Center,
							Text = Localization.EnterPassword
						},
						AdvancedInputEntry,
						AdvancedPopupErrorMessage,
						new StackLayout {
							HorizontalOptions = LayoutOptions.FillAndExpand,
							VerticalOptions = LayoutOptions.StartAndExpand,
							Orientation = StackOrientation.Horizontal,
							Children = {
								cancelButton,
								okButton
							}
						}
					}
				}
			};
			AbsoluteLayout.SetLayoutBounds (AdvancedLoginPopup, new Rectangle (0d, 0d, 1d, 1d));
			AbsoluteLayout.SetLayoutFlags (AdvancedLoginPopup, AbsoluteLayoutFlags.All);

			// Firmware upgrade overlay
			firmwareUpgrader = new FirmwareUpgraderView ();
			// The firmware upgrader also fills the root layout; nothing here changes its
			// visibility, so it keeps whatever state FirmwareUpgraderView gives itself.
			AbsoluteLayout.SetLayoutBounds (firmwareUpgrader, new Rectangle (0d, 0d, 1d, 1d));
			AbsoluteLayout.SetLayoutFlags (firmwareUpgrader, AbsoluteLayoutFlags.All);

			// Waiting overlay
			IndicatorText = new Label {
				TextColor = NeoBeatConfigPageStyle.WhiteColor,
				Text = Localization.Waiting,
				FontSize = NeoBeatConfigPageStyle.FactoryTestModeWaitingLabelFontSize,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				Margin = NeoBeatConfigPageStyle.FactoryTestModeWaitingLabelMargin
			};

			// Inside this class the name ActivityIndicator resolves to this field, so the spinner
			// below has to spell out Xamarin.Forms.ActivityIndicator. The overlay starts hidden
			// and the spinner is always running, so IsVisible alone decides whether the wait state
			// shows.
			ActivityIndicator = new ContentView {
				BackgroundColor = NeoBeatConfigPageStyle.LoadingOverlayBackgroundColor,
				Padding = new Thickness (0d),
				IsVisible = false,
				Content = new StackLayout {
					VerticalOptions = LayoutOptions.CenterAndExpand,
					HorizontalOptions = LayoutOptions.CenterAndExpand,
					Orientation = StackOrientation.Vertical,
					Children = {
						new Xamarin.Forms.ActivityIndicator {
							// Through OnPlatform the spinner is scaled three times on iOS and left
							// at its normal size on Android.
							Color = NeoBeatConfigPageStyle.NeoBeatBlue,
							IsRunning = true,
							HorizontalOptions = LayoutOptions.CenterAndExpand,
							VerticalOptions = LayoutOptions.CenterAndExpand,
							Scale = new OnPlatform<double> { iOS = 3d, Android = 1d }
						},
						IndicatorText
					}
				}
			};
			AbsoluteLayout.SetLayoutBounds (ActivityIndicator, new Rectangle (0d, 0d, 1d, 1d));
			AbsoluteLayout.SetLayoutFlags (ActivityIndicator, AbsoluteLayoutFlags.All);

			// Root children are added in drawing order, with later ones on top: main grid, save
			// button, password prompt, firmware upgrader, then the waiting overlay uppermost.
			var rootLayout = new AbsoluteLayout {
				Padding = new Thickness (0d),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand
			};
			rootLayout.Children.Add (mainGrid);
			rootLayout.Children.Add (saveButton);
			rootLayout.Children.Add (AdvancedLoginPopup);
			rootLayout.Children.Add (firmwareUpgrader);
			rootLayout.Children.Add (ActivityIndicator);

			// The page shows this tree only once Content is set, after every view is built and
			// every handler is attached.
			Content = rootLayout;
		}
	}
}
