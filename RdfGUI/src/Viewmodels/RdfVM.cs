/*
 * Holds what the RDF editor page binds to: the histories of definition and input files, the
 * databases to choose from, the sample lines of the input file and the session being edited. It
 * raises PropertyChanged itself when a collection is swapped for another one. The constructor
 * creates every collection empty, but Session stays null until the page sets it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SharedGUIResources.Viewmodels;

namespace RdfGUI.Viewmodels
{
    /// <summary>
    /// View model for the RDF editor page
    /// </summary>
    public class RdfVM : INotifyPropertyChanged
    {
        #region Members
        /// <summary>
        /// Backs Databases, despite its singular name.
        /// </summary>
        private ObservableCollection<DatabaseVM> _database;

        private ObservableCollection<FileVM> _rdfFileHistory;
        private ObservableCollection<FileVM> _inputFileHistory;
        private ObservableCollection<InputFileLineVM> _sampleLines;

        /// <summary>
        /// The session being edited. The page sets it before binding.
        /// </summary>
        public RdfSessionVM Session { get; set; }

        public ObservableCollection<FileVM> RdfFileHistory
        {
            get { return _rdfFileHistory; }
            set
            {
                _rdfFileHistory = value;
                NotifyChanged("RdfFileHistory");
            }
        }

        public ObservableCollection<FileVM> InputFileHistory
        {
            get { return _inputFileHistory; }
            set
            {
                _inputFileHistory = value;
                NotifyChanged("InputFileHistory");
            }
        }

        public ObservableCollection<DatabaseVM> Databases
        {
            get { return _database; }
            set
            {
                _database = value;
                NotifyChanged("Databases");
            }
        }

        /// <summary>
        /// Lines of the input file shown above the field mapping
        /// </summary>
        public ObservableCollection<InputFileLineVM> SampleLines
        {
            get { return _sampleLines; }
            set
            {
                _sampleLines = value;
                NotifyChanged("SampleLines");
            }
        }

        #endregion

        /// <summary>
        /// Bindings find empty collections rather than null until the page fills or replaces them.
        /// </summary>
        public RdfVM()
        {
            _rdfFileHistory = new ObservableCollection<FileVM>();
            _inputFileHistory = new ObservableCollection<FileVM>();
            _sampleLines = new ObservableCollection<InputFileLineVM>();
            _database = new ObservableCollection<DatabaseVM>();
        }

        #region IPropertyChanged Handlers

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills the name when none is given, but every setter here passes its
        /// property name explicitly.
        /// </summary>
        protected void NotifyChanged([CallerMemberName] string propertyName = "")
        {
            // The handler is copied first, so a handler removed between the null check and the
            // call cannot make the call fail.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
