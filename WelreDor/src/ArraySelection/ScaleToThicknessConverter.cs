/*
 * Turns the zoom scale of a canvas into a stroke thickness for the shapes drawn on it: the
 * ConverterParameter (the thickness wanted on screen) divided by the scale, so lines keep the
 * same width on screen at every zoom. With parameter 2.0 a scale of 0.5 gives 4 and a scale of 2
 * gives 1. The binding is one-way, so converting back throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace WelreDor.ArraySelection
{
    public class ScaleToThicknessConverter : IValueConverter
    {
        public static readonly ScaleToThicknessConverter Instance = new ScaleToThicknessConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (double)parameter / (double)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
