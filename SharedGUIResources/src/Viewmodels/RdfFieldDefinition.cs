using SharedGUIResources.Tools;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SharedGUIResources.Viewmodels
{
    /// <summary>
    /// Definition for the RDF field viewmodel.
    /// </summary>
    public class RdfFieldDefinition : INotifyPropertyChanged, INotifyPropertyValueChanged
    {
        /// <summary>
        /// Part of the settable properties.
        /// </summary>
        private string _fieldName;
        private int _fieldNumber;
        private bool _requireField;
        private bool _hasDuplicateFieldName;
        private bool _hasDuplicateFieldPos;
        private bool _hasInvalidPicture;
        private bool _hasInvalidExtract;
        private bool _isArray;
        private string _fieldPicture;
        private string _fieldExtract;

        /// <summary>
        /// Indicates whether the field is required to be filled in
        /// </summary>
        public bool RequiredField
        {
            get { return this._requireField; }
            set
            {
                this._requireField = value;
                // Names are passed explicitly because the first two parameters are old and new
                // values; with both null, only PropertyChanged is raised and PropertyValueChanged
                // is not.
                NotifyChanged(null, null, "RequiredField");
                NotifyChanged(null, null, "IsValid");
            }
        }

        /// <summary>
        /// Indicates whether the field definition has a positive field number
        /// </summary>
        public bool IsValid
        {
            get
            {
                // A field number of zero or below, including the default 0, makes the definition
                // invalid.
                return this._fieldNumber > 0;
            }
        }

        /// <summary>
        /// Indicates if the field name for the definition is a duplicate - invalid until edited
        /// </summary>
        public bool HasDuplicateName
        {
            get { return this._hasDuplicateFieldName; }
            set
            {
                this._hasDuplicateFieldName = value;
                NotifyChanged(null, null, "HasDuplicateName");
            }
        }

        /// <summary>
        /// Indicates if there is a duplicate number in the table for the definition - invalid until edited
        /// </summary>
        public bool HasDuplicateFieldPos
        {
            get { return this._hasDuplicateFieldPos; }
            set
            {
                this._hasDuplicateFieldPos = value;
                NotifyChanged(null, null, "HasDuplicateFieldPos");
            }
        }

        /// <summary>
        /// Indicates that the field is an array used by bitmask
        /// </summary>
        public bool IsArray
        {
            get { return this._isArray; }
            set
            {
                this._isArray = value;
                NotifyChanged(null, null, "IsArray");
            }
        }

        /// <summary>
        /// The number for the field in the table
        /// </summary>
        public int FieldNumber
        {
            get { return this._fieldNumber; }
            set
            {
                int old = this._fieldNumber;
                this._fieldNumber = value;
                // Passing the old and new values raises PropertyValueChanged as well as
                // PropertyChanged. The boxed ints are never null, so every assignment raises it,
                // even 0 to 0.
                NotifyChanged(old, value);
                // IsValid is computed from _fieldNumber, so it must be re-notified whenever the
                // number changes.
                NotifyChanged(null, null, "IsValid");
            }
        }

        /// <summary>
        /// The regex for the field for validating the data going into it.
        /// </summary>
        public string FieldPicture
        {
            get { return this._fieldPicture; }
            set 
            {
                // The previous value is captured before overwriting so listeners receive the
                // before and after pair.
                string old = this._fieldPicture;
                this._fieldPicture = value;
                NotifyChanged(old, value);
            }
        }

        /// <summary>
        /// The regex for the field for extraction from a field.
        /// </summary>
        public string FieldExtract
        {
            get { return this._fieldExtract; }
            set
            {
                string old = this._fieldExtract;
                this._fieldExtract = value;

                NotifyChanged(old, value);
            }
        }

        /// <summary>
        /// The name of the field
        /// </summary>
        public string FieldName
        {
            get { return this._fieldName; }
            set {
                string old = this._fieldName;
                this._fieldName = value;

                // When both the old and new names are null, only PropertyChanged is raised.
                NotifyChanged(old, value);
            }
        }

        /// <summary>
        /// Marked true if the regex for picture fails compilation.
        /// </summary>
        public bool HasInvalidPicture
        {
            get { return _hasInvalidPicture; }
            set
            {
                this._hasInvalidPicture = value;

                NotifyChanged(null, null, "HasInvalidPicture");
            }
        }

        /// <summary>
        /// Marked true if the regex for extract fails compilation.
        /// </summary>
        public bool HasInvalidExtract
        {
            get { return _hasInvalidExtract; }
            set
            {
                this._hasInvalidExtract = value;

                NotifyChanged(null, null, "HasInvalidExtract");
            }
        }

        /// <summary>
        /// Indicates whether the field definition originated from the schema and can not be deleted.
        /// </summary>
        public bool SchemaField { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// PropertyChanged is raised whenever there are subscribers. PropertyValueChanged is raised
        /// only when at least one value is non-null, so the flag properties, which pass nulls,
        /// never raise it.
        /// </summary>
        protected void NotifyChanged(object oldValue = null, object newValue = null, [CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
            
            if (PropertyValueChanged != null)
            {
                if(oldValue != null || newValue != null)
                {
                    PropertyValueChanged(this, new PropertyValueChangedEventArgs(propertyName, oldValue, newValue));
                }
            }
        }

        public event PropertyValueChangedEventHandler PropertyValueChanged;
    }
}
