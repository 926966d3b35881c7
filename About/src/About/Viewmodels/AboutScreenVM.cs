/*
 * Holds the two lists the About page binds to, version rows and algorithm rows, plus the session
 * they belong to. The constructor creates both collections empty, so callers can add items at
 * once. Replacing a whole collection through its setter raises PropertyChanged, while items added
 * to a collection are reported by the ObservableCollection itself.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace About.Viewmodels
{
    internal class AboutScreenVM : INotifyPropertyChanged
    {
        private ObservableCollection<AboutVersionItem> _grouperVersions;
        private ObservableCollection<AboutVersionItem> _grouperAlgorithms;

        public ObservableCollection<AboutVersionItem> GrouperVersions
        {
            get { return _grouperVersions; }
            set
            {
                _grouperVersions = value;
                NotifyChanged(); }
        }
        public ObservableCollection<AboutVersionItem> GrouperAlgorithms
        {
            get { return _grouperAlgorithms; }
            set
            {
                _grouperAlgorithms = value;
                NotifyChanged();
            }
        }

        public AboutSessionVM Session { get; set; }

        public AboutScreenVM()
        {
            _grouperAlgorithms = new ObservableCollection<AboutVersionItem>();
            _grouperVersions = new ObservableCollection<AboutVersionItem>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling setter's property name, for example
        /// GrouperAlgorithms, so the setters pass no argument.
        /// </summary>
        protected void NotifyChanged([CallerMemberName] string propertyName = "")
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
