using System;
using System.Linq;
using System.Windows;
using SharedGUIResources.Controllers;
using SharedGUIResources.Tools;
using SharedGUIResources.Viewmodels;
using ViewerGUI.Viewmodels;
using ViewerGUI.Properties;
using System.Collections.Generic;
using SharedGUIResources.Resources.Localisation;
using static SharedGUIResources.Viewmodels.Pagination;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Collections.Specialized;
using System.ComponentModel;
using static SharedGUIResources.Tools.InputDataFileViewer;

namespace ViewerGUI.Controller
{
    /// <summary>
    /// Controller function for the spell viewer
    /// </summary>
    public class ViewerFunctionControler : IDisposable
    {
        /// <summary>
        /// The session's UseFileHeader choice is pushed into this reader before any file is set, so
        /// the first LineCount and page already honour it.
        /// </summary>
        private readonly ViewerVM _model;
        private readonly IProcessesManager _processesManager;
        private readonly InputDataFileViewer _reader;
		/// <summary>
		/// Raised when the UI needs to be refreshed
		/// </summary>
		public event UIRefreshHandler UiChanged;
		public event InitialisedEventHandler OnInitialised;

		/// <summary>
		/// Class to link view functionality to the model
		/// </summary>
		/// <param name="processesManager"> Manager of processes to close session on </param>
		/// <param name="model"> Data model backing UI </param>
		public ViewerFunctionControler(IProcessesManager processesManager, ViewerVM model)
        {
            _reader = new InputDataFileViewer();
            _model = model;
            _processesManager = processesManager;
			_reader.UseHeaders(model.Session.UseFileHeader);
        }

        private bool _disposed;

        /// <summary>
        /// Dispose function for viewing functionality
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        public void Dispose(bool disposing)
        {
            // Dispose may run twice, once explicitly and once from the finalizer, so unhooking and
            // the settings save happen only once.
            if (_disposed) return;

            // Handlers are removed and settings saved only on an explicit Dispose, never from the
            // finalizer thread. Unhooking stops session events reaching this controller after its
            // tab closes.
            if (disposing)
            {
                _model.Session.PropertyChanged -= SessionOnPropertyChanged;
                _model.Session.RdfFieldMapping.CollectionChanged -= RdfFieldMappingOnCollectionChanged;
                //Release the fields held by the UI
                
                Settings.Default.Save();
            }

            _disposed = true;
        }


        /// <summary>
        /// Destructor ( c# only )
        /// </summary>
        ~ViewerFunctionControler()
        {
            Dispose(false);
        }

        public void Initialise()
        {
            // The history settings stay null until a first file is chosen, because SetRdf and
            // SetDataFile create them on first use.
            if (Settings.Default.RDF_History != null)
            {
                foreach (var item in Settings.Default.RDF_History)
                {
                    _model.RdfFileHistory.Add(new FileVM(item));
                }
            }
            if (Settings.Default.Input_History != null)
            {
                foreach (var item in Settings.Default.Input_History)
                {
                    _model.InputFileHistory.Add(new FileVM(item));
                }
            }
            if (_model.Session.CurrentRdf != null)
            {
                // This swaps the restored Rdf for the matching entry in the history list, adding
                // one if there is none. Handlers are not hooked yet, so RdfChanged does not run
                // here.
                _model.Session.CurrentRdf = ReplaceInList.AddOrRetrieve(_model.RdfFileHistory, new FileVmComparer(), _model.Session.CurrentRdf);
            }
            
            // Header use is applied before the data file loads, so the restored file is read with
            // the right header setting.
            SetHeadersFromFile(_model.Session.UseFileHeader);

			if (_model.Session.CurrentDataFile != null)
			{
				_model.Session.CurrentDataFile = ReplaceInList.AddOrRetrieve(_model.InputFileHistory, new FileVmComparer(), _model.Session.CurrentDataFile);
				// PropertyChanged is not hooked until below, so the assignment above raises no
				// load. DataFileChanged is therefore called directly.
				DataFileChanged(_model.Session.CurrentDataFile);
			}
			//Hook to update data file when filters are reset
			// This happens when headers are changed or new file opened
			_model.Session.PropertyChanged += SessionOnPropertyChanged;
            _model.Session.RdfFieldMapping.CollectionChanged += RdfFieldMappingOnCollectionChanged;

            //tell the UI it is safe to start doing stuff
            if (OnInitialised != null)
            {
                // Raised last, after the handlers are hooked and the first page is loaded.
                OnInitialised(this);
            }
        }

        /// <summary>
        /// Monitors properties for showing changes to settings on UI items
        /// </summary>
        /// <param name="sender">Source of the event</param>
        /// <param name="propertyChangedEventArgs">Name of the property that has changed</param>
        private void SessionOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == nameof(_model.Session.CurrentRdf))
            {
                RdfChanged(_model.Session.CurrentRdf);
            }
			if (propertyChangedEventArgs.PropertyName == nameof(_model.Session.CurrentDataFile))
			{
				DataFileChanged(_model.Session.CurrentDataFile);
			}
			if (propertyChangedEventArgs.PropertyName == nameof(_model.Session.UseFileHeader))
			{
				// The setting is written now but persisted only when Settings.Default.Save runs in
				// Dispose.
				Settings.Default.UseHeader = _model.Session.UseFileHeader;
				SetHeadersFromFile(_model.Session.UseFileHeader);
                // Toggling the header changes which row is the first data row, so the current page
                // is read again.
                LoadPageData();
            }
            
        }

        /// <summary>
        /// Responds to the event when a new Rdf is selected
        /// </summary>
        /// <param name="value">Currently selected Rdf</param>
        private void RdfChanged(FileVM value)
        {
            List<RdfFieldDefinition> fields;
            // A failed load, as on the Single Spell page, drops the mapping and deselects the file,
            // which re-enters here with null. The path comes from the session, not from value.
            if (value == null) { return; }
            if (RdfReader.LoadRDFDefinition(_model.Session.CurrentRdf.FilePath, out fields))
            {
                // Clear raises a Reset, which redraws through RdfFieldMappingOnCollectionChanged.
                // Each later Add is ignored there, and the final UiChanged redraws once the list
                // is full.
                _model.Session.RdfFieldMapping.Clear();
                fields.ForEach(t => _model.Session.RdfFieldMapping.Add(t));
                _model.Session.Log.Add(Log.GenerateLogString(string.Format(Strings.Log_ChangedRdf, value.FilePath)));
            }
            else
            {
                _model.RdfFileHistory.Remove(value);
                _model.Session.RdfFieldMapping.Clear();
                _model.Session.CurrentRdf = null;
                _model.Session.Log.Add(Log.GenerateLogString(string.Format(Strings.Log_FailedLoadRdf, value.FilePath)));
            }
            if (UiChanged != null) { UiChanged(this); }
        }

        private void RdfFieldMappingOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // Only Reset triggers a redraw, so adding fields one at a time does not redraw for
            // every item.
            if (args.Action == NotifyCollectionChangedAction.Reset)
            {
                
                if (UiChanged != null) { UiChanged(this); }
            }
        }

        /// <summary>
        /// Triggered when a new data file is selected
        /// </summary>
        /// <param name="value">SelectedData file</param>
        private void DataFileChanged(FileVM value)
        {
            // Lines are cleared before the null check, so deselecting a file leaves an empty grid.
            _model.SampleLines.Clear();
            if (value == null) { return; }
            _model.Session.Log.Add(Log.GenerateLogString(string.Format(Strings.Log_ChangedDatafile, value.FilePath)));
	        // A failed or throwing SetFile is reported. The header setup and the page load below
	        // still run.
	        try
	        {
				//The meat of the file handling occurs here
				//if SetFile is successful (clean read of file, db, categoriess) then continue
				if (_reader.SetFile(value.FilePath, false, _model.Session.RestoreFilters))
				{
					//reset pagination to start from the beginning of the file
					_model.Pagination.Navigate(PageNavigationOperation.First);
					//set the total number of possible records
					_model.Pagination.TotalRecords = _reader.LineCount();  //file count
					// Each page holds 100 rows. The reader is asked for this many lines per page.
					_model.Pagination.PageSize = 100;  //Default of 100 - may be user setting
				}
				else
				{
					//The file load failed
					MessageBox.Show("Unable to load file");
				}
			}
	        catch (Exception ex)
	        {
				MessageBox.Show("Unable to load file: " + ex.Message);
	        }
			//If the rdf wasn't selected by the user then use file headers instead
	        if (_model.Session.CurrentRdf == null)
	        {
		        SetHeadersFromFile(_model.Session.UseFileHeader);
			}
			// This runs even when SetFile failed or threw. LoadPageData catches its own errors and
			// shows them as a row in the grid.
			LoadPageData();

            if (UiChanged != null) { UiChanged(this); }
        }

        /// <summary>
        /// Sets the Rdf file to use for translation
        /// </summary>
        /// <param name="value">Path to file (or custom entry value)</param>
        public void SetRdf(string value)
        {
            if (Settings.Default.RDF_History == null) { Settings.Default.RDF_History = new StringCollection(); }
            FileHistory.AddOrUpdateHistory(Settings.Default.RDF_History, value);
            // Assigning CurrentRdf reaches RdfChanged through SessionOnPropertyChanged, which
            // loads the field mapping.
            _model.Session.CurrentRdf = ReplaceInList.AddOrRetrieve(_model.RdfFileHistory, new FileVmComparer(), new FileVM(value));
        }

        /// <summary>
        /// Sets the data file (that contains the DataPack fields) to use for translation
        /// </summary>
        /// <param name="value">File to use as DataPacks</param>
        public void SetDataFile(string value)
        {
            if (Settings.Default.Input_History == null) { Settings.Default.Input_History = new StringCollection(); }
            FileHistory.AddOrUpdateHistory(Settings.Default.Input_History, value);
	        // This must come before the assignment below. That assignment runs DataFileChanged,
	        // which passes RestoreFilters to SetFile, so a newly chosen file opens unfiltered.
	        _model.Session.RestoreFilters = null;
			_model.Session.CurrentDataFile = ReplaceInList.AddOrRetrieve(_model.InputFileHistory, new FileVmComparer(), new FileVM(value));
        }

		/// <summary>
		/// Sets the column headers from the first row of the file
		/// </summary>
		/// <param name="useHeaders">Whether the first row of the file holds the headers</param>
		private void SetHeadersFromFile(bool useHeaders)
	    {
		    _reader.UseHeaders(useHeaders);
		    // The header choice is applied to the reader even with no file, so it is ready for the
		    // next file.
		    if(_model.Session.CurrentDataFile == null){return;}
		    _model.Pagination.TotalRecords = _reader.LineCount();
		    if (UiChanged != null) { UiChanged(this); }
		}

	    /// <summary>
	    /// Performs a navigation operation and loads the next set of data (if available and movement required)
	    /// </summary>
	    /// <param name="operation">Navigation type</param>
	    public void Navigate(PageNavigationOperation operation)
	    {
			//Perform the operation then load the next data page
		    if (_model.IsLoading) { return; }
		    // The flag is set before queuing, so clicks that arrive while a load is pending are
		    // dropped. Invoke blocks the caller until the work runs at Background priority.
		    _model.IsLoading = true;
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				if (_model.Session.CurrentDataFile == null)
				{
					// The flag must be cleared on this early exit, or navigation and filter edits
					// would stay blocked.
					_model.IsLoading = false;
					return;
				}
				_model.Pagination.Navigate(operation);
				LoadPageData();
			}), System.Windows.Threading.DispatcherPriority.Background);
		}

		/// <summary>
		/// Loads the current page of data from the input file and updates the UI
		/// </summary>
		private void LoadPageData()
		{
		    try
		    {
				_model.IsLoading = true;
				List<InputFileLineVM> filePage;
				// The grid is replaced only when FillBuffer returns true; otherwise the previous
				// page stays on screen. The skip count comes from the current page.
				if (_reader.FillBuffer(out filePage, _model.Pagination.PageSize, _model.Pagination.GetLogicalRecordsToSkip()))
				{
					_model.SampleLines.Clear();
					filePage.ForEach(t => _model.SampleLines.Add(t));
				}
			}
			catch (Exception ex)
		    {
				MessageBox.Show("Error opening input file", "Warning");
				_model.SampleLines.Clear();
			    _model.SampleLines.Add(new InputFileLineVM{Columns = new[]{"Error loading file", ex.Message}});
			}
			
			// Reached on success and on error, so a failed read never leaves IsLoading set.
			_model.IsLoading = false;
		}

		/// <summary>
		/// Open the log file in notepad
		/// </summary>
		public void OpenLog()
	    {
			string logFile = Log.OutputLogToTempFile(_model.Session.Log);
            if (logFile == null)
            {
				MessageBox.Show("Failed to generate log file", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            //Call notepad with an argument
            Process.Start("notepad.exe", logFile);
        }

	    public void LaunchSingleSpell(InputFileLineVM line)
	    {
			//Check that we have the basic information to even start
		    if (line == null || _model.Session.CurrentRdf == null || _model.Session.RdfFieldMapping == null ||
		        !_model.Session.RdfFieldMapping.Any())
		    {
			    return;
		    }
		    var fields = new List<string>();
		    var values = new List<string>();
		    foreach (var item in _model.Session.RdfFieldMapping)
		    {
			    // FieldNumber is 1-based, so field 1 reads Columns[0]. Fields past the end of the
			    // line are skipped: on a 5-column line, field 6 gives 5 >= 5 and is skipped. So are
			    // unmapped fields (a blank column reads as -1).
			    if (item.FieldNumber - 1 >= line.Columns.Length || item.FieldNumber < 1)
			    {
				    continue;
			    }
			    fields.Add(item.FieldName);
				values.Add(line.Columns[item.FieldNumber-1]);
		    }

		    // Names and values are added together, so the nth entry in Fields pairs with the nth
		    // entry in Values. Each is quoted as in a CSV line, so a comma inside a cell stays in it.
		    string CsvLine(List<string> cells) => string.Join(",", cells.Select(t => "\"" + t.Replace("\"", "\"\"") + "\""));
		    var data = new Dictionary<string, string>() {{"Rdf", _model.Session.CurrentRdf.FilePath},
		        {"Fields", CsvLine(fields)},
		        { "Values", CsvLine(values)}
			};
		    _processesManager.CreateNewProcess(Strings.Single_Process_Name, data);
	    }

		/// <summary>
		/// Initialises or updates the filter for the selected column
		/// </summary>
		/// <param name="i">Column</param>
		public void StartEditFilter(int i)
	    {
		    _model.FilterColumn = i;
		    var selected = _reader.GetFilter().FirstOrDefault( t => t.ColumnIndex == i);
		    // An empty string means the column has no filter.
		    _model.FilterInput = selected == null ? "" : selected.ToMatch;
	    }

		/// <summary>
		/// Updates the selected column filter and applies the file filters
		/// </summary>
		public void EndEditFilter()
	    {
		    if (_model.IsLoading) { return; }
		    _model.IsLoading = true;

			// InvokeAsync returns at once. IsLoading, set above, blocks new edits until this work
			// clears it.
			Application.Current.Dispatcher.InvokeAsync(new Action(() =>
			{
				// A null or empty input removes the filter; StartEditFilter sets an empty string for
				// a column with none.
				if (string.IsNullOrEmpty(_model.FilterInput))
			    {
					//remove the filter if it exists
				    var filter = _reader.GetFilter().FirstOrDefault(t => t.ColumnIndex == _model.FilterColumn);
				    if (filter != null)
				    {
					    _reader.RemoveColumnFilter(filter);
				    }
			    }
			    else
			    {
					//Add or update filter
				    _reader.AddOrUpdateColumnFilter(new  ColumnFilter{ColumnIndex = _model.FilterColumn, ToMatch = _model.FilterInput, FilterRegex = new Regex(WildcardToRegex(_model.FilterInput)) });
			    }
				//reset pagination
			    _model.Pagination.CurrentPage = 1;
				//update the line count
			    _model.Pagination.TotalRecords = _reader.LineCount();
				//save the current filter set so it can be restored simply between batch passes
			    _model.Session.RestoreFilters = _reader.GetFilter().ToList();
				//load a new page
				LoadPageData();
				//redraw
				UiChanged(this);
				// Cleared only after the page is reloaded and redrawn.
				_model.IsLoading = false;

			}), System.Windows.Threading.DispatcherPriority.Background);
	    }


	    /// <summary>
	    /// Convert Simple Wildcards to Regex syntax
	    /// </summary>
	    /// <seealso href="https://stackoverflow.com/questions/6907617/convert-simple-wildcards-to-regex-one-liner"/>
		public static string WildcardToRegex(string pattern) {
		    // Escape turns * and ? into \* and \?, which are then rewritten; all other characters
		    // stay literal. The anchors force a whole-cell match: "ab*" becomes "^ab.*$", and
		    // "a?c" matches "abc" but not "abcd".
		    return "^" + Regex.Escape(pattern).
			                    Replace("\\*", ".*").
			                    Replace("\\?", ".") 
		                                            + "$";
	    }

	    internal void ClearFilters()
	    {
		    _reader.ClearFilter();
			//reset the file page
		    _model.Pagination.CurrentPage = 1;
		    //update the total record count (filters set to all returns the line count - 1 (i.e. header))
			_model.Pagination.TotalRecords = _reader.LineCount();
			//clear the stored filters
		    _model.Session.RestoreFilters = null;
		    //force reload the page
			LoadPageData();
		    UiChanged(this);
		    _model.IsLoading = false;
	    }

	    public bool IsColumnFiltered(int filterColumn)
	    {
		    // Filters are keyed by column index, with at most one looked up per column.
		    return _reader.GetFilter().Any(t => t.ColumnIndex == filterColumn);
	    }

	    public string GetFilterText(int i)
	    {
		    var filter = _reader.GetFilter().FirstOrDefault(t => t.ColumnIndex == i);
		    // A missing filter and an empty ToMatch both return an empty string.
		    return filter == null || string.IsNullOrEmpty(filter.ToMatch) ? string.Empty : filter.ToMatch;
		}


	    public IList<string> GetColumns()
	    {
		    return _reader.GetHeader();
	    }

        /// <summary>
        /// Clear the resource associated with this control (i.e. any open documents or sub processes ) before its tab is closed
        /// </summary>
        public bool Close()
        {
            // Closing is handed to the process manager, keyed on this tab's session.
            return _processesManager.CloseForProcess(_model.Session);
        }
    }
}
