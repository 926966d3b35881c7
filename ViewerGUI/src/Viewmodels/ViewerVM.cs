using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Runtime.CompilerServices;
using System.Windows;
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Viewmodels;
using Obtanix.Grouper.PluginLoader;

namespace ViewerGUI.Viewmodels
{
    /// <summary>
    /// Viewer Viewmodel
    /// </summary>
    public class ViewerVM : INotifyPropertyChanged
    {
        #region Members

        private ObservableCollection<FileVM> _rdfFileHistory;
        private ObservableCollection<FileVM> _inputFileHistory;
        private ObservableCollection<InputFileLineVM> _sampleLines;
        private bool _isLoading;
        private string _filterInput;
        private int _filterColumn;

        #endregion

        #region Properties

        /// <summary>
        /// The session being viewed
        /// </summary>
        public ViewerSessionVM Session { get; set; }

        /// <summary>
        /// Autocompletion list of RDF file histories
        /// </summary>
        public ObservableCollection<FileVM> RdfFileHistory
        {
            get => _rdfFileHistory;
            set
            {
                _rdfFileHistory = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// Autocompletion list of Input file histories
        /// </summary>
        public ObservableCollection<FileVM> InputFileHistory
        {
            get => _inputFileHistory;
            set
            {
                _inputFileHistory = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// Lines of the input file to be shown
        /// </summary>
        public ObservableCollection<InputFileLineVM> SampleLines
        {
            get => _sampleLines;
            set
            {
                _sampleLines = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// Holds the pagination nav item - exposing the various properties required by the view
        /// </summary>
        private Pagination _pagination = new Pagination();

        /// <summary>
        /// Holds data in a table suitable for a DataGrid
        /// </summary>
        public DataTable InputFileDisplay { get; set; }

        /// <summary>
        /// Holds the pagination nav item - exposing the various properties required by the view
        /// </summary>
        public Pagination Pagination
        {
            get => _pagination;
            set
            {
                _pagination = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// Used to flash a loading icon and disable the data grid while the requested file is busy
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// If the logger window is open or closed
        /// </summary>
        public bool IsLogOpen
        {
            // Backed by the user settings rather than a field, so the value is shared across
            // viewer instances. Its default is false.
            get => Properties.Settings.Default.Log_IsOpen;
            set
            {
                Properties.Settings.Default.Log_IsOpen = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// Holds the filter being edited for the column that is open for filterings
        /// </summary>
        public string FilterInput
        {
            get => _filterInput;
            set
            {
                _filterInput = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// The column we are currently editing the filter for
        /// </summary>
        public int FilterColumn
        {
            // Defaults to 0, the first column, until an edit sets it.
            get => _filterColumn;
            set
            {
                _filterColumn = value;
                NotifyChanged();
            }
        }


        #endregion

        #region Constructors

        public ViewerVM()

        {
            // Goes through the setter, unlike the other collections. No handler can be attached
            // yet, so the notification reaches no one.
            RdfFileHistory = new ObservableCollection<FileVM>();

            // The collections start non-null, so the grid and history bindings have something to
            // read before any file is loaded.
            _inputFileHistory = new ObservableCollection<FileVM>();

            //Create a sample data collection
            //so we do have something to render
            //on screen

            _sampleLines = new ObservableCollection<InputFileLineVM>();
        }


        #endregion

        #region Notify Properties

        /// <summary>
        /// On property changed event handler
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Trigger notify property on any named changes
        /// </summary>
        /// <param name="propertyName">The name to be notified</param>
        protected void NotifyChanged([CallerMemberName] string propertyName = "")
        {
            // CallerMemberName supplies the property name, so setters call NotifyChanged() without
            // arguments. Calling it from outside a property setter would report the method's name
            // instead.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
