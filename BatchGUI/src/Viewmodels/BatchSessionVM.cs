/*
 * Holds the state of one batch grouping session for data binding: the chosen RDF, input and output
 * files, the database, the running job, the header flags, the preview lines and the RDF field
 * mapping. Each setter stores its value and then raises a change notification through the
 * inherited NotifyChanged, passing its own property name. Setting InputHasHeader to true also
 * forces OutputHasHeader to true. The batch page builds its grid columns from PreviewLines,
 * InputFileHeader and RdfFieldMapping whenever the controller reports a UI change.
 */
using System.Collections.ObjectModel;
using System.Threading;
using SharedGUIResources.Viewmodels;
using SharedGUIResources.Resources.Localisation;

namespace BatchGUI.Viewmodels
{
    /// <summary>
    /// Viewmodel 
    /// </summary>
    public class BatchSessionVM : BaseProcessVM
    {
        #region Members
        private FileVM _currentRdf;
        private FileVM _inputFile;
        private string _inputFileText;
        private FileVM _outputFile;
        private DatabaseVM _database;
        private BatchProcessStatusVM _batchJob;
        private bool _inputHeader;
        private bool _outputHeader;
        /// <summary>
        /// The grid takes its column count from the first preview line only, so later lines with
        /// more columns show no extra columns.
        /// </summary>
        private ObservableCollection<InputFileLineVM> _previewLines;

        /// <summary>
        /// FieldNumber is 1-based; the grid applies an entry only when 1 &lt;= FieldNumber &lt;=
        /// column count. For example, with 5 columns, field 5 relabels column index 4 and field 6
        /// is skipped.
        /// </summary>
        private ObservableCollection<RdfFieldDefinition> _rdfFieldMapping;
        /// <summary>
        /// This is a plain field, not a notifying property, so assigning it alone does not refresh
        /// bindings. The grid uses its column names only while InputHasHeader is true and the index
        /// is below its Columns length.
        /// </summary>
        public InputFileLineVM InputFileHeader;
        #endregion

        /// <summary>
        /// Default constructor
        /// </summary>
        public BatchSessionVM()
        {
            // Both collections start empty rather than null, so the grid's Any() check and the
            // mapping loop can run before any file is chosen.
            _previewLines = new ObservableCollection<InputFileLineVM>();
            _rdfFieldMapping = new ObservableCollection<RdfFieldDefinition>();
            // Both header flags start true, which matches the rule in InputHasHeader that an input
            // header forces an output header.
            _inputHeader = true;
            _outputHeader = true;
        }

        /// <summary>
        /// Returns the localised batch process name.
        /// </summary>
        public override string ProcessMode
        {
            get
            {
                return Strings.Batch_Process_Name;
            }
        }

        public CancellationTokenSource CancellationSource { get; set; }

        public bool InputHasHeader
        {
            get { return _inputHeader; }
            set
            {
                _inputHeader = value;
                NotifyChanged("InputHasHeader");
                // Only the true case cascades. Setting input true forces output true, but setting
                // input false later leaves output true until it is changed on its own.
                if (_inputHeader)
                    OutputHasHeader = true;

            }
        }

        public bool OutputHasHeader
        {
            get { return _outputHeader; }
            set
            {
                _outputHeader = value;
                NotifyChanged("OutputHasHeader");
            }
        }



        public FileVM CurrentRdf
        {
            get { return _currentRdf; }
            set
            {
                _currentRdf = value;
                NotifyChanged("CurrentRdf");
            }
        }

        public string CurrentInputFileText
        {
            get { return _inputFileText; }
            set
            {
                _inputFileText = value;
                NotifyChanged("CurrentInputFileText");
            }
        }

        public FileVM CurrentInputFile
        {
            get { return _inputFile; }
            set
            {
                _inputFile = value;
                NotifyChanged("CurrentInputFile");
            }
        }

        public FileVM CurrentOutputFile
        {
            get { return _outputFile; }
            set
            {
                _outputFile = value;
                NotifyChanged("CurrentOutputFile");
            }
        }

        public DatabaseVM CurrentDatabase
        {
            get { return _database; }
            set
            {
                _database = value;
                NotifyChanged("CurrentDatabase");
            }
        }

        public BatchProcessStatusVM BatchProcess
        {
            get { return _batchJob; }
            set
            {
                _batchJob = value;
                NotifyChanged("BatchProcess");
            }
        }

        public ObservableCollection<InputFileLineVM> PreviewLines
        {
            get { return _previewLines; }
            set
            {
                _previewLines = value;
                NotifyChanged("PreviewLines");
            }
        }

        public ObservableCollection<RdfFieldDefinition> RdfFieldMapping
        {
            get { return _rdfFieldMapping; }
            set
            {
                _rdfFieldMapping = value;
                NotifyChanged("RdfFieldMapping");
            }
        }
    }
}
