/*
 * Turns a row's validity into its grid background brush: valid rows get transparent and invalid
 * rows light pink, copied from the System.Drawing color by its ARGB parts. The binding is one-way,
 * so converting back throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace WelreDor
{
    [ValueConversion(typeof(int), typeof(string))]
    public class ValidatedEntryBoolToColor : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var c = (bool)value ? System.Drawing.Color.Transparent : System.Drawing.Color.LightPink;

            return new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, c.B));
        }

        public object ConvertBack(object value, Type targetType,
        object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();

        }
    }
}
