using Zalrevel.NeoBeat.Forms;
using Xamarin.Forms;

namespace NeoBeat.ViewComponents
{
    /// <summary>
    /// Four bars of rising height; as many are filled as the RSSI (dBm) earns: -90, -80, -70 and
    /// -60 dBm are the steps. Filled bars are blue while connected, dark grey otherwise.
    /// </summary>
    public class SignalStrengthIndicator : Grid
    {
        public static readonly BindableProperty RssiProperty = BindableProperty.Create(nameof(Rssi), typeof(int), typeof(SignalStrengthIndicator), -127, propertyChanged: (b, o, n) => ((SignalStrengthIndicator)b).Update());
        public static readonly BindableProperty ConnectedProperty = BindableProperty.Create(nameof(Connected), typeof(bool), typeof(SignalStrengthIndicator), false, propertyChanged: (b, o, n) => ((SignalStrengthIndicator)b).Update());

        public int Rssi { get => (int)GetValue(RssiProperty); set => SetValue(RssiProperty, value); }
        public bool Connected { get => (bool)GetValue(ConnectedProperty); set => SetValue(ConnectedProperty, value); }

        private readonly BoxView[] _bars = new BoxView[4];

        public SignalStrengthIndicator(double size)
        {
            HeightRequest = size;
            WidthRequest = size;
            ColumnSpacing = size / 10;
            InputTransparent = true;
            for (var i = 0; i < _bars.Length; i++)
            {
                _bars[i] = new BoxView { VerticalOptions = LayoutOptions.End, HeightRequest = size * (i + 1) / _bars.Length };
                Children.Add(_bars[i], i, 0);
            }
            Update();
        }

        /// <summary>Number of filled bars for an RSSI in dBm.</summary>
        private static int BarsFor(int rssi) => rssi >= -60 ? 4 : rssi >= -70 ? 3 : rssi >= -80 ? 2 : rssi >= -90 ? 1 : 0;

        private void Update()
        {
            var filled = BarsFor(Rssi);
            for (var i = 0; i < _bars.Length; i++)
                _bars[i].Color = i < filled ? (Connected ? StyleGuideBase.NeoBeatBlue : StyleGuideBase.DarkGreyText) : StyleGuideBase.LighterGray;
        }
    }
}
