using System.Collections.Generic;
using System.Linq;
using SharedGUIResources.Viewmodels;

namespace SharedGUIResources.Controllers
{
    /// <summary>
    /// This is an interface that is for processes to use to communicate with the process manager 
    /// if the host program has implemented this
    /// </summary>
    public interface IProcessesManager
    {
        /// <summary>
        /// Create a new process without an opened file
        /// </summary>
        /// <param name="process"></param>
        /// <returns></returns>
        BaseProcessVM CreateNewProcess(string process);

        /// <summary>
        /// Open a process with a file
        /// </summary>
        /// <param name="process"></param>
        /// <param name="fileToOpen"></param>
        /// <returns></returns>
        BaseProcessVM CreateNewProcess(string process, string fileToOpen);

        /// <summary>
        /// Create a new process with a data pack. This would generally be used for 
        /// scripting for for opening a file from somewhere else inside the app 
        /// </summary>
        /// <param name="process"></param>
        /// <param name="dataPack"></param>
        /// <returns></returns>
        BaseProcessVM CreateNewProcess(string process, Dictionary<string, string> dataPack);

        /// <summary>
        /// Close the given process
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        bool CloseForProcess(BaseProcessVM item);

        /// <summary>
        /// Close all processes of this type (generally during on application exit)
        /// </summary>
        /// <param name="process"></param>
        /// <returns></returns>
        bool CloseAllForProcess(string process);

        /// <summary>
        /// Activate the given process from the process manager. 
        /// This really should only ever be used from inside the SwitchTo(...) function in the ProcessControllerprocess manager.
        /// </summary>
        /// <param name="process"></param>
        /// <param name="subProcess"></param>
        /// <returns></returns>
        System.Windows.Controls.Page SwitchToProcess(BaseProcessVM process, BaseSubProcessVM subProcess);

        /// <summary>
        /// Get the string that can be used in the Microsoft File Open dialog to indicate and support/not support file types
        /// </summary>
        /// <param name="process"></param>
        /// <returns></returns>
        string GetOpenFileTypesForProcess(string process);

        /// <summary>
        /// Get the currently active process
        /// </summary>
        /// <returns></returns>
        BaseProcessVM GetActiveProcess();

        /// <summary>
        /// Get rid of an active process if required.
        /// </summary>
        void ClearActiveProcess();

        /// <summary>
        /// Show the version number
        /// </summary>
        /// <returns></returns>
        string GetPackageVersion();
    }
}
