using System;
using Xamarin.Forms;

namespace Zalrevel.NeoBeat.Forms.Util.SwipeGesture
{
    public interface ISwipeCallBack
    {
        void onLeftSwipe(View view);
        void onRightSwipe(View view);
        void onTopSwipe(View view);
        void onBottomSwipe(View view);
        void onNothingSwiped(View view);
    }

    /// <summary>
    /// Adds a pan gesture to the view and, when the pan ends, reports its main direction. A pan
    /// shorter than 5% of the screen width (at least 10 units) counts as nothing swiped.
    /// </summary>
    public class SwipeListener
    {
        readonly View _view;
        readonly ISwipeCallBack _callBack;
        readonly double _threshold;
        double _totalX, _totalY;

        public SwipeListener(View view, ISwipeCallBack callBack, double screenWidth)
        {
            _view = view;
            _callBack = callBack;
            _threshold = Math.Max(10, screenWidth * 0.05);
            var pan = new PanGestureRecognizer();
            pan.PanUpdated += OnPanUpdated;
            view.GestureRecognizers.Add(pan);
        }

        void OnPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            switch (e.StatusType)
            {
                case GestureStatus.Started:
                    _totalX = _totalY = 0;
                    break;
                // Completed carries no distance on every platform, so the last running totals count.
                case GestureStatus.Running:
                    _totalX = e.TotalX;
                    _totalY = e.TotalY;
                    break;
                case GestureStatus.Completed:
                    Report();
                    break;
            }
        }

        void Report()
        {
            if (Math.Abs(_totalX) >= Math.Abs(_totalY) && Math.Abs(_totalX) >= _threshold)
            {
                if (_totalX < 0) _callBack.onLeftSwipe(_view); else _callBack.onRightSwipe(_view);
            }
            else if (Math.Abs(_totalY) >= _threshold)
            {
                if (_totalY < 0) _callBack.onTopSwipe(_view); else _callBack.onBottomSwipe(_view);
            }
            else
            {
                _callBack.onNothingSwiped(_view);
            }
        }
    }
}
