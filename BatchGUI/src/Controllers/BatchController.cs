using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BatchGUI.Properties;
using BatchGUI.Viewmodels;
using SharedGUIResources.Controllers;
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Tools;
using SharedGUIResources.Viewmodels;
using Obtanix.Grouper.Batch;
using Obtanix.Grouper.PluginLoader;
using Obtanix.Grouper.RdfMapping;
using Obtanix.Grouper.SchemaReader;

namespace BatchGUI.Controllers
{
    /// <summary>
    /// Event handler that data is again ready
    /// </summary>
    public delegate void InitialisedEventHandler(object sender);

    /// <summary>
    /// Event handler for when the ui needs refreshing
    /// </summary>
    /// <param name="sender"></param>
    public delegate void UIRefreshHandler(object sender);

    /// <summary>
    /// Event for when a prompt is shown to the user
    /// </summary>
    /// <param name="text"></param>
    public delegate bool PromptUserAccept(string text);
    /// <summary>
    /// Controller for the batch process viewmodel
    /// </summary>
    public class BatchController : IDisposable
    {
        /// <summary>
        /// The viewmodel being used for this process
        /// </summary>
        private readonly BatchVM _model;

        /// <summary>
        /// The plugin manager
        /// </summary>
        private readonly PluginManager _database;
        /// <summary>
        /// The rdf definition mapping
        /// </summary>
        private readonly RdfMapping _mapping;
        /// <summary>
        /// The sql schema mapping
        /// </summary>
        private readonly Dictionary<string, Obtanix.Grouper.SchemaReader.Schema> _pluginSchema;
        /// <summary>
        /// The process controller
        /// </summary>
        private readonly IProcessesManager _processesManager;
        /// <summary>
        /// Event handler for when the ui needs refreshing
        /// </summary>
        public event UIRefreshHandler OnUiChanged;
        /// <summary>
        /// Event handler for when the model has intialised and ready to talk
        /// </summary>
        public event InitialisedEventHandler OnInitialised;
        /// <summary>
        /// Flag indicating if this has been disposed of
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Initialises a new instance of <see cref="BatchController"/>
        /// </summary>
        /// <param name="model">The viewmodel to control</param>
        /// <param name="mappings">The rdf mappings</param>
        /// <param name="database">The plugin manger</param>
        /// <param name="pluginSchema">The sql schemas</param>
        /// <param name="processesManager">The process manager</param>
        public BatchController(BatchVM model, RdfMapping mappings, PluginManager database,Dictionary<string,Obtanix.Grouper.SchemaReader.Schema> pluginSchema, IProcessesManager processesManager)
        {
            _model = model;
            _database = database;
            _mapping = mappings;
            _pluginSchema = pluginSchema;
            _processesManager = processesManager;

            //We require a new cancellation source
            if (model.Session.CancellationSource == null)
            {
                // An existing source is kept; one is created only when missing, so Cancel and
                // StartBatchJob can read a token.
                model.Session.CancellationSource = new CancellationTokenSource();
            }
        }

        /// <summary>
        /// The finalizer passes false, which only sets the flag. Unsubscribing and saving settings
        /// use managed objects and run only from Dispose().
        /// </summary>
        ~BatchController()
        {
            Dispose(false);
        }

        /// <summary>
        /// Disposes of this
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Disposes of thsi
        /// </summary>
        /// <param name="disposing">Flag indicating we are disposing</param>
        public void Dispose(bool disposing)
        {
            // Later calls return here, so the handler is not removed twice and settings are not
            // saved again.
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Unhooking stops further session changes from calling into this controller.
                _model.Session.PropertyChanged -= SessionOnPropertyChanged;
                //Ensure the settings are saved
                Settings.Default.Save();
            }

            _disposed = true;
        }

        /// <summary>
        /// Initialises this and the model
        /// </summary>
        public void Initialise()
        {
            // The list must be built before CurrentDatabase is restored below, because the saved
            // selection is matched against it.
            _model.Databases = PluginManagerToDatabaseVMConverter.Convert(_database,_pluginSchema);
            //Add historic items
            if (Settings.Default.Input_Histroy != null)
            {
                // The history lists are filled before the current files are resolved, so those
                // files are looked up among the restored entries.
                foreach (string s in Settings.Default.Input_Histroy)
                {
                    _model.InputFileHistory.Add(new FileVM(s));
                }
            }

            if (Settings.Default.RDF_History != null)
            {
                foreach (string s in Settings.Default.RDF_History)
                {
                    _model.RdfFileHistory.Add(new FileVM(s));
                }
            }

            if (Settings.Default.Output_Histroy != null)
            {
                foreach (string s in Settings.Default.Output_Histroy)
                {
                    _model.OutputFileHistory.Add(new FileVM(s));
                }
            }

            // These reassignments happen before the PropertyChanged subscription below. They do
            // not reload the RDF or the preview, and they do not run the compatibility check.
            if (_model.Session.CurrentInputFile != null)
            {
                // The session file is resolved against the history list with FileVmComparer, and
                // the returned entry replaces the session's own instance.
                _model.Session.CurrentInputFile = ReplaceInList.AddOrRetrieve(_model.InputFileHistory,
                    new FileVmComparer(),
                    _model.Session.CurrentInputFile);
            }
            if (_model.Session.CurrentRdf != null)
            {
                _model.Session.CurrentRdf = ReplaceInList.AddOrRetrieve(_model.RdfFileHistory,
                    new FileVmComparer(),
                    _model.Session.CurrentRdf);
            }
            if (_model.Session.CurrentOutputFile != null)
            {
                _model.Session.CurrentOutputFile = ReplaceInList.AddOrRetrieve(_model.OutputFileHistory,
                    new FileVmComparer(),
                    _model.Session.CurrentOutputFile);
            }
            if (_model.Session.CurrentDatabase != null)
            {
                // The saved selection is matched by plugin and algorithm rather than by instance.
                // It becomes null if that pair is no longer offered.
                _model.Session.CurrentDatabase = _model.Databases.FirstOrDefault(t =>
                    t.Plugin == _model.Session.CurrentDatabase.Plugin &&
                    t.Algorithm == _model.Session.CurrentDatabase.Algorithm);
            }
            //We need to know when aspects change
            _model.Session.PropertyChanged += SessionOnPropertyChanged;

            OnInitialised?.Invoke(this);
        }

        /// <summary>
        /// Perform events when session variables change
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="propertyChangedEventArgs">Arguments</param>
        private void SessionOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Property names are compared as literal strings. A renamed session property stops
            // reaching its handler here.
            if (propertyChangedEventArgs.PropertyName == "CurrentRdf")
            {
                RdfChanged(_model.Session.CurrentRdf);
            }
            if (propertyChangedEventArgs.PropertyName == "CurrentInputFile")
            {
                InputFileChanged(_model.Session.CurrentInputFile);
            }
            if (propertyChangedEventArgs.PropertyName == "CurrentDatabase")
            {
                DatabaseChanged(_model.Session.CurrentDatabase);
            }

            // Re-reading the preview moves the first line between InputFileHeader and PreviewLines
            // to match the flag.
            if (propertyChangedEventArgs.PropertyName == "InputHasHeader")
            {
                if (_model.Session.CurrentInputFile != null)
                {
                    InputFileChanged(_model.Session.CurrentInputFile);
                }
            }
        }

        /// <summary>
        /// Starts the batch process
        /// </summary>
        /// <param name="dialogPromptUserAccept">How to prompt the user</param>
        /// <returns></returns>
        public bool StartBatchJob(PromptUserAccept dialogPromptUserAccept)
        {
            //Lazy instance creation
            if (_model.Session.BatchProcess == null)
            {
                // This is created on the first start and reused afterwards, so the log keeps the
                // entries from earlier runs in this session.
                _model.Session.BatchProcess = new BatchProcessStatusVM(new BatchProcessor());
            }

            //Can only process once at a time
            if (_model.Session.BatchProcess.IsProcessing)
            {
                // A run in progress is refused and logged. The existing job and its settings are
                // left as they are.
                _model.Session.BatchProcess.Log.Add(Log.GenerateLogString("Already running"));
                return false;
            }

            //Check our requirements are filled
            if (_model.Session.CurrentInputFile == null || _model.Session.CurrentOutputFile == null || _model.Session.CurrentRdf == null || _model.Session.CurrentDatabase == null)
            {
                _model.Session.BatchProcess.Log.Add(Log.GenerateLogString("Incorrect settings"));
                return false;
            }

            //Confirm if we are creating an output
            if (File.Exists(_model.Session.CurrentOutputFile.FilePath))
            {
                // Only an existing output file prompts. Declining returns before any session state
                // is changed.
                if (!dialogPromptUserAccept(Strings.Batch_OutputAlreadyExists))
                {
                    _model.Session.BatchProcess.Log.Add(Strings.Batch_Messages_UserCanceled);
                    return false;
                }
            }

            // The state is set on the calling thread before the task is queued. A second start
            // that arrives before the task runs already sees IsProcessing and is refused.
            _model.Session.Flag = BaseProcessVM.ProcessFlag.Running;
            _model.Session.BatchProcess.IsComplete = false;
            _model.Session.BatchProcess.IsProcessing = true;
            //Start batching
            _model.Session.BatchProcess.Percentage = 0;
            _model.Session.BatchProcess.ErrorRatio = 0;
            _model.Session.BatchProcess.Description = "Starting";
            _model.Session.BatchProcess.Log.Add(Log.GenerateLogString(
                $"Starting grouping of {_model.Session.CurrentInputFile.FilePath} mode {_model.Session.CurrentDatabase.FullDescription}"));
            //Create our params
            BatchGrouperConfig config = new BatchGrouperConfig
            {
                Algorithm = _model.Session.CurrentDatabase.Algorithm,
                InputFile = _model.Session.CurrentInputFile.FilePath,
                InputHasHeader = _model.Session.InputHasHeader,
                OutputFile = _model.Session.CurrentOutputFile.FilePath,
                OutputHeader = _model.Session.OutputHasHeader,
                PackageVersion = _processesManager.GetPackageVersion(),
                RdfFile = _model.Session.CurrentRdf.FilePath
            };

            //Use a background thread for the processing
            PluginManager.PluginElement selectedDb = _database.ListPlugins().FirstOrDefault(t => t.Name == _model.Session.CurrentDatabase.Plugin);
            // The config and selectedDb are fixed before the task starts, so session edits made
            // during the run do not reach this job. selectedDb is null if no loaded plugin has
            // that name, and it is passed on as is.
            CancellationToken token = _model.Session.CancellationSource.Token;
            Task.Run(() =>
            {
                // Running below normal priority leaves room for the UI thread. It is restored in
                // finally because pool threads go on to run other work.
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                try
                {
                    // The token is taken when the job is queued, so a Cancel that lands before
                    // the task starts still reaches this job.
                    bool result =
                    _model.Session.BatchProcess.BatchGrouper.Process(_database, selectedDb,
                        config, token);
                    // Both flags are cleared once Process returns, whatever the result, before the
                    // outcome is reported.
                    _model.Session.BatchProcess.IsComplete = true;
                    //We are complete post here
                    _model.Session.BatchProcess.IsProcessing = false;

                    if (result)
                    {
                        _model.Session.Flag = BaseProcessVM.ProcessFlag.Complete;
                        _model.Session.BatchProcess.Description = "Complete";
                        _model.Session.BatchProcess.Percentage = 100;
                        Application.Current.Dispatcher.Invoke(() => { _model.Session.BatchProcess.Log.Add(Log.GenerateLogString("Grouping completed")); });
                    }
                    else
                    {
                        _model.Session.Flag = BaseProcessVM.ProcessFlag.Error;
                        _model.Session.BatchProcess.Description = "Failed";
                        _model.Session.BatchProcess.Percentage = 0;
                        // Failure is shown as the whole run in error: 0 percent done, 100 in
                        // error.
                        _model.Session.BatchProcess.ErrorRatio = 100;
                        Application.Current.Dispatcher.Invoke(() => { _model.Session.BatchProcess.Log.Add(Log.GenerateLogString("Grouping failed")); });
                    }
                }
                finally
                {
                    Thread.CurrentThread.Priority = ThreadPriority.Normal;
                }
            });

            return true;
        }

        /// <summary>
        /// Cancels the batch job
        /// </summary>
        public void Cancel()
        {
            // The running job holds the token of this source, so it is cancelled first. It is then
            // replaced so the next start gets an uncancelled token. Swapping first would cancel an
            // unused source and leave the job running.
            _model.Session.CancellationSource.Cancel();
            _model.Session.CancellationSource = new CancellationTokenSource();
            _model.Session.BatchProcess?.Log.Add(Log.GenerateLogString(Strings.Batch_Messages_UserCanceled));
        }

        /// <summary>
        /// Sets the RDF
        /// </summary>
        /// <param name="value">The file to set to</param>
        public void SetRdf(string value)
        {
            if (Settings.Default.RDF_History == null)
            {
                Settings.Default.RDF_History = new System.Collections.Specialized.StringCollection();
            }

            // The persisted history is updated before the session. Assigning CurrentRdf raises
            // PropertyChanged, and RdfChanged then loads the file.
            FileHistory.AddOrUpdateHistory(Settings.Default.RDF_History, value);
            _model.Session.CurrentRdf = ReplaceInList.AddOrRetrieve(_model.RdfFileHistory,
                new FileVmComparer(), new FileVM(value));
        }

        /// <summary>
        /// Changes the database
        /// </summary>
        /// <param name="currentDatabase">The new database we have changed to</param>
        private void DatabaseChanged(DatabaseVM currentDatabase)
        {
            if (currentDatabase == null)
            {
                return;
            }
            //If we have an rdf file, lets check its compatible with this
            if (_model.Session.CurrentRdf != null)
            {
                // RdfFieldMapping holds the fields of the current RDF, as loaded by RdfChanged.
                bool isValid = _mapping.IsRdfValidForAlgorithm(_model.Session.RdfFieldMapping.Select(t => t.FieldName).ToList(),
                    currentDatabase.Plugin, currentDatabase.Algorithm);

                if (!isValid)
                {
                    // Setting this to null raises CurrentRdf and re-enters RdfChanged with null.
                    // That clears RdfFieldMapping and raises OnUiChanged.
                    _model.Session.CurrentRdf = null;
                }
            }
        }

        /// <summary>
        /// APpplies changes needed because of a new rdf
        /// </summary>
        /// <param name="newRdf">The new rdf</param>
        private void RdfChanged(FileVM newRdf)
        {
            //Unset rdf defintions
            _model.Session.RdfFieldMapping.Clear();
            //Can't be null
            if (newRdf == null)
            {
                // The mapping was cleared above, so clearing the RDF leaves no stale fields. The
                // UI is still told to refresh.
                OnUiChanged?.Invoke(this);
                return;
            }

            //Test load our file
            if (RdfReader.LoadRDFDefinition(_model.Session.CurrentRdf.FilePath,
                out List<RdfFieldDefinition> def))
            {
                //Assign to our list
                def.ForEach(t =>
                {
                    // The field mapping is filled before a database is chosen. Choosing one raises
                    // DatabaseChanged, which validates these field names against the chosen
                    // algorithm.
                    _model.Session.RdfFieldMapping.Add(t);
                });
                //Determine databases from rdf
                if (_mapping.DetermineBestAlgorithm(
                        _model.Session.RdfFieldMapping.Select(t => t.FieldName).ToList(), out string plugin,
                        out string algorithm, true))
                {
                    //Select the appropriate database
                    _model.Session.CurrentDatabase = _model.Databases.FirstOrDefault(t => t.Plugin == plugin && t.Algorithm == algorithm);
                }
                else
                {
                    // No known algorithm covers these fields. The resulting DatabaseChanged call
                    // returns at once on null.
                    _model.Session.CurrentDatabase = null;

                    //Take user to RDF tab
                    if (MessageBox.Show(Strings.Batch_Rdf_MissingFields,"Warning",MessageBoxButton.YesNo,MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        // Answering Yes opens this RDF file in a new process named by
                        // Strings.Rdf_Process_Name.
                        _processesManager.CreateNewProcess(Strings.Rdf_Process_Name, newRdf.FilePath);
                    }
                }
            }
            else
            {
                // Only the visible history loses this entry. The Settings history is untouched, so
                // the entry returns on the next Initialise.
                _model.RdfFileHistory.Remove(newRdf);
                // This raises CurrentRdf and re-enters RdfChanged with null, which clears the
                // mapping and raises OnUiChanged before returning here. OnUiChanged is then raised
                // again at the end.
                _model.Session.CurrentRdf = null;
                //There was an issue, either file not found or corrupt/incorrect format
                _model.Session.BatchProcess?.Log.Add(
                    Log.GenerateLogString(string.Format(Strings.Log_FailedLoadRdf, newRdf.FilePath)));
                // BatchProcess is null until the first start, and then this box is the only notice
                // of the failure.
                MessageBox.Show(string.Format(Strings.Log_FailedLoadRdf, newRdf.FilePath),"Warning",MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            //Raise event for UI change
            OnUiChanged?.Invoke(this);
        }

        /// <summary>
        /// Sets the output file for grouping
        /// </summary>
        /// <param name="value">The file to set to</param>
        public void SetOutputFile(string value)
        {
            if (Settings.Default.Output_Histroy == null)
            {
                Settings.Default.Output_Histroy = new System.Collections.Specialized.StringCollection();
            }

            FileHistory.AddOrUpdateHistory(Settings.Default.Output_Histroy, value);
            _model.Session.CurrentOutputFile = ReplaceInList.AddOrRetrieve(_model.OutputFileHistory,
                new FileVmComparer(), new FileVM(value));
        }

        /// <summary>
        /// Sets the input source file
        /// </summary>
        /// <param name="value">The file to set to</param>
        public void SetInputFile(string value)
        {
            if (Settings.Default.Input_Histroy == null)
            {
                Settings.Default.Input_Histroy = new System.Collections.Specialized.StringCollection();
            }

            // Assigning CurrentInputFile raises PropertyChanged, and InputFileChanged then
            // refreshes the preview.
            FileHistory.AddOrUpdateHistory(Settings.Default.Input_Histroy, value);
            _model.Session.CurrentInputFile = ReplaceInList.AddOrRetrieve(_model.InputFileHistory,
                new FileVmComparer(), new FileVM(value));
        }

        /// <summary>
        /// Loads the file into the preview
        /// </summary>
        /// <param name="value">The files view model</param>
        private void InputFileChanged(FileVM value)
        {
            // Clearing first means a null file or a failed read leaves no lines from the previous
            // file.
            _model.Session.PreviewLines.Clear();
            if (value == null)
            {
                return;
            }

            //Attempt to force evaluate
            try
            {
                if (InputDataFileSkimmer.ReadFile(value.FilePath,
                    out List<InputFileLineVM> results ,20,0,false))
                {
                    _model.Session.PreviewLines.Clear();
                    foreach (InputFileLineVM r in results)
                    {
                        // The header is taken only from the first line, and only when
                        // InputHasHeader is set. Otherwise every line is previewed.
                        if (r == results.First() && _model.Session.InputHasHeader)
                        {
                            _model.Session.InputFileHeader = r;
                        }
                        else
                        {
                            _model.Session.PreviewLines.Add(r);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                //File no longer found
                // Setting this to null raises CurrentInputFile and re-enters this method with
                // null, which clears PreviewLines, so it comes before the error row is added.
                _model.Session.CurrentInputFile = null;
                _model.Session.PreviewLines.Clear();
                _model.Session.PreviewLines.Add(new InputFileLineVM { Columns = new[] { "Input file could not be read", e.Message}});
                // The file leaves the visible history only; the Settings history keeps it.
                _model.InputFileHistory.Remove(value);
                MessageBox.Show(string.Format(Strings.Log_FailedLoadDatafile, value.FilePath), "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            //Raise even for UI change
            OnUiChanged?.Invoke(this);
        }

        /// <summary>
        /// Opens the log
        /// </summary>
        public void OpenLog()
        {
            //Only if model has been initialised
            if (_model.Session.BatchProcess != null)
            {
                // A null path means the log could not be written to a temp file.
                string path = Log.OutputLogToTempFile(_model.Session.BatchProcess.Log);
                if (path == null)
                {
                    MessageBox.Show("Failed to generate log file", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                System.Diagnostics.Process.Start("notepad.exe", path);
            }
            //Otherwise, build a basic one
            else
            {
                string path = Log.OutputLogToTempFile(new[] { "Batch not yet run" });
                if (path == null)
                {
                    MessageBox.Show("Failed to generate log file", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                System.Diagnostics.Process.Start("notepad.exe", path);
            }
        }

        /// <summary>
        /// Closes the process
        /// </summary>
        public bool Close()
        {
            // Closing is handed to the processes manager, which receives this session.
            return _processesManager.CloseForProcess(_model.Session);
        }
    }
}
