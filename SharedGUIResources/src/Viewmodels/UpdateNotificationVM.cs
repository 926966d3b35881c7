using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace SharedGUIResources.Viewmodels
{
    /// <summary>
    /// Viewmodel for the update notification
    /// </summary>
    public class UpdateNotificationVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Part of the internal values that are able to be changed in the viewmodel
        /// </summary>
        private int _id;
        /// <summary>
        /// The type defaults to "Other" and the text fields to empty, so a notice with nothing set
        /// still binds to non-null strings.
        /// </summary>
        private string _type = "Other";
        private string _title = string.Empty;
        private string _message = string.Empty;
        private string _url = string.Empty;
        private string _urlText = string.Empty;

        /// <summary>
        /// Id of the update
        /// </summary>
        public int id
        {
            get { return this._id; }
            set
            {
                this._id = value;
                // Each setter notifies on every assignment, even when the value is unchanged.
                NotifyChanged();
            }
        }

        /// <summary>
        /// Type of the update - Major/Minor/Build/Other/+
        /// </summary>
        public string type
        {
            get { return this._type; }
            set 
            { 
                this._type = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// Update title
        /// </summary>
        public string title
        {
            get { return this._title; }
            set
            {
                this._title = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// Update message
        /// </summary>
        public string message
        {
            get { return this._message; }
            set
            {
                this._message = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// Url that will be embedded in the update for easy downloading from external sources
        /// </summary>
        public string url
        {
            get { return this._url; }
            set
            {
                this._url = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// Url title which the user can click on
        /// </summary>
        public string urlText
        {
            get { return this._urlText; }
            set
            {
                this._urlText = value;
                NotifyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName reports the lower-case property names as written, so bindings must use
        /// those exact names.
        /// </summary>
        protected void NotifyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
