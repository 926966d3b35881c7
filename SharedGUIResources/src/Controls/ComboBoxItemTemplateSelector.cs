/*
 * Walks up the container's visual parents and returns DropDownTemplate when a ComboBoxItem is
 * among them, and SelectedTemplate otherwise, as for the closed box's own display.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SharedGUIResources.Controls
{
    public class ComboBoxItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate SelectedTemplate { get; set; }
        public DataTemplate DropDownTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            while (container != null)
            {
                container = VisualTreeHelper.GetParent(container);
                if (container is ComboBoxItem)
                    return DropDownTemplate;
            }

            return SelectedTemplate;
        }
    }
}
