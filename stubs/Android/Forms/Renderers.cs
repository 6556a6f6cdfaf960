// Stand-in for Xamarin.Forms.Platform.Android's renderers: ExportRenderer registration, the
// renderer bases that 005 extends (VisualElementRenderer<T>, ScrollViewRenderer, SwitchRenderer),
// Platform.CreateRendererWithContext and each element's renderer, the tracker that lays a
// renderer's view out from its element, and drawing an element's texts onto a canvas.
// Host-facing: Platform.RendererFor(element) and Platform.Tap(element) deliver the user's taps
// through the renderers that the app registered, as Android delivers touches to native views.
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using StandIn;
using Xamarin.Forms.Internals;
using AColor = Android.Graphics.Color;
using AContext = Android.Content.Context;
using ACanvas = Android.Graphics.Canvas;
using APaint = Android.Graphics.Paint;
using ASwitch = Android.Widget.Switch;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;
using CompoundButton = Android.Widget.CompoundButton;
using MotionEvent = Android.Views.MotionEvent;
using MotionEventActions = Android.Views.MotionEventActions;

namespace Xamarin.Forms
{
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed partial class ExportRendererAttribute : HandlerAttribute
	{
		public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
	}
}

namespace Xamarin.Forms.Platform.Android
{
	public partial interface IVisualElementRenderer : IRegisterable, IDisposable
	{
		VisualElement Element { get; }
		VisualElementTracker Tracker { get; }
		AView View { get; }
		void SetElement(VisualElement element);
	}

	public partial class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
	{
		public ElementChangedEventArgs(TElement oldElement, TElement newElement)
		{
			OldElement = oldElement;
			NewElement = newElement;
		}

		public TElement OldElement { get; }
		public TElement NewElement { get; }
	}

	public partial class VisualElementChangedEventArgs : ElementChangedEventArgs<VisualElement>
	{
		public VisualElementChangedEventArgs(VisualElement oldElement, VisualElement newElement) : base(oldElement, newElement) { }
	}

	public static partial class ColorExtensions
	{
		public static AColor ToAndroid(this Color self) => new AColor(unchecked((byte)(255 * self.R)), unchecked((byte)(255 * self.G)), unchecked((byte)(255 * self.B)), unchecked((byte)(255 * self.A)));
	}

	public partial class Platform
	{
		static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer> Renderers = new ConditionalWeakTable<VisualElement, IVisualElementRenderer>();

		public static IVisualElementRenderer GetRenderer(VisualElement element)
		{
			lock (Renderers) return element != null && Renderers.TryGetValue(element, out var renderer) ? renderer : null;
		}

		public static void SetRenderer(VisualElement element, IVisualElementRenderer renderer)
		{
			lock (Renderers)
			{
				Renderers.Remove(element);
				if (renderer != null) Renderers.Add(element, renderer);
			}
			((IVisualElementController)element).IsPlatformEnabled = renderer != null;
		}

		/// <summary>The exported renderer of the element's type (else a default one) for the element; its children get theirs as it packages them.</summary>
		public static IVisualElementRenderer CreateRendererWithContext(VisualElement element, AContext context)
		{
			var renderer = Registrar.Registered.GetHandlerForObject<IVisualElementRenderer>(element, context) ?? new DefaultRenderer(context);
			renderer.SetElement(element);
			return renderer;
		}

		/// <summary>Host: the renderer that the app registered (ExportRenderer) for the element's type, made on first ask in the app's activity on the main thread; null when none is registered, so the host uses Forms' own send methods.</summary>
		public static IVisualElementRenderer RendererFor(VisualElement element)
		{
			if (Registrar.Registered.GetHandlerTypeForObject(element) == null) return null;
			return MainLooper.Invoke(() =>
			{
				var renderer = GetRenderer(element);
				return renderer != null && !(renderer is DefaultRenderer) ? renderer : CreateRendererWithContext(element, Forms.Context);
			});
		}

		/// <summary>Host: a tap on the element through its registered renderer, on the main thread: touch down and up to the view's touch listener, then a click (a switch renderer's control toggles). False when no renderer is registered for it.</summary>
		public static bool Tap(VisualElement element)
		{
			var renderer = RendererFor(element);
			if (renderer == null) return false;
			MainLooper.Invoke(() =>
			{
				renderer.View.DispatchTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Down, 0, 0, 0));
				renderer.View.DispatchTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Up, 0, 0, 0));
				if (renderer is SwitchRenderer switchRenderer) switchRenderer.Control?.PerformClick();
				else renderer.View.PerformClick();
			});
			return true;
		}

		/// <summary>What renderers share: take the element, follow its layout, package its children's renderers, draw its texts.</summary>
		internal static VisualElementTracker Attach(IVisualElementRenderer renderer, VisualElement oldElement, VisualElement element, bool autoPackage, PropertyChangedEventHandler propertyChanged)
		{
			if (oldElement != null) oldElement.PropertyChanged -= propertyChanged;
			SetRenderer(element, renderer);
			element.PropertyChanged += propertyChanged;
			if (autoPackage)
			{
				foreach (var child in ((IElementController)element).LogicalChildren) Package(renderer, child);
				element.ChildAdded += (sender, e) => Package(renderer, e.Element);
			}
			return renderer.Tracker ?? new VisualElementTracker(renderer);
		}

		static void Package(IVisualElementRenderer parent, Element child)
		{
			if (child is VisualElement visual && GetRenderer(visual) == null)
				((AViewGroup)parent.View).AddView(CreateRendererWithContext(visual, parent.View.Context).View);
		}

		/// <summary>Draws the texts of the element and its visible descendants at their layout positions, scaled from the element's size to the view's.</summary>
		internal static void DrawTexts(IVisualElementRenderer renderer, ACanvas canvas)
		{
			var root = renderer.Element;
			var scale = root.Width > 0 && renderer.View.Width > 0 ? renderer.View.Width / root.Width : 1;
			void Draw(Element element, double x, double y)
			{
				if (element is VisualElement visual)
				{
					if (!visual.IsVisible) return;
					if (visual != root)
					{
						x += visual.X;
						y += visual.Y;
					}
					var (text, fontSize) = Forms.TextOf(visual);
					if (!string.IsNullOrEmpty(text))
					{
						var paint = new APaint { TextSize = (float)(fontSize * scale) };
						var lines = Forms.Lines(text, fontSize, visual.Width);
						for (var i = 0; i < lines.Count; i++) canvas.DrawText(lines[i], (float)(x * scale), (float)((y + fontSize * (1.2 * i + 0.95)) * scale), paint);
					}
				}
				foreach (var child in ((IElementController)element).LogicalChildren) Draw(child, x, y);
			}
			Draw(root, 0, 0);
		}
	}

	/// <summary>Lays the renderer's view out where its element is (dp to px).</summary>
	public partial class VisualElementTracker : IDisposable
	{
		readonly IVisualElementRenderer _renderer;

		public VisualElementTracker(IVisualElementRenderer renderer) { _renderer = renderer; }

		public void UpdateLayout()
		{
			var e = _renderer.Element;
			var density = global::Android.Content.Res.Resources.System.DisplayMetrics.Density;
			if (e != null && e.Width >= 0 && e.Height >= 0)
				_renderer.View.Layout((int)(e.X * density), (int)(e.Y * density), (int)((e.X + e.Width) * density), (int)((e.Y + e.Height) * density));
		}

		public void Dispose() { }
	}

	public abstract partial class FormsViewGroup : AViewGroup
	{
		protected FormsViewGroup(AContext context) : base(context) { }
	}

	public abstract partial class VisualElementRenderer<TElement> : FormsViewGroup, IVisualElementRenderer where TElement : VisualElement
	{
		protected VisualElementRenderer(AContext context) : base(context) { }

		public TElement Element { get; private set; }
		public VisualElementTracker Tracker { get; private set; }
		public AView View => this;
		protected bool AutoPackage { get; set; } = true;
		VisualElement IVisualElementRenderer.Element => Element;

		public void SetElement(VisualElement element)
		{
			var old = Element;
			Element = (TElement)element;
			Tracker = Platform.Attach(this, old, element, AutoPackage, OnElementPropertyChanged);
			OnElementChanged(new ElementChangedEventArgs<TElement>(old, Element));
		}

		protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) { }

		/// <summary>Follows the element's position and size.</summary>
		protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == VisualElement.XProperty.PropertyName || e.PropertyName == VisualElement.YProperty.PropertyName
				|| e.PropertyName == VisualElement.WidthProperty.PropertyName || e.PropertyName == VisualElement.HeightProperty.PropertyName)
				Tracker?.UpdateLayout();
		}

		public override void Draw(ACanvas canvas) => Platform.DrawTexts(this, canvas);
	}

	/// <summary>The renderer of elements that have no renderer of their own.</summary>
	public partial class DefaultRenderer : VisualElementRenderer<VisualElement>
	{
		public DefaultRenderer(AContext context) : base(context) { }
	}

	public abstract partial class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : AView
	{
		protected ViewRenderer(AContext context) : base(context) { }

		public TNativeView Control { get; private set; }

		protected void SetNativeControl(TNativeView control)
		{
			Control = control;
			AddView(control);
		}
	}

	/// <summary>A Forms Switch as an Android Switch: the control follows IsToggled, and its own checked-change listener writes the control's state back.</summary>
	public partial class SwitchRenderer : ViewRenderer<Switch, ASwitch>, CompoundButton.IOnCheckedChangeListener
	{
		public SwitchRenderer(AContext context) : base(context) { }

		protected override void OnElementChanged(ElementChangedEventArgs<Switch> e)
		{
			base.OnElementChanged(e);
			if (e.NewElement == null) return;
			if (Control == null)
			{
				var aswitch = new ASwitch(Context);
				aswitch.SetOnCheckedChangeListener(this);
				SetNativeControl(aswitch);
			}
			Control.Checked = e.NewElement.IsToggled;
		}

		protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);
			if (e.PropertyName == Switch.IsToggledProperty.PropertyName && Control != null) Control.Checked = Element.IsToggled;
		}

		void CompoundButton.IOnCheckedChangeListener.OnCheckedChanged(CompoundButton buttonView, bool isChecked) =>
			((IElementController)Element).SetValueFromRenderer(Switch.IsToggledProperty, isChecked);
	}

	/// <summary>A Forms ScrollView (Android's NestedScrollView); its content's renderer is packaged in it.</summary>
	public partial class ScrollViewRenderer : FormsViewGroup, IVisualElementRenderer
	{
		public ScrollViewRenderer(AContext context) : base(context) { }

		public VisualElement Element { get; private set; }
		public VisualElementTracker Tracker { get; private set; }
		public AView View => this;

		public void SetElement(VisualElement element)
		{
			var old = Element;
			Element = element;
			Tracker = Platform.Attach(this, old, element, true, (sender, e) => Tracker?.UpdateLayout());
			OnElementChanged(new VisualElementChangedEventArgs(old, element));
		}

		protected virtual void OnElementChanged(VisualElementChangedEventArgs e) { }

		public override void Draw(ACanvas canvas) => Platform.DrawTexts(this, canvas);
	}
}
