using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using BatchGUI.Viewmodels;
using SharedGUIResources.Controllers;
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Viewmodels;
using Obtanix.Grouper.PluginLoader;
using Obtanix.Grouper.RdfMapping;
using Obtanix.Grouper.SchemaReader;

namespace BatchGUI.Controllers
{
    /// <summary>
    /// Process controller for the batch processes
    /// </summary>
    public class BatchProcessController : IProcessController
    {
        /// <summary>
        /// This is the shared collection of open sessions. Create adds to it and Close removes from
        /// it.
        /// </summary>
        private readonly ObservableCollection<BaseProcessVM> _model;
        private int _batchCount;
        private PluginManager _pluginManager;
        private RdfMapping _mapping;
        private Dictionary<string, Obtanix.Grouper.SchemaReader.Schema> _schema;
        private IProcessesManager _processesManager;

        /// <summary>
        /// Initialises a new instance of <see cref="BatchProcessController"/>
        /// </summary>
        /// <param name="model">The view model</param>
        public BatchProcessController(ObservableCollection<BaseProcessVM> model)
        {
            _model = model;
        }

        /// <summary>
        /// Creates a new session
        /// </summary>
        /// <returns>The view model</returns>
        public BaseProcessVM Create()
        {
            // The counter is pre-incremented, so names start at 1. It resets only when no session
            // remains: open three, close one, and the next is named 4.
            BatchSessionVM result = new BatchSessionVM { Name = $"{Strings.Batch_Process_Name} {++_batchCount}" };
            _model.Add(result);
            return result;
        }

        /// <summary>
        /// Opening from file path isn't supported
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public BaseProcessVM Open(string path)
        {
            // Sessions come only from Create. Opening by path or by data pack throws.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Opening from a data pack isn't supported
        /// </summary>
        /// <param name="datapack"></param>
        /// <returns></returns>
        public BaseProcessVM Open(Dictionary<string, string> datapack)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Closes the model
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool Close(BaseProcessVM item)
        {
            if (item is BatchSessionVM session)
            {
                // Any running job is cancelled through its token before the session leaves the
                // list.
                session.CancellationSource?.Cancel();
            }

            _model.Remove((BatchSessionVM)item);

            // Numbering restarts only once the last session is gone.
            if (!_model.Any())
            {
                _batchCount = 0;
            }
            return true;
        }

        /// <summary>
        /// completes the close all
        /// </summary>
        /// <returns></returns>
        public bool CloseAll()
        {
            foreach (var session in _model.OfType<BatchSessionVM>()) session.CancellationSource?.Cancel();
            _model.Clear();
            // The count resets with the list, so the next session is named 1.
            _batchCount = 0;
            return true;
        }

        /// <summary>
        /// Opening files isn't supported
        /// </summary>
        /// <returns></returns>
        public string GetOpenFileTypes()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets the UI
        /// </summary>
        /// <param name="process">The model</param>
        /// <param name="argument"></param>
        /// <param name="switchingFrom"></param>
        /// <returns></returns>
        public Page SwitchTo(BaseProcessVM process, BaseSubProcessVM argument, BaseProcessVM switchingFrom)
        {
            //Create a UI for the session
            if (process is BatchSessionVM session)
            {
                // A new page is built on every switch from the dependencies given to SetDatabase.
                // They are null until SetDatabase has been called.
                return new Batch(session, _mapping, _pluginManager, _schema, _processesManager);
            }

            return null;
        }

        /// <summary>
        /// Stores the shared dependencies passed to every page built by SwitchTo, so this must run
        /// before the first switch.
        /// </summary>
        public void SetDatabase(PluginManager plugins, RdfMapping mapping, Dictionary<string, Obtanix.Grouper.SchemaReader.Schema> schema, IProcessesManager processesManager)
        {
            _schema = schema;
            _pluginManager = plugins;
            _mapping = mapping;
            _processesManager = processesManager;
        }

        /// <summary>
        /// Sub processes aren't supported
        /// </summary>
        /// <param name="process"></param>
        /// <returns></returns>
        public BaseSubProcessVM CreateNewSubProcess(BaseProcessVM process)
        {
            return null;
        }

        /// <summary>
        /// Sub processes aren't supported
        /// </summary>
        /// <param name="process"></param>
        /// <returns></returns>
        public bool CloseSubProcess(BaseSubProcessVM process)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Opening files isn't supported
        /// </summary>
        /// <returns></returns>
        public string GetSuggestedOpenFolder()
        {
            throw new NotSupportedException();
        }
    }
}
