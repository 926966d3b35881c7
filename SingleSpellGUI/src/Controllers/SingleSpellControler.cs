/*
 * Runs a single-spell grouping session held in a SingleSpellVM. When the session's database
 * changes, it rebuilds one episode's input and output field view models from the plugin schema and
 * the RDF mapping. Whenever an input value changes, it regroups all episodes through the chosen
 * plugin. Initialised attaches the session, field and count handlers, so nothing is tracked until
 * it has run, and Dispose detaches what the current collections hold and saves the settings. Input
 * Value changes queue one UpdateGroup on the dispatcher, which writes either a locally built
 * failure JSON or the plugin's JSON back onto output fields and input error flags, while value
 * changes and episode additions and removals go into an UndoHistory whose action entries come back
 * through Undo_Callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharedGUIResources;
using SharedGUIResources.Controllers;
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Tools;
using SharedGUIResources.Viewmodels;
using SingleSpellGUI.Services;
using SingleSpellGUI.Viewmodels;
using Obtanix.Grouper.AutoComplete;
using Obtanix.Grouper.Descriptions;
using Obtanix.Grouper.PluginLoader;
using Obtanix.Grouper.RdfMapping;
using Obtanix.Grouper.SchemaReader;
using Obtanix.Grouper.SchemaReader.Models;
using Schema = Obtanix.Grouper.SchemaReader.Schema;
using SingleSpellGUI.Properties;

namespace SingleSpellGUI.Controllers
{
    /// <summary>
    /// All state it changes lives in the SingleSpellVM passed in and in Settings.Default; the
    /// dictionaries and services are kept as given. Handlers are attached in Initialised,
    /// DatabaseChanged, AddField, AddToField and the SubProcesses collection event, and
    /// Dispose(true) walks the session's current collections to take them off.
    /// </summary>
    public class SingleSpellControler : IDisposable
    {
        /// <summary>
        /// Indexed first by plugin name and then through Algorithms by algorithm name; a plugin
        /// name missing from this dictionary throws KeyNotFoundException from the indexer wherever
        /// the current database is looked up.
        /// </summary>
        private readonly Dictionary<string, Schema> _pluginSchema;
        private readonly DescriptionManager _descriptionManager;
        private readonly AutoCompleteManager _autoCompleteManager;
        private readonly SingleSpellVM _model;
        /// <summary>
        /// Looked up by the database's plugin name and major version in UpdateGroup; its Group call
        /// receives the minor version.
        /// </summary>
        private readonly PluginManager _database;
        /// <summary>
        /// Links schema fields to RDF column names: it resolves names, sizes arrays, flags ignored
        /// fields and judges whether an RDF suits an algorithm.
        /// </summary>
        private readonly RdfMapping _mapping;
        private readonly UndoHistory _undoHistory;
        /// <summary>
        /// Used to start a separate RDF process when no algorithm fits a loaded RDF, and to close
        /// this session.
        /// </summary>
        private readonly IProcessesManager _processManager;
        private bool _disposed;
        /// <summary>
        /// Set when InputOnPropertyChanged queues UpdateGroup and cleared as UpdateGroup starts, so
        /// any number of Value changes made before the queued call runs produce a single regroup.
        /// </summary>
        private bool _updateGroupPending;
        /// <summary>
        /// Keeps, per count model, a field of that array seen in the current episode, so
        /// RdfCount_PropertyChanged can still clone one through AddToField after the count went to
        /// zero and no element remains to copy.
        /// </summary>
        private readonly Dictionary<RdfFieldCount, SingleSpellFieldVM> _arrayFirstFields = new Dictionary<RdfFieldCount, SingleSpellFieldVM>();

        /// <summary>
        /// Only stores its dependencies and creates the undo history; nothing is wired to the
        /// session until Initialised runs.
        /// </summary>
        public SingleSpellControler(SingleSpellVM model, PluginManager database, RdfMapping mapping, DescriptionManager descriptionManager, AutoCompleteManager autoCompleteManager, Dictionary<string, Schema> schema, IProcessesManager processManager)
        {
            _processManager = processManager;
            _model = model;
            _database = database;
            _descriptionManager = descriptionManager;
            _autoCompleteManager = autoCompleteManager;
            _pluginSchema = schema;
            _mapping = mapping;
            // Action entries recorded through AddActionHistory come back through Undo_Callback
            // with their name, their argument list and a redo flag.
            _undoHistory = new UndoHistory(Undo_Callback, 5);
        }

        /// <summary>
        /// Dispose(false) only marks the instance disposed; detaching handlers and saving settings
        /// happen only on the Dispose(true) path.
        /// </summary>
        ~SingleSpellControler()
        {
            Dispose(false);
        }

        /// <summary>
        /// The code treats redo true as applying an addition. RemoveEpisode is turned into
        /// AddEpisode with the flag flipped, so undoing a removal re-inserts the episodes and
        /// redoing it removes them again. Any other action name, or args that are not a
        /// List&lt;SingleEpisodeVM&gt;, changes nothing.
        /// </summary>
        private void Undo_Callback(string actionName, object args, bool redo)
        {
            if (actionName == "RemoveEpisode")
            {
                actionName = "AddEpisode";
                redo = !redo;
            }

            if (actionName == "AddEpisode")
            {
                var episodesToAdd = args as List<SingleEpisodeVM>;
                if (episodesToAdd != null)
                {
                    if (redo)
                    {
                        // Each episode goes back before the first episode whose EpisodeOrder is at
                        // or above its own, and every later one at or above that order is
                        // renumbered to its new 1-based place. Example: orders 1 and 2 remain
                        // after order 2 of three was deleted; re-adding it inserts at position 1,
                        // and the next pass sets the shifted episode to 3. Count is read on every
                        // pass, so the inserted item is included.
                        foreach (var episodeToAdd in episodesToAdd)
                        {
                            bool needToAdd = true;
                            for (int i = 0; i < _model.Session.SubProcesses.Count; i++)
                            {
                                if (((SingleEpisodeVM) _model.Session.SubProcesses[i]).EpisodeOrder >= episodeToAdd.EpisodeOrder)
                                {
                                    if (needToAdd)
                                    {
                                        _model.Session.SubProcesses.Insert(i, episodeToAdd);
                                        needToAdd = false;
                                    } else
                                    {
                                        ((SingleEpisodeVM) _model.Session.SubProcesses[i]).EpisodeOrder = i + 1;
                                    }
                                }
                            }
                            // No episode has an order at or above this one, so it belongs at the
                            // end.
                            if (needToAdd)
                            {
                                _model.Session.SubProcesses.Add(episodeToAdd);
                            }
                        }
                    } else
                    {
                        // Undoing an addition only removes the episodes; the ones left keep their
                        // EpisodeOrder values.
                        foreach (var episodeToAdd in episodesToAdd)
                        {
                            _model.Session.SubProcesses.Remove(episodeToAdd);
                        }
                    }
                    // The 1-based index follows the current episode, or stays clamped to Count when
                    // that episode went; the page's handler selects the episode at the index.
                    int current = _model.Session.SubProcesses.IndexOf(_model.Session.CurrentEpisode) + 1;
                    _model.Session.CurrentEpisodeIndex = current > 0 ? current : Math.Min(_model.Session.CurrentEpisodeIndex, _model.Session.SubProcesses.Count);
                }
            }
        }

        /// <summary>
        /// The finalizer's later Dispose(false) call returns at once, because _disposed is already
        /// set by then.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // A second call does nothing, so handlers are not detached twice and the settings are
            // saved once.
            if (_disposed) { return; }
            if (disposing)
            {
                // The typed foreach casts every item, so a sub-process that is not a
                // SingleEpisodeVM throws InvalidCastException here.
                foreach (SingleEpisodeVM episode in _model.Session.SubProcesses)
                {
                    Unhook(episode);
                }

                // These handlers were attached by Initialised and DatabaseChanged; output payment
                // fields never get one.
                foreach (SingleSpellFieldVM field in _model.Session.OutputSpellFields)
                {
                    field.PropertyChanged -= DescriptionPropertyChanged;
                }

                _model.Session.PropertyChanged -= SessionOnPropertyChanged;

                foreach (var fieldCount in _model.Session.RdfFieldCounts)
                {
                    fieldCount.PropertyChanged -= RdfCount_PropertyChanged;
                }

                _model.Session.SubProcesses.CollectionChanged -= SubProcessesOnCollectionChanged;

                _undoHistory.Dispose();

                // Persists RDF_History and the last plugin and algorithm that SetRdf and
                // DatabaseChanged put into the settings.
                Settings.Default.Save();
            }
            _disposed = true;
        }

        /// <summary>
        /// Detaches the handlers that the collection event and AddToField attach to an episode's fields.
        /// </summary>
        private void Unhook(SingleEpisodeVM episode)
        {
            foreach (SingleSpellFieldVM inputField in episode.InputFields)
            {
                inputField.PropertyChanged -= DescriptionPropertyChanged;
                inputField.PropertyChanged -= InputOnPropertyChanged;
                inputField.PropertyValueChanged -= Input_PropertyValueChanged;
            }

            foreach (SingleSpellFieldVM outputField in episode.OutputEpisodeFields)
            {
                outputField.PropertyChanged -= DescriptionPropertyChanged;
            }
        }

        /// <summary>
        /// Each Value change on a wired input field becomes one property entry holding the field,
        /// the property name and its old and new values.
        /// </summary>
        private void Input_PropertyValueChanged(object sender, PropertyValueChangedEventArgs e)
        {
            _undoHistory.AddPropertyHistory(sender, e.PropertyName, e.OldValue, e.NewValue);
        }

        /// <summary>
        /// Only additions to a TrulyObservableCollection are wired up and recorded. Removals are
        /// unwired and recorded whatever the sender, so an episode put back by Undo is wired once.
        /// </summary>
        private void SubProcessesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            // Only Add and Remove are handled; other actions, such as Reset or Replace, neither
            // wire nor record anything.
            if (notifyCollectionChangedEventArgs.Action == NotifyCollectionChangedAction.Add)
            {
                if (sender is TrulyObservableCollection<BaseSubProcessVM>)
                {
                    foreach (var subProcess in notifyCollectionChangedEventArgs.NewItems)
                    {
                        SingleEpisodeVM singleEpisode = subProcess as SingleEpisodeVM;
                        if (singleEpisode != null)
                        {
                            foreach (var vm in singleEpisode.InputFields)
                            {
                                vm.PropertyChanged += DescriptionPropertyChanged;
                                vm.PropertyChanged += InputOnPropertyChanged;
                                vm.PropertyValueChanged += Input_PropertyValueChanged;
                            }
                            foreach (var field in singleEpisode.OutputEpisodeFields)
                            {
                                // The format "{0}" makes string.Format(ArrayFormat, name, number)
                                // yield only the name, whatever number is passed.
                                field.ArrayFormat = "{0}";
                                field.PropertyChanged += DescriptionPropertyChanged;
                            }
                        }
                    }

                    // Cast throws InvalidCastException if any new item is not a SingleEpisodeVM;
                    // this list is the argument Undo_Callback later receives.
                    _undoHistory.AddActionHistory("AddEpisode", notifyCollectionChangedEventArgs.NewItems.Cast<SingleEpisodeVM>().ToList());
                }
            }

            if (notifyCollectionChangedEventArgs.Action == NotifyCollectionChangedAction.Remove)
            {
                // The typed foreach throws InvalidCastException for a removed item that is not a
                // SingleEpisodeVM.
                foreach (SingleEpisodeVM singleEpisode in notifyCollectionChangedEventArgs.OldItems)
                {
                    Unhook(singleEpisode);
                }
                _undoHistory.AddActionHistory("RemoveEpisode", notifyCollectionChangedEventArgs.OldItems.Cast<SingleEpisodeVM>().ToList());
            }
        }

        /// <summary>
        /// Resets the current episode's inputs to what a fresh copy of the previous episode would
        /// get, or to defaults for the first episode. Every change falls between StartTransaction
        /// and EndTransaction on the undo history.
        /// </summary>
        internal void ClearEpisode()
        {
            SingleEpisodeVM previousEpisode = null;

            // With no current episode no transaction is started, so none is left open.
            if (_model.Session.CurrentEpisode == null)
            {
                return;
            }

            _undoHistory.StartTransaction();

            // The previous episode is found by position, EpisodeOrder minus 2 as a 0-based index,
            // so EpisodeOrder 3 reads SubProcesses[1]. This relies on each EpisodeOrder matching
            // the episode's 1-based place.
            if (_model.Session.CurrentEpisode.EpisodeOrder > 1)
            {
                previousEpisode = (SingleEpisodeVM) _model.Session.SubProcesses[_model.Session.CurrentEpisode.EpisodeOrder - 2];
            }

            foreach (var field in _model.Session.CurrentEpisode.InputFields)
            {
                GrouperFieldDefinition fieldDefinition;

                // The definition is looked up by name in the episode or spell list; fields added
                // from the mapping's non-algorithm list or from unmapped RDF columns have none.
                if (field.Section == FieldOwner.Episode)
                {
                    fieldDefinition =
                        _pluginSchema[_model.Session.CurrentDatabase.Plugin].Algorithms[
                            _model.Session.CurrentDatabase.Algorithm].InputEpisodeFields.FirstOrDefault(
                                t => t.Name == field.FieldName);
                } else
                {
                    fieldDefinition =
                        _pluginSchema[_model.Session.CurrentDatabase.Plugin].Algorithms[
                            _model.Session.CurrentDatabase.Algorithm].InputSpellFields.FirstOrDefault(
                                t => t.Name == field.FieldName);
                }

                // Matching on Index as well as name makes an array element copy from the same
                // element, so element 2 copies element 2.
                var previousField = previousEpisode?.InputFields.FirstOrDefault(t => t.FieldName == field.FieldName && t.Index == field.Index);

                // Fields without a schema definition keep the previous value only when ForceCopy
                // is set; otherwise, and on the first episode, they become empty.
                if (fieldDefinition == null)
                {
                    if (previousField != null && previousField.ForceCopy)
                    {
                        field.Value = previousField.Value;
                    } else
                    {
                        field.Value = "";
                    }
                } else
                {
                    // The episode Id becomes the episode's position, so the third episode gets
                    // "3". Otherwise PersistOnCopy copies only indexes below PersistOnCopyLimit
                    // unless it is unlimited. A limit of 2 copies elements 0 and 1, and element 2
                    // falls through to increment or default. Scalars have Index -1 and so pass any
                    // limit of 0 or more.
                    if (field.FieldName == "Id" && field.Section == FieldOwner.Episode) //Don't copy Id
                    {
                        field.Value = _model.Session.CurrentEpisode.EpisodeOrder.ToString();
                    } else if (previousField != null && fieldDefinition.PersistOnCopy && (fieldDefinition.PersistOnCopyLimit == GrouperFieldDefinition.LIMIT_UNLIMITED || previousField.Index < fieldDefinition.PersistOnCopyLimit))
                    {
                        //Persist on copy
                        field.Value = previousField.Value;
                    } else if (previousField != null && fieldDefinition.IncrementOnCopy)
                    {
                        //Incremement on copy
                        field.Value = fieldDefinition.DefaultValue;
                        // Dates and whole numbers are the only increment kinds; IsDate decides
                        // which parse is tried.
                        if (fieldDefinition.IsDate)
                        {
                            DateTime date;
                            // Dates are yyyyMMdd and advance one calendar day, with month and year
                            // rollover. A value that does not parse leaves the default.
                            if (DateTime.TryParseExact(previousField.Value, "yyyyMMdd", null, DateTimeStyles.None,
                                out date))
                            {
                                field.Value = date.AddDays(1).ToString("yyyyMMdd");
                            }
                        } else
                        {
                            int value;
                            // A value outside int's range also fails to parse and so leaves the
                            // default.
                            if (int.TryParse(previousField.Value, out value))
                            {
                                // A whole number goes up by one, so "7" becomes "8". Text that is
                                // not an int leaves the default.
                                field.Value = (++value).ToString("D");
                            }
                        }
                    } else
                    {
                        // Reached when there is no previous field or neither copy rule applies.
                        field.Value = fieldDefinition.DefaultValue;
                    }
                }
            }

            _undoHistory.EndTransaction();
        }

        /// <summary>
        /// Points CurrentEpisode at CurrentEpisodeIndex, loads the RDF history from settings and
        /// builds Databases. It then swaps the restored CurrentRdf and CurrentDatabase for the
        /// matching list entries and attaches the handlers. The session handler is attached last,
        /// so those swaps do not run RdfChanged or DatabaseChanged and the restored fields survive.
        /// </summary>
        public void Initialised()
        {
            // When no episode has an EpisodeOrder equal to the index, CurrentEpisode stays as it
            // was.
            if (_model.Session.CurrentEpisode != null && _model.Session.CurrentEpisode.EpisodeOrder != _model.Session.CurrentEpisodeIndex)
            {
                foreach (var subProcess in _model.Session.SubProcesses)
                {
                    if (((SingleEpisodeVM) subProcess).EpisodeOrder == _model.Session.CurrentEpisodeIndex)
                    {
                        _model.Session.CurrentEpisode = (SingleEpisodeVM) subProcess;
                        break;
                    }
                }
            }

            // RDF_History is null until SetRdf first creates it.
            if (Settings.Default.RDF_History != null)
            {
                foreach (var file in Settings.Default.RDF_History)
                {
                    _model.RdfFileHistory.Add(new FileVM(file));
                }
            }

            _model.Databases = PluginManagerToDatabaseVMConverter.Convert(_database, _pluginSchema);

            if (_model.Session.CurrentRdf != null)
            {
                // The restored file is replaced by the RdfFileHistory entry that FileVmComparer
                // treats as equal, or added to the history, so the selection is a member of that
                // list.
                _model.Session.CurrentRdf = _model.RdfFileHistory.AddOrRetrieve(new FileVmComparer(),
                    _model.Session.CurrentRdf);
            }

            if (_model.Session.CurrentDatabase != null)
            {
                // Matched by plugin and algorithm; when the restored pair is no longer offered,
                // CurrentDatabase becomes null.
                _model.Session.CurrentDatabase = _model.Databases.FirstOrDefault(
                    t =>
                        t.Plugin == _model.Session.CurrentDatabase.Plugin &&
                        t.Algorithm == _model.Session.CurrentDatabase.Algorithm);
            }

            // Episodes restored with the session never pass through the collection event, because
            // it is attached below, so their fields are wired here.
            foreach (SingleEpisodeVM episode in _model.Session.SubProcesses)
            {
                foreach (var vm in episode.InputFields)
                {
                    vm.PropertyChanged += DescriptionPropertyChanged;
                    vm.PropertyChanged += InputOnPropertyChanged;
                    vm.PropertyValueChanged += Input_PropertyValueChanged;
                }

                foreach (var field in episode.OutputEpisodeFields)
                {
                    field.PropertyChanged += DescriptionPropertyChanged;
                }
            }

            foreach (var field in _model.Session.OutputSpellFields)
            {
                field.PropertyChanged += DescriptionPropertyChanged;
            }

            foreach (var fieldCount in _model.Session.RdfFieldCounts)
            {
                fieldCount.PropertyChanged += RdfCount_PropertyChanged;
            }


            _model.Session.PropertyChanged += SessionOnPropertyChanged;
            // Attached last, so the restored episodes are not recorded as AddEpisode entries.
            _model.Session.SubProcesses.CollectionChanged += SubProcessesOnCollectionChanged;
        }

        /// <summary>
        /// Each change is dispatched by property name, and other properties are ignored.
        /// </summary>
        private void SessionOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == "CurrentDatabase")
            {
                DatabaseChanged(_model.Session.CurrentDatabase);

                // A change to null, as RdfChanged makes, is not logged.
                if (_model.Session.CurrentDatabase != null)
                {
                    _model.Session.Log.Add(Log.GenerateLogString(String.Format(Strings.Log_ChangedDatabase,
                        _model.Session.CurrentDatabase.FullDescription)));
                }
            }
            if (propertyChangedEventArgs.PropertyName == "CurrentRdf")
            {
                RdfChanged(_model.Session.CurrentRdf);
            }
            if (propertyChangedEventArgs.PropertyName == "CurrentEpisodeIndex")
            {
                // CurrentEpisodeIndex is 1-based while SelectEpisode takes a 0-based position, so
                // index 1 selects SubProcesses[0].
                SelectEpisode(_model.Session.CurrentEpisodeIndex - 1);
            }
        }

        /// <summary>
        /// Rebuilds the session for a new database. Everything is cleared and one new episode is
        /// made. The RDF is kept or replaced, outputs and then inputs are built from the schema and
        /// mapping, and the inputs are sorted before the episode is added to SubProcesses. With a
        /// null database it stops after clearing, leaving CurrentEpisode on an episode that is not
        /// in SubProcesses.
        /// </summary>
        private void DatabaseChanged(DatabaseVM currentDatabase)
        {
            _model.Session.UnsavedChanges = false;
            _model.Session.IsExpanded = false;
            _model.Session.SubProcesses.Clear();
            _model.Session.MaxEpisodes = 0;
            _model.Session.TotalEpisodes = 1;
            // Built with EpisodeOrder 1 but added to SubProcesses only at the end, after all its
            // fields exist, so the collection event sees the finished field list.
            _model.Session.CurrentEpisode = new SingleEpisodeVM(_model.Session) { Name = Strings.Single_Episode, EpisodeOrder = 1 };
            _model.Session.InputSpellFields.Clear();
            _model.Session.RdfFieldCounts.Clear();
            _model.Session.OutputSpellFields.Clear();
            _model.Session.OutputPaymentFields.Clear();
            _model.Session.ShowSpell = false;
            _model.Session.ShowTariff = false;
            _model.Session.EpisodeOutputFieldTitle = null;
            // Cleared here and again after the episode is added, so no step of the rebuild can be
            // undone.
            _undoHistory.Clear();

            if (currentDatabase == null)
            {
                return;
            }

            // The default entry's FilePath is the localised friendly name, which RdfChanged treats
            // as having no file. CurrentRdfFields therefore stays empty and AddField uses mapping
            // defaults for array sizes.
            if (_model.Session.CurrentRdf == null)
            {
                _model.Session.CurrentRdf = _model.RdfFileHistory.AddOrRetrieve(new FileVmComparer(),
                    new FileVM()
                    {
                        FilePath = Strings.Single_DefaultRdf_FriendlyName,
                        FriendlyName = Strings.Single_DefaultRdf_FriendlyName
                    });
            } else
            {
                if (_model.Session.CurrentRdf.FilePath != Strings.Single_DefaultRdf_FriendlyName)
                {
                    // A loaded RDF is kept only when the mapping accepts its column names for the
                    // new plugin and algorithm; otherwise the default entry takes over.
                    if (!_mapping.IsRdfValidForAlgorithm(
                        _model.Session.CurrentRdfFields.Select(t => t.FieldName).ToList(),
                        currentDatabase.Plugin,
                        currentDatabase.Algorithm))
                    {
                        _model.Session.CurrentRdf = _model.RdfFileHistory.AddOrRetrieve(new FileVmComparer(),
                            new FileVM()
                            {
                                FilePath = Strings.Single_DefaultRdf_FriendlyName,
                                FriendlyName = Strings.Single_DefaultRdf_FriendlyName
                            });
                    }
                }
            }

            // The indexer throws KeyNotFoundException when the plugin is missing from
            // _pluginSchema.
            var schema = _pluginSchema[currentDatabase.Plugin].Algorithms[currentDatabase.Algorithm];
            _model.Session.MaxEpisodes = schema.MaxEpisodes;
            _model.Session.ShowSpell = !schema.HideSpellOutput;
            _model.Session.EpisodeOutputFieldTitle = schema.OutputEpisodeFieldsTitle ?? Strings.Single_EpisodeOutputField;
            _model.Session.ShowTariff = false;

            // Id is left out of both spell and episode outputs.
            foreach (var field in schema.OutputSpellFields)
            {
                if (field.Name == "Id")
                {
                    continue;
                }

                AddField(field, _model.Session.OutputSpellFields, currentDatabase);
            }

            foreach (var field in schema.OutputEpisodeFields)
            {
                if (field.Name == "Id")
                {
                    continue;
                }

                AddField(field, _model.Session.CurrentEpisode.OutputEpisodeFields, currentDatabase);
            }

            // Only a tariff schema adds payment outputs, and only it can turn ShowTariff on.
            if (schema is TariffAlgorithmSchema)
            {
                _model.Session.ShowTariff = !((TariffAlgorithmSchema)schema).HideTariffOutput;
                foreach (var field in ((TariffAlgorithmSchema)schema).OutputTariffFields)
                {
                    AddField(field, _model.Session.OutputPaymentFields, currentDatabase);
                }
            }

            // Non-algorithm fields from the mapping come first and are marked ForceCopy, so
            // AddEpisode carries their values into each new episode.
            foreach (var field in _mapping.GetNonAlgorithmFields(currentDatabase.Plugin, currentDatabase.Algorithm))
            {
                _model.Session.CurrentEpisode.InputFields.Add(new SingleSpellFieldVM()
                {
                    RdfName = field.name,
                    FieldName = field.name,
                    Value = field.value,
                    ForceCopy = true
                });
            }

            foreach (var field in schema.InputSpellFields)
            {
                // The assignment changes the definition object held in _pluginSchema, so every
                // later use of this spell Id definition sees "1" as its default.
                if (field.Name == "Id") //Hard code single episode spells
                {
                    field.DefaultValue = "1";
                }

                AddField(field, _model.Session.InputSpellFields, currentDatabase);

                // AddField may add nothing for an ignored field, so the last item is checked by
                // name. The spell Id view model goes into the episode's inputs as the same
                // instance, so both collections share its value and handlers.
                var addedField = _model.Session.InputSpellFields.LastOrDefault();
                if (addedField != null && addedField.FieldName == "Id") //But also put it on the single episode
                {
                    _model.Session.CurrentEpisode.InputFields.Add(addedField);
                }
            }

            foreach (var field in schema.InputEpisodeFields)
            {
                AddField(field, _model.Session.CurrentEpisode.InputFields, currentDatabase);
                var addedField = _model.Session.CurrentEpisode.InputFields.LastOrDefault();
                // The first episode's Id is forced to "1" whatever the schema default is.
                if (addedField != null && addedField.FieldName == "Id")
                {
                    addedField.Value = "1";
                }
            }
        
            // RDF columns with no mapping entry become blank inputs named after the column, so
            // they keep their place when sorted by RDF column number.
            foreach (var rdfField in _model.Session.CurrentRdfFields)
            {
                if (_mapping.GetRdfField(currentDatabase.Plugin, currentDatabase.Algorithm, null, true,
                    rdfField.FieldName) == null)
                {
                    _model.Session.CurrentEpisode.InputFields.Add(new SingleSpellFieldVM()
                    {
                        RdfName = rdfField.FieldName,
                        FieldName = rdfField.FieldName,
                        Value = string.Empty
                    });
                }
            }

            // Sorting needs the final field list, and descriptions are then filled for the
            // non-blank defaults.
            SortInputFieldsByRdf();
            RefreshDescriptions(_model.Session.CurrentEpisode);

            // Output spell fields are created in this method and so are wired here; the format
            // "{0}" drops any element number.
            foreach (var field in _model.Session.OutputSpellFields)
            {
                field.PropertyChanged += DescriptionPropertyChanged;
                field.ArrayFormat = "{0}";
            }

            _model.Session.SubProcesses.Add(_model.Session.CurrentEpisode);
            // Adding the episode can record an AddEpisode entry through the collection event;
            // clearing again drops it, so the first episode cannot be undone away.
            _undoHistory.Clear();

            // Remembered in the settings, which Dispose saves.
            Settings.Default.Database_Last_Plugin = currentDatabase.Plugin;
            Settings.Default.Database_Last_Algorithm = currentDatabase.Algorithm;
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
        /// result is always a list, empty when false is returned. True comes back only when the
        /// field allows autocomplete and the manager returns completions for the current plugin and
        /// field name. Each completion then gets its own description lookup.
        /// </summary>
        public bool LookupAutocompleteWithDescription(SingleSpellFieldVM field, string search,
            out IEnumerable<AutoCompleteWithDescriptionVM> result)
        {
            var matches = new List<AutoCompleteWithDescriptionVM>();
            result = matches;

            IEnumerable<string> autoCompletions;
            if (field.AutoCompleteEnabled && _autoCompleteManager.AutoComplete(_model.Session.CurrentDatabase.Plugin, field.FieldName, search, out autoCompletions, 10, false))
            {
                foreach (string item in autoCompletions)
                {
                    string description = _descriptionManager.GetDescription(_model.Session.CurrentDatabase.Plugin,
                        field.FieldName, item);
                    matches.Add(new AutoCompleteWithDescriptionVM { Item = item, Description = description });
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gives each input of the current episode a SortKey and reorders the collection by it.
        /// Without RDF columns the key is the field's position in the mapping's field list. With
        /// them it is the FieldNumber of the RDF column whose name matches. Fields found in neither
        /// keep the SortKey that AddField gave them.
        /// </summary>
        private void SortInputFieldsByRdf()
        {
            if (_model.Session.CurrentRdfFields == null || !_model.Session.CurrentRdfFields.Any())
            {
                var fields = _mapping.GetFields(_model.Session.CurrentDatabase.Plugin,
                    _model.Session.CurrentDatabase.Algorithm).ToList();
                for (int i = 0; i < fields.Count; i++)
                {
                    foreach (var singleSpellFieldVM in _model.Session.CurrentEpisode.InputFields.Where(t => t.RdfName == fields[i].name))
                    {
                        singleSpellFieldVM.SortKey = i;
                    }
                }
            } else
            {
                foreach (var field in _model.Session.CurrentEpisode.InputFields)
                {
                    // Array elements are looked up through ArrayFormat with a 1-based number:
                    // ArrayFormat "{0}_{1}", RdfName "Code" and Index 2 search for column
                    // "Code_3". Scalars use RdfName as it stands.
                    string stringToSearchFor = field.Index >= 0
                        ? string.Format(field.ArrayFormat, field.RdfName, field.Index + 1)
                        : field.RdfName;
                    var rdfFieldDefinition =
                        _model.Session.CurrentRdfFields.FirstOrDefault(t => t.FieldName == stringToSearchFor);
                    if (rdfFieldDefinition != null)
                    {
                        field.SortKey = rdfFieldDefinition.FieldNumber;
                    }
                }
            }

            // OrderBy is stable, so fields with equal keys keep their order. The same collection
            // instance is cleared and refilled, so anything bound to it stays bound.
            var orderedList = _model.Session.CurrentEpisode.InputFields.OrderBy(t => t.SortKey).ToList();
            _model.Session.CurrentEpisode.InputFields.Clear();
            foreach (var singleSpellFieldVm in orderedList)
            {
                _model.Session.CurrentEpisode.InputFields.Add(singleSpellFieldVm);
            }
        }

        /// <summary>
        /// Only Value changes count, and a single call is queued at Background priority, so it runs
        /// after pending input and render work and sees every change made before it.
        /// </summary>
        private void InputOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == "Value" && !_updateGroupPending)
            {
                _updateGroupPending = true;
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(UpdateGroup));
            }
        }

        /// <summary>
        /// Fills Description on each Value change. A DGVP value containing "+" is described under
        /// the field name "Combination". A multi-line value gets one description per line, joined
        /// with newlines. Any other value is described under its own field name.
        /// </summary>
        private void DescriptionPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            var field = (SingleSpellFieldVM)sender;

            if (propertyChangedEventArgs.PropertyName == "Value")
            {
                if (field.FieldName == "DGVP" && field.Value.Contains("+"))
                {
                    field.Description = _descriptionManager.GetDescription(_model.Session.CurrentDatabase.Plugin,
                        "Combination", field.Value);
                } else if (field.Value.Contains(Environment.NewLine))
                {
                    field.Description = "";
                    foreach (var inputString in field.Value.Split(new string[] { Environment.NewLine }, StringSplitOptions.None))
                    {
                        if (!string.IsNullOrEmpty(field.Description))
                        {
                            field.Description += Environment.NewLine;
                        }
                        field.Description = field.Description + _descriptionManager.GetDescription(_model.Session.CurrentDatabase.Plugin, field.FieldName, inputString);
                    }
                } else
                {
                    field.Description = _descriptionManager.GetDescription(_model.Session.CurrentDatabase.Plugin,
                        field.FieldName, field.Value);
                }
            }
        }

        /// <summary>
        /// Loads the new RDF's column list and chooses a database for it; the default entry and
        /// null only clear the columns. On a load with a best algorithm, CurrentDatabase is set and
        /// the method returns, so the session handler rebuilds through DatabaseChanged. A failed
        /// load drops the file from the history.
        /// </summary>
        private void RdfChanged(FileVM newRdf)
        {
            _model.Session.CurrentRdfFields.Clear();

            if (newRdf != null && newRdf.FilePath != Strings.Single_DefaultRdf_FriendlyName)
            {
                List<RdfFieldDefinition> rdfFields;
                if (RdfReader.LoadRDFDefinition(newRdf.FilePath, out rdfFields))
                {
                    _model.Session.CurrentRdfFields = rdfFields;
                    _model.Session.Log.Add(Log.GenerateLogString(String.Format(Strings.Log_ChangedRdf, _model.Session.CurrentRdf.FilePath)));
                    string plugin, algorithm;
                    // A plugin and algorithm pair that is not in Databases gives a null database.
                    if (_mapping.DetermineBestAlgorithm(_model.Session.CurrentRdfFields.Select(t => t.FieldName).ToList(), out plugin, out algorithm, exactMatch: false))
                    {
                        _model.Session.CurrentDatabase =
                            _model.Databases.FirstOrDefault(t => t.Plugin == plugin && t.Algorithm == algorithm);
                        return;
                    }

                    // No algorithm fits, so the database is cleared before the user is asked.
                    _model.Session.CurrentDatabase = null;

                    if (
                        MessageBox.Show(Strings.Batch_Rdf_MissingFields, "Warning", MessageBoxButton.YesNo,
                            MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        // The timer fires once, because its handler stops it first, and at
                        // Background priority after this change handler has returned. Only then is
                        // a new RDF process created for the file.
                        DispatcherTimer t = new DispatcherTimer(DispatcherPriority.Background);
                        t.Tick += (e, a) =>
                        {
                            ((DispatcherTimer) e).Stop();
                            _processManager.CreateNewProcess(Strings.Rdf_Process_Name, newRdf.FilePath);
                        };
                        t.Interval = TimeSpan.FromTicks(1);
                        t.Start();
                    }
                } else
                {
                    // A file that fails to load is removed from the history and deselected, then
                    // logged and reported.
                    _model.RdfFileHistory.Remove(newRdf);
                    _model.Session.CurrentRdfFields.Clear();
                    _model.Session.CurrentRdf = null;
                    _model.Session.Log.Add(Log.GenerateLogString(String.Format(Strings.Log_FailedLoadRdf, newRdf.FilePath)));
                    MessageBox.Show(String.Format(Strings.Log_FailedLoadRdf, newRdf.FilePath), "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // Both the unmatched load and the failed load end with no database.
                _model.Session.CurrentDatabase = null;
            }
        }

        /// <summary>
        /// Creates the view models for one schema field and appends them to list, skipping fields
        /// that the mapping marks rdfIgnore. An input stringarray becomes one view model per
        /// element, with an RdfFieldCount to resize it when the mapping defines an array. Any other
        /// field becomes one view model.
        /// </summary>
        private void AddField(GrouperFieldDefinition field, ObservableCollection<SingleSpellFieldVM> list, DatabaseVM currentDatabaseVm)
        {
            var mappingField = _mapping.ResolveToRdfField(currentDatabaseVm.Plugin, currentDatabaseVm.Algorithm,
                field.Owner.ToString().ToLower(), field.Direction == FieldDirection.Input, field.Name);

            if(mappingField != null && mappingField.rdfIgnore){
                return;
            }


            if (field.Type == "stringarray" && field.Direction == FieldDirection.Input)
            {
                // Without an array definition in the mapping, the array starts with 10 elements.
                var size = mappingField != null && mappingField.array != null ? mappingField.array.defaultSize : 10;

                //Find the max size from an existing RDF
                if (_model.Session.CurrentRdfFields.Any() && mappingField != null)
                {
                    // With a loaded RDF, the size is the largest number read from the column names
                    // that start with the mapping name, and at least 1. If 1, 2 and 4 are read,
                    // the array gets 4 elements.
                    size = 1;
                    foreach (var rdfField in _model.Session.CurrentRdfFields.Where(t => t.FieldName.StartsWith(mappingField.name)))
                    {
                        int i;
                        if (FormatConverter.NumberFromStringWithJunk(rdfField.FieldName, out i))
                        {
                            if (i > size)
                            {
                                size = i;
                            }
                        }
                    }
                }

                if (mappingField != null && mappingField.array != null)
                {
                    // Count starts at the computed size, and later changes to it go through
                    // RdfCount_PropertyChanged.
                    var model = new RdfFieldCount()
                    {
                        Count = size,
                        Min = mappingField.array.minSize,
                        FieldName = mappingField.name,
                        Label = field.Name,
                        Format = mappingField.format,
                    };
                    model.PropertyChanged += RdfCount_PropertyChanged;
                    _model.Session.RdfFieldCounts.Add(model);
                }

                // Each element takes the next SortKey, and only the first RequiredLimit elements
                // are required unless the limit is unlimited, so a limit of 3 makes elements 0, 1
                // and 2 required.
                for (int i = 0; i < size; i++)
                {
                    var newField = new SingleSpellFieldVM
                    {
                        FieldName = field.Name,
                        Index = i,
                        SortKey = list.Count,
                        Value = field.DefaultValue,
                        Section = field.Owner,
                        SingleSpellNameOverride = mappingField != null ? mappingField.singleSpellNameOverride : null,
                        ValueFormat = field.IsDate ? SingleSpellFieldVM.Format.Date : field.IsCurrency ? SingleSpellFieldVM.Format.Currency : SingleSpellFieldVM.Format.None,
                        Required = field.Required && (field.RequiredLimit == GrouperFieldDefinition.LIMIT_UNLIMITED || i < field.RequiredLimit),
                        RdfName = mappingField != null ? mappingField.name : "",
                        AutoCompleteEnabled = mappingField == null || !mappingField.disableAutocomplete,
                    };
                    // A mapping format replaces the element's ArrayFormat and is then used to
                    // build RDF column names when sorting.
                    if (mappingField != null && !string.IsNullOrEmpty(mappingField.format))
                    {
                        newField.ArrayFormat = mappingField.format;
                    }

                    list.Add(newField);
                }
            } else
            {
                // A single view model. An output stringarray gets Index 0, so
                // FormatFieldForDisplay joins its JSON entries. Other fields get -1, which
                // AddToField and RemoveFromField ignore.
                var newField = new SingleSpellFieldVM()
                {
                    FieldName = field.Name,
                    Value = field.DefaultValue,
                    Required = field.Required,
                    SortKey = list.Count,
                    Section = field.Owner,
                    SingleSpellNameOverride = mappingField != null ? mappingField.singleSpellNameOverride : null,
                    ValueFormat =
                        field.IsDate
                            ? SingleSpellFieldVM.Format.Date
                            : field.IsCurrency
                                ? SingleSpellFieldVM.Format.Currency
                                : SingleSpellFieldVM.Format.None,
                    Index = field.Type == "stringarray" ? 0 : -1,
                    RdfName = mappingField != null ? mappingField.name : "",
                    AutoCompleteEnabled = mappingField == null || !mappingField.disableAutocomplete,

                };
                list.Add(newField);
            }
        }

        /// <summary>
        /// Resizes an array field on every episode, one element per step, to match the new Count.
        /// currentMax is the highest index plus one, so indexes 0 to 4 give 5, and none gives 0. The
        /// array's first field is remembered, so a count set to 0 can grow again from it.
        /// </summary>
        private void RdfCount_PropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            var model = sender as RdfFieldCount;
            if (model == null)
            {
                return;
            }

            // Only the current episode is measured, although AddToField and RemoveFromField change
            // every episode. Any property change on the count model runs this, and nothing happens
            // when Count already equals currentMax.
            var fields = _model.Session.CurrentEpisode.InputFields.Where(t => t.RdfName == model.FieldName).ToList();
            if (fields.Any()) { _arrayFirstFields[model] = fields.First(); }
            int currentMax = fields.Select(t => t.Index).DefaultIfEmpty(-1).Max() + 1;
            if (model.Count > currentMax)
            {
                for (var i = currentMax; i < model.Count; i++)
                {
                    // The cached first field must exist; if no field of this array was ever found
                    // in the current episode, the dictionary indexer throws KeyNotFoundException.
                    AddToField(_arrayFirstFields[model]);
                }
            } else if (model.Count < currentMax)
            {
                // Each step removes the highest element in every episode, so going from 5 to 3
                // removes indexes 4 and then 3. The field passed only supplies a name and a
                // non-negative Index.
                for (var i = currentMax; i > model.Count; i--)
                {
                    RemoveFromField(_model.Session.CurrentEpisode.InputFields.First(t => t.RdfName == model.FieldName));
                }
            }
        }

        /// <summary>
        /// Removes, from each episode, the input with this FieldName and the highest Index; a field
        /// with Index -1 is ignored.
        /// </summary>
        public void RemoveFromField(SingleSpellFieldVM field)
        {
            if (field.Index == -1)
            {
                return;
            }

            foreach (BaseSubProcessVM subProcess in _model.Session.SubProcesses)
            {
                SingleEpisodeVM episode = subProcess as SingleEpisodeVM;
                if (episode != null)
                {
                    // Max throws InvalidOperationException for an episode that has no input with
                    // this name.
                    int max = episode.InputFields.Where(t => t.FieldName == field.FieldName).Max(t => t.Index);
                    for (int i = 0; i < episode.InputFields.Count; i++)
                    {
                        if (episode.InputFields[i].Index == max && episode.InputFields[i].FieldName == field.FieldName)
                        {
                            // Only the first field holding the highest index is removed, and the
                            // loop stops there.
                            episode.InputFields.RemoveAt(i);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends one blank, non-required element after the current highest index in every
        /// episode, or at its sort place where the array has none. Handlers are attached here
        /// because these fields do not arrive through the SubProcesses collection event.
        /// </summary>
        public void AddToField(SingleSpellFieldVM field)
        {
            if (field.Index == -1)
            {
                return;
            }

            foreach (BaseSubProcessVM subProcess in _model.Session.SubProcesses)
            {
                SingleEpisodeVM episode = subProcess as SingleEpisodeVM;
                if (episode != null)
                {
                    // -1 means the episode has no element of this array yet.
                    int max = episode.InputFields.Where(t => t.FieldName == field.FieldName).Select(t => t.Index).DefaultIfEmpty(-1).Max();
                    var newField = new SingleSpellFieldVM(field)
                    {
                        Index = max + 1
                    };
                    newField.HasError = newField.HasWarning = newField.Required = false;
                    newField.Value = newField.Description = newField.ErrorMessage = "";
                    newField.PropertyChanged += DescriptionPropertyChanged;
                    newField.PropertyChanged += InputOnPropertyChanged;
                    newField.PropertyValueChanged += Input_PropertyValueChanged;
                    if (max == -1)
                    {
                        episode.InputFields.Insert(episode.InputFields.TakeWhile(t => t.SortKey <= newField.SortKey).Count(), newField);
                    }
                    for (int i = 0; i < episode.InputFields.Count; i++)
                    {
                        if (episode.InputFields[i].Index == max && episode.InputFields[i].FieldName == field.FieldName)
                        {
                            episode.InputFields.Insert(i + 1, newField);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Blank and whitespace values get an empty description; the current database must be set
        /// for the plugin lookup.
        /// </summary>
        private void RefreshDescriptions(SingleEpisodeVM episode)
        {
            if (episode != null)
            {
                foreach (var field in episode.InputFields)
                {
                    if (!string.IsNullOrWhiteSpace(field.Value))
                    {
                        field.Description = _descriptionManager.GetDescription(_model.Session.CurrentDatabase.Plugin,
                            field.FieldName, field.Value);
                    } else
                    {
                        field.Description = "";
                    }
                }

                foreach (var field in episode.OutputEpisodeFields)
                {
                    if (!string.IsNullOrWhiteSpace(field.Value))
                    {
                        field.Description = _descriptionManager.GetDescription(_model.Session.CurrentDatabase.Plugin,
                            field.FieldName, field.Value);
                    } else
                    {
                        field.Description = "";
                    }
                }
            }
        }

        /// <summary>
        /// Records the path in the settings history and makes it the current RDF, which runs
        /// RdfChanged through the session handler. It then makes sure the default entry is still in
        /// the list.
        /// </summary>
        public void SetRdf(string value)
        {
            if (Settings.Default.RDF_History == null)
            {
                Settings.Default.RDF_History = new StringCollection();
            }

            FileHistory.AddOrUpdateHistory(Settings.Default.RDF_History, value);

            _model.Session.CurrentRdf = _model.RdfFileHistory.AddOrRetrieve(new FileVmComparer(), new FileVM(value));

            _model.RdfFileHistory.AddOrRetrieve(new FileVmComparer(),
                new FileVM()
                {
                    FilePath = Strings.Single_DefaultRdf_FriendlyName,
                    FriendlyName = Strings.Single_DefaultRdf_FriendlyName
                });
        }

        /// <summary>
        /// Times one UpdateGroup with the wall clock and logs the elapsed milliseconds under the
        /// current episode's name, so CurrentEpisode must be set.
        /// </summary>
        public void UpdateGroupWithTime()
        {
            var now = DateTime.Now;
            UpdateGroup();
            _model.Session.Log.Add(Log.GenerateLogString(String.Format("{0} {1}ms", String.Format(Strings.Single_Log_Grouped, _model.Session.CurrentEpisode.Name), (DateTime.Now - now).TotalMilliseconds)));
        }

        /// <summary>
        /// Writes a complete failure response into response whatever the outcome and returns
        /// whether any check failed. Only fields for which IsFieldSortable returns true are
        /// checked: each must equal, after trimming, its value in the first episode, and a required
        /// one must not be blank. Checking stops after the first episode that failed, and every
        /// episode is listed as unsuccessful.
        /// </summary>
        private bool FailBlankAndConsistencySpell(StringBuilder response, IEnumerable<SingleSpellFieldVM> inputSpell, IEnumerable<SingleEpisodeVM> inputEpisodes)
        {
            bool failed = false;
            StringBuilder errors = new StringBuilder(1024);
            // Keyed by RdfName; when two first-episode fields share an RdfName, the later value is
            // the one compared.
            Dictionary<string, string> spellFirstEpisodeValues = new Dictionary<string, string>();

            response.Append("{ \"Success\": false,");
            errors.Append("\"Errors\": [");

            var firstEpisode = inputEpisodes.FirstOrDefault();

            if (firstEpisode != null)
            {
                foreach (var field in firstEpisode.InputFields)
                {
                    if (_mapping.IsFieldSortable(_model.Session.CurrentDatabase.Plugin, _model.Session.CurrentDatabase.Algorithm, field.RdfName, true))
                    {
                        spellFirstEpisodeValues[field.RdfName] = field.Value.Trim();
                    }
                }
            }

            foreach (var episode in inputEpisodes)
            {
                foreach (var field in episode.InputFields)
                {
                    if (spellFirstEpisodeValues.ContainsKey(field.RdfName))
                    {
                        var value = field.Value.Trim();
                        // A blank required value is reported as blank; any other value that
                        // differs from the first episode's, blank or not, is reported as
                        // inconsistent. Example: "A" against "A " is equal after trimming, and "B"
                        // is inconsistent. The first episode is compared with itself, so it can
                        // only be blank.
                        if (string.IsNullOrEmpty(value) && field.Required)
                        {
                            if (failed)
                            {
                                errors.Append(",");
                            }
                            errors.Append("{\"Field\": \"" + field.FieldName + "\",\"Message\": ");
                            errors.Append("\"is blank\"");
                            errors.Append(",\"Value\": \"\",\"Index\": \"\",\"Section\":");
                            if (field.Section == FieldOwner.Episode)
                            {
                                errors.Append("\"episode\"}");
                            } else
                            {
                                errors.Append("\"spell\"}");
                            }
                            failed = true;
                        } else if (spellFirstEpisodeValues[field.RdfName] != value)
                        {
                            if (failed)
                            {
                                errors.Append(",");
                            }
                            errors.Append("{\"Field\": \"" + field.FieldName + "\",\"Message\": ");
                            errors.Append("\"is inconsistent\"");
                            errors.Append(",\"Value\": \"\",\"Index\": \"\",\"Section\":");
                            if (field.Section == FieldOwner.Episode)
                            {
                                errors.Append("\"episode\"}");
                            } else
                            {
                                errors.Append("\"spell\"}");
                            }

                            failed = true;
                        }
                    }
                }
                // The break means the error list covers episodes up to the first one with an
                // error.
                if (failed)
                {
                    break;
                }
            }


            
            errors.Append("]");
            response.Append(errors.ToString());
            // The top level and every episode carry the same fixed HRG value, and no episode entry
            // carries an Errors key.
            response.Append(", \"HRG\": \"UZ01Z\", \"Episodes\":[");
            foreach (var episode in inputEpisodes)
            {
                response.Append("{\"Id\":\"" + episode.EpisodeOrder.ToString() + "\",\"Success\":\"false\",");
                response.Append("\"HRG\": \"UZ01Z\"");
                response.Append("},");
            }
            response.Append("]}");
            return failed;
        }

        /// <summary>
        /// With one output spell field or none, no check runs and false is returned with err left
        /// empty, so UpdateGroup goes to the plugin.
        /// </summary>
        private bool FailBlankAndConsistency(StringBuilder err, IEnumerable<SingleSpellFieldVM> inputSpell, IEnumerable<SingleEpisodeVM> inputEpisodes)
        {
            return _model.Session.OutputSpellFields.Count <= 1 ? false : FailBlankAndConsistencySpell(err, inputSpell, inputEpisodes);
        }

        /// <summary>
        /// Regroups every episode and does nothing without a current database. When the local check
        /// fails, its response is shown. Otherwise the plugin for the database's name and major
        /// version groups a payload built from the spell inputs and the episodes. Its JSON is then
        /// written onto episode errors, episode outputs, tariff outputs and spell outputs.
        /// </summary>
        public void UpdateGroup()
        {
            // Cleared first, so a Value change made while grouping queues another regroup.
            _updateGroupPending = false;
            if (_model.Session == null)
            {
                return;
            }

            if (_model.Session.CurrentDatabase != null)
            {
                // Any regroup with a database marks the session unsaved; Export and ExportHtml
                // clear the flag.
                _model.Session.UnsavedChanges = true;

                StringBuilder response = new StringBuilder(1024);
                // Episodes are cast through Array.ConvertAll, so a sub-process that is not a
                // SingleEpisodeVM throws InvalidCastException.
                if (FailBlankAndConsistency(response, _model.Session.InputSpellFields, Array.ConvertAll(_model.Session.SubProcesses.ToArray(), t => (SingleEpisodeVM)t)))
                {
                    // Old outputs and flags are cleared first, because the local response carries
                    // no output values; an output spell field named Errors then gathers the blank
                    // and inconsistent messages.
                    ClearGrouping();
                    JObject output = JObject.Parse(response.ToString());
                    foreach (SingleSpellFieldVM field in _model.Session.OutputSpellFields)
                    {
                        FormatFieldForDisplay(field, "spell", output);
                    }

                    int i = 0;
                    // JSON episodes are matched to SubProcesses by position, not by Id; entries
                    // past the end are skipped.
                    foreach (JToken episode in output["Episodes"])
                    {
                        if (i >= 0 && i < _model.Session.SubProcesses.Count)
                        {
                            // The local episode entries have no Errors key, so input error flags
                            // are only cleared.
                            ProcessEpisodeErrors(((SingleEpisodeVM)_model.Session.SubProcesses[i]).InputFields, episode as JObject);
                            foreach (var outputField in ((SingleEpisodeVM)_model.Session.SubProcesses[i]).OutputEpisodeFields)
                            {
                                FormatFieldForDisplay(outputField, "episode", episode as JObject);
                            }
                        }
                        i++;
                    }
                } else
                {
                    var plugin = _database.GetPlugin(_model.Session.CurrentDatabase.Plugin, _model.Session.CurrentDatabase.VersionMjr);
                    if (plugin != null)
                    {
                        // The buffer starts at 1024 characters for each episode plus one more
                        // block.
                        StringBuilder pluginResponse = new StringBuilder(1024 * (_model.Session.SubProcesses.Count + 1));
                        var jsonData = SpellToPayload.Create(_model.Session.CurrentDatabase.Algorithm, _model.Session.InputSpellFields, Array.ConvertAll(_model.Session.SubProcesses.ToArray(), t => (SingleEpisodeVM)t));
                        // A positive result is used as the capacity the response needs: the buffer
                        // is grown to it and Group is called once more. A second positive or a
                        // negative result leaves every field as it was.
                        int result = plugin.Group(_model.Session.CurrentDatabase.VersionMnr, jsonData, pluginResponse);
                        if (result > 0)
                        {
                            pluginResponse.Capacity = result;
                            result = plugin.Group(_model.Session.CurrentDatabase.VersionMnr, jsonData, pluginResponse);
                        }

                        if (result == 0)
                        {
                            // Invalid JSON from the plugin throws from JObject.Parse, and this
                            // method does not catch it.
                            JObject output = JObject.Parse(pluginResponse.ToString());
                            if (output != null)
                            {
                                int i = 0;
                                foreach (JToken episode in output["Episodes"])
                                {
                                    if (i >= 0 && i < _model.Session.SubProcesses.Count)
                                    {
                                        ProcessEpisodeErrors(((SingleEpisodeVM) _model.Session.SubProcesses[i]).InputFields, episode as JObject);
                                        foreach (var outputField in ((SingleEpisodeVM) _model.Session.SubProcesses[i]).OutputEpisodeFields)
                                        {
                                            FormatFieldForDisplay(outputField, "episode", episode as JObject);
                                        }
                                    }
                                    i++;
                                }

                                foreach (var field in _model.Session.OutputPaymentFields)
                                {
                                    // When the response has no Tariff object the argument is null;
                                    // FormatFieldForDisplay's lookup then throws inside its try,
                                    // and each payment field is blanked.
                                    FormatFieldForDisplay(field, "tariff", output["Tariff"] as JObject);
                                }

                                foreach (var field in _model.Session.OutputSpellFields)
                                {
                                    FormatFieldForDisplay(field, "spell", output);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the error and warning flags of one episode's inputs, then marks the input named
        /// by each entry of data's Errors. Only episode-section inputs are marked. An error whose
        /// Section is "Warning" sets only HasWarning, and any other sets HasError with its Message.
        /// Exceptions are logged, leaving the marks made so far.
        /// </summary>
        private void ProcessEpisodeErrors(ObservableCollection<SingleSpellFieldVM> inputFields, JObject data)
        {
            try
            {
                foreach (var field in inputFields)
                {
                    if (field.HasError)
                    {
                        field.HasError = false;
                        field.ErrorMessage = string.Empty;
                    }
                    if (field.HasWarning)
                    {
                        field.HasWarning = false;
                    }
                }

                if (data.ContainsKey("Errors"))
                {
                    foreach (var error in data["Errors"])
                    {
                        if (error["Field"] != null)
                        {
                            string fieldName;
                            if ((fieldName = error["Field"].ToString()).Any())
                            {
                                int index = -1;
                                // An Index that is missing or not an integer matches the first
                                // input with that name, whatever its index.
                                bool indexValid = error["Index"] != null && int.TryParse(error["Index"].ToString(), out index);
                                foreach (var inputField in inputFields)
                                {
                                    if (inputField.FieldName == fieldName && inputField.Section == FieldOwner.Episode)
                                    {
                                        if (!indexValid || inputField.Index == index)
                                        {
                                            if (error["Section"] != null && error["Section"].ToString() ==
                                                "Warning")
                                            {
                                                inputField.HasWarning = true;
                                                break;
                                            }
                                            inputField.HasError = true;
                                            inputField.ErrorMessage = error["Message"].ToString();
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            } catch (Exception e)
            {
                _model.Session.Log.Add(Log.GenerateLogString("Failed to group field:" + e.Message));
            }
        }

        /// <summary>
        /// Writes the value of the JSON key named like the field onto it, and builds the Errors and
        /// Warnings views. Any exception, such as from a null data object or a value that cannot be
        /// converted, blanks the field.
        /// </summary>
        private void FormatFieldForDisplay(SingleSpellFieldVM field, string section, JObject data)
        {
            try
            {
                // A missing key blanks the value; Errors and Warnings fields also get their flags
                // and labels reset.
                if (!data.ContainsKey(field.FieldName))
                {
                    field.Value = "";
                    if (field.FieldName == "Errors")
                    {
                        field.HasWarning = field.HasError = false;
                        // A spell Errors field keeps a fixed label, while an episode Errors field
                        // drops its label override.
                        field.SingleSpellNameOverride = section == "spell" ? "Spell Errors" : null;
                        field.ErrorMessage = null;
                        // FriendlyName is notified after SingleSpellNameOverride changed, so bound
                        // labels are read again.
                        field.NotifyChanged("FriendlyName", null, "FormatFieldForDisplay");
                    } else if (field.FieldName == "Warnings")
                    {
                        // Warnings are taken from the Errors array, as the entries whose Section
                        // is "Warning".
                        if (!data.ContainsKey("Errors"))
                        {
                            field.HasWarning = field.HasError = false;
                            field.SingleSpellNameOverride = null;
                            field.ErrorMessage = null;
                        } else
                        {
                            StringBuilder fieldBuilder = new StringBuilder();
                            StringBuilder valueBuilder = new StringBuilder();
                            StringBuilder descriptionBuilder = new StringBuilder();
                            bool found = false;
                            foreach (var error in data["Errors"])
                            {
                                if (error["Section"] != null && error["Section"].ToString() == "Warning")
                                {
                                    // Separators go only between entries, so three warnings put
                                    // two newlines in each builder, and line n of name, value and
                                    // message belongs to the same warning.
                                    if (found)
                                    {
                                        fieldBuilder.Append(Environment.NewLine);
                                        valueBuilder.Append(Environment.NewLine);
                                        descriptionBuilder.Append(Environment.NewLine);
                                    }
                                    FormatErrorMessage(section, error, fieldBuilder, valueBuilder, descriptionBuilder);
                                    found = true;
                                }
                            }
                            field.HasWarning = found;
                            if (found)
                            {
                                field.SingleSpellNameOverride = fieldBuilder.ToString();
                                field.Value = valueBuilder.ToString();
                                field.ErrorMessage = descriptionBuilder.ToString();
                            } else
                            {
                                field.ErrorMessage = null;
                                field.Value = "";
                            }
                            field.NotifyChanged("FriendlyName", null, "FormatFieldForDisplay");
                        }
                    }
                } else
                {
                    if (field.FieldName == "Errors")
                    {
                        StringBuilder fieldBuilder = new StringBuilder();
                        StringBuilder valueBuilder = new StringBuilder();
                        StringBuilder descriptionBuilder = new StringBuilder();
                        bool found = false;
                        foreach (var error in data[field.FieldName])
                        {
                            // Errors takes only the entries that are not warnings, the reverse of
                            // the Warnings filter.
                            if (error["Section"] == null || error["Section"].ToString() != "Warning")
                            {
                                if (found)
                                {
                                    fieldBuilder.Append(Environment.NewLine);
                                    valueBuilder.Append(Environment.NewLine);
                                    descriptionBuilder.Append(Environment.NewLine);
                                }
                                FormatErrorMessage(section, error, fieldBuilder, valueBuilder, descriptionBuilder);
                                found = true;
                            }
                        }
                        field.HasError = found;
                        if (found)
                        {
                            field.SingleSpellNameOverride = fieldBuilder.ToString();
                            field.Value = valueBuilder.ToString();
                            field.ErrorMessage = descriptionBuilder.ToString();
                        } else
                        {
                            // With no real errors, the field also loses its RdfName.
                            field.RdfName = null;
                            field.ErrorMessage = null;
                            field.Value = "";
                        }
                        field.NotifyChanged("FriendlyName", null, "FormatFieldForDisplay");
                    } else if (field.Index >= 0)
                    {
                        var stringBuilder = new StringBuilder();
                        // Array outputs join their JSON entries with newlines, so ["A","B"]
                        // becomes two lines; each entry is appended as its JToken text.
                        foreach (JToken entry in data[field.FieldName])
                        {
                            if (stringBuilder.Length > 0)
                            {
                                stringBuilder.Append(Environment.NewLine);
                            }
                            stringBuilder.Append(entry);
                        }
                        field.Value = stringBuilder.ToString();
                    } else if (field.ValueFormat == SingleSpellFieldVM.Format.Currency)
                    {
                        // The raw JSON number is read as a decimal and formatted as currency, so
                        // 12.5 shows with the current culture's currency symbol and decimals.
                        field.Value = JsonConvert.DeserializeObject<decimal>(data[field.FieldName].ToString(Formatting.None)).ToString("C");
                    }
                    else
                    {
                        // An explicit string cast of an object or array token throws, and the
                        // catch blanks the field.
                        field.Value = (string) data[field.FieldName];
                    }
                }
            } catch (Exception)
            {
                field.Value = "";
            }
        }

        /// <summary>
        /// Appends one error's field label, value and description to the three builders. The label
        /// is the RDF name resolved through the mapping, numbered from 1 for array elements. The
        /// description is the RDF friendly name, if any, then a space and the Message.
        /// </summary>
        private void FormatErrorMessage(string section, JToken errorToken, StringBuilder fields, StringBuilder values, StringBuilder descriptions)
        {
            if (errorToken["Field"] != null && errorToken["Field"].ToString().Any())
            {
                // The error's own Section replaces the one passed in, unless it is "Warning".
                if (errorToken["Section"] != null && errorToken["Section"].ToString() != "Warning")
                {
                    section = errorToken["Section"].ToString();
                }

                var rdfField = _mapping.ResolveToRdfField(_model.Session.CurrentDatabase.Plugin,
                    _model.Session.CurrentDatabase.Algorithm, section, true, errorToken["Field"].ToString());

                int index;
                if (errorToken["Index"] == null || !int.TryParse(errorToken["Index"].ToString(), out index))
                {
                    index = -1;
                }

                if (rdfField != null)
                {
                    if (index >= 0)
                    {
                        if (rdfField.format != null)
                        {
                            // With format "{0}_{1}", name "Code" and Index "0", the label is
                            // "Code_1"; without a format it is "Code 1".
                            fields.Append(String.Format(rdfField.format, rdfField.name, index + 1));
                        } else
                        {
                            fields.Append(rdfField.name + " " + (index + 1).ToString());
                        }
                    } else
                    {
                        fields.Append(rdfField.name);
                    }
                } else
                {
                    // An unmapped field is labelled with its Field value as it stands.
                    fields.Append(errorToken["Field"]);
                }

                if (rdfField != null)
                {
                    // Element 0 prefers friendlyName1 when it is set; other elements and scalars
                    // use friendlyName.
                    if (index == 0 && !string.IsNullOrEmpty(rdfField.friendlyName1))
                    {
                        descriptions.Append(rdfField.friendlyName1);
                        descriptions.Append(" ");
                    } else if (!string.IsNullOrEmpty(rdfField.friendlyName))
                    {
                        descriptions.Append(rdfField.friendlyName);
                        descriptions.Append(" ");
                    }
                }
            }
            // An empty or missing Value appends nothing, so that line of the values builder stays
            // empty.
            if (errorToken["Value"] != null && errorToken["Value"].ToString().Any())
            {
                values.Append(errorToken["Value"]);
            }
            // A missing Message token is null, which StringBuilder.Append(object) skips.
            descriptions.Append(errorToken["Message"]);
        }

        /// <summary>
        /// Blanks every output value and every error and warning flag before a locally failed
        /// regroup is shown. Errors output fields also lose RdfName and refresh their label.
        /// </summary>
        private void ClearGrouping()
        {
            foreach (var field in _model.Session.OutputSpellFields)
            {
                field.Value = "";
                field.HasWarning = field.HasError = false;
            }

            foreach (var field in _model.Session.OutputPaymentFields)
            {
                field.Value = "";
                field.HasWarning = field.HasError = false;
            }

            foreach (BaseSubProcessVM subProcessVM in _model.Session.SubProcesses)
            {
                foreach (var field in ((SingleEpisodeVM)subProcessVM).InputFields)
                {
                    if (field.HasError)
                    {
                        field.HasError = false;
                        field.ErrorMessage = string.Empty;
                    }
                    if (field.HasWarning)
                    {
                        field.HasWarning = false;
                    }
                }
                foreach (var field in ((SingleEpisodeVM)subProcessVM).OutputEpisodeFields)
                {
                    field.HasWarning = field.HasError = false;
                    field.Value = "";
                    if (field.FieldName == "Errors")
                    {
                        field.RdfName = null;
                        field.ErrorMessage = null;
                        field.NotifyChanged("FriendlyName", null, "ClearGrouping");
                    }
                }
            }
        }

        /// <summary>
        /// episodeIndex is 0-based. Every other episode is deselected, and an index in range
        /// becomes CurrentEpisode. Unless SuppressEpisodeEvent is set, that episode is also
        /// selected and the session expanded. A negative index only deselects.
        /// </summary>
        public void SelectEpisode(int episodeIndex)
        {
            for (int i = 0; i < _model.Session.SubProcesses.Count; i++)
            {
                if (i != episodeIndex)
                {
                    _model.Session.SubProcesses[i].IsSelected = false;
                }
            }

            if (episodeIndex >= 0 && episodeIndex < _model.Session.SubProcesses.Count)
            {
                _model.Session.CurrentEpisode = (SingleEpisodeVM)_model.Session.SubProcesses[episodeIndex];
                if (!_model.Session.SuppressEpisodeEvent)
                {
                    _model.Session.SubProcesses[episodeIndex].Select();
                    _model.Session.IsExpanded = true;
                }
            } else if (episodeIndex >= _model.Session.SubProcesses.Count)
            {
                // An index past the end clamps CurrentEpisodeIndex to Count, and the session
                // handler then calls back with Count minus 1. With three episodes, 5 becomes index
                // 3 and selects the third episode.
                _model.Session.CurrentEpisodeIndex = _model.Session.SubProcesses.Count;
            }
        }

        /// <summary>
        /// Appends a copy of the last episode, applying the schema's copy rules, and regroups.
        /// Returns false when there is no database or no episode, or when MaxEpisodes is reached.
        /// </summary>
        public bool AddEpisode()
        {
            if (_model.Session.CurrentDatabase == null)
            {
                return false;
            }

            var previousEpisode = (SingleEpisodeVM)_model.Session.SubProcesses.LastOrDefault();
            if (previousEpisode == null || _model.Session.SubProcesses.Count >= _model.Session.MaxEpisodes)
            {
                return false;
            }

            // Outside DatabaseChanged, which resets it to 1, TotalEpisodes only grows, so a
            // deletion frees no Id. With three episodes and one deleted, the next gets Id "4"
            // while its EpisodeOrder is 3.
            _model.Session.TotalEpisodes++;
            var newEpisode = new SingleEpisodeVM(_model.Session) { Name = Strings.Single_Episode, EpisodeOrder = _model.Session.SubProcesses.Count + 1 };
            foreach (var inputField in previousEpisode.InputFields)
            {
                // The clone starts from whatever the copy constructor took from the previous
                // field, and fields that no rule below touches keep that.
                var newField = new SingleSpellFieldVM(inputField)
                {
                    HasError = false,
                    HasWarning = false,
                };

                if (newField.Section == FieldOwner.Spell)
                {
                    foreach (var spellField in _pluginSchema[_model.Session.CurrentDatabase.Plugin].Algorithms[_model.Session.CurrentDatabase.Algorithm].InputSpellFields)
                    {
                        if (spellField.Name == newField.FieldName)
                        {
                            // Same rules as ClearEpisode, except that an increment whose previous
                            // value does not parse keeps the Value the clone started with instead
                            // of the default.
                            if (spellField.PersistOnCopy && (spellField.PersistOnCopyLimit == GrouperFieldDefinition.LIMIT_UNLIMITED || inputField.Index < spellField.PersistOnCopyLimit))
                            {
                                //Persist on copy
                                newField.Value = inputField.Value;
                            }
                            else if (spellField.IncrementOnCopy)
                            {
                                //Incremement on copy
                                if (spellField.IsDate)
                                {
                                    DateTime date;
                                    if (
                                        DateTime.TryParseExact(inputField.Value, "yyyyMMdd", null, DateTimeStyles.None,
                                            out date))
                                    {
                                        newField.Value = date.AddDays(1).ToString("yyyyMMdd");
                                    }
                                }
                                else
                                {
                                    int value;
                                    if (int.TryParse(inputField.Value, out value))
                                    {
                                        newField.Value = (++value).ToString("D");
                                    }
                                }
                            }
                            else
                            {
                                newField.Value = spellField.DefaultValue;
                            }
                            break;
                        }
                    }
                } else if (newField.Section == FieldOwner.Episode)
                {
                    if (newField.FieldName == "Id")
                    {
                        // The episode Id comes from TotalEpisodes, not from the episode's
                        // position.
                        newField.Value = _model.Session.TotalEpisodes.ToString("D");
                    } else
                    {
                        foreach (var episodeField in _pluginSchema[_model.Session.CurrentDatabase.Plugin].Algorithms[_model.Session.CurrentDatabase.Algorithm].InputEpisodeFields)
                        {
                            if (episodeField.Name == newField.FieldName)
                            {
                                if (episodeField.PersistOnCopy && (episodeField.PersistOnCopyLimit == GrouperFieldDefinition.LIMIT_UNLIMITED || inputField.Index < episodeField.PersistOnCopyLimit))
                                {
                                    //Persist on copy
                                    newField.Value = inputField.Value;
                                } else if (episodeField.IncrementOnCopy)
                                {
                                    //Incremement on copy
                                    if (episodeField.IsDate)
                                    {
                                        DateTime date;
                                        if (
                                            DateTime.TryParseExact(inputField.Value, "yyyyMMdd", null, DateTimeStyles.None,
                                                out date))
                                        {
                                            newField.Value = date.AddDays(1).ToString("yyyyMMdd");
                                        }
                                    } else
                                    {
                                        int value;
                                        if (int.TryParse(inputField.Value, out value))
                                        {
                                            newField.Value = (++value).ToString("D");
                                        }
                                    }
                                } else
                                {
                                    newField.Value = episodeField.DefaultValue;
                                }
                                break;
                            }
                        }
                    }
                }
                // ForceCopy is applied last, so it overrides every schema rule.
                if (inputField.ForceCopy)
                {
                    newField.Value = inputField.Value;
                }

                newEpisode.InputFields.Add(newField);
            }

            // Output fields are new view models with only the layout properties, so no earlier
            // result is carried over.
            foreach (var outputField in previousEpisode.OutputEpisodeFields)
            {
                var newField = new SingleSpellFieldVM()
                {
                    FieldName = outputField.FieldName,
                    RdfName = outputField.RdfName,
                    SingleSpellNameOverride = outputField.SingleSpellNameOverride,
                    Index = outputField.Index,
                    ArrayFormat = outputField.ArrayFormat,
                    SortKey = outputField.SortKey
                };
                if(newField.FieldName == "Errors"){
                    // An Errors output starts without RdfName, as ClearGrouping leaves it.
                    newField.RdfName = null;
                }
                newEpisode.OutputEpisodeFields.Add(newField);
            }

            RefreshDescriptions(newEpisode);
            // Added after its fields are complete, so the collection event sees them all; grouping
            // then runs at once instead of waiting for a Value change.
            _model.Session.SubProcesses.Add(newEpisode);
            _model.Session.Log.Add(Log.GenerateLogString(String.Format(Strings.Single_Log_AddEpisode, newEpisode.Name)));
            UpdateGroup();
            return true;
        }

        /// <summary>
        /// Removes the given episode, or else the current one, and regroups. Deleting the only
        /// remaining episode rebuilds the session through DatabaseChanged with the same database
        /// instead. Returns false only when there is no episode to delete.
        /// </summary>
        public bool DeleteEpisode(BaseSubProcessVM subProcess = null)
        {
            if (subProcess == null)
            {
                subProcess = _model.Session.CurrentEpisode;
            }

            if (subProcess != null)
            {
                if (_model.Session.SubProcesses.Count > 1)
                {
                    subProcess.IsSelected = false;
                    // Removal raises the collection event, which unhooks and records the episode.
                    // Renumbering starts at its old place, so removing order 2 of four renumbers
                    // the two after it to 2 and 3.
                    _model.Session.SubProcesses.Remove(subProcess);
                    // CurrentEpisodeIndex is 1-based. Deleting an earlier episode moves the current
                    // one down a place, and clamping to Count keeps it on the last remaining episode.
                    _model.Session.CurrentEpisodeIndex = Math.Min(((SingleEpisodeVM) subProcess).EpisodeOrder < _model.Session.CurrentEpisodeIndex ? _model.Session.CurrentEpisodeIndex - 1 : _model.Session.CurrentEpisodeIndex, _model.Session.SubProcesses.Count);
                    //Re-order the episodes
                    for (var i = ((SingleEpisodeVM) subProcess).EpisodeOrder - 1;
                        i < _model.Session.SubProcesses.Count;
                        i++)
                    {
                        ((SingleEpisodeVM) _model.Session.SubProcesses[i]).EpisodeOrder = i + 1;
                    }

                    UpdateGroup();
                } else
                {
                    DatabaseChanged(_model.Session.CurrentDatabase);
                }
                // Both branches log the removed episode's name.
                _model.Session.Log.Add(Log.GenerateLogString(String.Format(Strings.Single_Log_DeleteEpisode, subProcess.Name)));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Regroups, then writes a CSV with one header row taken from the first episode's field
        /// labels and one row per episode. Spell outputs, prefixed "Spell_" in the header, repeat
        /// on every row when ShowSpell is set. Any exception is logged and shown, and only a full
        /// write clears UnsavedChanges.
        /// </summary>
        public void Export(string filePath)
        {
            try
            {
                UpdateGroupWithTime();
                // StreamWriter creates or overwrites the file, writing UTF-8.
                using (var outFile = new StreamWriter(filePath))
                {
                    // With no episodes there is no header and no rows.
                    var firstEpisode = _model.Session.SubProcesses.FirstOrDefault() as SingleEpisodeVM;
                    if (firstEpisode != null)
                    {
                        outFile.Write("SingleSpellId");

                        foreach (var field in firstEpisode.InputFields)
                        {
                            outFile.Write(",");
                            outFile.Write(EscapeField(field.FriendlyName));
                        }
                        
                        foreach (var field in firstEpisode.OutputEpisodeFields)
                        {
                            outFile.Write(",");
                            outFile.Write(EscapeField(field.FriendlyName));
                        }

                        if (_model.Session.ShowSpell)
                        {
                            foreach (var field in _model.Session.OutputSpellFields)
                            {
                                outFile.Write(",");
                                outFile.Write(EscapeField("Spell_" + field.FriendlyName));
                            }
                        }

                        outFile.WriteLine();
                    }

                    foreach (SingleEpisodeVM episodeVM in _model.Session.SubProcesses)
                    {
                        outFile.Write(_model.Session.Name + ": " + episodeVM.Name);

                        foreach (var field in episodeVM.InputFields)
                        {
                            outFile.Write(",");
                            outFile.Write(EscapeField(field.Value));
                        }
                        
                        foreach (var field in episodeVM.OutputEpisodeFields)
                        {
                            outFile.Write(",");
                            outFile.Write(EscapeField(field.Value));
                        }

                        if (_model.Session.ShowSpell) {
                            foreach (var field in _model.Session.OutputSpellFields)
                            {
                                outFile.Write(",");
                                outFile.Write(EscapeField(field.Value));
                            }
                        }

                        outFile.WriteLine();
                    }

                    _model.Session.Log.Add(Log.GenerateLogString(String.Format("{0}: {1}", Strings.Single_Log_Export, filePath)));
                    _model.Session.UnsavedChanges = false;
                }
            } catch (Exception ex)
            {
                _model.Session.Log.Add(Log.GenerateLogString(String.Format("{0}: {1}", Strings.Single_Log_Export_Error, ex.Message)));
                MessageBox.Show(String.Format("{0}: {1}", Strings.Single_Log_Export_Error, ex.Message), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A value with a comma or a newline is quoted, with its quotes doubled, and newlines
        /// become ";", so a two-line value "A" and "B" is written as "A;B" in quotes. Null is
        /// returned as null and writes nothing.
        /// </summary>
        public string EscapeField(string value)
        {
            if (value == null)
            {
                return null;
            }
            bool wrap = value.Contains(",");

            if (value.Contains(Environment.NewLine))
            {
                value = value.Replace(Environment.NewLine, ";");
                wrap = true;
            }

            if (wrap)
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }

            return value;
        }

        /// <summary>
        /// Builds an HTML report from the localised templates by replacing their placeholders,
        /// writes it to fileName and opens it by starting an external program with the path. Spell
        /// and payment rows are built once and repeated in every episode block. It does not regroup
        /// first, and exceptions are not caught here.
        /// </summary>
        public void ExportHtml(string fileName)
        {
            var outputBuilder = new StringBuilder();
            var episodesBuilder = new StringBuilder();
            var outputSpellFieldBuilder = new StringBuilder();
            var outputPaymentBuilder = new StringBuilder();

            string spellStyle = "";
            // Hidden spell or tariff outputs add extra template styles to the header.
            if (!_model.Session.ShowSpell)
            {
                spellStyle = ProductLocalisation.SingleSpell_HTML_NoSpellStyle;
            }
            if (!_model.Session.ShowTariff)
            {
                spellStyle += ProductLocalisation.SingleSpell_HTML_NoTariffStyle;
            }
            outputBuilder.Append(ProductLocalisation.SingleSpell_HTML_Header.Replace("{TEMPLATE_ADDITIONAL_STYLES}", spellStyle));

            foreach (var field in _model.Session.OutputSpellFields)
            {
                PrintFieldToHtmlBuffer(outputSpellFieldBuilder, field);
            }

            foreach (var field in _model.Session.OutputPaymentFields)
            {
                PrintFieldToHtmlBuffer(outputPaymentBuilder, field);
            }

            foreach (BaseSubProcessVM subProcess in _model.Session.SubProcesses)
            {
                SingleEpisodeVM episode = subProcess as SingleEpisodeVM;

                StringBuilder inputFieldsBuilder = new StringBuilder();
                StringBuilder outputEpisodeFieldBuilder = new StringBuilder();

                foreach (var field in episode.InputFields)
                {
                    PrintFieldToHtmlBuffer(inputFieldsBuilder, field);
                }

                foreach (var field in episode.OutputEpisodeFields)
                {
                    PrintFieldToHtmlBuffer(outputEpisodeFieldBuilder, field);
                }

                string outputFormat;
                {

                    outputFormat = ProductLocalisation.SingleSpell_HTML_Episode.Replace("{TEMPLATE_EPISODE_NAME}", subProcess.Name);
                    outputFormat = outputFormat.Replace("{TEMPLATE_OUTPUT_SPELLFIELDS}", outputSpellFieldBuilder.ToString());
                    outputFormat = outputFormat.Replace("{TEMPLATE_OUTPUT_TARIFFFIELDS}", outputPaymentBuilder.ToString());
                    outputFormat = outputFormat.Replace("{TEMPLATE_OUTPUT_EPISODEFIELDS}", outputEpisodeFieldBuilder.ToString());
                    outputFormat = outputFormat.Replace("{TEMPLATE_INPUTFIELDS}", inputFieldsBuilder.ToString());

                    episodesBuilder.Append(outputFormat);
                }
            }
            outputBuilder.Append(ProductLocalisation.SingleSpell_HTML_Body.Replace("{TEMPLATE_EPISODES}", episodesBuilder.ToString()));

            using (StreamWriter file = new StreamWriter(fileName))
            {
                file.Write(outputBuilder);
            }

            _model.Session.UnsavedChanges = false;

            System.Diagnostics.Process.Start("iexplore.exe", fileName);
        }

        /// <summary>
        /// Writes one table row per field, or one row per line when the value has several lines,
        /// splitting the name and the description plus error message the same way.
        /// </summary>
        private void PrintFieldToHtmlBuffer(StringBuilder outputFieldBuilder, SingleSpellFieldVM field)
        {
            if (field.Value.Contains(Environment.NewLine))
            {
                var friendlyNameSplit = field.FriendlyName.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                var valueSplit = field.Value.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                var descriptionSplit = (field.Description + field.ErrorMessage).Split(new string[]
                {
                    Environment.NewLine
                }, StringSplitOptions.None);

                //allow 1 name for many values
                if (friendlyNameSplit.Length == 1)
                {
                    // A single name with many values puts the name on the first row and leaves the
                    // other rows blank.
                    var stringArray = Enumerable.ToArray(Enumerable.Repeat("", valueSplit.Length));
                    stringArray[0] = friendlyNameSplit[0];
                    friendlyNameSplit = stringArray;
                }

                // Rows stop at the shortest of the three lists, so a three-line value with a
                // two-line description gives two rows.
                for (int i = 0; i < friendlyNameSplit.Length && i < valueSplit.Length && i < descriptionSplit.Length; i++)
                {
                    outputFieldBuilder.Append("<tr><td" + GenerateCellClass(field) + ">");
                    outputFieldBuilder.Append(HttpUtility.HtmlEncode(friendlyNameSplit[i]));
                    outputFieldBuilder.Append("</td><td" + GenerateCellClass(field) + ">");
                    outputFieldBuilder.Append(HttpUtility.HtmlEncode(valueSplit[i]));
                    outputFieldBuilder.Append("</td><td" + GenerateCellClass(field) + ">");
                    outputFieldBuilder.Append(HttpUtility.HtmlEncode(descriptionSplit[i]));
                    outputFieldBuilder.Append("</td></tr>");
                }
            } else
            {
                outputFieldBuilder.Append("<tr><td" + GenerateCellClass(field) + ">");
                outputFieldBuilder.Append(HttpUtility.HtmlEncode(field.FriendlyName));
                outputFieldBuilder.Append("</td><td" + GenerateCellClass(field) + ">");
                outputFieldBuilder.Append(HttpUtility.HtmlEncode(field.Value));
                outputFieldBuilder.Append("</td><td" + GenerateCellClass(field) + ">");
                outputFieldBuilder.Append(HttpUtility.HtmlEncode(field.Description));
                if (field.FieldName.Equals("Errors"))
                {
                    outputFieldBuilder.Append(field.ErrorMessage);
                }
                outputFieldBuilder.Append("</td></tr>");
            }
        }

        /// <summary>
        /// An error takes precedence over a warning.
        /// </summary>
        private string GenerateCellClass(SingleSpellFieldVM field)
        {
            if (field.HasError)
            {
                return " class=\"errorField\"";
            }
            if (field.HasWarning)
            {
                return " class=\"warnField\"";
            }
            return String.Empty;
        }

        /// <summary>
        /// Writes the session log to a temporary file and opens it by starting an external editor
        /// with the path; a null path is reported instead.
        /// </summary>
        public void OpenLog()
        {
            string path = Log.OutputLogToTempFile(_model.Session.Log);
            if (path == null)
            {
                MessageBox.Show("Failed to generate log file", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            System.Diagnostics.Process.Start("notepad.exe", path);
        }

        /// <summary>
        /// Sets each current-episode input whose FriendlyName equals a key to the value at the same
        /// position; only the first match per key is set, and unknown keys are skipped. Each set
        /// raises the usual Value change, so one regroup is queued and each change gets its own
        /// undo entry. Mismatched lengths change nothing and are logged.
        /// </summary>
        public void MagicPaste(string[] keys, string[] values)
        {
            if(keys.Length == values.Length)
            {
                for(int i = 0; i < keys.Length; i++)
                {
                    var field = _model.Session.CurrentEpisode.InputFields.FirstOrDefault(t => t.FriendlyName == keys[i]);
                    if (field != null)
                    {
                        field.Value = values[i];
                    }
                }
            } else
            {
                _model.Session.Log.Add(Log.GenerateLogString("Paste error: Number of columns and data values do not match "));
            }
        }

        /// <summary>
        /// Property entries and the action entries replayed by Undo_Callback are both stepped back
        /// through the history.
        /// </summary>
        public void Undo()
        {
            _undoHistory.Undo();
        }

        public void Redo()
        {
            _undoHistory.Redo();
        }

        /// <summary>
        /// Returns whatever the process manager decides about closing this session.
        /// </summary>
        public bool Close()
        {
            return _processManager.CloseForProcess(_model.Session);
        }
    }
}
