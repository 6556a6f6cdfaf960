// Stand-in for the android.widget and android.text members that 005 calls: TextView / EditText
// (text, hint, input type, text watchers), Button, FrameLayout, Switch with its checked-change
// listener, and the password transformation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Java.Lang;

namespace Android.Widget
{
	public partial class TextView : View
	{
		readonly List<ITextWatcher> _watchers = new List<ITextWatcher>();
		string _text = "";
		float _textSize = 14;

		public TextView(Context context) : base(context) { Paint.TextSize = 14 * Resources.System.DisplayMetrics.ScaledDensity; }

		public Paint Paint { get; } = new Paint();
		public string Hint { get; set; }
		public InputTypes InputType { get; set; } = InputTypes.ClassText;
		public ITransformationMethod TransformationMethod { get; set; }
		public bool SingleLine { get; private set; }

		/// <summary>The text size in scaled pixels (sp); the paint draws it at sp times the scaled density.</summary>
		public float TextSize
		{
			get => _textSize;
			set
			{
				_textSize = value;
				Paint.TextSize = value * Resources.System.DisplayMetrics.ScaledDensity;
			}
		}

		/// <summary>Setting the text tells the text watchers, as typing does.</summary>
		public string Text
		{
			get => _text;
			set
			{
				var old = _text;
				var text = value ?? "";
				foreach (var w in _watchers.ToList()) w.BeforeTextChanged(new Java.Lang.String(old), 0, old.Length, text.Length);
				_text = text;
				foreach (var w in _watchers.ToList()) w.OnTextChanged(new Java.Lang.String(text), 0, old.Length, text.Length);
				foreach (var w in _watchers.ToList()) w.AfterTextChanged(new SpannableStringBuilder(text));
			}
		}

		public void SetSingleLine() => SingleLine = true;

		public void AddTextChangedListener(ITextWatcher watcher) => _watchers.Add(watcher);
	}

	public partial class EditText : TextView
	{
		public EditText(Context context) : base(context) { }
	}

	public partial class Button : TextView
	{
		public Button(Context context) : base(context) { }
	}

	public partial class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context) : base(context) { }

		public new partial class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
		}
	}

	public partial class CompoundButton : Button
	{
		IOnCheckedChangeListener _listener;
		bool _checked;

		public CompoundButton(Context context) : base(context) { }

		/// <summary>Setting a different state tells the one checked-change listener.</summary>
		public bool Checked
		{
			get => _checked;
			set
			{
				if (_checked == value) return;
				_checked = value;
				_listener?.OnCheckedChanged(this, value);
			}
		}

		public void Toggle() => Checked = !Checked;

		public override bool PerformClick()
		{
			Toggle();
			base.PerformClick();
			// This always reports the click as handled, even with no click listener. Android's
			// CompoundButton returns what View.performClick returned, which is false when no
			// listener was called.
			return true;
		}

		public void SetOnCheckedChangeListener(IOnCheckedChangeListener listener) => _listener = listener;

		/// <summary>As in Xamarin.Android, adding a handler installs the event's own listener in the one listener slot, replacing any other.</summary>
		public event EventHandler<CheckedChangeEventArgs> CheckedChange
		{
			add
			{
				var events = _listener as EventListener ?? new EventListener();
				events.Handlers += value;
				_listener = events;
			}
			remove
			{
				if (_listener is EventListener events) events.Handlers -= value;
			}
		}

		class EventListener : Java.Lang.Object, IOnCheckedChangeListener
		{
			public EventHandler<CheckedChangeEventArgs> Handlers;

			public void OnCheckedChanged(CompoundButton buttonView, bool isChecked) => Handlers?.Invoke(buttonView, new CheckedChangeEventArgs(isChecked));
		}

		public partial interface IOnCheckedChangeListener
		{
			void OnCheckedChanged(CompoundButton buttonView, bool isChecked);
		}

		public partial class CheckedChangeEventArgs : EventArgs
		{
			public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }

			public bool IsChecked { get; }
		}
	}

	public partial class Switch : CompoundButton
	{
		public Switch(Context context) : base(context) { }

		public Drawable ThumbDrawable { get; } = new Drawable();
		public Drawable TrackDrawable { get; } = new Drawable();
	}
}

namespace Android.Text
{
	[Flags]
	public enum InputTypes
	{
		ClassText = 1,
		TextVariationPassword = 0x80,
	}

	public partial interface IEditable : ICharSequence
	{
	}

	public partial interface ITextWatcher
	{
		void AfterTextChanged(IEditable s);
		void BeforeTextChanged(ICharSequence s, int start, int count, int after);
		void OnTextChanged(ICharSequence s, int start, int before, int count);
	}

	public partial class SpannableStringBuilder : Java.Lang.Object, IEditable
	{
		readonly string _text;

		public SpannableStringBuilder(string text) { _text = text ?? ""; }

		public char CharAt(int index) => _text[index];
		public int Length() => _text.Length;
		public ICharSequence SubSequenceFormatted(int start, int end) => new Java.Lang.String(_text.Substring(start, end - start));
		public IEnumerator<char> GetEnumerator() => _text.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
		public override string ToString() => _text;
	}
}

namespace Android.Text.Method
{
	public partial interface ITransformationMethod
	{
		ICharSequence GetTransformationFormatted(ICharSequence source, View view);
	}

	/// <summary>Shows each character as a dot.</summary>
	public partial class PasswordTransformationMethod : Java.Lang.Object, ITransformationMethod
	{
		public virtual ICharSequence GetTransformationFormatted(ICharSequence source, View view) => new Java.Lang.String(new string('\u2022', source.Length()));
	}
}
