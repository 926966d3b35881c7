using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SharedGUIResources.Viewmodels
{
    /// <summary>
    /// View model for subprocess controls
    /// </summary>
    public class BaseSubProcessVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Part of the property values used to change the properties in the subprocess control
        /// </summary>
        protected bool _isSelected;
        protected string _name;

        /// <summary>
        /// The parent is set only here and is not checked, so a null parent is accepted.
        /// </summary>
        public BaseSubProcessVM(BaseProcessVM parent)
        {
            Parent = parent;
        }

        /// <summary>
        /// Allows subprocesses access to the parent process controls properties
        /// </summary>
        public BaseProcessVM Parent
        {
            get; private set;
        }

        /// <summary>
        /// Property for the subprocess control name
        /// </summary>
        public virtual string Name
        {
            get { return this._name; }
            set
            {
                this._name = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// Property for the selection status of the subprocess tab user control
        /// </summary>
        public bool IsSelected
        {
            get { return this._isSelected; }
            set
            {
                // Assigning IsSelected directly raises no notification; use Select or Deselect so
                // bindings see the new state.
                this._isSelected = value;
            }
        }

        /// <summary>
        /// Sets the property for the subprocess tab user control to selected
        /// </summary>
        public void Select()
        {
            // The property name is passed explicitly because CallerMemberName would supply
            // "Select" here.
            IsSelected = true;
            NotifyChanged("IsSelected");
        }

        /// <summary>
        /// Clears the property for the subprocess tab user control's selected status
        /// </summary>
        public void Deselect()
        {
            IsSelected = false;
            NotifyChanged("IsSelected");
        }

        /// <summary>
        /// Event handler to allow the control to notify of changes
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Method call to notify all bindings on the subprocess of changes
        /// </summary>
        /// <param name="propertyName"></param>
        protected void NotifyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
