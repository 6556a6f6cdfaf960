/*
 * Shows locally stored episodes in a list with a sortable column header, a select-all toggle, and
 * delete and share actions. The constructor creates the view model, subscribes to its three status
 * events, builds the info rows and the list, and marks date as the initial sort column. Episodes
 * load only on the first OnAppearing. Header taps map a column's ClassId to a SortPriority, show
 * only that column's sort icon and ask the view model to sort. Tapping a row opens a details page
 * whose change and delete events replace or remove the matching entry in the view model's
 * EpisodesList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using NeoBeat.Episodes.EpisodeDetails;
using NeoBeat.Episodes.Style;
using NeoBeat.Episodes.ViewModel;
using NeoBeat.Models.Db;
using Zalrevel.BLE;
using NeoBeat.ViewComponents;
using NeoBeat.Util;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Util;
using NeoBeat.AppResources;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace NeoBeat.Episodes
{
	/// <summary>
	/// This screen is used for episodes that are stored locally.
	/// They may be uploaded yet or not.
	/// </summary>
	public partial class LocalEpisodesPage : ContentPage, ILoadingVisibilityCallback
	{

		/// <summary>
		/// Icon glyphs and font families are resolved once per type and assigned to the delete and
		/// share icons in the constructor.
		/// </summary>
		private static readonly string DeleteSymbol = Zalrevel.NeoBeat.Forms.Icon.DeleteTrash.Symbol.ToString();
		private static readonly string DeleteSymbolFontFamily = Zalrevel.NeoBeat.Forms.Icon.DeleteTrash.FontName;

		private static readonly string ShareSymbol = Zalrevel.NeoBeat.Forms.Icon.Share.Symbol.ToString();
		private static readonly string ShareSymbolFontFamily = Zalrevel.NeoBeat.Forms.Icon.Share.FontName;

		/// <summary>
		/// Holds the list data, sort state and status events, and is also the page's
		/// BindingContext, so the info rows' text bindings resolve against it.
		/// </summary>
		private LocalEpisodesViewModel _viewModel;

		/// <summary>
		/// Each string is stored as the ClassId of a header container and matched back in
		/// GetSortPriority, so each must be unique or two columns would map to the same sort.
		/// </summary>
		private const string DateTimeColumnId = "DateTimeColumnId";
		private const string OnPatientTimeColumnId = "OnPatientTimeColumnId";
		private const string NeoBeatIdColumnId = "NeoBeatIdColumnId";
		private const string NeoBeatEpisodeId = "NeoBeatEpisodeId";
		private const string IsClinicalSessionId = "IsClinicalSessionId";

		/// <summary>
		/// These rows are created once in CreateInfoRows and reused, and AddOrRemoveRow adds and
		/// removes these same instances, which is why a Contains check is enough to prevent
		/// duplicates.
		/// </summary>
		private InfoRow _noInternetRow;
		private InfoRow _episodesNotUploadedRow;
		private InfoRow _episodeUploadFailedRow;

		/// <summary>
		/// One sort-direction icon per sortable column, assigned in CreateHeader, so
		/// ResetSortLabels and SetInitialSortState need CreateHeader to have run first.
		/// </summary>
		private Xamarin.Forms.Label _sortByDateTimeLabel;
		private Xamarin.Forms.Label _sortByOnPatientTimeLabel;
		private Xamarin.Forms.Label _sortByNeoBeatIdLabel;
		private Xamarin.Forms.Label _sortByEpisodeIdLabel;
		private Xamarin.Forms.Label _sortByClinicalSessionIdLabel;

		public LocalEpisodesPage()
		{
			InitializeComponent();

			NavigationPage.SetHasNavigationBar(this, false);
			BackgroundColor = StyleGuide.ContentBackground;
			// The bottom menu goes into column 0, row 2 of the page's grid.
			ContentGrid.Children.Add(new BottomMenu(BottomMenu.MenuItem.Episodes), 0, 2);

			DeleteEpisodesIcon.Text = DeleteSymbol;
			DeleteEpisodesIcon.FontFamily = DeleteSymbolFontFamily;

			ShareEpisodeIcon.Text = ShareSymbol;
			ShareEpisodeIcon.FontFamily = ShareSymbolFontFamily;

			_viewModel = new LocalEpisodesViewModel();
			// These handlers pass the info row fields to AddOrRemoveRow, so CreateInfoRows must
			// run before the view model raises any of these events.
			_viewModel.MissingInternetConnection += _viewModel_MissingInternetConnection;
			_viewModel.HasUnreadEpisodes += _viewModel_HasUnreadEpisodes;
			_viewModel.UploadDidFail += _viewModel_UploadDidFail;

			CreateInfoRows();

			BindingContext = _viewModel;

			// ItemsSource is the view model's EpisodesList itself, so the list shows whatever that
			// collection holds. Building Header calls CreateHeader, which also registers the sort
			// columns and assigns the sort label fields.
			var listView = new ListView
			{
				Header = CreateHeader(),
				SeparatorColor = StyleGuideBase.Gray,
				ItemTemplate = new DataTemplate(CreateViewTemplate),
				ItemsSource = _viewModel.EpisodesList,
				RowHeight = (int)LocalEpisodeViewCell.RowHeight,
				Margin = new Thickness(left: 8, top: 0, right: 8, bottom: 0),
			};
			listView.ItemTapped += ListView_ItemTapped;
			MainContent.Children.Add(listView);
			
			// Must follow the ListView creation, because it uses the sort labels that CreateHeader
			// assigns.
			SetInitialSortState();
		}

		/// <summary>
		/// Makes OnAppearing load episodes once per page instance, not each time the page
		/// reappears, such as after popping back from the details page.
		/// </summary>
		bool _hasInitializedLocalEpisodes = false;

		protected override void OnAppearing()
		{
			base.OnAppearing();
			if (!_hasInitializedLocalEpisodes)
			{
				_hasInitializedLocalEpisodes = true;
				_viewModel.GetLocalEpisodes();
			}
		}

		/// <summary>
		/// The three status handlers each map an event to one row and a fixed FlexLayout order: no
		/// internet 0, not uploaded 1, upload failed 2. The rows therefore keep that order whenever
		/// they are shown.
		/// </summary>
		private void _viewModel_MissingInternetConnection(object sender, bool shouldShow)
		{
			AddOrRemoveRow(shouldShow, _noInternetRow, 0);
		}

		private void _viewModel_HasUnreadEpisodes(object sender, bool shouldShow)
		{
			AddOrRemoveRow(shouldShow, _episodesNotUploadedRow, 1);
		}

		private void _viewModel_UploadDidFail(object sender, bool shouldShow)
		{
			AddOrRemoveRow(shouldShow, _episodeUploadFailedRow, 2);
		}

		/// <summary>
		/// Posts the change to the main thread. Showing a row that is already present or hiding one
		/// that is absent does nothing, so repeated events with the same flag leave the container
		/// unchanged.
		/// </summary>
		private void AddOrRemoveRow(bool shouldShow, InfoRow infoRow, int position)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				if (shouldShow)
				{
					if (!InfoRowContainer.Children.Contains(infoRow))
					{
						// The order is set before Add, so the row lands in its fixed slot on its
						// first layout.
						FlexLayout.SetOrder(infoRow, position);
						InfoRowContainer.Children.Add(infoRow);
					}
				}
				else
				{
					if (InfoRowContainer.Children.Contains(infoRow))
					{
						InfoRowContainer.Children.Remove(infoRow);
					}
				}
			});
		}

		private void CreateInfoRows()
		{
			// No Internet Row
			_noInternetRow = new InfoRow(Zalrevel.NeoBeat.Forms.Icon.Wifi, Localization.NoInternetMessage);

			// Episodes not uploaded Row
			_episodesNotUploadedRow = new InfoRow(Zalrevel.NeoBeat.Forms.Icon.Cloud);
			// The text is bound rather than fixed, so the view model's EpisodeStatusText drives
			// the message. The no-internet row uses a fixed localized string.
			_episodesNotUploadedRow.TextLabel.SetBinding(Xamarin.Forms.Label.TextProperty, nameof(_viewModel.EpisodeStatusText));

			// Episode upload failed Row
			_episodeUploadFailedRow = new InfoRow(Zalrevel.NeoBeat.Forms.Icon.ExlamationTriangle);
			_episodeUploadFailedRow.TextLabel.SetBinding(Xamarin.Forms.Label.TextProperty, nameof(_viewModel.EpisodeUploadFailedStatusText));
		}

		async void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
		{
			((ListView)sender).SelectedItem = null;
			if (!(e.Item is EpisodesViewModel viewModel))
			{
				return;
			}

			// A fresh details page is created and subscribed on every tap. Its change and delete
			// handlers look up the list entry by Id.
			var selectedEpisodeDetailsPage = new EpisodeDetailsPage(viewModel.Episode, null, true);
			selectedEpisodeDetailsPage.EpisodeChanged += EpisodeDetailsPage_EpisodeChanged;
			selectedEpisodeDetailsPage.DeleteEpisode += EpisodeDetailsPage_DeleteEpisode;
			await Navigation.PushAsync(selectedEpisodeDetailsPage);
		}

		private async void EpisodeDetailsPage_DeleteEpisode(object sender, DbEpisode dbEpisode)
		{
			// On No, nothing is deleted and the details page stays open.
			var deleteOneEpisode = await Application.Current.MainPage?.DisplayAlert(Localization.DeleteEpisodeSinglePrompt, null, Localization.Yes, Localization.No);
			if (!deleteOneEpisode)
			{
				return;
			}

			// First throws InvalidOperationException when no entry has this Id.
			var episodeViewModel = _viewModel.EpisodesList.First(model => model.Id.Equals(dbEpisode.Id));
			if (episodeViewModel != null)
			{
				// After the view model removes the episode, the details page is popped back to
				// this list.
				_viewModel.DeleteEpisode(episodeViewModel);
				await Navigation.PopAsync();
			}
		}

		private void EpisodeDetailsPage_EpisodeChanged(object sender, DbEpisode dbEpisode)
		{
			var episodeViewModel = _viewModel.EpisodesList.First(model => model.Id.Equals(dbEpisode.Id));
			if (episodeViewModel != null)
			{
				// The entry keeps its position. For example, editing the episode at index 3 puts a
				// new view model at index 3, and the other rows are untouched.
				var index = _viewModel.EpisodesList.IndexOf(episodeViewModel);
				// The changed record replaces the old list entry with a freshly built view model
				// at the same index, so the row shows the edited values.
				_viewModel.EpisodesList[index] = new EpisodesViewModel(dbEpisode)
				{
					Id = dbEpisode.Id,
					EpisodeId = dbEpisode.EpisodeId,
					TimeStamp = dbEpisode.TimeStamp,
					OnPatientTime = dbEpisode.PatientTime,
					NeoBeatSerialNo = dbEpisode.NeoBeatSerialNo,
					NeoBeatAlias = DependencyService.Get<NeoBeatSettings>().GetAlias(dbEpisode.NeoBeatSerialNo),
					IsUploaded = dbEpisode.IsUploaded,
					IsClinicalSession = dbEpisode.EpisodeType == EpisodeType.ClinicalSignOff
				};
			}
			// After the UI refresh, App is asked to start an episode upload.
			_viewModel.UpdateUI();

			App.StartEpisodeUploadIfLoggedIn();
		}

		/// <summary>
		/// Only shows the date column's sort icon, taken from the view model for ByDate. It does
		/// not call Sort.
		/// </summary>
		private void SetInitialSortState()
		{
			ResetSortLabels();

			var icon = _viewModel.GetIconForSortPriority(nameof(SortPriority.ByDate));
			_sortByDateTimeLabel.Text = icon.Symbol.ToString();
			_sortByDateTimeLabel.FontFamily = icon.FontName;
			_sortByDateTimeLabel.IsVisible = true;
		}

		private object CreateHeader()
		{
			// The header is two thirds of a row high. For example, a RowHeight of 60 gives 39.6.
			var header = new StackLayout
			{
				HeightRequest = LocalEpisodeViewCell.RowHeight * .66d,
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Orientation = StackOrientation.Vertical
			};

			var grid = new Grid { VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand };
			// The six star widths sum to 1.0 (.13 + .174 + .174 + .194 + .174 + .154). Column 0
			// holds the select-all label and columns 1 to 5 hold the sortable headers.
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.13, GridUnitType.Star) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.174, GridUnitType.Star) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.174, GridUnitType.Star) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.194, GridUnitType.Star) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.174, GridUnitType.Star) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(.154, GridUnitType.Star) });

			var checkboxLabel = GetLabel(Localization.All);
			checkboxLabel.TextColor = StyleGuideBase.NeoBeatBlue;
			checkboxLabel.VerticalOptions = LayoutOptions.FillAndExpand;
			checkboxLabel.HorizontalOptions = LayoutOptions.FillAndExpand;
			checkboxLabel.VerticalTextAlignment = TextAlignment.Center;
			checkboxLabel.HorizontalTextAlignment = TextAlignment.Center;

			var checkboxContainer = new TouchableStackLayout
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Orientation = StackOrientation.Horizontal,
				Children = { checkboxLabel }
			};
			// If any entry is unselected, every entry becomes selected, and only when all are
			// selected does a tap clear them all. For example, with 3 of 5 selected all 5 become
			// selected, and with 5 of 5 all are cleared. An empty list takes the first branch and
			// changes nothing. The view model is then told the selection changed.
			checkboxContainer.OnClick += (sender, e) =>
			{
				var countSelected = _viewModel.EpisodesList.Count(model => model.IsInEditMode);
				if (countSelected == 0 || countSelected < _viewModel.EpisodesList.Count)
				{
					_viewModel.EpisodesList.ForEach(model => { model.IsInEditMode = true; });
				}
				else
				{
					_viewModel.EpisodesList.ForEach(model => { model.IsInEditMode = false; });
				}
				_viewModel.EditModeStateChanged();
			};

			var dateTimeContainer = GetColumnHeaderContainer(DateTimeColumnId);
			_sortByDateTimeLabel = GetSortIcon();
			dateTimeContainer.Children.Add(GetLabel(Localization.EpisodesColumHeaderStart));
			dateTimeContainer.Children.Add(_sortByDateTimeLabel);

			var onPatientContainer = GetColumnHeaderContainer(OnPatientTimeColumnId);
			_sortByOnPatientTimeLabel = GetSortIcon();
			var onPatientTimeLabel = GetLabel(Localization.EpisodesColumHeaderPatientTime);
			onPatientTimeLabel.HorizontalOptions = LayoutOptions.Center;
			onPatientTimeLabel.HorizontalTextAlignment = TextAlignment.Center;
			onPatientContainer.Children.Add(onPatientTimeLabel);
			onPatientContainer.Children.Add(_sortByOnPatientTimeLabel);

			var neoBeatIdContainer = GetColumnHeaderContainer(NeoBeatIdColumnId);
			_sortByNeoBeatIdLabel = GetSortIcon();
			neoBeatIdContainer.Children.Add(GetLabel(Localization.EpisodesNeoBeatId));
			neoBeatIdContainer.Children.Add(_sortByNeoBeatIdLabel);

			var neoBeatEpisodeIdContainer = GetColumnHeaderContainer(NeoBeatEpisodeId);
			_sortByEpisodeIdLabel = GetSortIcon();
			neoBeatEpisodeIdContainer.Children.Add(GetLabel(Localization.CaseId));
			neoBeatEpisodeIdContainer.Children.Add(_sortByEpisodeIdLabel);

			var clinicalContainer = GetColumnHeaderContainer(IsClinicalSessionId);
			// Unlike the other columns, which start at the left, the clinical column centers and
			// expands.
			clinicalContainer.HorizontalOptions = LayoutOptions.CenterAndExpand;

			_sortByClinicalSessionIdLabel = GetSortIcon();
			clinicalContainer.Children.Add(GetLabel(Localization.IsClinical));
			clinicalContainer.Children.Add(_sortByClinicalSessionIdLabel);
			
			grid.Children.Add(checkboxContainer, 0, 0);
			grid.Children.Add(dateTimeContainer, 1, 0);
			grid.Children.Add(onPatientContainer, 2, 0);
			grid.Children.Add(neoBeatIdContainer, 3, 0);
			grid.Children.Add(neoBeatEpisodeIdContainer, 4, 0);
			grid.Children.Add(clinicalContainer, 5, 0);

			// Each column is registered under its SortPriority member name. SortClicked later
			// looks up icons with SortPriority.ToString(), which yields the same names as nameof
			// here.
			_viewModel.AddSortColumns(nameof(SortPriority.ByDate), true);
			_viewModel.AddSortColumns(nameof(SortPriority.OnPatientTime), true);
			_viewModel.AddSortColumns(nameof(SortPriority.ByNeoBeatId), true);
			_viewModel.AddSortColumns(nameof(SortPriority.ByEpisodeId), true);
			_viewModel.AddSortColumns(nameof(SortPriority.ByClinicalSession), true);

			header.Children.Add(grid);
			var line = new BoxView
			{
				HeightRequest = .5,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = StyleGuideBase.Gray
			};
			header.Children.Add(line);
			return header;
		}

		/// <summary>
		/// Hides every sort icon first, so afterwards only the tapped column's icon is visible. An
		/// unknown ClassId leaves all icons hidden and skips sorting.
		/// </summary>
		private void SortClicked(object sender, EventArgs e)
		{
			if (sender is StackLayout stackLayout)
			{
				ResetSortLabels();
				var sortPriority = GetSortPriority(stackLayout.ClassId);
				if (sortPriority != null)
				{
					var icon = _viewModel.GetIconForSortPriority(sortPriority.ToString());
					var sortLabel = GetSortLabel(sortPriority.Value);
					sortLabel.Text = icon.Symbol.ToString();
					sortLabel.FontFamily = icon.FontName;
					sortLabel.IsVisible = true;
					_viewModel.Sort(sortPriority.Value);
				}
			}
		}

		/// <summary>
		/// ByDate and any unlisted value both fall through to the date label.
		/// </summary>
		private Label GetSortLabel(SortPriority sortPriority)
		{
			switch (sortPriority)
			{
				case SortPriority.OnPatientTime:
					return _sortByOnPatientTimeLabel;
				case SortPriority.ByNeoBeatId:
					return _sortByNeoBeatIdLabel;
				case SortPriority.ByEpisodeId:
					return _sortByEpisodeIdLabel;
				case SortPriority.ByClinicalSession:
					return _sortByClinicalSessionIdLabel;
			}
			return _sortByDateTimeLabel;
		}

		/// <summary>
		/// Returns null for any ClassId other than the five column constants.
		/// </summary>
		private SortPriority? GetSortPriority(string stackLayoutClassId)
		{
			switch (stackLayoutClassId)
			{
				case DateTimeColumnId:
					return SortPriority.ByDate;
				case OnPatientTimeColumnId:
					return SortPriority.OnPatientTime;
				case NeoBeatIdColumnId:
					return SortPriority.ByNeoBeatId;
				case NeoBeatEpisodeId:
					return SortPriority.ByEpisodeId;
				case IsClinicalSessionId:
					return SortPriority.ByClinicalSession;
			}
			return null;
		}

		private void ResetSortLabels()
		{
			_sortByDateTimeLabel.IsVisible = false;
			_sortByOnPatientTimeLabel.IsVisible = false;
			_sortByNeoBeatIdLabel.IsVisible = false;
			_sortByEpisodeIdLabel.IsVisible = false;
			_sortByClinicalSessionIdLabel.IsVisible = false;
		}

		/// <summary>
		/// Starts from the SortVerticalDownBold glyph, then takes the header text's color and size
		/// so it matches the column titles.
		/// </summary>
		private Label GetSortIcon()
		{
			var label = GetFontIcon(Zalrevel.NeoBeat.Forms.Icon.SortVerticalDownBold, App.IsPhone);
			label.TextColor = StyleGuideBase.LightGrayText;
			label.FontSize = EpisodesPageStyles.RowFontSize;
			return label;
		}

		/// <summary>
		/// The ClassId identifies the column to SortClicked, and every header container shares that
		/// one click handler.
		/// </summary>
		private StackLayout GetColumnHeaderContainer(string classId)
		{
			var stackLayout = new TouchableStackLayout
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.Start,
				Orientation = StackOrientation.Horizontal,
				ClassId = classId
			};
			stackLayout.OnClick += SortClicked;
			return stackLayout;
		}

		private Label GetLabel(string labelText)
		{
			var label = new Label
			{
				Text = labelText,
				VerticalOptions = LayoutOptions.FillAndExpand,
				VerticalTextAlignment = TextAlignment.Center,
				FontAttributes = FontAttributes.Bold,
				TextColor = StyleGuideBase.LightGrayText,
				FontSize = EpisodesPageStyles.RowFontSize
			};
			return label;
		}

		public Label GetFontIcon(Icon icon, bool isPhone)
		{
			// The size is the platform's default label size scaled by App.SizeMultiplier.
			var iconLabel = new Label
			{
				FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label)) * App.SizeMultiplier,
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.Center,
				FontFamily = icon.FontName,
				VerticalTextAlignment = TextAlignment.Center,
				Text = icon.Symbol.ToString(),
				TextColor = StyleGuideBase.DarkGreyText
			};
			return iconLabel;
		}

		/// <summary>
		/// Runs once per created cell. The bindings name EpisodesViewModel properties, so each row
		/// follows its own item, and the cell's edit-mode event is forwarded to the view model.
		/// </summary>
		private object CreateViewTemplate()
		{
			var cell = new LocalEpisodeViewCell();
			cell.ContentGrid.SetBinding(Xamarin.Forms.Grid.BackgroundColorProperty, nameof(EpisodesViewModel.ContentGridBackgroundColor));
			cell.DateLabel.SetBinding(Xamarin.Forms.Label.TextProperty, nameof(EpisodesViewModel.Date));
			cell.TimeLabel.SetBinding(Xamarin.Forms.Label.TextProperty, nameof(EpisodesViewModel.Time));
			cell.OnPatientTimeLabel.SetBinding(Xamarin.Forms.Label.TextProperty, nameof(EpisodesViewModel.OnPatientTimeDisplayable));
			cell.SerialNumberLabel.SetBinding(Xamarin.Forms.Label.TextProperty, nameof(EpisodesViewModel.NeoBeatSerialNo));
			cell.NeoBeatNameLabel.SetBinding(Xamarin.Forms.Label.TextProperty, nameof(EpisodesViewModel.NeoBeatAlias));
			cell.NeoBeatNameLabel.SetBinding(Xamarin.Forms.Label.IsVisibleProperty, nameof(EpisodesViewModel.HaveNeoBeatAlias));
			cell.EpisodeIdLabel.SetBinding(Xamarin.Forms.Label.TextProperty, nameof(EpisodesViewModel.EpisodeId));
			cell.UploadStatus.NotUploadedView.SetBinding(Xamarin.Forms.Image.IsVisibleProperty, nameof(EpisodesViewModel.HasNotUploadedEpisodes));
			cell.UploadStatus.UploadedView.SetBinding(VisualElement.IsVisibleProperty, nameof(EpisodesViewModel.AllUploadedEpisodes));
			cell.CircleCheckbox.SetBinding(Xamarin.Forms.Image.IsVisibleProperty, nameof(EpisodesViewModel.IsInEditMode));
			cell.ClinicalSessionLabel.SetBinding(Xamarin.Forms.Label.IsVisibleProperty, nameof(EpisodesViewModel.IsClinicalSession));
			cell.EditModeStateChanged += EpisodeCell_EditModeStateChanged;
			return cell;
		}

		private void EpisodeCell_EditModeStateChanged(object sender, System.EventArgs args)
		{
			_viewModel.EditModeStateChanged();
		}

		private async void DeleteEpisodesClicked(object sender, EventArgs args)
		{
			// When sent by a view, flashes its background to a lighter gray and back over two 50
			// ms animations before the prompt appears.
			if (sender is View stackLayout)
			{
				// do a color flash
				await stackLayout.ColorTo(
					Color.White,
					StyleGuideBase.LighterGray,
					c => stackLayout.BackgroundColor = c,
					50
				);
				await stackLayout.ColorTo(
					StyleGuideBase.LighterGray,
					Color.White,
					c => stackLayout.BackgroundColor = c,
					50
				);
			}

			var result = await Application.Current.MainPage.DisplayAlert(Localization.DeleteEpisodePrompt, null,
				Localization.Yes, Localization.No);
			// Only Yes deletes, and the view model removes whichever episodes it considers
			// selected.
			if (result)
			{
				_viewModel.DeleteSelectedEpisodes();
			}
		}

		private async void ShareEpisodesClicked(object sender, EventArgs args)
		{
			var storagePermission =
				await DependencyService.Get<IPermissionHelper>().CheckStoragePermissionAsync();

			// Returns silently without sharing when storage permission is not granted.
			if(!storagePermission)
			{
				return;
			}

			// The indicator is hidden in finally, so it clears even when building the zip throws.
			// Failures are logged with code ESF01 and not shown to the user.
			ShowHideActivitiyIndicator(true);

			try
			{
				// Shares the episodes whose entries are in edit mode, i.e. checked. The page is
				// passed in as the ILoadingVisibilityCallback it implements.
				var selectedEpisodes = _viewModel.EpisodesList.Where(e => e.IsInEditMode).Select(e => e.Episode).ToList();
				var fileShareHelper = new FileShareHelper(selectedEpisodes, this);
				await fileShareHelper.CreateAndShareZipFile();
			}
			catch (Exception e)
			{
				Zalrevel.BLE.Log.Error("Failed to share episode", e, "ESF01");
			}
			finally
			{
				ShowHideActivitiyIndicator(false);
			}
		}

		/// <summary>
		/// Posts to the main thread, so it can be called from code running off the UI thread.
		/// </summary>
		public void ShowHideActivitiyIndicator(bool show)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				ActivityIndicator.IsVisible = show;
			});
		}
	}
}
