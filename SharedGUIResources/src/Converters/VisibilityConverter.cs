/*
 * Maps one value to a Visibility: null is false, strings count when not blank, bools count as they
 * are, ints count above zero, and other types are true; false gives Collapsed, or Hidden with the
 * "Hide" parameter.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SharedGUIResources.Converters
{
    public class VisibilityConverter : IValueConverter
    {
        public bool Reverse { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var lostVisibility = Visibility.Collapsed;
            var visible = true;
            if (value == null)
                visible = false;
            else if (value is string)
                visible = !string.IsNullOrWhiteSpace((string)value);
            else if (value is bool)
                visible = (bool)value;
            else if (value is int)
                visible = (int)value > 0;

            if (parameter is string)
            {
                if ((string)parameter == "Reverse")
                    visible = !visible;
                if ((string) parameter == "Hide") lostVisibility = Visibility.Hidden;
            }

            // Applied after the parameter, so the property and a "Reverse" parameter together
            // cancel: false with both gives Collapsed.
            if (Reverse)
                visible = !visible;
            return visible ? Visibility.Visible : lostVisibility;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Back conversion ignores the parameter.
            return (Visibility)value == Visibility.Visible ? !Reverse : Reverse;
        }
    }
}
