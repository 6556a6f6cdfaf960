using Xamarin.Forms;

namespace Zalrevel.NeoBeat.Views
{
    /// <summary>
    /// A label whose default font is scaled down on phones (callers may still set FontSize).
    /// </summary>
    public class NeoLabel : Label
    {
        const double PhoneScale = 0.8;

        public NeoLabel(bool isPhone)
        {
            if (isPhone)
            {
                FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label)) * PhoneScale;
            }
        }
    }
}
