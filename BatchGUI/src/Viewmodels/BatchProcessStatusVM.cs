using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SharedGUIResources.Log;
using Obtanix.Grouper.Batch;

namespace BatchGUI.Viewmodels
{
    /// <summary>
    /// Viewmodel for a batch process job, these are used in the list of jobs for the
    /// top of the process window
    /// </summary>
    public class BatchProcessStatusVM : INotifyPropertyChanged
    {
        private readonly IBatchGrouper _grouper;
        private bool _isProcessing;
        private bool _isComplete;
        private string _description;
        private double _percentage;
        private double _errorRatio;
        private long _errorCount;
        private long _processedCount;
        private ObservableCollection<string> _log;

        public BatchProcessStatusVM(IBatchGrouper grouper)
        {
            // A null grouper is rejected here, because the event subscriptions below would fail on
            // it.
            if (grouper==null)
            {
                throw new ArgumentException("Grouper cannot be null");
            }


            _log = new ObservableCollection<string>();

            _grouper = grouper;
            //and capture the events
            grouper.ProgressEvent += GrouperOnProgressEvent;
            // Errors may arrive off the UI thread. The handler adds each line to the log through
            // Dispatcher.Invoke, blocking until the UI thread has added it, because the bound
            // ObservableCollection must change on that thread. It also writes each line to the
            // file log.
            grouper.ErrorEvent += GrouperOnErrorEvent;
        }

        /// <summary>
        /// Handles troubles, note we do NOT push a lot of output to the screen because it just slows things down
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="batchGrouperErrorArgs"></param>
        private void GrouperOnErrorEvent(object sender, BatchGrouperErrorArgs batchGrouperErrorArgs)
        {
            //Create the string
            var item = SharedGUIResources.Tools.Log.GenerateLogString(batchGrouperErrorArgs.Message);
            //add to display
            System.Windows.Application.Current.Dispatcher.Invoke(() => { _log.Add(item); });

            //Write to file
            StaticLog.WriteLog(item);
        }


        /// <summary>
        /// Unlike the log, these scalar properties are set directly on the raising thread; WPF
        /// bindings accept property-change notifications from other threads.
        /// </summary>
        private void GrouperOnProgressEvent(object sender, BatchGrouperProgressArgs e)
        {
            //And push into the formatting
            ProcessedCount = e.Processed;
            // The counts are snapshots taken from the event, not running totals kept here.
            ErrorCount = e.Errors;
            // Rounded to one decimal, e.g. 42.37 becomes 42.4. Math.Round rounds midpoints to
            // even, so 0.25 becomes 0.2.
            Percentage = Math.Round(e.ProcessedPercentage, 1);
            ErrorRatio = Math.Round(e.ErrorsPercentage, 1);
            //And the description
            Description = e.JobName;
        }

    /// <summary>
        /// Hangs onto the internal grouper - often need this for settings etc.
        /// </summary>
        public IBatchGrouper BatchGrouper
        {
            get { return _grouper; }
        }

        /// <summary>
        /// Indicates whether the process is running
        /// </summary>
        public bool IsProcessing
        {
            get { return _isProcessing; }
            set { _isProcessing = value; NotifyChanged("IsProcessing"); }
        }

        /// <summary>
        /// Indicates whether the process has ran
        /// </summary>
        public bool IsComplete
        {
            get { return _isComplete; }
            set { _isComplete = value; NotifyChanged("IsComplete"); }
        }

        /// <summary>
        /// Description of the process running
        /// </summary>
        public string Description
        {
            get { return _description; }
            set { _description = value; NotifyChanged("Description"); }
        }

        /// <summary>
        /// Progression of the process
        /// </summary>
        public double Percentage
        {
            get { return _percentage; }
            set { _percentage = value; NotifyChanged("Percentage"); }
        }

        /// <summary>
        /// Percentage of errors to date
        /// </summary>
        public double ErrorRatio
        {
            get { return _errorRatio; }
            set { _errorRatio = value; NotifyChanged("ErrorRatio"); }
        }

        public long ErrorCount
        {
            get { return _errorCount; }
            set { _errorCount = value; NotifyChanged("ErrorCount"); }
        }

        public long ProcessedCount
        {
            get { return _processedCount; }
            set { _processedCount = value; NotifyChanged("ProcessedCount"); }
        }

        /// <summary>
        /// Running output log
        /// </summary>
        public ObservableCollection<string> Log
        {
            get { return _log; }
            set { _log = value; NotifyChanged("Log"); }
        }

        #region IPropertyChanged Handlers
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Setters pass explicit names, and these must match the property names exactly or the
        /// bindings will not refresh.
        /// </summary>
        protected void NotifyChanged([CallerMemberName]string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
