/*
 * Holds bindable view-model state for the SingleSpell GUI. One class represents a single field,
 * with its name sources, value, display format and validation flags. The other carries the
 * window-level history collections and panel toggles. Each property setter stores its backing
 * value and then raises a change notification through its class's NotifyChanged helper. A field's
 * display name is not stored but worked out on every read from whichever name source is set, plus
 * an optional array position.
 */
namespace SingleSpellGUI.Viewmodels {
    /// <summary>
    /// METs blending SingleSpell concepts to support GUI binding
    /// </summary>
    public class SingleSpellFieldVM : SharedGUIResources.Tools.INotifyPropertyValueChanged, System.ComponentModel.INotifyPropertyChanged {
        /// <summary>
        /// _pluginFieldName, _rdfName and _ssNameOverride are the three name sources FriendlyName
        /// chooses among, from lowest to highest priority.
        /// </summary>
        string _pluginFieldName           = null;
        string _rdfName                   = null;
        string _ssNameOverride            = null;
        string _value                     = null;
        string _description               = null;
        string _errorMessage              = null;
        bool   _required                  = false;
        bool   _hasError                  = false;
        bool   _hasWarning                = false;
        bool   _forceCopy                 = false;
        bool   _autoComplete              = false;
        int    _sortKey                   = -1;
        /// <summary>
        /// An _index of -1, the default, means the field is not an array element, so FriendlyName
        /// adds no position suffix; any value of 0 or more is shown one-based.
        /// </summary>
        int    _index                     = -1;
        Format _format                    = Format.None;
        /// <summary>
        /// A composite format string that receives the chosen name as {0} and the one-based
        /// position as {1}.
        /// </summary>
        string _arrayFormat               = "{0} {1}";
        Obtanix.Grouper.SchemaReader.Models.FieldOwner? _section = null;

        public enum Format {
            None,
            Currency,
            Date
        }

        public SingleSpellFieldVM() { }

        /// <summary>
        /// Copies every field.
        /// </summary>
        public SingleSpellFieldVM(SingleSpellFieldVM copy) {
            // Fields are assigned directly, so no change events fire during the copy, and the new
            // instance starts with no PropertyChanged or PropertyValueChanged subscribers because
            // events are not carried over. Passing null throws NullReferenceException at this
            // first read.
            _pluginFieldName  = copy._pluginFieldName;
            _rdfName          = copy._rdfName;
            _ssNameOverride   = copy._ssNameOverride;
            _value            = copy._value;
            _arrayFormat      = copy._arrayFormat;
            _format           = copy._format;
            _index            = copy._index;
            _description      = copy._description;
            _errorMessage     = copy._errorMessage;
            _required         = copy._required;
            _hasError         = copy._hasError;
            _hasWarning       = copy._hasWarning;
            _forceCopy        = copy._forceCopy;
            _autoComplete     = copy._autoComplete;
            _sortKey          = copy._sortKey;
            _section          = copy._section;
        }

        public int SortKey {
            get { return _sortKey; }
            set {
                this._sortKey = value;
                NotifyChanged(propertyName: "SortKey");
            }
        }

        /// <summary>
        /// Changing ArrayFormat, Index or SingleSpellNameOverride's sources here does not raise
        /// FriendlyName, so bound displays of the name keep the old text until another name
        /// property changes.
        /// </summary>
        public string ArrayFormat {
            get { return _arrayFormat; }
            set {
                _arrayFormat = value;
                NotifyChanged(propertyName: "ArrayFormat");
            }
        }

        public Format ValueFormat {
            get { return _format; }
            set {
                _format = value;
                NotifyChanged(propertyName: "ValueFormat");
            }
        }

        public string FriendlyName {
            get {
                // Picks the first non-empty source among the override, the RDF name and the plugin
                // field name; an empty string counts as unset, so an override of "" falls back to
                // the RDF name.
                string result = string.IsNullOrEmpty(_ssNameOverride) ? string.IsNullOrEmpty(_rdfName) ? _pluginFieldName : _rdfName : _ssNameOverride;
                // Example: with the override unset, RdfName "Amount", Index 2 and the default
                // format "{0} {1}", the result is "Amount 3".
                if (_index >= 0)
                    result = string.Format(ArrayFormat, result, _index + 1);
                return result;
            }
        }

        public string SingleSpellNameOverride {
            get { return _ssNameOverride; }
            set {
                _ssNameOverride = value;
                NotifyChanged(propertyName: "SingleSpellNameOverride");
                // FriendlyName is derived from this value, so bindings on it are told to re-read
                // as well.
                NotifyChanged(propertyName: "FriendlyName");
            }
        }

        public string FieldName {
            get { return _pluginFieldName; }
            set {
                _pluginFieldName = value;
                NotifyChanged(propertyName: "FieldName");
                // Raised for FriendlyName too, since the plugin field name is its last fallback.
                NotifyChanged(propertyName: "FriendlyName");
            }
        }

        public string RdfName {
            get { return _rdfName; }
            set {
                _rdfName = value;
                NotifyChanged(propertyName: "RdfName");
                // Raised for FriendlyName too, since the RDF name takes priority over the plugin
                // field name when no override is set.
                NotifyChanged(propertyName: "FriendlyName");
            }
        }

        public int Index {
            get { return _index; }
            set {
                _index = value;
                NotifyChanged(propertyName: "Index");
            }
        }

        public string Value {
            get { return _value; }
            set {
                // The previous value is kept before it is overwritten so PropertyValueChanged
                // listeners get both sides; Value is the only property that passes old and new
                // values.
                var oldValue = _value;
                _value = value;
                NotifyChanged(oldValue, _value, propertyName: "Value");
            }
        }

        public string Description {
            get { return _description; }
            set {
                _description = value;
                NotifyChanged(propertyName: "Description");
            }
        }

        /// <summary>
        /// Setting a message does not touch HasError; the two are set independently.
        /// </summary>
        public string ErrorMessage {
            get { return _errorMessage; }
            set {
                _errorMessage = value;
                NotifyChanged(propertyName: "ErrorMessage");
            }
        }

        public bool HasError {
            get { return _hasError; }
            set {
                _hasError = value;
                NotifyChanged(propertyName: "HasError");
            }
        }

        public bool HasWarning {
            get { return _hasWarning; }
            set {
                _hasWarning = value;
                NotifyChanged(propertyName: "HasWarning");
            }
        }

        public bool Required {
            get { return _required; }
            set {
                _required = value;
                NotifyChanged(propertyName: "Required");
            }
        }

        public bool AutoCompleteEnabled {
            get { return _autoComplete; }
            set {
                this._autoComplete = value;
                NotifyChanged(propertyName: "AutoCompleteEnabled");
            }
        }

        public bool ForceCopy {
            get { return _forceCopy; }
            set {
                this._forceCopy = value;
                NotifyChanged(propertyName: "ForceCopy");
            }
        }

        public Obtanix.Grouper.SchemaReader.Models.FieldOwner? Section {
            get {
                return _section;
            }
            set {
                _section = value;
                NotifyChanged(propertyName: "Section");
            }
        }

        /// <summary>
        /// PropertyChanged is raised on every call, even if the value is unchanged, because no
        /// setter compares before assigning. PropertyValueChanged fires only when it has a
        /// subscriber and at least one of the two values is non-null. Calls without values, made by
        /// every setter except Value, therefore raise PropertyChanged alone, and so does a Value
        /// change from null to null.
        /// </summary>
        public void NotifyChanged(object oldValue = null, object newValue = null, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName: propertyName));
            if (PropertyValueChanged != null && (oldValue != null || newValue != null))
                PropertyValueChanged?.Invoke(this, new SharedGUIResources.Tools.PropertyValueChangedEventArgs(propertyName: propertyName, oldValue: oldValue, newValue: newValue));
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public event SharedGUIResources.Tools.PropertyValueChangedEventHandler PropertyValueChanged;
    }

    /// <summary>
    /// Viewmodel for Single Spell (GUI shell for the plugin)
    /// </summary>
    public class SingleSpellVM : System.ComponentModel.INotifyPropertyChanged {
        System.Collections.ObjectModel.ObservableCollection<SharedGUIResources.Viewmodels.FileVM> _rdfFileHistory;
        /// <summary>
        /// _database and _inputFileHistory hold the same item type; they back Databases and
        /// FileHistory respectively.
        /// </summary>
        System.Collections.ObjectModel.ObservableCollection<SharedGUIResources.Viewmodels.DatabaseVM> _database;
        System.Collections.ObjectModel.ObservableCollection<SharedGUIResources.Viewmodels.DatabaseVM> _inputFileHistory;
        bool _isFieldCustomisationOpen = false;
        /// <summary>
        /// Session has no change notification, so replacing it after bindings are made does not
        /// refresh them; the same holds for InputFileDisplay.
        /// </summary>
        public SingleSessionVM Session { get; set; }

        public System.Collections.ObjectModel.ObservableCollection<SharedGUIResources.Viewmodels.FileVM> RdfFileHistory {
            get { return _rdfFileHistory; }
            set {
                _rdfFileHistory = value;
                NotifyChanged();
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<SharedGUIResources.Viewmodels.DatabaseVM> Databases {
            get { return _database; }
            set {
                _database = value;
                NotifyChanged();
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<SharedGUIResources.Viewmodels.DatabaseVM> FileHistory {
            get { return _inputFileHistory; }
            set {
                _inputFileHistory = value;
                NotifyChanged();
            }
        }

        public bool IsFieldCustomisationOpen {
            get { return _isFieldCustomisationOpen; }
            set {
                _isFieldCustomisationOpen = value;
                NotifyChanged();
            }
        }

        public bool IsLogOpen {
            // Reads and writes the application settings object instead of a field, so this state
            // is shared with anything else using Log_IsOpen, and a change made there directly
            // raises no PropertyChanged here.
            get { return Properties.Settings.Default.Log_IsOpen; }
            set {
                Properties.Settings.Default.Log_IsOpen = value;
                NotifyChanged();
            }
        }

        public System.Data.DataTable InputFileDisplay { get; set; }


        public SingleSpellVM() {
            // RdfFileHistory is assigned through its setter, while the other two collections are
            // set on their fields. No handler can be attached yet during construction, so both
            // routes leave all three collections non-null with no visible difference.
            RdfFileHistory  = new System.Collections.ObjectModel.ObservableCollection<SharedGUIResources.Viewmodels.FileVM>();
            _database       = new System.Collections.ObjectModel.ObservableCollection<SharedGUIResources.Viewmodels.DatabaseVM>();
            _inputFileHistory = new System.Collections.ObjectModel.ObservableCollection<SharedGUIResources.Viewmodels.DatabaseVM>();
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills propertyName with the calling property's name, which is why the
        /// setters above call this with no argument.
        /// </summary>
        protected void NotifyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName: propertyName));
        }
    }
}
