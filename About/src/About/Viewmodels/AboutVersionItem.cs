/*
 * One name and value row on the About page, such as a component and its version. Each setter
 * stores the new value and raises PropertyChanged with the property's name, so bound text
 * refreshes. The event fires even when the new value equals the old one.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace About.Viewmodels
{
    internal class AboutVersionItem : INotifyPropertyChanged
    {
        private string _name;
        private string _value;

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                NotifyChanged();
            }
        }
        public string Value
        {
            get { return _value; }
            set
            {
                _value = value;
                NotifyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyChanged([CallerMemberName] string propertyName = "")
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
