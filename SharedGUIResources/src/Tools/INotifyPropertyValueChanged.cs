/*
 * Declares an event, with its own handler delegate, for objects that announce property value
 * changes through PropertyValueChangedEventArgs.
 */
using System.Drawing.Design;
using SharedGUIResources.Viewmodels;

namespace SharedGUIResources.Tools
{
    public delegate void PropertyValueChangedEventHandler(object sender, PropertyValueChangedEventArgs e);
    
    public interface INotifyPropertyValueChanged
    {
        event PropertyValueChangedEventHandler PropertyValueChanged;
    }
}
