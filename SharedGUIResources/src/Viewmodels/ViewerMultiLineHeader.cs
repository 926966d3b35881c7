/*
 * Holds a viewer header together with an alternate second line and notifies bindings when either
 * text changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SharedGUIResources.Viewmodels
{
    public class ViewerMultiLineHeader : INotifyPropertyChanged
    {
        private string _header;
        private string _altLine;

        public ViewerMultiLineHeader(string header, string altLine)
        {
            // Assigning through the setters raises PropertyChanged, though no handler can be
            // attached yet during construction.
            Header = header;
            AltLine = altLine;
        }

        public override string ToString()
        {
            // Returns only the header, so anything that shows this object as text leaves out the
            // alternate line.
            return Header;
        }

        public string Header
        {
            get { return this._header; }
            set
            {
                this._header = value;
                this.NotifyChanged();
            }
        }

        public string AltLine
        {
            get { return this._altLine; }
            set
            {
                this._altLine = value;
                this.NotifyChanged();
            }
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so each setter calls this with no
        /// argument.
        /// </summary>
        protected void NotifyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
