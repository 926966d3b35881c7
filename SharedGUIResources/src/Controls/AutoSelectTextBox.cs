/*
 * A text box that selects all of its text when it gets focus or is double-clicked, and that turns
 * the first left click on an unfocused box into a plain focus so the click does not undo that
 * selection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SharedGUIResources.Controls
{
    public class AutoSelectTextBox : TextBox
    {
        public AutoSelectTextBox()
        {
            // The final true registers each handler for handled events too, so it runs even after
            // the base text box has marked the event handled.
            AddHandler(
                PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler(SelectivelyIgnoreMouseButton), true
            );
            AddHandler(
                GotFocusEvent,
                new RoutedEventHandler(SelectAllText), true
            );

            AddHandler(
                MouseDoubleClickEvent,
                new RoutedEventHandler(SelectAllText), true
            );
        }

        private static void SelectivelyIgnoreMouseButton(object sender, MouseButtonEventArgs e)
        {
            DependencyObject parent = e.OriginalSource as UIElement;

            while (parent != null && !(parent is TextBox))
                parent = VisualTreeHelper.GetParent(parent);

            if (parent != null)
            {
                var textBox = (TextBox)parent;
                if (!textBox.IsKeyboardFocusWithin)
                {
                    textBox.Focus();
                    e.Handled = true;
                }
            }
        }

        private static void SelectAllText(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is TextBox textBox)
                textBox.SelectAll();
        }
    }
}
