// Replacement for the OxyPlot.Xamarin.Forms package, the members NeoBeat calls, written from the
// callers: PlotView is a Forms View that holds a PlotModel of the served OxyPlot.Core. Before a
// touch it lays the model out at its size (rendering it into an SVG context, so axis transforms are
// set); it forwards touches through a PlotController to the model, which raises TouchStarted and
// TouchCompleted and pans and zooms its axes.
using System.IO;
using global::Xamarin.Forms;

namespace OxyPlot.Xamarin.Forms
{
	public class PlotView : View, IPlotView
	{
		public static readonly BindableProperty ModelProperty = BindableProperty.Create(nameof(Model), typeof(PlotModel), typeof(PlotView), null,
			propertyChanged: (b, o, n) => ((PlotView)b).OnModelChanged((PlotModel)o, (PlotModel)n));

		readonly PlotController _controller = new PlotController();
		bool _laidOut;

		public PlotView()
		{
			_controller.BindTouchDown(PlotCommands.PanZoomByTouch);
		}

		public PlotModel Model { get => (PlotModel)GetValue(ModelProperty); set => SetValue(ModelProperty, value); }

		PlotModel IPlotView.ActualModel => Model;
		Model IView.ActualModel => Model;
		IController IView.ActualController => _controller;
		OxyRect IView.ClientArea => Width > 0 && Height > 0 ? new OxyRect(0, 0, Width, Height) : new OxyRect(0, 0, 0, 0);

		public bool HandleTouchStarted(OxyTouchEventArgs e) { LayOut(); return _controller.HandleTouchStarted(this, e); }
		public bool HandleTouchDelta(OxyTouchEventArgs e) { LayOut(); return _controller.HandleTouchDelta(this, e); }
		public bool HandleTouchCompleted(OxyTouchEventArgs e) { LayOut(); return _controller.HandleTouchCompleted(this, e); }

		public void InvalidatePlot(bool updateData = true)
		{
			var model = Model;
			if (model == null) return;
			lock (model.SyncRoot)
			{
				((IPlotModel)model).Update(updateData);
				_laidOut = false;
			}
		}

		/// <summary>Lays the model out at the view's size, as drawing it would, so that screen points map to data.</summary>
		void LayOut()
		{
			var model = Model;
			if (model == null || _laidOut || Width <= 0 || Height <= 0) return;
			lock (model.SyncRoot)
			{
				using (var rc = new SvgRenderContext(Stream.Null, Width, Height, false, new PdfRenderContext(Width, Height, model.Background), model.Background, false))
					((IPlotModel)model).Render(rc, new OxyRect(0, 0, Width, Height));
				_laidOut = true;
			}
		}

		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);
			_laidOut = false;
		}

		void OnModelChanged(PlotModel oldModel, PlotModel newModel)
		{
			((IPlotModel)oldModel)?.AttachPlotView(null);
			((IPlotModel)newModel)?.AttachPlotView(this);
			InvalidatePlot(true);
		}

		// Nothing of these is drawn on this machine: the view has no tracker, zoom rectangle, cursor or clipboard.
		void IPlotView.ShowTracker(TrackerHitResult trackerHitResult) { }
		void IPlotView.HideTracker() { }
		void IPlotView.SetClipboardText(string text) { }
		void IView.ShowZoomRectangle(OxyRect rectangle) { }
		void IView.HideZoomRectangle() { }
		void IView.SetCursorType(CursorType cursorType) { }
	}

	public static class ExtensionMethods
	{
		/// <summary>The Forms colour as an OxyColor (components 0..1 scaled to bytes).</summary>
		public static OxyColor ToOxyColor(this global::Xamarin.Forms.Color color)
		{
			return OxyColor.FromArgb(ToByte(color.A), ToByte(color.R), ToByte(color.G), ToByte(color.B));
		}

		static byte ToByte(double component) => (byte)System.Math.Round(System.Math.Max(0, System.Math.Min(1, component)) * 255);
	}
}
