/*
 * Holds one RDF editor session: the chosen definition file, data file and database, the field
 * mapping, the array field sizes and a progress log. Each settable property stores its value in a
 * private field and then calls NotifyChanged with the property's name, which lets a resumed
 * session be shown again from these values. The collections are created in the constructor, while
 * the file and database selections start out null until the editor sets them.
 */
using System.Collections.ObjectModel;
using SharedGUIResources.Viewmodels;
using SharedGUIResources.Resources.Localisation;

namespace RdfGUI.Viewmodels
{
    /// <summary>
    /// A viewmodel describing a session of the RDF editor, used to resume a session.
    /// </summary>
    public class RdfSessionVM : BaseProcessVM
    {
        #region Members
        private FileVM _currentRdf;
        private FileVM _dataFile;
        private DatabaseVM _database;
        private ObservableCollection<RdfFieldDefinition> _rdfFieldMapping;
        private TrulyObservableCollection<RdfFieldCount> _rdfFieldCounts;
        #endregion

        /// <summary>
        /// Default constructor
        /// </summary>
        public RdfSessionVM()
        {
            // The collections exist from the start, so the editor can add to them and bind to them
            // before any file is loaded.
            _rdfFieldMapping = new ObservableCollection<RdfFieldDefinition>();
            _rdfFieldCounts = new TrulyObservableCollection<RdfFieldCount>();
            // Log is an auto property: swapping it for a new collection calls no NotifyChanged, so
            // bindings keep the old collection.
            Log = new ObservableCollection<string>();
        }

        public override string ProcessMode
        {
            get
            {
                // The session's mode is the localised name of the RDF editor, the same for every
                // session.
                return Strings.Rdf_Process_Name;
            }
        }

        public FileVM CurrentRdf
        {
            get { return _currentRdf; }
            set
            {
                _currentRdf = value;
                // The name is passed as a string literal, so renaming the property means changing
                // this string too.
                NotifyChanged("CurrentRdf");
            }
        }

        public FileVM CurrentDataFile
        {
            get { return _dataFile; }
            set
            {
                _dataFile = value;
                NotifyChanged("CurrentDataFile");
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

        /// <summary>
        /// A list of progress events from the editor
        /// </summary>
        public ObservableCollection<string> Log { get; set; }

        public ObservableCollection<RdfFieldDefinition> RdfFieldMapping
        {
            get { return _rdfFieldMapping; }
            set
            {
                _rdfFieldMapping = value;
                // Replacing the collection only notifies; anyone holding the old collection keeps
                // it and no longer sees the session's mapping.
                NotifyChanged("RdfFieldMapping");
            }
        }

        /// <summary>
        /// The sizes of the array fields of the current database
        /// </summary>
        public TrulyObservableCollection<RdfFieldCount> RdfFieldCounts
        {
            get { return _rdfFieldCounts; }
            set
            {
                // A TrulyObservableCollection also raises a Replace when a property of one of its
                // counts changes, not only when counts are added or removed.
                _rdfFieldCounts = value;
                NotifyChanged("RdfFieldCounts");
            }
        }
    }
}
