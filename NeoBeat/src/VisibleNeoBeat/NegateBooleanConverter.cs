/*
 * Inverts a bound boolean in both directions, so Convert and ConvertBack behave the same; a null
 * or non-boolean value makes the cast throw.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace NeoBeat.VisibleNeoBeat
{
    public class NegateBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
