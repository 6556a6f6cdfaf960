// Replacement for Plugin.InputKit's RadioButton and RadioButtonGroupView (Plugin.InputKit.Shared.Controls),
// the members NeoBeat calls, written from the callers and built from Xamarin.Forms views.
using System;
using System.Linq;
using Xamarin.Forms;

namespace Plugin.InputKit.Shared.Controls
{
	/// <summary>A round check mark and a text side by side; a tap checks it.</summary>
	public class RadioButton : StackLayout
	{
		public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(RadioButton), false,
			propertyChanged: (b, o, n) => ((RadioButton)b).OnCheckedChanged((bool)n));
		public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(RadioButton), null,
			propertyChanged: (b, o, n) => ((RadioButton)b)._text.Text = (string)n);
		public static readonly BindableProperty TextFontSizeProperty = BindableProperty.Create(nameof(TextFontSize), typeof(double), typeof(RadioButton), 14d,
			propertyChanged: (b, o, n) => ((RadioButton)b)._text.FontSize = (double)n);
		public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(RadioButton), Color.Black,
			propertyChanged: (b, o, n) => ((RadioButton)b)._text.TextColor = (Color)n);
		public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(RadioButton), Color.Accent,
			propertyChanged: (b, o, n) => ((RadioButton)b)._mark.TextColor = (Color)n);

		readonly Label _mark = new Label { Text = "○", VerticalTextAlignment = TextAlignment.Center };
		readonly Label _text = new Label { VerticalTextAlignment = TextAlignment.Center };

		public RadioButton()
		{
			Orientation = StackOrientation.Horizontal;
			_mark.TextColor = Color;
			_text.FontSize = TextFontSize;
			_text.TextColor = TextColor;
			Children.Add(_mark);
			Children.Add(_text);
			GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => IsChecked = true) });
		}

		public bool IsChecked { get => (bool)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
		public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
		public double TextFontSize { get => (double)GetValue(TextFontSizeProperty); set => SetValue(TextFontSizeProperty, value); }
		public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
		public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }

		void OnCheckedChanged(bool isChecked)
		{
			_mark.Text = isChecked ? "◉" : "○";
			(Parent as RadioButtonGroupView)?.OnButtonChanged(this, isChecked);
		}
	}

	/// <summary>
	/// Holds RadioButtons among its children, at most one of them checked. SelectedItemChanged fires
	/// whenever the checked button changes, by a tap or by IsChecked set in code.
	/// </summary>
	public class RadioButtonGroupView : StackLayout
	{
		RadioButton _selected;
		bool _updating;

		public event EventHandler SelectedItemChanged;

		internal void OnButtonChanged(RadioButton button, bool isChecked)
		{
			if (_updating) return;
			if (isChecked)
			{
				_updating = true;
				try
				{
					foreach (var other in Children.OfType<RadioButton>().Where(b => b != button)) other.IsChecked = false;
				}
				finally { _updating = false; }
				_selected = button;
			}
			else if (button == _selected) _selected = null;
			else return;
			SelectedItemChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
