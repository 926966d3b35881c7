/*
 * Maps a value's truth to Bold or Normal: null is false, strings count when not blank, bools count
 * as they are, ints count when above zero, and any other type is true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SharedGUIResources.Converters
{
    public class FontWeightConverter : IValueConverter
    {
        public bool Reverse { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var convertedValue = true;
            if (value == null)
                convertedValue = false;
            else if (value is string)
                convertedValue = !string.IsNullOrWhiteSpace((string)value);
            else if (value is bool)
                convertedValue = (bool)value;
            else if (value is int)
                convertedValue = (int)value > 0;

            // The Reverse property or a "Reverse" parameter inverts only once even if both are
            // set, so a blank string with Reverse gives Bold.
            if (Reverse || parameter is string)
                if (Reverse || (string)parameter == "Reverse")
                    convertedValue = !convertedValue;
            return convertedValue ? FontWeights.Bold : FontWeights.Normal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Back conversion ignores the parameter.
            return (FontWeight)value == FontWeights.Bold ? !Reverse : Reverse;
        }
    }
}
