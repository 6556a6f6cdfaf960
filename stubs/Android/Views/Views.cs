// Stand-in for the android.view members that 005 calls: View (layout, measure, draw, background,
// click and touch listeners that the host's taps go through), ViewGroup, the activity's Window
// and its flags, and MotionEvent.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;

namespace Android.Views
{
	public partial class View : Java.Lang.Object
	{
		IOnClickListener _onClick;
		IOnTouchListener _onTouch;

		public View(Context context) { Context = context; }

		public Context Context { get; }
		public ViewGroup.LayoutParams LayoutParameters { get; set; }
		public bool Clickable { get; set; }
		public bool Enabled { get; set; } = true;
		public int BackgroundResource { get; private set; }
		public int Left { get; private set; }
		public int Top { get; private set; }
		public int Width { get; private set; }
		public int Height { get; private set; }
		public int MeasuredWidth { get; private set; }
		public int MeasuredHeight { get; private set; }
		public StatusBarVisibility SystemUiVisibility { get; set; }

		public void SetBackgroundResource(int resid) => BackgroundResource = resid;

		public void SetOnClickListener(IOnClickListener l)
		{
			if (l != null) Clickable = true;
			_onClick = l;
		}

		public void SetOnTouchListener(IOnTouchListener l) => _onTouch = l;

		/// <summary>Calls the click listener, if any; true when one was called.</summary>
		public virtual bool PerformClick()
		{
			if (_onClick == null) return false;
			_onClick.OnClick(this);
			return true;
		}

		/// <summary>Gives the touch to the touch listener first; true when it consumed it.</summary>
		public virtual bool DispatchTouchEvent(MotionEvent e) => Enabled && _onTouch != null && _onTouch.OnTouch(this, e);

		public void Layout(int l, int t, int r, int b)
		{
			Left = l;
			Top = t;
			Width = r - l;
			Height = b - t;
		}

		/// <summary>
		/// The measured size is the size bits of each spec whatever its mode, and no OnMeasure is
		/// called, unlike Android, where measure() calls onMeasure so the view can work out its own
		/// size within the spec.
		/// </summary>
		public void Measure(int widthMeasureSpec, int heightMeasureSpec)
		{
			MeasuredWidth = MeasureSpec.GetSize(widthMeasureSpec);
			MeasuredHeight = MeasureSpec.GetSize(heightMeasureSpec);
		}

		/// <summary>Draws this view and its children onto the canvas.</summary>
		public virtual void Draw(Canvas canvas) => OnDraw(canvas);

		protected virtual void OnDraw(Canvas canvas) { }

		public partial interface IOnClickListener
		{
			void OnClick(View v);
		}

		public partial interface IOnTouchListener
		{
			bool OnTouch(View v, MotionEvent e);
		}

		public static partial class MeasureSpec
		{
			public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => (size & 0x3FFFFFFF) | (int)mode;
			public static int GetSize(int measureSpec) => measureSpec & 0x3FFFFFFF;
		}
	}

	public enum MeasureSpecMode
	{
		Unspecified = 0,
		Exactly = 0x40000000,
		AtMost = unchecked((int)0x80000000),
	}

	public partial class ViewGroup : View
	{
		readonly List<View> _children = new List<View>();

		public ViewGroup(Context context) : base(context) { }

		public IReadOnlyList<View> Children => _children;

		public void AddView(View child) => _children.Add(child);

		/// <summary>
		/// Children get the touch in the order they were added, and each one does whatever its
		/// position is. Android instead offers it to the topmost child first and only to children
		/// under the touch point.
		/// </summary>
		public override bool DispatchTouchEvent(MotionEvent e)
		{
			foreach (var child in _children)
				if (child.DispatchTouchEvent(e)) return true;
			return base.DispatchTouchEvent(e);
		}

		public override void Draw(Canvas canvas)
		{
			base.Draw(canvas);
			foreach (var child in _children) child.Draw(canvas);
		}

		public partial class LayoutParams : Java.Lang.Object
		{
			public const int MatchParent = -1;
			public const int WrapContent = -2;

			public LayoutParams(int width, int height)
			{
				Width = width;
				Height = height;
			}

			public int Width { get; set; }
			public int Height { get; set; }
		}

		public partial class MarginLayoutParams : LayoutParams
		{
			public MarginLayoutParams(int width, int height) : base(width, height) { }

			public int LeftMargin { get; set; }
			public int RightMargin { get; set; }
		}
	}

	public enum MotionEventActions
	{
		Down = 0,
		Up = 1,
		Move = 2,
		Cancel = 3,
	}

	public partial class MotionEvent : Java.Lang.Object
	{
		MotionEvent(MotionEventActions action, float x, float y)
		{
			Action = action;
			X = x;
			Y = y;
		}

		public MotionEventActions Action { get; }
		public float X { get; }
		public float Y { get; }

		/// <summary>
		/// Only the action and position are kept. The down time, event time and meta state are
		/// ignored, unlike Android's MotionEvent, which records them all.
		/// </summary>
		public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState) => new MotionEvent(action, x, y);
	}

	[Flags]
	public enum WindowManagerFlags
	{
		KeepScreenOn = 0x80,
		TranslucentStatus = 0x4000000,
		DrawsSystemBarBackgrounds = unchecked((int)0x80000000),
	}

	[Flags]
	public enum SystemUiFlags
	{
		Visible = 0,
		LightStatusBar = 0x2000,
	}

	[Flags]
	public enum StatusBarVisibility
	{
		Visible = 0,
	}

	/// <summary>The activity's window: its flags, status bar colour and decor view, for the host to read.</summary>
	public partial class Window : Java.Lang.Object
	{
		public WindowManagerLayoutParams Attributes { get; } = new WindowManagerLayoutParams();
		public View DecorView { get; } = new View(null);
		public int StatusBarColor { get; private set; }

		public void AddFlags(WindowManagerFlags flags) => SetFlags(flags, flags);
		public void ClearFlags(WindowManagerFlags flags) => SetFlags(0, flags);
		public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) => Attributes.Flags = (Attributes.Flags & ~mask) | (flags & mask);
		public void SetStatusBarColor(Color color) => StatusBarColor = color.ToArgb();
	}

	public partial class WindowManagerLayoutParams : ViewGroup.LayoutParams
	{
		public WindowManagerLayoutParams() : base(MatchParent, MatchParent) { }

		public WindowManagerFlags Flags { get; set; }
	}
}
