/*
 * Adds an integer given as the parameter to an int value, and parses text back into an int between
 * 0 and 500, with -1 for anything else.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SharedGUIResources.Converters
{
    public class IntMathsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int add;

            // For example, value 4 with parameter "-1" gives 3; a non-int value or a parameter
            // that does not parse passes through unchanged.
            if ((value is int) && int.TryParse((string)parameter, out add))
                return (int)value + add;

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var returnValue = -1;
            if (value != null)
            {
                if (!int.TryParse((string) value, out returnValue))
                {
                    returnValue = -1;
                }
                else
                {
                    if (returnValue < 0 || returnValue > 500)
                        returnValue = -1;
                }
            }
            return returnValue;
        }
    }
}
