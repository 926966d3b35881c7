using SharedGUIResources.Resources.Localisation;
using static SharedGUIResources.Tools.InputDataFileViewer;
using SharedGUIResources.Viewmodels;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Obtanix.Grouper.PluginLoader;
using System.Linq;

namespace ViewerGUI.Viewmodels
{
    /// <summary>
    /// A viewmodel describing a session for the Viewer, used to resume a session.
    /// </summary>
    public class ViewerSessionVM : BaseProcessVM
    {
        //Current RDF file
        private FileVM _currentRdf;

        //A filepath to the data file to load, can be null
        private FileVM _inputDataFilePath;

        //The filters to be loaded. Contains all filters. If null, assumed no filters and valid.
        private List<ColumnFilter> _filter;
        /// <summary>
        /// Starts as an empty collection, so the header pass in RegenerateRdfTable can iterate it
        /// before any RDF is loaded. The setter accepts null.
        /// </summary>
        private TrulyObservableCollection<RdfFieldDefinition> _rdfFieldMapping = new TrulyObservableCollection<RdfFieldDefinition>();

        //To use un header or not to use un head. That is the question
        private bool _useFileHeader = true;

        /// <summary>
        /// Default constructor
        /// </summary>
        public ViewerSessionVM() : base()
        {
            // The log starts empty for every session, including ones created for resuming.
            Log = new ObservableCollection<string>();

        }

        /// <summary>
        /// To use un header or not to use un head. That is the question
        /// </summary>
        public bool UseFileHeader
        {
            // Defaults to true, so file header names are shown under each column unless turned
            // off.
            get { return _useFileHeader; }
            set
            {
                _useFileHeader = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// The associated process
        /// </summary>
        public override string ProcessMode => Strings.Viewer_Process_Name;

        /// <summary>
        /// The RDF to feed the SingleSpell validation engine
        /// </summary>
        public FileVM CurrentRdf
        {
            get => _currentRdf;
            set
            {
                _currentRdf = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// The data file to be loaded into the viewer
        /// </summary>
        public FileVM CurrentDataFile
        {
            get { return _inputDataFilePath; }
            set
            {
                _inputDataFilePath = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// A list of progress events from the process
        /// </summary>
        public ObservableCollection<string> Log { get; set; }

        /// <summary>
        /// List of RDF field definitions
        /// </summary>
        public TrulyObservableCollection<RdfFieldDefinition> RdfFieldMapping
        {
            get { return _rdfFieldMapping; }
            set
            {
                _rdfFieldMapping = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// A list of filters to be loaded. If null, assumed no filters.
        /// </summary>
        public List<ColumnFilter> RestoreFilters
        {
            // Null means no filters, the same as an empty list. The remove-all command is only
            // enabled when this holds at least one entry.
            get => _filter;
            set
            {
                _filter = value;
                NotifyChanged();
            }
        }
    }
}
