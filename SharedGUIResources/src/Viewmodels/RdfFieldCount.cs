/*
 * Holds the settings of one counted field (a label, a field name, a format string and a count) and
 * raises PropertyChanged from every setter so bound controls refresh. The count is kept within Min
 * and Max at the moment it is set.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SharedGUIResources.Viewmodels
{
    public class RdfFieldCount : INotifyPropertyChanged
    {
        /// <summary>
        /// Default bounds for Count; _count itself starts at 0 until Count is first set.
        /// </summary>
        private int _min = 1;
        private int _max = 99;

        private string _label;
        private string _fieldName;
        private int _count;
        private string _format;

        public string Format
        {
            get { return this._format; } 
            set 
            { 
                this._format = value; 
                NotifyChanged();
            }
        }

        public string Label
        {
            get { return this._label; }
            set
            {
                this._label = value;
                NotifyChanged();
            }
        }

        public string FieldName
        {
            get { return this._fieldName; }
            set
            {
                this._fieldName = value;
                NotifyChanged();
            }
        }

        public int Min
        {
            get { return this._min; }
            set
            {
                this._min = value;
                NotifyChanged();
            }
        }

        public int Max
        {
            get { return this._max; }
            set
            {
                this._max = value;
                NotifyChanged();
            }
        }

        public int Count
        {
            get
            {
                return this._count;
            }

            set
            {
                // Clamps into the Min to Max range: with the defaults 1 and 99, setting 0 stores
                // 1, 150 stores 99 and 42 stores 42. Changing Min or Max later does not re-clamp
                // the stored value.
                if (value < this._min)
                {
                    this._count = this._min;
                }

                else if (value > this._max)
                {
                    this._count = this._max;
                }

                else
                {
                    this._count = value;
                }

                // Raised even when the value was clamped, so a bound control reads back the stored
                // number instead of what was entered.
                NotifyChanged();
            }
        }
        /// <summary>
        /// System method notification change update to all existing bindings
        /// </summary>
        /// <param name="propertyName"></param>
        protected void NotifyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
