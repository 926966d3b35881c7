/*
 * Holds the state a view binds to: four observable lists of process view models, loading, ready
 * and error flags, the last message, and an update notification with its visibility flag. Every
 * setter stores its value and then raises PropertyChanged through NotifyChanged, even when the new
 * value equals the old one. SafeToClose and PackageVersion are read-only and computed on access,
 * so they raise no change events.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GUIShell.Properties;
using SharedGUIResources.Viewmodels;

namespace GUIShell.Viewmodels
{
    public class RootVM : INotifyPropertyChanged
    {
        private ObservableCollection<BaseProcessVM> _batches = new ObservableCollection<BaseProcessVM>();
        private ObservableCollection<BaseProcessVM> _singles = new ObservableCollection<BaseProcessVM>();
        private ObservableCollection<BaseProcessVM> _rdfs = new ObservableCollection<BaseProcessVM>();
        private ObservableCollection<BaseProcessVM> _viewers = new ObservableCollection<BaseProcessVM>();
        /// <summary>
        /// DatabaseLoading and Ready both start true, HasError starts false and LastMessage starts
        /// null until a caller sets them.
        /// </summary>
        private bool _databaseLoading = true;
        private bool _ready = true;
        private bool _hasError;
        private string _lastMessage;
        /// <summary>
        /// A notification object exists from construction, so UpdateNotification is null only if a
        /// caller assigns null.
        /// </summary>
        private UpdateNotificationVM _updateNotification = new UpdateNotificationVM();
        private bool _showNotification;

        /// <summary>
        /// Only replacing the whole collection raises PropertyChanged here. Adding or removing
        /// items is reported solely by the collection's own CollectionChanged event.
        /// </summary>
        public ObservableCollection<BaseProcessVM> BatchProcess
        {
            get { return _batches; }
            set
            {
                _batches = value;
                NotifyChanged();
            }
        }

        public ObservableCollection<BaseProcessVM> SingleProcess
        {
            get { return _singles; }
            set
            {
                _singles = value;
                NotifyChanged();
            }
        }

        public ObservableCollection<BaseProcessVM> RdfProcess
        {
            get { return _rdfs; }
            set
            {
                _rdfs = value;
                NotifyChanged();
            }
        }

        public ObservableCollection<BaseProcessVM> ViewerProcess
        {
            get { return _viewers; }
            set
            {
                _viewers = value;
                NotifyChanged();
            }
        }

        public UpdateNotificationVM UpdateNotification
        {
            get { return _updateNotification; }
            set
            {
                _updateNotification = value;
                NotifyChanged();
            }
        }

        public bool ShowNotification
        {
            get { return _showNotification; }
            set
            {
                _showNotification = value;
                NotifyChanged();
            }
        }

        public bool Ready
        {
            get { return _ready; }
            set
            {
                _ready = value;
                NotifyChanged();
            }
        }

        public bool DatabaseLoading
        {
            get { return _databaseLoading; }
            set
            {
                _databaseLoading = value;
                NotifyChanged();
            }
        }

        public bool HasError
        {
            get { return _hasError; }
            set
            {
                _hasError = value;
                NotifyChanged();
            }
        }

        public string LastMessage
        {
            get { return _lastMessage; }
            set
            {
                _lastMessage = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// Computed on every read and never raised through PropertyChanged, so a binding must query
        /// it again to see a change. Only a batch in Running blocks closing. Single and
        /// reference-data sessions block only while they hold unsaved changes, and viewers are
        /// never checked. Empty lists give true.
        /// </summary>
        public bool SafeToClose
        {
            get
            {
                // A batch whose flag is anything other than Running is ignored. For example, a
                // list holding one finished batch and one Running batch returns false as soon as
                // the Running one is reached.
                foreach (BaseProcessVM p in BatchProcess)
                {
                    if (p.Flag == BaseProcessVM.ProcessFlag.Running)
                        return false;
                }
                // These checks run only after every batch has passed, and the first session with
                // unsaved changes ends the scan.
                foreach (var p in SingleProcess)
                {
                    if (p.UnsavedChanges)
                        return false;
                }
                foreach (var p in RdfProcess)
                {
                    if (p.UnsavedChanges)
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Read from the application-scoped setting on each access. No change event is ever raised
        /// for it.
        /// </summary>
        public string PackageVersion => Settings.Default.Application_PackageVersion;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setting Ready raises "Ready".
        /// With no subscribers attached, nothing is raised.
        /// </summary>
        private void NotifyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
