/*
 * A non-clickable settings row that shows a fixed label and a fixed value text side by side, with
 * a thin divider beneath. It uses the same height, padding and divider as the editable input row,
 * but shows a label where that row has an entry. The value is given once to the constructor, and
 * nothing shown changes it afterwards.
 */
using System;
using Zalrevel.NeoBeat.Forms;
using NeoBeat.VisibleNeoBeat.NeoBeatConfig.ConfigRow;
using Xamarin.Forms;

namespace NeoBeat.VisibleNeoBeat.ConfigRow
{
	public class ReadOnlyRow : CommandRow
	{
		private readonly string _value;
		private readonly string _rowText;

		private StackLayout _contentContainer;
		private Label _textLabel;
		private Label _valueLabel;

		public ReadOnlyRow(string value, string rowText, Version firmwareVersion) : base (firmwareVersion)
		{
			HasOnClickListener = false;
			_value = value;
			_rowText = rowText;

			// Layout is built here, after both texts are stored, because ConfigureLayout reads
			// them.
			ConfigureLayout();
		}

		public override void ConfigureLayout()
		{
			HeightRequest = CommandRowHeight;

			_textLabel = new Label
			{
				Text = _rowText,
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				VerticalTextAlignment = TextAlignment.Center,
				TextColor = Zalrevel.NeoBeat.Forms.StyleGuideBase.LightGrayText
			};

			// Pushed to the row's end opposite the label, in the same light grey text.
			_valueLabel = new Label
			{
				HorizontalOptions = LayoutOptions.EndAndExpand,
				VerticalOptions = LayoutOptions.Center,
				Text = _value,
				TextColor = Zalrevel.NeoBeat.Forms.StyleGuideBase.LightGrayText
			};

			_contentContainer = new StackLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Orientation = StackOrientation.Horizontal,
				Padding = new Thickness(16, 0, 16, 0),
				Spacing = 0,
				Children = { _textLabel, _valueLabel }
			};

			var divider = new BoxView
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				HeightRequest = 1,
				Margin = new Thickness(8, 0, 8, 0),
				BackgroundColor = Zalrevel.NeoBeat.Forms.StyleGuideBase.Gray
			};

			Children.Add(_contentContainer);
			Children.Add(divider);
		}
	}
}
