/*
 * Code-behind for the main shell window. The constructor builds the root view model, a process
 * controller and an update service, restores the window size from user settings and shows the home
 * page. Plugins and schemas then load on a background task and are handed to the controller. Menu,
 * context-menu, tree and command events become controller calls that create, switch or close
 * process view models. The controller reports launches and closures back through events, which
 * update tree selection and expansion or return to the home page. On closing, the window may ask
 * about unsaved work, then saves the window size and state and closes the log.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Microsoft.Win32;
using GUIShell.Controllers;
using GUIShell.Service;
using GUIShell.Viewmodels;
using HomeGUI;
using SharedGUIResources;
using SharedGUIResources.Controllers;
using SharedGUIResources.Log;
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Tools;
using SharedGUIResources.Viewmodels;
using Obtanix.Grouper.PluginLoader;
using Obtanix.Grouper.RdfMapping;
using Obtanix.Grouper.SchemaReader;

namespace GUIShell
{
    // ---------------------------- COMMANDS ----------------------------
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Alt+B raises this command; its display name comes from the localised batch title, and
        /// CreateBatchCommand_OnExecuted maps it to the batch process category.
        /// </summary>
        public static readonly RoutedCommand CreateBatchCommand = new RoutedCommand(Strings.Batch_Title, typeof(MainWindow),
            new InputGestureCollection {new KeyGesture(Key.B, ModifierKeys.Alt)});

        public static readonly RoutedCommand CreateSingleCommand = new RoutedCommand(Strings.Single_Title, typeof(MainWindow),
            new InputGestureCollection {new KeyGesture(Key.S, ModifierKeys.Alt)});

        public static readonly RoutedCommand CreateRdfCommand = new RoutedCommand(Strings.Rdf_Title, typeof(MainWindow),
            new InputGestureCollection {new KeyGesture(Key.R, ModifierKeys.Alt)});

        public static readonly RoutedCommand CreateViewerCommand = new RoutedCommand(Strings.Viewer_Title, typeof(MainWindow),
            new InputGestureCollection {new KeyGesture(Key.V, ModifierKeys.Alt)});

        /// <summary>
        /// Carries no input gesture, so unlike the create commands it has no keyboard shortcut of
        /// its own.
        /// </summary>
        public static readonly RoutedCommand AboutCommand = new RoutedCommand(Strings.MainWindow_Help, typeof(MainWindow));

        public static readonly RoutedCommand LogCommand = new RoutedCommand(Strings.MainWindow_ViewLog, typeof(MainWindow));

        /// <summary>
        /// F11 with no modifier key; Maximize_OnExecuted toggles between the maximised and normal
        /// states.
        /// </summary>
        public static readonly RoutedCommand MaximiseCommand = new RoutedCommand(Strings.MainWindow_FullScreen, typeof(MainWindow),
            new InputGestureCollection {new KeyGesture(Key.F11)});

        // ---------------------------- INITIALISATION ----------------------------
        private readonly RootVM _vm;
        /// <summary>
        /// Owns the process view models: creating, switching, closing and tracking the active one
        /// all go through it.
        /// </summary>
        private readonly ProcessController _controller;
        private readonly UpdateService _updateService;
        /// <summary>
        /// Assigned only inside the background task in OnInitialized, so it is null until database
        /// loading has started there.
        /// </summary>
        private PluginManager _manager;
        private Dictionary<string, Obtanix.Grouper.SchemaReader.Schema> _schemas;

        /// <summary>
        /// When true, OnClosing skips the unsaved-changes prompt so the window can close without
        /// user input.
        /// </summary>
        public bool Testing { get; set; }

        public MainWindow()
        {
            Testing = false;
            _vm = new RootVM();

            // The view model's UpdateNotification is shared with the update service and with every
            // Home page that GoHome creates.
            _updateService = new UpdateService(_vm.UpdateNotification);

            // The package version from settings is passed in alongside the view model.
            _controller = new ProcessController(_vm, GUIShell.Properties.Settings.Default.Application_PackageVersion);
            _controller.ProcessLaunched += controller_OnProcessLaunched;
            _controller.ProcessClosed += controller_ProcessClosed;

            // Subscribed before InitializeComponent because loading the XAML completes
            // initialisation and raises Initialized, so a later subscription would miss it.
            Initialized += OnInitialized;
            Closing += OnClosing;

            // Must run before the lines below, which use ImgVersion, ContentFrame and the category
            // tree nodes created from the XAML.
            InitializeComponent();

            Width = GUIShell.Properties.Settings.Default.Width;
            Height = GUIShell.Properties.Settings.Default.Height;
            // The window is maximised only when the FullScreen setting saved by OnClosing is true.
            WindowState = GUIShell.Properties.Settings.Default.FullScreen ? WindowState.Maximized : WindowState.Normal;

            DataContext = _vm;
            ImgVersion.Source = new BitmapImage(new Uri(ProductLocalisation.MainWindow_Logo, UriKind.RelativeOrAbsolute));

            // The home page is shown at once, before plugin loading has finished.
            GoHome();
        }

        /// <summary>
        ///     Runs on window start up, sets up the databases and launches an update check.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventArgs"></param>
        private void OnInitialized(object sender, EventArgs eventArgs)
        {
            // Environment variables in the configured log path are expanded before the log starts,
            // so the path may contain tokens such as %APPDATA%.
            StaticLog.Run(Environment.ExpandEnvironmentVariables(GUIShell.Properties.Settings.Default.Log_Path));
            StaticLog.WriteLog(Log.GenerateLogString("Session Started"));

            // Ready stays false until loading succeeds; the AppStarting cursor is reset on both
            // outcomes of the background task.
            _vm.Ready = false;
            Cursor = Cursors.AppStarting;

            // Runs on the thread pool so the window stays responsive while plugins load; view
            // model properties are set from this background thread.
            Task.Run(() =>
            {
                _vm.LastMessage = "Loading Database";
                _vm.DatabaseLoading = true;

                _manager = new PluginManager();

                // Initialise reports success as a bool; on false the manager's LastError is shown
                // instead.
                if (_manager.Initialise("plugins", "pluginData"))
                {
                    // The RDF mapping is built from the names of the loaded plugins and reads the
                    // same pluginData folder passed to Initialise.
                    var mapping = new RdfMapping(_manager.ListPlugins().Select(t => t.Name), "pluginData");
                    _schemas = _manager.ReadSpellEpisodeSchema();

                    // The controller receives the manager, mapping and schemas before Ready
                    // becomes true.
                    _controller.SetDatabases(_manager, mapping, _schemas);

                    _vm.DatabaseLoading = false;
                    _vm.Ready = true;
                }
                else
                {
                    // Ready is left false on failure, and the message includes the manager's error
                    // text on a new line.
                    _vm.HasError = true;
                    _vm.DatabaseLoading = false;
                    _vm.LastMessage = $"Failed to initialise grouper\n {_manager.LastError}";
                }

                // Cursor belongs to the UI thread, so it is reset through the Dispatcher rather
                // than from this background thread.
                Dispatcher.Invoke(() => { Cursor = null; });
            });

            // The update check runs on its own task, concurrently with database loading and
            // independent of its result.
            Task.Run(() => _updateService.CheckForUpdates());
        }

        // ---------------------------- EVENTS ----------------------------
        private void OnClosing(object sender, CancelEventArgs cancelEventArgs)
        {
            // The prompt appears only outside Testing and when the view model is not SafeToClose.
            // No is the default answer, and choosing it cancels the close before settings are
            // saved or the log is closed.
            if (!Testing && !_vm.SafeToClose && MessageBox.Show(Strings.MainWindow_CloseApp_Prompt, "Unsaved Changes", MessageBoxButton.YesNo,
                    MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
            {
                cancelEventArgs.Cancel = true;
                return;
            }

            // Stores the current size and maximised state so the constructor restores them on the
            // next start.
            GUIShell.Properties.Settings.Default.Width = Width;
            GUIShell.Properties.Settings.Default.Height = Height;
            GUIShell.Properties.Settings.Default.FullScreen = WindowState == WindowState.Maximized;

            // Persists the user settings read back in the constructor.
            GUIShell.Properties.Settings.Default.Save();

            StaticLog.WriteLog(Log.GenerateLogString("Session Ended"));
            StaticLog.Close();
        }

        /// <summary>
        /// The process returned by the controller is discarded; BtnAbout_OnClick calls the
        /// controller directly because it needs that result.
        /// </summary>
        private void CreateNewProcess(string category)
        {
            _controller.CreateNewProcess(category);
        }


        private void OpenForProcess(string process)
        {
            // The file type becomes the dialog's Filter string; a null or empty value means the
            // process has no file to open, so nothing happens.
            var fileType = _controller.GetOpenFileTypesForProcess(process);
            var openPath = _controller.GetOpenPathForProcess(process);

            if (!string.IsNullOrEmpty(fileType))
            {
                // A null open path falls back to the user's Personal (Documents) folder.
                FileDialog dialog = new OpenFileDialog
                {
                    InitialDirectory = openPath ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    Filter = fileType
                };

                // If showing the dialog throws, it is shown once more starting in the Personal
                // folder; an exception from that second attempt is not caught here.
                try
                {
                    if (dialog.ShowDialog() == true) _controller.CreateNewProcess(process, dialog.FileName);
                }
                catch (Exception)
                {
                    dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                    if (dialog.ShowDialog() == true) _controller.CreateNewProcess(process, dialog.FileName);
                }
            }
        }

        // handles the ViewModel side of adding a new child process
        private void NewSubProcess(BaseProcessVM item)
        {
            var newSubProcess = _controller.CreateNewSubProcess(item);

            //Don't change anything is there's nothing new (for example, the mode has hit its vm limit)
            if (newSubProcess == null) return;

            //Expand the parent to show the new child is there, select it for visibility
            item.IsExpanded = true;
            newSubProcess.Select();
        }

        private void CloseSubProcess(BaseSubProcessVM subprocess)
        {
            _controller.CloseSubProcess(subprocess);
        }

        // closes every viewmodel under a process
        private void CloseForProcess(BaseProcessVM process)
        {
            // Callers pass the result of an "as" cast, so a tree item whose data is not a process
            // is ignored here.
            if (process != null) _controller.CloseForProcess(process);
        }

        // switches the page shown for the selected process and updates the title.
        private void SwitchToProcess(BaseProcessVM item, BaseSubProcessVM subProcess = null)
        {
            // A null page leaves the current page, tree expansion and title unchanged.
            var page = _controller.SwitchToProcess(item, subProcess);

            if (page != null)
            {
                ContentFrame.Navigate(page);

                // Expands the category node so the selected process, or its child, is visible.
                ExpandRelevantTree(item.ProcessMode);

                // For a process named "Run A" the title becomes "Run A - " followed by the
                // localised main window title.
                Title = string.Format("{0} - {1}", item.Name, ProductLocalisation.MainWindow_Title);
            }
        }

        // deletes the child trees for an entire process category eg: closing all open BatchVMs
        private void CloseAllForProcess(string category)
        {
            // The window goes home only when the controller reports that the category was closed.
            if (_controller.CloseAllForProcess(category))
            {
                GoHome();
            }
        }

        private void GoHome()
        {
            // Selection is cleared first so no process or category node stays selected while the
            // home page shows.
            ClearSelection();

            // A new Home page is created on each visit, given the controller and the shared update
            // notification.
            ContentFrame.Navigate(new Home(_controller, _vm.UpdateNotification));

            Title = ProductLocalisation.MainWindow_Title;
        }

        // ---------------------------- MENU EVENTS ----------------------------
        private void MenuItem_CloseSubProcess(object sender, RoutedEventArgs e)
        {
            // Only a context-menu invocation is recognised; any other sender yields null and
            // nothing is closed.
            var treeItem = GetTreeItemFromContextButton(sender);

            if (treeItem != null)
                CloseSubProcess(treeItem.DataContext as BaseSubProcessVM);
        }

        private void MenuItem_NewSubProcess(object sender, RoutedEventArgs e)
        {
            var treeItem = GetTreeItemFromContextButton(sender);

            if (treeItem != null)
                NewSubProcess(treeItem.DataContext as BaseProcessVM);
        }

        // create new from a context menu, a treeview item or a menu button
        private void MenuItem_New(object sender, RoutedEventArgs e)
        {
            var item = GetTreeItemFromContextButton(sender) //from context menu
                       ?? UIHelpers.TryFindParent<TreeViewItem>(sender as FrameworkElement) //or via its parents
                       ?? sender as FrameworkElement; //finally try to see if the selected object has a data context

            // The pattern test rejects a null result from the three lookups. A Tag names the
            // category directly; without one, the category comes from the data context's
            // ProcessMode.
            if (item is FrameworkElement treeItem)
            {
                if (treeItem.Tag == null)
                {
                    var vm = treeItem.DataContext as BaseProcessVM;
                    if (vm != null) CreateNewProcess(vm.ProcessMode);
                }
                else
                {
                    CreateNewProcess(treeItem.Tag.ToString());
                }

                // Marks the routed event handled so elements further up the tree do not handle it
                // again.
                e.Handled = true;
            }
        }

        // open existing file
        private void MenuItem_Open(object sender, RoutedEventArgs e)
        {
            //attempt 2 different ways of obtaining the item
            var treeItem = GetTreeItemFromContextButton(sender) ?? UIHelpers.TryFindParent<TreeViewItem>((FrameworkElement) sender);

            //sender might not be a treeview item eg on a treeview item under process
            if (treeItem == null) treeItem = sender as FrameworkElement;

            // Uses the same rule as MenuItem_New: an element's Tag names the category, otherwise
            // the data context's ProcessMode does.
            if (treeItem != null)
            {
                if (treeItem.Tag == null)
                {
                    var vm = treeItem.DataContext as BaseProcessVM;
                    if (vm != null) OpenForProcess(vm.ProcessMode);
                }
                else
                {
                    OpenForProcess(treeItem.Tag.ToString());
                }
            }
        }

        // close current
        private void MenuItem_CloseCurrent(object sender, RoutedEventArgs e)
        {
            // Closes whatever the controller treats as active; with no active process nothing
            // happens.
            var selected = _controller.GetActiveProcess();

            if (selected != null)
                CloseForProcess(selected);
        }

        // exit
        private void MenuItem_Exit(object sender, RoutedEventArgs e)
        {
            // Close raises Closing, so the unsaved-changes prompt and settings save in OnClosing
            // still apply.
            Close();
        }

        // close one
        private void MenuItem_Close(object sender, RoutedEventArgs e)
        {
            var treeItem = GetTreeItemFromContextButton(sender);

            if (treeItem != null)
                CloseForProcess(treeItem.DataContext as BaseProcessVM);
        }


        // call switchto from menu
        private void MenuItem_SwitchTo(object sender, RoutedEventArgs e)
        {
            var treeItem = GetTreeItemFromContextButton(sender) ?? sender as FrameworkElement;

            if (treeItem != null)
            {
                // A process match returns early, so the sub-process test only runs when the data
                // context is not a process.
                if (treeItem.DataContext is BaseProcessVM item)
                {
                    item.IsSelected = true;
                    return;
                }

                if (treeItem.DataContext is BaseSubProcessVM subProcess) subProcess.Select();
            }
        }

        // close all
        private void MenuItem_CloseAll(object sender, RoutedEventArgs e)
        {
            // The name comes from the node's Tag or, failing that, from the process mode of its
            // data context; a null name skips the prompt entirely.
            var treeItem = GetTreeItemFromContextButton(sender);
            string name = null;

            if (treeItem != null)
            {
                if (treeItem.Tag != null)
                {
                    name = (string) treeItem.Tag;
                }
                else
                {
                    var selected = treeItem.DataContext as BaseProcessVM;
                    if (selected != null) name = selected.ProcessMode;
                }
            }

            // Only an explicit Yes closes the category; the prompt text is formatted with the
            // category name.
            if (name != null && MessageBox.Show(string.Format(Strings.MainWindow_CloseAll_Prompt, name), "Confirm",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                CloseAllForProcess(name);
            }
        }

        // Clicking on program icon brings you home
        private void ImgVersion_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            GoHome();
        }

        // Clicking on about button opens comes up and makes it act as a process
        private void BtnAbout_OnClick(object sender, RoutedEventArgs e)
        {
            // Ignored while the database is loading. Otherwise the About page is created as a
            // process and switched to directly.
            if (!_vm.DatabaseLoading)
            {
                ClearSelection();

                var process = _controller.CreateNewProcess(Strings.MainWindow_About);

                SwitchToProcess(process);
            }
        }

        // ---------------------------- EVENTS FROM VIEWMODEL -----------------------
        // this gets a bunch of stuff so the treeview gets th right focus 
        private void controller_OnProcessLaunched(BaseProcessVM process)
        {
            // A null process is ignored; otherwise it is selected in the tree and its category
            // node expanded.
            if (process != null)
            {
                process.IsSelected = true;
                ExpandRelevantTree(process.ProcessMode);
            }
        }

        // go home if the closed process was being shown or there is nothing left on the treeview to look at
        private void controller_ProcessClosed(BaseProcessVM process)
        {
            // Goes home in three cases: the closed process was selected, one of its sub-processes
            // was selected, or the tree's current selection is neither a process nor a
            // sub-process, such as a category node or nothing.
            if (process.IsSelected || process.SubProcesses.Any(t => t.IsSelected) ||
                !(MainTreeView.SelectedItem is BaseProcessVM) && !(MainTreeView.SelectedItem is BaseSubProcessVM))
            {
                GoHome();
            }
        }

        // called when something on the treeview is clicked as list items cannot select themselves in 
        // a tree view so we have to use the control's selected event handler
        private void TreeMenu_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // A process is checked first, then a sub-process, which is shown with its parent; a
            // static tree element whose Tag equals the Home string goes home.
            if (e.NewValue is BaseProcessVM item)
            {
                SwitchToProcess(item);
                return;
            }

            if (e.NewValue is BaseSubProcessVM subItem)
            {
                SwitchToProcess(subItem.Parent, subItem);
                return;
            }

            if (e.NewValue is FrameworkElement elem && elem.Tag as string == Strings.MainWindow_Home) GoHome();
        }

        private void CreateBatchCommand_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Each create command maps to one localised process category name passed to the
            // controller.
            CreateNewProcess(Strings.Batch_Process_Name);
        }

        private void CreateSingleCommand_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            CreateNewProcess(Strings.Single_Process_Name);
        }

        private void CreateRdfCommand_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            CreateNewProcess(Strings.Rdf_Process_Name);
        }

        private void CreateViewerCommand_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            CreateNewProcess(Strings.Viewer_Process_Name);
        }

        private void ViewLog_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The log path is wrapped in quotes so a path containing spaces reaches Notepad as one
            // argument.
            Process.Start("notepad", "\"" + StaticLog.GetLogPath() + "\"");
        }

        private void Maximize_OnExecuted(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void Treeview_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Enter creates a process only on a selected tree item, and the item must carry a Tag
            // naming its category.
            if (e.Key == Key.Return
                && sender is TreeViewItem item
                && item.IsSelected)
                CreateNewProcess(item.Tag.ToString());
        }

        // -------------------------- COMMON FUNCTIONS -----------------------
        private void ClearSelection()
        {
            // Clears the controller's active process and deselects all four category nodes.
            _controller.ClearActiveProcess();

            Rdf.IsSelected = false;
            Single.IsSelected = false;
            Batch.IsSelected = false;
            Viewer.IsSelected = false;
        }

        // sets isExpanded on a treeview item, called from switchToProcess to make sure the Process is always shown when switching to a child 
        private void ExpandRelevantTree(string process)
        {
            // Compares against the four category names; a mode matching none of them expands
            // nothing.
            if (process == Strings.Batch_Process_Name)

                Batch.IsExpanded = true;


            if (process == Strings.Single_Process_Name)

                Single.IsExpanded = true;
            if (process == Strings.Rdf_Process_Name)

                Rdf.IsExpanded = true;

            if (process == Strings.Viewer_Process_Name)

                Viewer.IsExpanded = true;
        }

        /// <summary>
        /// Follows MenuItem, then its CommandParameter as a ContextMenu, then that menu's
        /// PlacementTarget. This only works when the menu item's CommandParameter holds its
        /// ContextMenu; any break in the chain returns null.
        /// </summary>
        private FrameworkElement GetTreeItemFromContextButton(object sender)
        {
            var menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                var contextMenu = menuItem.CommandParameter as ContextMenu;
                if (contextMenu != null)
                {
                    var elem = contextMenu.PlacementTarget as FrameworkElement;
                    if (elem != null)
                    {
                        return elem;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// After every navigation all back entries are removed, so the frame keeps only the current
        /// page and its journal never grows.
        /// </summary>
        private void ContentFrame_OnNavigated(object sender, NavigationEventArgs e)
        {
            var frame = sender as Frame;

            // If the Frame contains no back entries and the Frame does
            // not contain any forward entries, return.
            if (!frame.CanGoBack && !frame.CanGoForward)

                return;

            // RemoveBackEntry returns null once the back stack is empty, which ends the loop.
            var entry = frame.RemoveBackEntry();
            while (entry != null)
                entry = frame.RemoveBackEntry();
        }

        private void Home_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Handles clicking the Home node when it is already selected, a case where no
            // selection change is raised for TreeMenu_OnSelectedItemChanged to act on.
            if (MainTreeView.SelectedItem is TreeViewItem item && (string) item.Tag == Strings.MainWindow_Home)
            {
                GoHome();
            }
        }
    }
}
