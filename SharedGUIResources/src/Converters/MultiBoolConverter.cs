/*
 * Combines several bound values into one bool with AND, using the same truth rules as the
 * single-value converters, and can invert the result.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SharedGUIResources.Converters
{
    public class MultiBoolConverter : IMultiValueConverter
    {
        public bool Reverse { get; set; }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var bValue = true;
            foreach (var value in values)
            {
                // Null forces false, values of other types leave the result as it is, and an empty
                // array gives true.
                if (value == null)
                    bValue = false;
                else if (value is string)
                    bValue &= !string.IsNullOrWhiteSpace((string)value);
                else if (value is bool)
                    bValue &= (bool)value;
                else if (value is int)
                    bValue &= (int) value > 0;
            }

            // Reverse and a "Reverse" parameter together still invert only once.
            if (Reverse || parameter is string)
                if (Reverse || (string) parameter == "Reverse")
                    bValue = !bValue;
            return bValue;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
