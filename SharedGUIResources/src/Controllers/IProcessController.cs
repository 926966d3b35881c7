using System.Collections.Generic;
using SharedGUIResources.Viewmodels;
using Obtanix.Grouper.RdfMapping;
using Obtanix.Grouper.SchemaReader;
using Obtanix.Grouper.PluginLoader;
using System.Windows.Controls;

namespace SharedGUIResources.Controllers
{
    /// <summary>
    /// Contract for one process type. It creates, opens, switches to and closes process view models
    /// and their sub-processes, and supplies the open-dialog filter.
    /// </summary>
    public interface IProcessController
    {
        /// <summary>
        /// Make a new process object with no file
        /// </summary>
        /// <returns></returns>
        BaseProcessVM Create();

        /// <summary>
        /// Open a new process with the given filename
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        BaseProcessVM Open(string path);

        /// <summary>
        /// Create a new process with a data pack. This would generally be used for 
        /// scripting for for opening a file from somewhere else inside the app 
        /// </summary>
        /// <param name="dataPack"></param>
        /// <returns></returns>
        BaseProcessVM Open(Dictionary<string, string> dataPack);

        /// <summary>
        /// Get the suggested open folder
        /// </summary>
        /// <returns></returns>
        string GetSuggestedOpenFolder();

        /// <summary>
        /// Set the database. This is used for opening files
        /// </summary>
        /// <param name="plugins"></param>
        /// <param name="mappings"></param>
        /// <param name="schema"></param>
        void SetDatabase(PluginManager plugins, RdfMapping mappings, Dictionary<string, Obtanix.Grouper.SchemaReader.Schema> schema, IProcessesManager processesManager);

        /// <summary>
        /// Switch to the given process and optionally, sub-process argument
        /// </summary>
        /// <param name="process"></param>
        /// <param name="argument"></param>
        /// <param name="switchingFrom"></param>
        /// <returns></returns>
        Page SwitchTo(BaseProcessVM process, BaseSubProcessVM argument = null, BaseProcessVM switchingFrom = null);

        /// <summary>
        /// Get the string that shows what file types can be opened by this process for Microsoft File Open dialogs
        /// </summary>
        /// <returns></returns>
        string GetOpenFileTypes();

        /// <summary>
        /// Close this process given the BaseProcessVM object
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        bool Close(BaseProcessVM item);

        /// <summary>
        /// Close all processes that are open and associated with this process
        /// </summary>
        /// <returns></returns>
        bool CloseAll();

        /// <summary>
        /// Create a new sub-process for this process
        /// </summary>
        /// <param name="process"></param>
        /// <returns></returns>
        BaseSubProcessVM CreateNewSubProcess(BaseProcessVM process);

        /// <summary>
        /// Close a sub-process
        /// </summary>
        /// <param name="process"></param>
        /// <returns></returns>
        bool CloseSubProcess(BaseSubProcessVM process);
    }
}
