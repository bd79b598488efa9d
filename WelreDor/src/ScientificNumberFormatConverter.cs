/*
 * Turns a double-typed binding value into either a Visibility or one of two text parts of its
 * one-decimal scientific form, so a view can show the mantissa and the exponent in separate
 * elements. A value that is not a double is treated as NaN, which hides a Visibility target and
 * gives an empty exponent.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace WelreDor;

public class ScientificNumberFormatConverter : IValueConverter
{
    #region IValueConverter Members

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        //get the dbl value
        var dblVal = (value as double?).GetValueOrDefault(double.NaN);

        //convert if target type is visibility
        if (targetType == typeof(System.Windows.Visibility))
        {
            //return visible if not nan
            return double.IsNaN(dblVal)
                ? System.Windows.Visibility.Hidden
                : System.Windows.Visibility.Visible;
        }

        //convert value to two length formats
        try
        {
            // The format uses the current thread culture, not the culture argument; 12345 gives
            // "1.2e+004", which splits into "1.2" and "+004", while NaN gives a single part.
            var dblSplits = dblVal.ToString("e1").Split('e');

            //if parameter is not power, return base
            if (parameter as string != "Power")
                return dblSplits[0];

            //check numbers remaining
            if (dblSplits.Length < 2)
                return "";

            //remove all leading zeroes
            while (dblSplits[1].Length > 1 && dblSplits[1][1] == '0')
            {
                // Drops zeros right after the sign, so "+004" becomes "+4" and "-003" becomes
                // "-3".
                dblSplits[1] = dblSplits[1].Remove(1, 1);
            }

            //check if only zeroes were left (should at max give 0)
            switch (dblSplits[1].Length)
            {
                // Only the sign is left when every digit was zero, as for 0.0, where "+000"
                // shrinks to "+".
                case 1:
                    return 0;
                default:
                    return dblSplits[1];
            }
        }
        catch
        {
            return "0";
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    #endregion
}
