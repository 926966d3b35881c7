using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using SharedGUIResources.Controllers;
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Viewmodels;
using Obtanix.Grouper.PluginLoader;
using Obtanix.Grouper.RdfMapping;
using Obtanix.Grouper.SchemaReader;
using ViewerGUI.Viewmodels;
using ViewerGUI.Properties;
using System.Collections.Specialized;
using SharedGUIResources.Tools;

namespace ViewerGUI.Controller
{
    /// <summary>
    /// Raised once the function controller has finished Initialise. The sender is that controller.
    /// </summary>
    public delegate void InitialisedEventHandler(object sender);

    public delegate void UIRefreshHandler(object sender);

    /// <summary>
    /// Responds to UI events by requesting the appropriate actions from the visual tab
    /// </summary>
    public class ViewerProcessController : IProcessController
    {
        /// <summary>
        /// Bound to the parent control, adding or removing from this will add or remove tab items
        /// </summary>
        private readonly ObservableCollection<BaseProcessVM> _model;

        /// <summary>
        /// Used to identify new tabs as they are created (and go from 0 -> 1)
        /// </summary>
        private int _batchCount;

        /// <summary>
        /// Holds a reference of all loaded plugins
        /// </summary>
        private PluginManager _plugins;

        private IProcessesManager _processesManager;

        /// <summary>
        /// Coordinates the correct response to UI actions
        /// </summary>
        /// <param name="model">Backing process collection</param>
        public ViewerProcessController(ObservableCollection<BaseProcessVM> model)
        {
            _model = model;
        }

        /// <summary>
        /// Request that a new sub process be created
        /// </summary>
        /// <returns>The new viewer session</returns>
        public BaseProcessVM Create()
        {
            // The counter is pre-incremented, so the first tab is numbered 1.
            var session = new ViewerSessionVM
            {
                Name = $"{Strings.Viewer_Process_Name} {++_batchCount}"
            };

            _model.Add(session);

            return session;
        }

        public string GetOpenFileTypes()
        {
            return Strings.MainWindow_Viewer_Filetypes;
        }
        /// <summary>
        /// The path is recorded in settings history only. The function controller's Initialise
        /// later adds it to the session's history list and loads it.
        /// </summary>
        public BaseProcessVM Open(string filePath)
	    {
            var session = new ViewerSessionVM
            {
                Name = $"{Strings.Viewer_Process_Name} {++_batchCount}"
            };
            session.CurrentDataFile = new FileVM(filePath);
            if (Settings.Default.Input_History == null) { Settings.Default.Input_History = new StringCollection(); }
            FileHistory.AddOrUpdateHistory(Settings.Default.Input_History, filePath);

            _model.Add(session);

            return session;
        }

	    /// <summary>
	    /// Viewer sessions cannot be opened from a data pack.
	    /// </summary>
	    public BaseProcessVM Open(Dictionary<string, string> datapack)
	    {
		    throw new NotSupportedException();
	    }

	    /// <summary>
        /// Close the requested process
        /// </summary>
        /// <param name="item">Process to close</param>
        /// <returns>success or error</returns>
        public bool Close(BaseProcessVM item)
        {
            _model.Remove(item);
            // Numbering restarts only when the last tab closes. Closing tab 2 of 3 and then
            // creating a tab gives tab 4.
            if (!_model.Any()) { _batchCount = 0; }
            return true;
        }

        public bool CloseAll()
        {
            _model.Clear();
            _batchCount = 0;
            return true;
        }

        public Page SwitchTo(BaseProcessVM process, BaseSubProcessVM argument, BaseProcessVM switchingFrom)
        {
            // _processesManager and _plugins stay null until SetDatabase has been called.
            if (process is ViewerSessionVM) return new Viewer(_processesManager, process as ViewerSessionVM, _plugins);

            //No actions for an unknown type
            return null;
        }

        /// <summary>
        /// Only the plugins and the process manager are kept; mapping and schema are not used here.
        /// </summary>
        public void SetDatabase(PluginManager plugins, RdfMapping mapping, Dictionary<string, Obtanix.Grouper.SchemaReader.Schema> schema, IProcessesManager processesManager)
        {
            _plugins = plugins;
            _processesManager = processesManager;
        }

	    public BaseSubProcessVM CreateNewSubProcess(BaseProcessVM process)
	    {
		    return null;
	    }

	    public bool CloseSubProcess(BaseSubProcessVM process)
	    {
		    throw new NotSupportedException();
	    }

	    public string GetSuggestedOpenFolder()
	    {
		    var startFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			// The folder of the first input history entry is used if there is one, otherwise the
			// user's documents folder.
			if (Settings.Default.Input_History != null && Settings.Default.Input_History.Count > 0)
		    {
				startFolder = System.IO.Path.GetDirectoryName(Settings.Default.Input_History[0]);
		    }

		    return startFolder;
	    }
    }
}
