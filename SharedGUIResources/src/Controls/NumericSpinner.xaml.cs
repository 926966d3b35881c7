/*
 * Backs a WPF spinner control that holds an integer CurrentValue between MinValue and MaxValue,
 * all three stored as dependency properties. The up and down buttons and the text box's Up and
 * Down keys step the value by one, but only while it stays within the limits. The Return key
 * pushes the text box's typed text to its binding source.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace SharedGUIResources.Controls
{
    /// <summary>
    /// Interaction logic for NumericSpinner.xaml
    /// </summary>
    public partial class NumericSpinner : UserControl
    {
        public static readonly DependencyProperty CurrentValueProperty =
            DependencyProperty.Register("CurrentValue", typeof(int), typeof(NumericSpinner),
                new PropertyMetadata(0, PropertyChangedCallback));

        public static readonly DependencyProperty MaxValueProperty =
            DependencyProperty.Register("MaxValue", typeof(int), typeof(NumericSpinner),
                new PropertyMetadata(100, PropertyChangedCallback));

        public static readonly DependencyProperty MinValueProperty =
            DependencyProperty.Register("MinValue", typeof(int), typeof(NumericSpinner),
                new PropertyMetadata(0, PropertyChangedCallback));

        /// <summary>
        /// Registered for all three properties, so it runs whenever any of them changes and passes
        /// on that property's new value.
        /// </summary>
        private static void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((NumericSpinner)d).CurrentValueChanged((int)e.NewValue);
        }

        private void CurrentValueChanged(int val)
        {
        }

        public int MinValue
        {
            get { return (int)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        public int MaxValue
        {
            get { return (int)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        public int CurrentValue
        {
            get { return (int)GetValue(CurrentValueProperty); }
            set
            {
                // Out-of-range values are dropped without notice: with the defaults 0 and 100,
                // assigning 150 leaves the value as it was. The check runs only on assignments
                // made through this property; bindings and SetValue write the dependency property
                // directly.
                if (value <= MaxValue && value >= MinValue)
                {
                    SetValue(CurrentValueProperty, value);
                }
            }
        }

        public NumericSpinner()
        {
            InitializeComponent();
        }

        private void NUDButtonUP_Click(object sender, RoutedEventArgs e)
        {
            // At MaxValue nothing happens, so repeated clicks stop at the limit instead of being
            // passed to the setter.
            if (CurrentValue < MaxValue)
            {
                CurrentValue++;
            }
        }

        private void NUDButtonDown_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentValue > MinValue)
            {
                CurrentValue--;
            }
        }

        private void NUDTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up)
            {
                // Arrow keys reuse the button handlers so keyboard and mouse share the same limit
                // checks.
                NUDButtonUP_Click(sender, new RoutedEventArgs());
            }

            if (e.Key == Key.Return)
            {
                //update the source data with text that user entered
                BindingExpression bindingExpression = BindingOperations.GetBindingExpression((TextBox)sender, TextBox.TextProperty);
                // TextBox.Text bindings update their source on lost focus by default, so this
                // sends typed text while focus stays put. The expression is null when Text has no
                // binding.
                bindingExpression?.UpdateSource();
            }

            if (e.Key == Key.Down)
            {
                NUDButtonDown_Click(sender, new RoutedEventArgs());
            }
        }

        private void NUDTextBox_PreviewKeyUp(object sender, KeyEventArgs e)
        {
        }
    }
}
