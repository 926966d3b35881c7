/*
 * Top-level binding model for the batch page. It holds the session, the RDF, input and output file
 * history lists, and the available databases. The page sets Session when it creates this object
 * and then uses the object as its DataContext. IsLogOpen has no backing field and goes straight to
 * the shared Log_IsOpen user setting.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Obtanix.Grouper.PluginLoader;
using SharedGUIResources.Viewmodels;

namespace BatchGUI.Viewmodels
{
    /// <summary>
    /// View model for the batch process screen
    /// </summary>
    public class BatchVM : INotifyPropertyChanged
    {
        #region Members
        private ObservableCollection<DatabaseVM> _database;

        private ObservableCollection<FileVM> _rdfFileHistory;
        private ObservableCollection<FileVM> _inputFileHistory;
        private ObservableCollection<FileVM> _outputFileHistory;

        /// <summary>
        /// This is an auto-property and raises no change notification, so replacing Session after
        /// binding does not update the bound controls; the page's grid code reads it directly.
        /// </summary>
        public BatchSessionVM Session { get; set; }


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

        public ObservableCollection<FileVM> OutputFileHistory
        {
            get { return _outputFileHistory; }
            set
            {
                _outputFileHistory = value;
                NotifyChanged("OutputFileHistory");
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

        public bool IsLogOpen
        {
            // Reads and writes Settings.Default, so every BatchVM instance sees the same value.
            get { return Properties.Settings.Default.Log_IsOpen; }
            set
            {
                Properties.Settings.Default.Log_IsOpen = value;
                NotifyChanged("IsLogOpen");
            }
        }

        #endregion

        public BatchVM()
        {
            // All four collections are created empty here, so they are not null unless a setter
            // later assigns null.
            _rdfFileHistory = new ObservableCollection<FileVM>();
            _inputFileHistory = new ObservableCollection<FileVM>();
            _outputFileHistory = new ObservableCollection<FileVM>();
            _database = new ObservableCollection<DatabaseVM>();
        }

        #region IPropertyChanged Handlers

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyChanged([CallerMemberName] string propertyName = "")
        {
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
