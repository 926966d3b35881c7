/*
 * Manages RDF session tabs kept in a shared observable collection. Create and Open add a numbered
 * RdfSessionVM to it, Close and CloseAll remove sessions, and SwitchTo builds an Rdf page for a
 * session. SetDatabase has to run before SwitchTo, because each page gets whatever plugins,
 * mapping, schema and processes manager were stored at that point. Open also records the file path
 * in the persisted RDF history, and GetSuggestedOpenFolder reads that history back.
 */
using RdfGUI.Viewmodels;
using SharedGUIResources.Controllers;
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Tools;
using SharedGUIResources.Viewmodels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using static Obtanix.Grouper.PluginLoader.PluginManager;
using System.Collections.ObjectModel;
using Obtanix.Grouper.PluginLoader;
using Obtanix.Grouper.SchemaReader;
using Schema = Obtanix.Grouper.SchemaReader.Schema;
using Obtanix.Grouper.RdfMapping;
using RdfGUI.Properties;

namespace RdfGUI.Controller
{
	public class RdfProcessController : IProcessController
	{
        readonly private ObservableCollection<BaseProcessVM> _model;
        /// <summary>
        /// Numbers the default session names and is incremented before use, so the first session is
        /// named with 1; the count restarts only once the collection is empty.
        /// </summary>
        int _batchCount;

		public RdfProcessController(ObservableCollection<BaseProcessVM> model)
		{
			_model = model;
		}

		public BaseProcessVM Create()
		{
			var newRdf = new RdfSessionVM
			{
				Name = string.Format("{0} {1}", Strings.Rdf_Process_Name, ++_batchCount),
			};
			
			_model.Add(newRdf);
			return newRdf;
		}

        public string GetOpenFileTypes()
        {
            return Strings.MainWindow_Rdf_Filetypes;
        }

		public BaseProcessVM Open(string filePath)
		{
			var newRdf = new RdfSessionVM
			{
				Name = string.Format("{0} {1}", Strings.Rdf_Process_Name, ++_batchCount),
				CurrentRdf = new FileVM(filePath)
			};

            newRdf.CurrentRdf = new FileVM(filePath);

            // The persisted history can be null, so it is created before the path is added to it.
            if (RdfGUI.Properties.Settings.Default.RDF_History == null)
            {
                RdfGUI.Properties.Settings.Default.RDF_History = new System.Collections.Specialized.StringCollection();
            }
            FileHistory.AddOrUpdateHistory(RdfGUI.Properties.Settings.Default.RDF_History, filePath);

            _model.Add(newRdf);
			return newRdf;
		}

		public BaseProcessVM Open(Dictionary<string, string> datapack)
		{
			throw new NotSupportedException();
		}

		public bool Close(BaseProcessVM item)
		{
            _model.Remove(item);
            // Because the count resets only when nothing is left, closing session 2 of 3 still
            // numbers the next new session 4.
            if (!_model.Any())
            {
                _batchCount = 0;
            }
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
			// Any other view model type gets a null page.
			if(process is RdfSessionVM rdfVM)
			{
				return new Rdf(rdfVM, _plugins, _mapping, _schema, _processesManager);
			}

			return null;
		}

		private PluginManager _plugins;
		private RdfMapping _mapping;
		private Dictionary<string, Schema> _schema;
		private IProcessesManager _processesManager;

		public void SetDatabase(PluginManager plugins, RdfMapping mapping, Dictionary<string, Schema> schema, IProcessesManager processesManager)
		{
			_plugins = plugins;
			_mapping = mapping;
			_schema = schema;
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
			var path = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
			// Uses the folder of the first history entry, and falls back to the user's Personal
			// folder when the history is null or empty.
			if (Settings.Default.RDF_History != null && Settings.Default.RDF_History.Count != 0)
			{
				path = Path.GetDirectoryName(Settings.Default.RDF_History[0]);
			}
			return path;
		}
	}
}
