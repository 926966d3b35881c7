using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SharedGUIResources.Viewmodels
{
    /// <summary>
    /// The base viewmodel for a process control in a list of processes
    /// </summary>
    public abstract class BaseProcessVM : INotifyPropertyChanged
    {
        /// <summary>
        /// These inits are used to track the various types of information that can be stored for the process control and 
        /// the subprocesses underneath it.
        /// </summary>
        private string _name;
        private ProcessFlag _flag;
        private bool _isSelected;
        private bool _isExpanded;
        private bool _unsavedChanges;
        private TrulyObservableCollection<BaseSubProcessVM> _subProcess;

        /// <summary>
        /// The collection is created here, so SubProcesses is never null unless a caller assigns
        /// null to it.
        /// </summary>
        protected BaseProcessVM()
        {
            this._subProcess = new TrulyObservableCollection<BaseSubProcessVM>();
        }

        public virtual string ProcessMode
        {
            // Only this class can set ProcessMode, and nothing shown assigns it, so derived
            // classes supply a value by overriding the getter.
            get; private set;
        }

        /// <summary>
        /// Allows for control of subprocesses underneath
        /// </summary>
        public TrulyObservableCollection<BaseSubProcessVM> SubProcesses
        {
            get { return this._subProcess; }
            // Replacing the collection raises a change for SubProcesses itself, so bindings
            // re-read the new instance instead of keeping the old one.
            set
            {
                this._subProcess = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// Allows control of the process control name
        /// </summary>
        public string Name
        {
            get { return this._name; }
            set
            {
                this._name = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// Allows control of the visual for this control using the process flag
        /// </summary>
        public ProcessFlag Flag
        {
            get { return this._flag; }
            set
            {
                // Each setter notifies on every assignment, even when the new value equals the old
                // one.
                this._flag = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// Controls whether the process flag is indicated as selected or not
        /// </summary>
        public bool IsSelected
        {
            get { return this._isSelected; }
            set
            {
                this._isSelected = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// Allows control of whether or not this process control is expanded
        /// </summary>
        public bool IsExpanded
        {
            get { return this._isExpanded; }
            set
            {
                this._isExpanded = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// Controls whether or not any unsaved changes have occured to this process control
        /// </summary>
        public bool UnsavedChanges
        {
            get { return this._unsavedChanges; }
            set
            {
                this._unsavedChanges = value;
                NotifyChanged();
            }
        }


        /// <summary>
        /// Event handler for process controls
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies bound controls of property change in the process control
        /// </summary>
        /// <param name="propertyName"></param>
        protected void NotifyChanged([CallerMemberName] string propertyName = "")
        {
            // Subscribers are checked first because raising an event with no handlers attached
            // would throw.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// System defined statuses for a process
        /// </summary>
        public enum ProcessFlag
        {
            /// <summary>
            /// Default is the zero value, so a newly created process starts with this flag.
            /// </summary>
            Default,
            Running,
            Error,
            Complete
        }
    }
}
