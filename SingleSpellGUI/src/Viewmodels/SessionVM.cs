/*
 * View models for a single-session screen: SingleSessionVM holds the session's RDF file and field
 * definitions, the input and output field lists, the current episode, the database and display
 * flags, while SingleEpisodeVM holds one episode's input and output fields. Most setters store the
 * value and then call NotifyChanged with the property name so bound views re-read it.
 * SingleEpisodeVM builds its display name from a base name plus its episode order, so changing
 * either raises a change for Name.
 */
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Viewmodels;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SingleSpellGUI.Viewmodels
{
    /// <summary>
    /// Plain holder pairing an item with its description; it raises no change notifications, so a
    /// view will not see edits made after it has bound to an instance.
    /// </summary>
    public class AutoCompleteWithDescriptionVM
    {
        public string Item { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// This holds data for a single session
    /// </summary>
    public class SingleSessionVM : BaseProcessVM
    {
        /// <summary>
        /// The constructor creates every collection the session exposes, so bindings to them never
        /// meet null; CurrentRdf, CurrentEpisode and CurrentDatabase stay null until a caller
        /// assigns them.
        /// </summary>
        public SingleSessionVM()
        {
            _rdfFieldCounts = new TrulyObservableCollection<RdfFieldCount>();
            _outputPaymentFields = new ObservableCollection<SingleSpellFieldVM>();
            _outputSpellFields = new ObservableCollection<SingleSpellFieldVM>();
            _inputSpellFields = new ObservableCollection<SingleSpellFieldVM>();
            // A plain List rather than an observable collection, so adding or removing definitions
            // is not reported to the view; only replacing the whole list through the setter is
            // visible, and that setter raises no change either.
            CurrentRdfFields = new List<RdfFieldDefinition>();
            Log = new ObservableCollection<string>();
        }
        /// <summary>
        /// Auto-property with no notification, kept apart from MaxEpisodes, which does notify.
        /// </summary>
        public int TotalEpisodes { get; set; }
        
        /// <summary>
        /// Replacing Log raises no change, so a view bound to the old collection keeps showing it;
        /// appending lines to the existing collection is observed.
        /// </summary>
        public ObservableCollection<string> Log { get; set; }
        public List<RdfFieldDefinition> CurrentRdfFields { get; set; }
        private FileVM _currentRdf;

        /// <summary>
        /// This is the file for the current RDF
        /// </summary>
        public FileVM CurrentRdf
        {
            get
            {
                return _currentRdf;
            }
            set
            {
                _currentRdf = value;
                // CanSave is also raised because changing the file may change whether saving is
                // possible, and a binding to CanSave would otherwise keep a stale value.
                NotifyChanged("CurrentRdf");
                NotifyChanged("CanSave");
            }
        }

        private ObservableCollection<SingleSpellFieldVM> _inputSpellFields;
        public ObservableCollection<SingleSpellFieldVM> InputSpellFields
        {
            get
            {
                return _inputSpellFields;
            }
            set
            {
                _inputSpellFields = value;
                NotifyChanged("InputSpellFields");
            }
        }

        private ObservableCollection<SingleSpellFieldVM> _outputPaymentFields;
        public ObservableCollection<SingleSpellFieldVM> OutputPaymentFields
        {
            get
            {
                return _outputPaymentFields;
            }
            set
            {
                _outputPaymentFields = value;
                NotifyChanged("OutputPaymentFields");
            }
        }

        private ObservableCollection<SingleSpellFieldVM> _outputSpellFields;
        public ObservableCollection<SingleSpellFieldVM> OutputSpellFields
        {
            get
            {
                return _outputSpellFields;
            }
            set
            {
                _outputSpellFields = value;
                NotifyChanged("OutputSpellFields");
            }
        }

        /// <summary>
        /// This holds the episode number of the current episode as well as holding the input and output fields for the
        /// current episode.
        /// </summary>
        private SingleEpisodeVM _episode;
        /// <summary>
        /// Setting this does not change CurrentEpisodeIndex, and setting the index does not load an
        /// episode; a caller that moves between episodes must keep the two in step.
        /// </summary>
        public SingleEpisodeVM CurrentEpisode
        {
            get
            {
                return _episode;
            }
            set
            {
                _episode = value;
                NotifyChanged("CurrentEpisode");
            }
        }

        private int _selectedEpisodeIndex;
        public int CurrentEpisodeIndex
        {
            get
            {
                return _selectedEpisodeIndex;
            }
            set
            {
                _selectedEpisodeIndex = value;
                NotifyChanged("CurrentEpisodeIndex");
            }
        }

        private DatabaseVM _database;
        public DatabaseVM CurrentDatabase
        {
            get
            {
                return _database;
            }
            set
            {
                _database = value;
                NotifyChanged("CurrentDatabase");
            }
        }

        private TrulyObservableCollection<RdfFieldCount> _rdfFieldCounts;
        public TrulyObservableCollection<RdfFieldCount> RdfFieldCounts
        {
            get
            {
                return _rdfFieldCounts;
            }
            set
            {
                _rdfFieldCounts = value;
                NotifyChanged("RdfFieldCounts");
            }
        }

        private bool _showSpell;
        /// <summary>
        /// This shows the Spell information under the Spell filter 
        /// </summary>
        public bool ShowSpell
        {
            get
            {
                return _showSpell;
            }
            set
            {
                _showSpell = value;
                NotifyChanged("ShowSpell");
            }
        }

        private bool _showTariff;
        public bool ShowTariff
        {
            get
            {
                return _showTariff;
            }
            set
            {
                _showTariff = value;
                NotifyChanged("ShowTariff");
            }
        }

        private int _maxEpisodes;
        public int MaxEpisodes
        {
            get
            {
                return _maxEpisodes;
            }
            set
            {
                _maxEpisodes = value;
                NotifyChanged("MaxEpisodes");
            }
        }

        /// <summary>
        /// Read-only and not backed by a field: it returns the localised name for this process mode
        /// from the Strings resources each time it is read.
        /// </summary>
        public override string ProcessMode
        {
            get
            {
                return Strings.Single_Process_Name;
            }
        }

        private string _episodeFieldTitle;

        /// <summary>
        /// This holds the text label for the output heading for the speel fields
        /// </summary>
        public string EpisodeOutputFieldTitle
        {
            get
            {
                return _episodeFieldTitle;
            }
            set
            {
                _episodeFieldTitle = value;
                NotifyChanged("EpisodeOutputFieldTitle");
            }
        }

        /// <summary>
        /// Auto-property with no change notification: a flag callers can set or clear, and nothing
        /// in this class reads it.
        /// </summary>
        public bool SuppressEpisodeEvent
        {
            get;
            set;
        }
    }

    /// <summary>
    /// This holds data for a single episode, and the input and output fields
    /// </summary>
    public class SingleEpisodeVM : BaseSubProcessVM
    {
        /// <summary>
        /// The parent session is passed to the base class; both field collections start empty so an
        /// episode can be bound before it has any fields.
        /// </summary>
        public SingleEpisodeVM(BaseProcessVM parent) : base(parent)
        {
            InputFields = new ObservableCollection<SingleSpellFieldVM>();
            OutputEpisodeFields = new ObservableCollection<SingleSpellFieldVM>();
        }
        /// <summary>
        /// The Input fields for this episode
        /// </summary>
       public ObservableCollection<SingleSpellFieldVM> InputFields { get; set; }

        /// <summary>
        /// The output fields for this episode
        /// </summary>
        public ObservableCollection<SingleSpellFieldVM> OutputEpisodeFields { get; set; }

        /// <summary>
        /// This means that the labels can be set, and the tooltips can be loaded
        /// </summary>
        public bool Initialized { get; set; }

        /// <summary>
        /// Episode order is kept in its own field because the displayed Name is built from it.
        /// </summary>
        int _epiOrder;
        public override string Name
        {
            get
            {
                // The name is composed on every read, e.g. a stored name "Episode" with order 3
                // gives "Episode 3"; the setter stores only the base part, so reading Name after
                // setting it returns the new base name plus the current order.
                return _name + " " + _epiOrder.ToString();
            }
            set
            {
                _name = value;
                NotifyChanged("Name");
            }
        }

        public int EpisodeOrder
        {
            get
            {
                return _epiOrder;
            }
            set
            {
                _epiOrder = value;
                NotifyChanged("EpisodeOrder");
                // Name is raised here as well because its returned text includes the order, so a
                // view showing Name would otherwise keep the old number.
                NotifyChanged("Name");
            }
        }

        /// <summary>
        /// This makes the element known as "expanded"
        /// </summary>
        public bool IsExpanded { get; set; }
    }
}
