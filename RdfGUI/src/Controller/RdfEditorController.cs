/*
 * Edits an RDF field mapping for a WPF editor by keeping the session's list of RdfFieldDefinition
 * rows in step with the chosen RDF file, database algorithm and sample data file. Initialise loads
 * saved histories and the current selections, then subscribes to session and collection events;
 * after that, changing CurrentRdf, CurrentDatabase or CurrentDataFile on the session drives
 * RdfChanged, DatabaseChanged or DataFileChanged through Session_OnPropertyChanged. Loading an RDF
 * may pick a database, and picking a database replaces the schema-driven rows, reusing earlier
 * rows of the same name so user edits survive. Every add, remove and property change on a row is
 * recorded in an UndoHistory whose callback replays add and remove actions, and each edit reruns
 * ValidateFieldMap, whose flags decide whether SaveRdf may write.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Obtanix.Grouper.PluginLoader;
using Obtanix.Grouper.RdfMapping;
using Obtanix.Grouper.SchemaReader;
using Schema = Obtanix.Grouper.SchemaReader.Schema;
using SharedGUIResources.Controllers;
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Tools;
using SharedGUIResources.Viewmodels;

namespace RdfGUI.Controller
{
  /// <summary>
  /// Owns event subscriptions on the session, its field collection and each field row, so Dispose
  /// must run to detach them and to persist the file histories in user settings.
  /// </summary>
  internal class RdfEditorController : IDisposable
    {
        /// <summary>
        /// Records collection and property edits; multi-step operations wrap their changes in
        /// StartTransaction/EndTransaction so they form one undo step, and a database switch or
        /// collection reset clears it.
        /// </summary>
        private readonly UndoHistory _undoHistory;
        private readonly RdfGUI.Viewmodels.RdfVM _model;
        private readonly PluginManager _database;
        private readonly RdfMapping _mapping;
        /// <summary>
        /// Schemas keyed by plugin name, then by algorithm name, as indexed in DatabaseChanged.
        /// </summary>
        private readonly Dictionary<string, Schema> _schemas;
        /// <summary>
        /// Set for the duration of a ValidateFieldMap pass so a nested call returns at once.
        /// </summary>
        private bool _isValidating;
        private IProcessesManager _processesManager;
        private bool _disposed = false;

        public event InitialisedEventHandler OnInitialised;

        public event UIRefreshHandler UIChanged;

        public RdfEditorController(RdfGUI.Viewmodels.RdfVM model, PluginManager database, RdfMapping mapping, Dictionary<string, Schema> schema,
            IProcessesManager processesManager)
        {
            _model = model;
            _database = database;
            _mapping = mapping;
            _schemas = schema;
            _processesManager = processesManager;
            _undoHistory = new UndoHistory(UndoCallback, 5);
        }

        ~RdfEditorController()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only an explicit Dispose call unhooks events and saves settings; the finalizer path just
        /// marks the instance disposed, because the objects it would touch may already be gone.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (_disposed) { return; }
            if (disposing)
            {
                // Rows still in the mapping are detached here; rows removed earlier were already
                // detached by the Remove branch of the collection handler.
                foreach (RdfFieldDefinition definition in _model.Session.RdfFieldMapping)
                {
                    definition.PropertyChanged -= FieldDefinition_PropertyChanged;
                    definition.PropertyValueChanged -= FieldDefinition_PropertyValueChanged;
                }
                _model.Session.RdfFieldMapping.CollectionChanged -= RdfFieldMapping_OnCollectionChanged;
                _model.Session.PropertyChanged -= Session_OnPropertyChanged;
                // Saves the Input_History and RDF_History collections that SetDataFile and SetRdf
                // updated.
                Properties.Settings.Default.Save();
            }
            _disposed = true;
        }

        /// <summary>
        /// Replays one recorded add or remove action; property edits are not handled here. A
        /// removal is the inverse of an addition, so it is rewritten as AddFields with the
        /// direction flipped: undoing a removal (redo false) becomes redoing an add, which puts the
        /// rows back.
        /// </summary>
        private void UndoCallback(string actionName, object args, bool redo)
        {
            if (actionName == "RemoveFields")
            {
                actionName = "AddFields";
                redo = !redo;
            }

            if (actionName == "AddFields")
            {
                // Args that are not a list of definitions are ignored.
                if (args is List<RdfFieldDefinition> fieldList)
                {
                    if (redo)
                    {
                        foreach (RdfFieldDefinition definition in fieldList)
                        {
                            _model.Session.RdfFieldMapping.Add(definition);
                        }
                    }
                    else
                    {
                        foreach (RdfFieldDefinition definition in fieldList)
                        {
                            _model.Session.RdfFieldMapping.Remove(definition);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Must run once before the editor is used: the session handlers are attached only at the
        /// end, so the assignments to CurrentDataFile and CurrentRdf made here do not fire them and
        /// the matching change methods are called directly instead.
        /// </summary>
        public void Initialise()
        {
            // Builds the database choices from the plugin manager and schemas; later lookups of
            // CurrentDatabase match against this list.
            _model.Databases = PluginManagerToDatabaseVMConverter.Convert(_database, _schemas);

            if (Properties.Settings.Default.Input_History != null)
            { foreach (string filePath in Properties.Settings.Default.Input_History) { _model.InputFileHistory.Add(new FileVM(filePath)); } }

            if (Properties.Settings.Default.RDF_History != null)
            { foreach (string filePath in Properties.Settings.Default.RDF_History) { _model.RdfFileHistory.Add(new FileVM(filePath)); } }

            // Hooks rows restored with the session, because the collection handler that normally
            // hooks added rows is not subscribed yet.
            foreach (RdfFieldDefinition definition in _model.Session.RdfFieldMapping)
            {
                definition.PropertyChanged += FieldDefinition_PropertyChanged;
                definition.PropertyValueChanged += FieldDefinition_PropertyValueChanged;
            }

            if (_model.Session.CurrentDataFile != null)
            {
                // Points the session at the matching entry of the history list, so the selection
                // and the list share one FileVM instance.
                _model.Session.CurrentDataFile =
                    ReplaceInList.AddOrRetrieve(_model.InputFileHistory, new FileVmComparer(),
                        _model.Session.CurrentDataFile);
                DataFileChanged(_model.Session.CurrentDataFile);
            }

            if (_model.Session.CurrentRdf != null)
            {
                _model.Session.CurrentRdf = ReplaceInList.AddOrRetrieve(_model.RdfFileHistory, new FileVmComparer(),
                    _model.Session.CurrentRdf);
                // A restored session that already has rows keeps them; only an empty mapping is
                // rebuilt from the RDF file and the database.
                if (!_model.Session.RdfFieldMapping.Any())
                {
                    RdfChanged(_model.Session.CurrentRdf);
                    if (_model.Session.CurrentDatabase != null)
                    {
                        DatabaseChanged(_model.Session.CurrentDatabase);
                    }

                    // Rows added by RdfChanged and DatabaseChanged above were added while the
                    // collection handler was still unsubscribed, so they are hooked here; in this
                    // branch the loop above hooked nothing because the mapping was empty.
                    foreach (RdfFieldDefinition definition in _model.Session.RdfFieldMapping)
                    {
                        definition.PropertyChanged += FieldDefinition_PropertyChanged;
                        definition.PropertyValueChanged += FieldDefinition_PropertyValueChanged;
                    }
                }
            }
            else
            {
                // With no RDF chosen, selects the placeholder entry whose path and name are both
                // the new-RDF friendly name; later code recognises an unsaved mapping by comparing
                // FilePath with that string.
                _model.Session.CurrentRdf= ReplaceInList.AddOrRetrieve(_model.RdfFileHistory, new FileVmComparer(), new FileVM { FilePath = Strings.Rdf_NewRdf_FriendlyName, FriendlyName = Strings.Rdf_NewRdf_FriendlyName });
            }

            if (_model.Session.CurrentDatabase != null)
            {
                // Swaps the restored database for the equal entry of the freshly built list by
                // plugin and algorithm; if none matches, CurrentDatabase becomes null.
                _model.Session.CurrentDatabase = _model.Databases.FirstOrDefault(
                    t => t.Plugin == _model.Session.CurrentDatabase.Plugin &&
                         t.Algorithm == _model.Session.CurrentDatabase.Algorithm);
            }

            _model.Session.PropertyChanged += Session_OnPropertyChanged;
            _model.Session.RdfFieldMapping.CollectionChanged += RdfFieldMapping_OnCollectionChanged;
            OnInitialised?.Invoke(this);
        }

        public bool CheckSave()
        {
            return IsValidRdf();
        }

        /// <summary>
        /// Refuses to write while any row carries a validation flag. After a successful write,
        /// switching CurrentRdf to the new path fires RdfChanged, which clears the mapping and
        /// reloads it from the file just written.
        /// </summary>
        public void SaveRdf(string fileName)
        {
            if (!IsValidRdf())
            {
                MessageBox.Show(Strings.Rdf_Save_Error, "Warning");
                _model.Session.Log.Add(Log.GenerateLogString(Strings.Rdf_Save_Error));
                return;
            }

            if (RdfWriter.SaveRDFDefinition(fileName, _model.Session.RdfFieldMapping))
            {
                _model.Session.Log.Add(Log.GenerateLogString(string.Format(Strings.Log_Saved, fileName)));

                // Saving under the file already selected keeps the current rows and only clears
                // the unsaved flag.
                if (_model.Session.CurrentRdf == null || _model.Session.CurrentRdf.FilePath != fileName)
                {
                    SetRdf(fileName);
                }

                _model.Session.UnsavedChanges = false;
            }

        }

        /// <summary>
        /// Clearing the collection raises a Reset, which empties the undo history; the schema rows
        /// for the current database are then rebuilt, so required fields come back with no user
        /// settings.
        /// </summary>
        public void ClearAll()
        {
            _model.Session.RdfFieldMapping.Clear();
            _model.Session.UnsavedChanges = false;
            if (_model.Session.CurrentDatabase != null)
            {
                DatabaseChanged(_model.Session.CurrentDatabase);
            }
            _model.Session.Log.Add(Log.GenerateLogString(Strings.Rdf_ToolTip_Button_Clear));
        }

        /// <summary>
        /// Takes a zero-based grid column and frees it: FieldNumber is one-based, so column 2
        /// clears every row whose FieldNumber is 3, setting it to -1, the unassigned value.
        /// </summary>
        public void ClearRdfFieldColumn(int columnIndex)
        {
            columnIndex++;
            foreach (RdfFieldDefinition definition in _model.Session.RdfFieldMapping)
            {
                if (definition.FieldNumber == columnIndex)
                {
                    definition.FieldNumber = -1;
                }
            }
        }

        /// <summary>
        /// Inserts a blank, optional, non-schema row directly after the given one; if the row is
        /// not in the mapping, IndexOf gives -1 and the new row goes to the top.
        /// </summary>
        public void AddToField(RdfFieldDefinition field)
        {
            _model.Session.RdfFieldMapping.Insert(_model.Session.RdfFieldMapping.IndexOf(field) + 1,
                new RdfFieldDefinition { FieldName = "", RequiredField = false, SchemaField = false });
        }

        /// <summary>
        /// Removes the chosen rows as one undo step; null entries and required rows are skipped, so
        /// required fields cannot be deleted this way.
        /// </summary>
        public void RemoveDefinitions(List<RdfFieldDefinition> toDelete)
        {
            _undoHistory.StartTransaction();
            foreach (RdfFieldDefinition definitionVm in toDelete)
            {
                if (definitionVm != null && !definitionVm.RequiredField)
                {
                    _model.Session.RdfFieldMapping.Remove(definitionVm);
                }
            }
            _undoHistory.EndTransaction();
        }

        /// <summary>
        /// Keeps column numbers unique by first clearing whichever row held the column, then
        /// assigning it; column 0 becomes FieldNumber 1.
        /// </summary>
        public void SetRdfFieldToColumn(RdfFieldDefinition fieldDef, int columnIndex)
        {
            ClearRdfFieldColumn(columnIndex);
            fieldDef.FieldNumber = columnIndex + 1;
        }

        /// <summary>
        /// Assigns consecutive columns from startIndex as one undo step: with startIndex 2 and
        /// three rows, they get FieldNumbers 3, 4 and 5, and any other rows that held those numbers
        /// are set to -1.
        /// </summary>
        public void SetRdfFieldsToColumns(List<RdfFieldDefinition> fieldDefs, int startIndex)
        {
            _undoHistory.StartTransaction();
            for (int i = 0; i < fieldDefs.Count; i++)
            {
                ClearRdfFieldColumn(startIndex + i);
                fieldDefs[i].FieldNumber = startIndex + i + 1;
            }
            _undoHistory.EndTransaction();
        }

        /// <summary>
        /// Records the path in the persisted RDF history and selects it, which triggers RdfChanged
        /// once Initialise has subscribed. The placeholder entry is then passed to AddOrRetrieve
        /// again so the new-RDF choice stays in the history list.
        /// </summary>
        public void SetRdf(string path)
        {
            if (Properties.Settings.Default.RDF_History == null)
            {
                Properties.Settings.Default.RDF_History = new StringCollection();
            }
            FileHistory.AddOrUpdateHistory(Properties.Settings.Default.RDF_History, path);
            _model.Session.CurrentRdf = ReplaceInList.AddOrRetrieve(_model.RdfFileHistory, new FileVmComparer(), new FileVM(path));
            ReplaceInList.AddOrRetrieve(_model.RdfFileHistory, new FileVmComparer(), new FileVM { FilePath = Strings.Rdf_NewRdf_FriendlyName, FriendlyName = Strings.Rdf_NewRdf_FriendlyName });
        }

        /// <summary>
        /// Same pattern for the input data file; selecting it triggers DataFileChanged, which
        /// reloads the sample lines.
        /// </summary>
        public void SetDataFile(string path)
        {
            if (Properties.Settings.Default.Input_History == null)
            {
                Properties.Settings.Default.Input_History = new StringCollection();
            }

            FileHistory.AddOrUpdateHistory(Properties.Settings.Default.Input_History, path);
            _model.Session.CurrentDataFile = ReplaceInList.AddOrRetrieve(_model.InputFileHistory, new FileVmComparer(),
                new FileVM(path));
        }

        /// <summary>
        /// Writes the session log to a temporary file and opens it in Notepad; a null path from the
        /// writer means no file was produced.
        /// </summary>
        public void OpenLog()
        {
            string tmpFile = Log.OutputLogToTempFile(_model.Session.Log);

            if ( tmpFile == null )
            {
                MessageBox.Show( "Failed to generate log file", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning );
                return;
            }
            
            Process.Start( "notepad.exe", tmpFile );
        }

        /// <summary>
        /// Reads the flags set by ValidateFieldMap together with each row's own IsValid; one
        /// flagged row makes the whole mapping unsavable, and an empty mapping counts as valid.
        /// </summary>
        private bool IsValidRdf()
        {
            foreach (RdfFieldDefinition definitionVm in _model.Session.RdfFieldMapping)
            {
                if (definitionVm.HasDuplicateFieldPos || definitionVm.HasDuplicateName || !definitionVm.IsValid || definitionVm.HasInvalidExtract || definitionVm.HasInvalidPicture)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Recomputes the duplicate-name, duplicate-position, picture and extract flags for all
        /// rows in one pass. A message is logged only when a flag turns on, not each time it stays
        /// on, so repeated edits do not flood the log.
        /// </summary>
        private void ValidateFieldMap()
        {
            if (_isValidating) { return; }
            _isValidating = true;
            Dictionary<string, RdfFieldDefinition> names = new Dictionary<string, RdfFieldDefinition>();
            Dictionary<int, RdfFieldDefinition> pos = new Dictionary<int, RdfFieldDefinition>();
            foreach (RdfFieldDefinition definitionVm in _model.Session.RdfFieldMapping)
            {
                if (definitionVm.FieldName != null)
                {
                    // The first row with a name is stored, and any later row with the same name
                    // flags both. With names A, B, A, the first A is set false when seen and then
                    // true when the third row arrives.
                    if (names.ContainsKey(definitionVm.FieldName))
                    {
                        if (!definitionVm.HasDuplicateName)
                        {
                            _model.Session.Log.Add(Log.GenerateLogString(string.Format("{0} {1}",
                                Strings.Rdf_Log_Validation_DuplicateName, definitionVm.FieldName)));
                        }

                        names[definitionVm.FieldName].HasDuplicateName = true;
                        definitionVm.HasDuplicateName = true;
                    }
                    else
                    {
                        names.Add(definitionVm.FieldName, definitionVm);
                        definitionVm.HasDuplicateName = false;
                    }
                }
                else
                {
                    definitionVm.HasDuplicateName = false;
                }
                // Only positive numbers are checked; -1 and 0 mean the row is unassigned and are
                // never duplicates.
                if (definitionVm.FieldNumber > 0)
                {
                    if (pos.ContainsKey(definitionVm.FieldNumber))
                    {
                        if (!definitionVm.HasDuplicateFieldPos)
                        {
                            _model.Session.Log.Add(Log.GenerateLogString(string.Format("{0} {1}",
                                Strings.Rdf_Log_Validation_DuplicatePos, definitionVm.FieldNumber)));
                        }

                        pos[definitionVm.FieldNumber].HasDuplicateFieldPos = true;
                        definitionVm.HasDuplicateFieldPos = true;
                    }
                    else
                    {
                        pos.Add(definitionVm.FieldNumber, definitionVm);
                        definitionVm.HasDuplicateFieldPos = false;
                    }
                }
                else
                {
                    definitionVm.HasDuplicateFieldPos = false;
                }

                // An empty picture is allowed; a non-empty one must match the pattern held in the
                // resource string.
                if (!string.IsNullOrEmpty(definitionVm.FieldPicture))
                {
                    if (!Regex.IsMatch(definitionVm.FieldPicture, Strings.Rdf_Picture_ValidRegex))
                    {
                        if (!definitionVm.HasInvalidPicture)
                        {
                            _model.Session.Log.Add(Log.GenerateLogString(string.Format("{0} {1}",
                                Strings.Rdf_Log_Validation_InvalidPicture, definitionVm.FieldName)));
                        }

                        definitionVm.HasInvalidPicture = true;
                    }
                    else
                    {
                        definitionVm.HasInvalidPicture = false;
                    }
                }
                else
                {
                    definitionVm.HasInvalidPicture = false;
                }

                // Same rule for the extract expression, with its own pattern.
                if (!string.IsNullOrEmpty(definitionVm.FieldExtract))
                {
                    if (!Regex.IsMatch(definitionVm.FieldExtract, Strings.Rdf_Extract_ValidRegex))
                    {
                        if (!definitionVm.HasInvalidExtract)
                        {
                            _model.Session.Log.Add(Log.GenerateLogString(string.Format("{0} {1}",
                                Strings.Rdf_Log_Validation_InvalidExtract, definitionVm.FieldName)));
                        }

                        definitionVm.HasInvalidExtract = true;
                    }
                    else
                    {
                        definitionVm.HasInvalidExtract = false;
                    }
                }
                else
                {
                    definitionVm.HasInvalidExtract = false;
                }
            }
            _isValidating = false;
        }

        internal bool CanRedo()
        {
            return _undoHistory.HasRedoHistory();
        }

        internal bool CanUndo()
        {
            return _undoHistory.HasUndoHistory();
        }

        /// <summary>
        /// Ensures a row exists for a schema field, in three steps: update a row already in the
        /// mapping; else re-add a row of that name from the removed set, which keeps its column,
        /// picture and extract; else add a new row. SchemaField is OR-ed, so an existing schema
        /// mark is never cleared here.
        /// </summary>
        private void AddFieldFromRdf(string fieldName, IEnumerable<RdfFieldDefinition> fieldsToRemove, bool required = true, bool schema = false, bool isArray = false)
        {
            RdfFieldDefinition definition =
                _model.Session.RdfFieldMapping.FirstOrDefault(t => t.FieldName == fieldName);

            if (definition != null)
            {
                definition.RequiredField = required;
                definition.SchemaField |= schema;
                definition.IsArray = isArray;
                return;
            }

            definition = fieldsToRemove.FirstOrDefault(t => t.FieldName == fieldName);

            if (definition != null)
            {
                definition.RequiredField = required;
                definition.SchemaField |= schema;
                definition.IsArray = isArray;
                _model.Session.RdfFieldMapping.Add(definition);
                return;
            }

            _model.Session.RdfFieldMapping.Add(new RdfFieldDefinition
            {
                FieldName = fieldName,
                RequiredField = required,
                SchemaField = schema,
                IsArray = isArray
            });
        }

        /// <summary>
        /// Reacts to a new RDF selection by clearing the mapping, which resets undo history and
        /// unsaved state. For the placeholder it rebuilds only the schema rows of the current
        /// database; for a real file it loads the rows and chooses a database.
        /// </summary>
        private void RdfChanged(FileVM value)
        {
            _model.Session.RdfFieldMapping.Clear();
            _model.Session.UnsavedChanges = false;
            if (_model.Session.CurrentRdf == null || _model.Session.CurrentRdf.FilePath == Strings.Rdf_NewRdf_FriendlyName)
            {
                if (_model.Session.CurrentDatabase != null)
                {
                    DatabaseChanged(_model.Session.CurrentDatabase);
                }
                return;
            }

            // On load failure the mapping stays empty and only a log line is written.
            if (RdfReader.LoadRDFDefinition(_model.Session.CurrentRdf.FilePath, out List<RdfFieldDefinition> definitions))
            {
                _model.Session.Log.Add(Log.GenerateLogString(string.Format(Strings.Log_ChangedRdf, value.FilePath)));
                definitions.ForEach(t => _model.Session.RdfFieldMapping.Add(t));

                // When the mapping layer finds a best algorithm for the loaded names, assigning
                // CurrentDatabase leads to DatabaseChanged through the session property handler;
                // if no entry matches, the assignment is null.
                if (_mapping.DetermineBestAlgorithm(definitions.Select(t => t.FieldName).ToList(), out string plugin,
                    out string algorithm, false))
                {
                    _model.Session.CurrentDatabase = _model.Databases.FirstOrDefault(t => t.Plugin == plugin && t.Algorithm == algorithm);
                }
                else if (_model.Session.CurrentDatabase != null)
                {
                    DatabaseChanged(_model.Session.CurrentDatabase);
                }
                else
                {
                    UIChanged?.Invoke(this);
                }
                // Runs last so the flags reflect the loaded rows together with any schema rows
                // added above.
                ValidateFieldMap();
            }
            else
            {
                _model.Session.Log.Add(Log.GenerateLogString(string.Format(Strings.Log_FailedLoadRdf, value.FilePath)));
            }
        }

        /// <summary>
        /// Rebuilds the schema-driven rows and array counters for a database. When a real RDF is
        /// selected but scores no fitness for the algorithm, the selection switches to the
        /// placeholder instead, and RdfChanged then rebuilds from scratch.
        /// </summary>
        private void DatabaseChanged(DatabaseVM db)
        {
            // Counters are cleared even when db is null, so no array counter survives a cleared
            // database.
            _model.Session.RdfFieldCounts.Clear();
            if (db == null) { return; }
            if (_model.Session.CurrentRdf != null && _model.Session.CurrentRdf.FilePath != Strings.Rdf_NewRdf_FriendlyName)
            {
                if (_mapping.GetRdfFitnessForAlgorithm(_model.Session.RdfFieldMapping.Select(t => t.FieldName).ToList(), db.Plugin, db.Algorithm) <= 0)
                {
                    _model.Session.CurrentRdf = ReplaceInList.AddOrRetrieve(_model.RdfFileHistory, new FileVmComparer(), new FileVM { FilePath = Strings.Rdf_NewRdf_FriendlyName, FriendlyName = Strings.Rdf_NewRdf_FriendlyName });
                    return;
                }
            }
            // Schema rows are taken out but kept in fieldsToRemove, so AddFieldFromRdf can put the
            // same objects back with the user's column, picture and extract intact; rows not from
            // the schema stay untouched.
            List<RdfFieldDefinition> fieldsToRemove = _model.Session.RdfFieldMapping.Where(t => t.SchemaField).ToList();
            foreach (RdfFieldDefinition definitionVm in fieldsToRemove)
            {
                _model.Session.RdfFieldMapping.Remove(definitionVm);
            }
            _ = _schemas[_model.Session.CurrentDatabase.Plugin].Algorithms[_model.Session.CurrentDatabase.Algorithm];
            // Fields marked rdfIgnore get no row; plain fields become one schema row whose
            // required flag comes from the schema.
            foreach (Field field in _mapping.GetFields(db.Plugin, db.Algorithm))
            {
                if (!field.rdfIgnore)
                {
                    if (field.array == null)
                    {
                        AddFieldFromRdf(field.name, fieldsToRemove, field.required, true, false);
                    }
                    else
                    {
                        // For an array, the row count comes from the highest number found in
                        // existing names that start with the field name: rows ending in 1 to 12
                        // give 12. With no such row, maxVal stays -1 and the schema's default size
                        // is used.
                        int maxVal = -1;
                        foreach (RdfFieldDefinition fieldVm in _model.Session.RdfFieldMapping
                            .Where(t => t.FieldName.StartsWith(field.name)))
                        {
                            if (FormatConverter.NumberFromStringWithJunk(fieldVm.FieldName, out int val) && val > maxVal)
                            {
                                maxVal = val;
                            }
                        }

                        RdfFieldCount rec = new RdfFieldCount
                        {
                            FieldName = field.name,
                            Label = field.name,
                            Format = field.format,
                            Count = maxVal == -1 ? field.array.defaultSize : maxVal,
                            Min = field.array.minSize
                        };
                        // Editing the counter later resizes the rows through
                        // RdfCount_PropertyChanged.
                        rec.PropertyChanged += RdfCount_PropertyChanged;
                        _model.Session.RdfFieldCounts.Add(rec);
                        for (int i = 0; i < rec.Count; i++)
                        {
                            // Names are built from the schema's format with the field name and a
                            // one-based index. The first minSize entries are required: with
                            // minSize 2 and count 4, entries 1 and 2 are required and 3 and 4 are
                            // optional.
                            AddFieldFromRdf(string.Format(field.format, field.name, i + 1), fieldsToRemove, i < field.array.minSize, true, true);
                        }
                    }
                }
            }

            _model.Session.Log.Add(Log.GenerateLogString(string.Format(Strings.Log_ChangedDatabase, db.FullDescription)));
            // The rebuild cannot be undone, so earlier history, including the add and remove
            // entries recorded during this rebuild, is dropped.
            _undoHistory.Clear();
            UIChanged?.Invoke(this);
        }

        /// <summary>
        /// Loads sample lines from the chosen data file for the preview grid. A read that returns
        /// false leaves the previous lines and logs a failure, while an exception replaces the
        /// lines with one row holding the error message.
        /// </summary>
        private void DataFileChanged(FileVM value)
        {
            try
            {
                if (InputDataFileSkimmer.ReadFile(value.FilePath, out var results, 30, 0, false))
                {
                    _model.SampleLines.Clear();
                    results.ForEach(t => _model.SampleLines.Add(t));
                    _model.Session.Log.Add(Log.GenerateLogString(string.Format(Strings.Log_ChangedDatafile, value.FilePath)));
                }
                else
                {
                    _model.Session.Log.Add(Log.GenerateLogString(string.Format(Strings.Log_FailedLoadDatafile, value.FilePath)));
                }
            }
            catch (Exception ex)
            {
                _model.SampleLines.Clear();
                _model.SampleLines.Add(new InputFileLineVM
                {
                    Columns = new[] { "Input file could not be read", ex.Message }
                });
            }

            UIChanged?.Invoke(this);
        }

        /// <summary>
        /// Turns collection changes into undo entries and keeps row event hooks in step with
        /// membership, so every row in the mapping is hooked exactly once.
        /// </summary>
        private void RdfFieldMapping_OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            if (args.Action == NotifyCollectionChangedAction.Add)
            {
                _undoHistory.AddActionHistory("AddFields", args.NewItems.Cast<RdfFieldDefinition>().ToList());
                foreach (RdfFieldDefinition definition in args.NewItems.Cast<RdfFieldDefinition>())
                {
                    definition.PropertyChanged += FieldDefinition_PropertyChanged;
                    definition.PropertyValueChanged += FieldDefinition_PropertyValueChanged;
                }
            }

            // Removed entries are unhooked, so a row that comes back is hooked only once.
            if (args.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (RdfFieldDefinition definition in args.OldItems.Cast<RdfFieldDefinition>())
                {
                    definition.PropertyChanged -= FieldDefinition_PropertyChanged;
                    definition.PropertyValueChanged -= FieldDefinition_PropertyValueChanged;
                }
            }

            if (args.Action == NotifyCollectionChangedAction.Remove && UIChanged != null)
            {
                // Removals are recorded for undo, revalidated and pushed to the UI only while a
                // UIChanged listener is attached.
                _undoHistory.AddActionHistory("RemoveFields", args.OldItems.Cast<RdfFieldDefinition>().ToList());
                ValidateFieldMap();
                UIChanged(this);
            }

            // A reset carries no item list, so there is nothing to undo against and the history is
            // cleared.
            if (args.Action == NotifyCollectionChangedAction.Reset && UIChanged != null)
            {
                _undoHistory.Clear();
                UIChanged(this);
            }
        }

        /// <summary>
        /// Stores each row property edit with its old and new value, which is what lets UndoHistory
        /// restore it.
        /// </summary>
        private void FieldDefinition_PropertyValueChanged(object sender,
            PropertyValueChangedEventArgs propertyChangedEventArgs)
        {
            _undoHistory.AddPropertyHistory(sender, propertyChangedEventArgs.PropertyName, propertyChangedEventArgs.OldValue, propertyChangedEventArgs.NewValue);
        }

        /// <summary>
        /// Only the four editable columns mark the session unsaved and trigger revalidation; of
        /// those, only name and number changes affect other rows, so only they refresh the UI.
        /// </summary>
        private void FieldDefinition_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "FieldName" || e.PropertyName == "FieldNumber" || e.PropertyName == "FieldPicture" || e.PropertyName == "FieldExtract")
            {
                _model.Session.UnsavedChanges = true;
                ValidateFieldMap();
                if (e.PropertyName == "FieldNumber" || e.PropertyName == "FieldName")
                {
                    UIChanged?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Resizes an array field when its counter changes by removing every row whose name starts
        /// with the field name and re-adding Count rows, reusing removed objects by name so edits
        /// survive. Going from 3 to 2 removes three rows and re-adds the first two from the removed
        /// list, all as one undo step.
        /// </summary>
        private void RdfCount_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {

            RdfFieldCount rec = (RdfFieldCount)sender;
            List<RdfFieldDefinition> toRemove = _model.Session.RdfFieldMapping
                .Where(t => t.FieldName.StartsWith(rec.FieldName)).Reverse().ToList();

            _undoHistory.StartTransaction();
            foreach (RdfFieldDefinition def in toRemove)
            {
                _model.Session.RdfFieldMapping.Remove(def);
            }

            for (int i = 0; i < rec.Count; i++)
            {
                AddFieldFromRdf(string.Format(rec.Format, rec.FieldName, i + 1), toRemove, i < rec.Min, true, true);
            }
            _undoHistory.EndTransaction();
        }

        /// <summary>
        /// Routes session selection changes to the rebuild methods; the session's PropertyChanged
        /// is the only trigger for these after Initialise.
        /// </summary>
        private void Session_OnPropertyChanged(object sender,
            System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == "CurrentDatabase")
            {
                DatabaseChanged(_model.Session.CurrentDatabase);
            }

            if (propertyChangedEventArgs.PropertyName == "CurrentRdf")
            {
                RdfChanged(_model.Session.CurrentRdf);
            }

            if (propertyChangedEventArgs.PropertyName == "CurrentDataFile")
            {
                DataFileChanged(_model.Session.CurrentDataFile);
            }
        }

        public void Undo()
        {
            _undoHistory.Undo();
        }

        public void Redo()
        {
            _undoHistory.Redo();
        }

        /// <summary>
        /// Resets a row's column, picture and extract as one undo step; the name is kept, and a
        /// null item does nothing.
        /// </summary>
        public void Clear(RdfFieldDefinition item)
        {
            if (item != null)
            {
                _undoHistory.StartTransaction();
                item.FieldNumber = -1;
                item.FieldPicture = string.Empty;
                item.FieldExtract = string.Empty;
                _undoHistory.EndTransaction();
            }
        }

        /// <summary>
        /// Clears one grid column across rows as one undo step: 0 is name, 1 is column number, 2 is
        /// picture and 3 is extract, and any other index changes nothing. Required rows keep their
        /// names, and with no column given, everything except the name is cleared.
        /// </summary>
        public void Clear(IEnumerable<RdfFieldDefinition> items, int? column)
        {
            if (items != null)
            {
                _undoHistory.StartTransaction();
                foreach (RdfFieldDefinition rdfFieldDefinition in items)
                {
                    if (column.HasValue)
                    {
                        switch (column.Value)
                        {
                            case 0:
                                if (rdfFieldDefinition.RequiredField) continue;
                                rdfFieldDefinition.FieldName = string.Empty;
                                break;
                            case 1:
                                rdfFieldDefinition.FieldNumber = -1;
                                break;
                            case 2:
                                rdfFieldDefinition.FieldPicture = string.Empty;
                                break;
                            case 3:
                                rdfFieldDefinition.FieldExtract = string.Empty;
                                break;
                        }
                    }
                    else
                    {
                        rdfFieldDefinition.FieldNumber = -1;
                        rdfFieldDefinition.FieldPicture = string.Empty;
                        rdfFieldDefinition.FieldExtract = string.Empty;
                    }
                }
                _undoHistory.EndTransaction();
            }
        }

        /// <summary>
        /// Returns whatever the processes manager decides about closing the process tied to this
        /// session.
        /// </summary>
        public bool Close()
        {
            return _processesManager.CloseForProcess(_model.Session);
        }
    }
}
