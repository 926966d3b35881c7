/*
 * Plugs the About screen into the shared process framework. Create returns a session view model
 * titled with the localized About string. SetDatabase stores the plugin manager, the schemas and
 * the package version, and SwitchTo passes those stored values to a new AboutScreen page.
 * SetDatabase must therefore run before SwitchTo, or the page constructor receives null
 * references.
 */
using About.Viewmodels;
using SharedGUIResources.Controllers;
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Viewmodels;
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace About.Controller
{
    public class AboutProcessController : IProcessController
    {
        /// <summary>
        /// These three fields are filled by SetDatabase and only read in SwitchTo.
        /// </summary>
        private Obtanix.Grouper.PluginLoader.PluginManager _pluginManager;
        private Dictionary<string, Obtanix.Grouper.SchemaReader.Schema> _schemas;
        private string _applicationPackageVersion;

        public BaseProcessVM Create()
        {
            return new AboutSessionVM() { Name = Strings.MainWindow_About };
        }

        public BaseProcessVM Open(string path)
        {
            throw new NotImplementedException();
        }

        public BaseProcessVM Open(Dictionary<string, string> datapack)
        {
            throw new NotImplementedException();
        }

        public bool Close(BaseProcessVM item)
        {
            // The controller keeps no per-session state, so closing a session always succeeds.
            return true;
        }

        public bool CloseAll()
        {
            // With nothing held per session, closing everything also reports success.
            return true;
        }

        public string GetOpenFileTypes()
        {
            throw new NotImplementedException();
        }

        public Page SwitchTo(BaseProcessVM process, BaseSubProcessVM argument, BaseProcessVM switchingFrom)
        {
            // Only About sessions get a page; any other process type yields null.
            if (process is AboutSessionVM session)
                return new AboutGUI.AboutScreen(session, _pluginManager, _schemas, _applicationPackageVersion);
            return null;
        }

        public void SetDatabase(Obtanix.Grouper.PluginLoader.PluginManager plugins, Obtanix.Grouper.RdfMapping.RdfMapping mapping, Dictionary<string, Obtanix.Grouper.SchemaReader.Schema> schemas, IProcessesManager processesManager)
        {
            //we need these in SwitchTo() later
            this._pluginManager = plugins;
            this._schemas = schemas;
            // The package version is read once here and reused for every page that SwitchTo
            // creates.
            _applicationPackageVersion = processesManager.GetPackageVersion();
        }

        public BaseSubProcessVM CreateNewSubProcess(BaseProcessVM process)
        {
            throw new NotImplementedException();
        }

        public bool CloseSubProcess(BaseSubProcessVM process)
        {
            throw new NotImplementedException();
        }

        public string GetSuggestedOpenFolder()
        {
            throw new NotImplementedException();
        }
    }
}
