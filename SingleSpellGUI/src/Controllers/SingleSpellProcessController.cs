using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using SharedGUIResources.Controllers;
using Localisation = SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Viewmodels;
using SingleSpellGUI.Viewmodels;
using Obtanix.Grouper.AutoComplete;
using Obtanix.Grouper.Descriptions;
using Obtanix.Grouper.PluginLoader;
using Obtanix.Grouper.RdfMapping;
using Obtanix.Grouper.SchemaReader;
using Schema = Obtanix.Grouper.SchemaReader.Schema;

namespace SingleSpellGUI.Controllers
{
    /// <summary>
    /// The partner of MainWindowControllers it will manage the SingleSession VM for the application.
    /// </summary>
    public class SingleSpellProcessController : IProcessController
    {
        /// <summary>
        /// Point to the model.
        /// </summary>
        private readonly ObservableCollection<BaseProcessVM> _model;

        /// <summary>
        /// The plugin manager for this
        /// </summary>
        private PluginManager _pluginManager;

        /// <summary>
        /// The rdf mapping for this
        /// </summary>
        private RdfMapping _rdfMapping;

        /// <summary>
        /// The description manager for this.
        /// </summary>
        private DescriptionManager _descriptionManager;

        /// <summary>
        /// The autocomplete manager.
        /// </summary>
        private AutoCompleteManager _autoCompleteManager;

        /// <summary>
        /// The inter process communication manager.
        /// </summary>
        private IProcessesManager _processesManager;

        /// <summary>
        /// The counter of  spell session
        /// </summary>
        private int _count;

        /// <summary>
        /// The Schema for the VM
        /// </summary>
        Dictionary<string, Schema> _schema;

        #region Constructors

        /// <summary>
        /// Initialises a new instance of the SingleSpellProcessController.
        /// </summary>
        /// <param name="model">Point to the process collection in ViewMain.</param>
        public SingleSpellProcessController(ObservableCollection<BaseProcessVM> model)
        {
            _model = model;
        }

        #endregion

        #region Process functions

        /// <summary>
        /// Creates a new session within the system.
        /// </summary>
        /// <returns>Returns the created session.</returns>
        public BaseProcessVM Create()
        {
            // Ensure the description Manager is bound
            if (_descriptionManager == null)
            {
                // This needs SetDatabase to have run first; with no plugin manager set, the first
                // Create throws.
                _descriptionManager = new DescriptionManager(_pluginManager.ListPlugins().Select(t => t.Name),
                        _pluginManager.GetPluginDataDir());
            }

            // Ensure the AutoComplete maanger is bound.
            if (_autoCompleteManager == null)
            {
                _autoCompleteManager = new AutoCompleteManager(_pluginManager.ListPlugins().Select(t => t.Name),
                        _pluginManager.GetPluginDataDir());
            }

            // The counter is incremented before formatting, so the first session after a start or
            // a full close is numbered 1.
            var process = new SingleSessionVM {Name = String.Format("{0} {1}", Localisation.Strings.MainWindow_SingleProcessTitle, ++_count)};
            _model.Add(process);

            return process;
        }

        /// <summary>
        /// Fake open for the view into another headspace.
        /// </summary>
        /// <param name="path">The path to the file we wish to open.</param>
        /// <returns>We throw a NotImplementedException.</returns>
        public BaseProcessVM Open(string path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Open a session from a data pack.
        /// </summary>
        /// <param name="datapack">The data pack.</param>
        /// <returns>The VM or null.</returns>
        public BaseProcessVM Open(Dictionary<string, string> datapack)
        {
            if (datapack == null)
            {
                // A missing data pack creates no session at all, so no numbered entry is added to
                // the model.
                return null;
            }

            // Create binds the description and autocomplete managers before the controller below
            // is built, so the controller always receives non-null managers here.
            var session = this.Create() as SingleSessionVM;

            // The controller only wraps the session for this fill and is disposed afterwards; the
            // session itself stays in the model.
            using (var spellControler = new SingleSpellControler(new SingleSpellVM() { Session = session }, _pluginManager, _rdfMapping, _descriptionManager, _autoCompleteManager, _schema, _processesManager))
            {
                // Initialised is called before any data is applied to the new session.
                spellControler.Initialised();

                // The mapping is set before the paste so that the pasted fields are handled under
                // the handed-over mapping.
                if (datapack.ContainsKey("Rdf"))
                {
                    spellControler.SetRdf(datapack["Rdf"]);
                }

                if (datapack.ContainsKey("Fields") && datapack.ContainsKey("Values"))
                {
                    // Fields and values are split as CSV lines and passed as two parallel arrays; a
                    // quoted entry that itself contains a comma stays one entry.
                    var fields = Obtanix.Common.CsvReader.CsvReader.SplitText(datapack["Fields"]).ToArray();
                    var values = Obtanix.Common.CsvReader.CsvReader.SplitText(datapack["Values"]).ToArray();
                    spellControler.MagicPaste(fields, values);
                }
            }

            return session;
        }

        /// <summary>
        /// Function for closing a process.  
        /// </summary>
        /// <param name="item">The item to close.</param>
        /// <returns>Return if the closure attempt was successful.</returns>
        public bool Close(BaseProcessVM item)
        {
            // Removing an item that is not in the model leaves it unchanged, and the method still
            // reports success.
            _model.Remove(item);
            // Numbering starts again from 1 only once every session is closed; closing one of
            // several leaves the counter as is, so later names never reuse a number still on
            // screen.
            if (!_model.Any())
            {
                _count = 0;
            }

            return true;
        }

        /// <summary>
        /// Close all process within.
        /// </summary>
        /// <returns>Return if the closure attempt was successful.</returns>
        public bool CloseAll()
        {
            _model.Clear();
            _count = 0;
            return true;
        }

        #endregion

        #region Required functions

        /// <summary>
        /// Fake function to satisfy the IProcessController
        /// </summary>
        /// <returns>We throw a NotImplementedException.</returns>
        public string GetOpenFileTypes()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Sets the database as part of the IProcessController requirements.
        /// </summary>
        /// <param name="plugins">The list of available plugins.</param>
        /// <param name="mapping">The mapping.</param>
        /// <param name="schema">The database schema.</param>
        /// <param name="processesManager">The inter-process communication server.</param>
        public void SetDatabase(PluginManager plugins, RdfMapping mapping, Dictionary<string, Schema> schema,  IProcessesManager processesManager)
        {
            // These references are stored as given and used by every later session, episode and
            // page this controller creates.
            _pluginManager = plugins;
            _rdfMapping = mapping;
            _schema = schema;
            _processesManager = processesManager;
        }

        /// <summary>
        /// Switches to the required page.
        /// </summary>
        /// <param name="process">The process we wish to view.</param>
        /// <param name="argument">The argument the pages need to display.</param>
        /// <param name="previousProcessVm">The previous process we used before the request.</param>
        /// <returns>The SingleSpell page to use.</returns>
        public Page SwitchTo(BaseProcessVM process, BaseSubProcessVM argument, BaseProcessVM previousProcessVm)
        {
            var session = (process as SingleSessionVM);
            if (session != null)
            {
                if (argument != null)
                {
                    for (var i = 0; i < session.SubProcesses.Count; i++)
                    {
                        // Episode indices are one-based while SubProcesses is zero-based, so the
                        // match at position i corresponds to episode i + 1; an episode that is
                        // already current is left alone.
                        if (session.SubProcesses[i] == argument && session.CurrentEpisodeIndex != i + 1)
                        {
                            // The flag is raised only around this assignment so that moving the
                            // index to match the requested episode does not raise the episode
                            // event; it is lowered straight after.
                            session.SuppressEpisodeEvent = true;
                            session.CurrentEpisodeIndex = i + 1;
                            session.SuppressEpisodeEvent = false;
                            break;
                        }
                    }
                }

                // Returning null when the same session is reselected keeps the page already on
                // screen instead of building a new one.
                if (process == previousProcessVm)
                {
                    return null;
                }

                // A fresh page is built on each switch between sessions, sharing this controller's
                // managers, schema and mapping.
                return new SingleSpell(session, _pluginManager, _rdfMapping, _descriptionManager,
                    _autoCompleteManager, _schema, _processesManager);
            }

            return null;
        }

        /// <summary>
        /// Creates an episode for the system if the select process is a single spell
        /// </summary>
        /// <param name="process">The process to create a new subProcess within.</param>
        /// <returns>The created process and if not we will return null.</returns>
        public BaseSubProcessVM CreateNewSubProcess(BaseProcessVM process)
        {
            // A process that is not a SingleSessionVM gives the spell VM a null session.
            using (var spellControler = new SingleSpellControler(new SingleSpellVM() {Session = process as SingleSessionVM}, _pluginManager, _rdfMapping,
                    _descriptionManager, _autoCompleteManager, _schema, _processesManager))
            {

                if (spellControler.AddEpisode())
                {
                    // A successful add appends, so the new episode is the last entry of
                    // SubProcesses.
                    return process.SubProcesses.Last();
                }
            }

            return null;
        }

        /// <summary>
        /// Deletes the episode from its session.
        /// </summary>
        /// <param name="process">The process we wish to close.</param>
        /// <returns>Return if the deletion was successful.</returns>
        public bool CloseSubProcess(BaseSubProcessVM process)
        {
            // The episode's parent session is wrapped so that the delete acts on the spell that
            // owns the episode.
            using (var spellControler = new SingleSpellControler(new SingleSpellVM() { Session = process.Parent as SingleSessionVM }, _pluginManager, _rdfMapping,
                    _descriptionManager, _autoCompleteManager, _schema, _processesManager))
            {
                return spellControler.DeleteEpisode(process);
            }
        }

        /// <summary>
        /// Returns the suggested open folder.
        /// </summary>
        /// <returns>The suggested open folder.</returns>
        public string GetSuggestedOpenFolder()
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
