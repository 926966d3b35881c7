/*
 * Joins the last few strings of every string list among the bound values into one text, one string
 * per line, with the parameter giving how many to take from each list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Data;

namespace SharedGUIResources.Converters
{
    public class StringArrayToTextBlock : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var toTake = 0;
            var output = new StringBuilder();
            foreach (var item in values)
            {
                var list = item as IList<string>;
                if (list != null)
                {
                    if (parameter != null)
                        int.TryParse((string)parameter, out toTake);

                    // Five strings with parameter "2" skip three and keep the last two; a missing
                    // or unparsable parameter leaves the count at 0, so nothing is added.
                    foreach (var str in list.Skip(Math.Max(0, list.Count - toTake)))
                        output.AppendLine(str);
                }
            }

            return output.ToString();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
