/*
 * Returns the first bound value that is a non-empty string, skipping nulls and other types, or an
 * empty string when none qualifies; a whitespace-only string counts as non-empty and wins.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SharedGUIResources.Converters
{
    public class MultiStringOverrideConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            foreach (var item in values)
            {
                var tempString = item as string;
                if (!string.IsNullOrEmpty(tempString))
                    return tempString;
            }

            return string.Empty;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
