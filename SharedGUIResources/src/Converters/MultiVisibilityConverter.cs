/*
 * Turns several bound values into a Visibility: they are ANDed by the usual truth rules, a true
 * result shows the element, and a false one collapses it or, with the "Hide" parameter, hides it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SharedGUIResources.Converters
{
    public class MultiVisibilityConverter : IMultiValueConverter
    {
        public bool Reverse { get; set; }

        /// <summary>
        /// An extra single-target overload outside the multi-value interface, mapping Visible back
        /// to a bool according to Reverse.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (Visibility)value == Visibility.Visible ? !Reverse : Reverse;
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var lostVisibility = Visibility.Collapsed;
            var bValue = true;
            foreach (var value in values)
            {
                if (value == null)
                    bValue = false;
                else if (value is string)
                    bValue &= !string.IsNullOrWhiteSpace((string)value);
                else if (value is bool)
                    bValue &= (bool)value;
                else if (value is int)
                    bValue &= (int) value > 0;
            }

            if (parameter is string)
            {
                if ((string) parameter == "Reverse")
                    bValue = !bValue;
                if ((string) parameter == "Hide") lostVisibility = Visibility.Hidden;
            }

            // This inverts a second time, so the Reverse property together with a "Reverse"
            // parameter cancels out and true values stay Visible.
            if (Reverse)
                bValue = !bValue;
            return bValue ? Visibility.Visible : lostVisibility;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
