/*
 * Routes shell requests to one controller per process mode, found by looking up a localized name
 * in a dictionary built at construction. SetDatabases must run first: until then, creating
 * processes and asking for open file types or folders all return null, while closing and switching
 * work at any time. Creating or opening a process raises ProcessLaunched, and a successful single
 * close raises ProcessClosed. The process last passed to SwitchToProcess is kept as the active
 * process and handed to the next switch, and ClearActiveProcess deselects everything and forgets
 * it.
 */
using About.Controller;
using BatchGUI.Controllers;
using RdfGUI.Controller;
using SharedGUIResources.Controllers;
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Viewmodels;
using SingleSpellGUI.Controllers;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ViewerGUI.Controller;
using Obtanix.Grouper.PluginLoader;
using Obtanix.Grouper.RdfMapping;
using Obtanix.Grouper.SchemaReader;

namespace GUIShell.Controllers {
    /// <summary>
    /// Signature shared by ProcessLaunched and ProcessClosed; the handler receives the process view
    /// model that was opened or closed.
    /// </summary>
    internal delegate void ProcessLaunchedDelegate(BaseProcessVM process);

    internal class ProcessController : IProcessesManager {
        /// <summary>
        /// Keys are localized display strings, and later lookups also use item.ProcessMode, so a
        /// process whose ProcessMode doesn't equal one of these strings can't be closed, switched
        /// to or given sub-processes.
        /// </summary>
        private readonly Dictionary<string, IProcessController> _controllers;
        private readonly Viewmodels.RootVM _model;
        private readonly string _packageVersion;

        public ProcessController(Viewmodels.RootVM model, string packageVersion) {
            _packageVersion = packageVersion;
            _model = model;
            
            // Each controller wraps the matching collection on the root model, except About, which
            // takes none. The collection initializer calls Add, so two equal localized names would
            // throw ArgumentException here.
            _controllers = new Dictionary<string, IProcessController>() {
                { Strings.Batch_Process_Name, new BatchProcessController(_model.BatchProcess) },
                { Strings.Rdf_Process_Name, new RdfProcessController(_model.RdfProcess) },
                { Strings.Single_Process_Name, new SingleSpellProcessController(_model.SingleProcess) },
                { Strings.Viewer_Process_Name, new ViewerProcessController(_model.ViewerProcess) },
                { Strings.MainWindow_About, new AboutProcessController() }
            };
        }

        /// <summary>
        /// Set only by SetDatabases and never reset; it gates creation, file-type and open-path
        /// lookups.
        /// </summary>
        private bool _databaseReady;
        public event ProcessLaunchedDelegate ProcessLaunched;
        public event ProcessLaunchedDelegate ProcessClosed;

        /// <summary>
        /// Each controller receives this instance as its IProcessesManager. The flag is set only
        /// after the loop finishes, so if any controller's SetDatabase throws, creation stays
        /// disabled.
        /// </summary>
        public void SetDatabases(PluginManager manager, RdfMapping mapping, Dictionary<string, Obtanix.Grouper.SchemaReader.Schema> schemas) {
            foreach (var controller in _controllers) {
                controller.Value.SetDatabase(manager, mapping, schemas, this);
            }

            _databaseReady = true;
        }

        /// <summary>
        /// Returns null when the databases aren't set yet or the name is unknown; otherwise the
        /// event fires before the caller gets the model.
        /// </summary>
        public BaseProcessVM CreateNewProcess(string process) {
            IProcessController controller;

            if (_databaseReady && _controllers.TryGetValue(process, out controller)) {
                var model = controller.Create();
                ProcessLaunched?.Invoke(model);
                return model;
            }

            return null;
        }

        /// <summary>
        /// Same gating as the empty overload, but the controller builds the process from key/value
        /// data through Open.
        /// </summary>
        public BaseProcessVM CreateNewProcess(string process, Dictionary<string, string> dataPack) {
            IProcessController controller;

            if (_databaseReady && _controllers.TryGetValue(process, out controller)) {
                var model = controller.Open(dataPack);
                ProcessLaunched?.Invoke(model);
                return model;
            }

            return null;
        }

        /// <summary>
        /// Same gating again, with the controller opening the process from a file path.
        /// </summary>
        public BaseProcessVM CreateNewProcess(string process, string fileToOpen) {
            IProcessController controller;

            if (_databaseReady && _controllers.TryGetValue(process, out controller)) {
                var model = controller.Open(fileToOpen);
                ProcessLaunched?.Invoke(model);
                return model;
            }

            return null;
        }

        /// <summary>
        /// Returns false for null. With unsaved changes the user is asked first and No cancels; if
        /// the mode then has no controller, it still returns false after a Yes.
        /// </summary>
        public bool CloseForProcess(BaseProcessVM item) {
            if (item != null) {
                if (item.UnsavedChanges) {
                    var result = System.Windows.MessageBox.Show(Strings.MainWindow_Close_Prompt, "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result == MessageBoxResult.No) {
                        return false;
                    }
                }

                IProcessController controller;
                if (_controllers.TryGetValue(item.ProcessMode, out controller)) {
                    controller.Close(item);
                    ProcessClosed?.Invoke(item);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike CloseForProcess, this doesn't prompt, doesn't check _databaseReady and raises no
        /// ProcessClosed event.
        /// </summary>
        public bool CloseAllForProcess(string process) {
            IProcessController controller;
            if (_controllers.TryGetValue(process, out controller)) {
                controller.CloseAll();
                return true;
            }
            return false;
        }

        /// <summary>
        /// The controller gets the previously active process along with the new one, and only after
        /// it returns is this process recorded as active. A null process or unknown mode returns
        /// null and leaves the active process unchanged.
        /// </summary>
        public Page SwitchToProcess(BaseProcessVM process, BaseSubProcessVM subProcess) {
            if (process != null) {
                IProcessController controller;
                if (_controllers.TryGetValue(process.ProcessMode, out controller)) {
                    var res = controller.SwitchTo(process, subProcess, _lastProcessSwitchedTo);
                    _lastProcessSwitchedTo = process;
                    return res;
                }
            }
            return null;
        }

        /// <summary>
        /// Read by GetActiveProcess and cleared by ClearActiveProcess; CloseForProcess leaves it
        /// pointing at a closed process.
        /// </summary>
        private BaseProcessVM _lastProcessSwitchedTo;

        public BaseSubProcessVM CreateNewSubProcess(BaseProcessVM process) {
            if (process != null) {
                IProcessController controller;
                if (_controllers.TryGetValue(process.ProcessMode, out controller)) {
                    return controller.CreateNewSubProcess(process);
                }
            }
            return null;
        }

        public bool CloseSubProcess(BaseSubProcessVM subProcess) {
            if (subProcess != null) {
                IProcessController controller;

                // The lookup goes through Parent, so a sub-process must have its Parent set.
                if (_controllers.TryGetValue(subProcess.Parent.ProcessMode, out controller)) {
                    return controller.CloseSubProcess(subProcess);
                }
            }
            return false;
        }

        public string GetOpenFileTypesForProcess(string process) {
            IProcessController controller;

            if (_databaseReady && _controllers.TryGetValue(process, out controller)) {
                return controller.GetOpenFileTypes();
            }

            return null;
        }

        public BaseProcessVM GetActiveProcess() {
            return _lastProcessSwitchedTo;
        }

        /// <summary>
        /// Covers the four process collections on the root model; the About controller has none.
        /// </summary>
        public void ClearActiveProcess() {
            ClearNode(_model.BatchProcess);
            ClearNode(_model.RdfProcess);
            ClearNode(_model.SingleProcess);
            ClearNode(_model.ViewerProcess);

            _lastProcessSwitchedTo = null;
        }

        internal string GetOpenPathForProcess(string process) {
            IProcessController controller;

            if (_databaseReady && _controllers.TryGetValue(process, out controller)) {
                return controller.GetSuggestedOpenFolder();
            }

            return null;
        }

        /// <summary>
        /// Sub-processes are deselected before their parent is cleared.
        /// </summary>
        private void ClearNode(IEnumerable<BaseProcessVM> node) {
            foreach (var process in node) {
                foreach (var subProcess in process.SubProcesses) {
                    subProcess.Deselect();
                }

                process.IsSelected = false;
            }
        }

        public string GetPackageVersion() {
            return _packageVersion;
        }
    }
}
