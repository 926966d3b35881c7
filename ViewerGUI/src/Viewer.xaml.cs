using System;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using ViewerGUI.Controller;
using ViewerGUI.Viewmodels;
using SharedGUIResources.Controllers;
using SharedGUIResources.Resources.Localisation;
using static SharedGUIResources.Tools.InputDataFileViewer;
using SharedGUIResources.Viewmodels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Threading;
using Obtanix.Grouper.PluginLoader;
using DataRowView = System.Data.DataRowView;
using UserControl = System.Windows.Controls.UserControl;
using static SharedGUIResources.Viewmodels.Pagination;

namespace ViewerGUI
{
    /// <summary>
    /// Interaction logic for Viewer.xaml
    /// </summary>
    public partial class Viewer
    {
        #region Command Definitions

        /// <summary>
        /// Command to filter a column
        /// </summary>
        public static readonly RoutedCommand FilterCommand = new RoutedCommand("FilterColumn", typeof(Viewer));

        /// <summary>
        /// Command to apply the filter
        /// </summary>
        public static readonly RoutedCommand ApplyFilterCommand = new RoutedCommand("ApplyFilterColumn", typeof(Viewer));

        /// <summary>
        /// Command to remove an active filter
        /// </summary>
        public static readonly RoutedCommand RemoveFilterCommand = new RoutedCommand("ClearFilter", typeof(Viewer));

        /// <summary>
        /// Command to remove all filters
        /// </summary>
        public static readonly RoutedCommand RemoveAllFilterCommand = new RoutedCommand("ClearAllFilter", typeof(Viewer));

        /// <summary>
        /// Command to open a line in SingleSpell
        /// </summary>
        public static readonly RoutedCommand OpenInSingleSpellCommand = new RoutedCommand("OpenInSingleSpellCommand", typeof(Viewer));

        #endregion

        #region Fields

        /// <summary>
        /// If the UI is being updated - stop recursive updates from failing
        /// </summary>
        private bool _isUpdating;

        /// <summary>
        /// Model for this page
        /// </summary>
        private readonly ViewerVM _model;

        /// <summary>
        /// Controller for side effects and logic
        /// </summary>
        private readonly ViewerFunctionControler _controller;

        /// <summary>
        /// Navigation service for use with the warn-on-leave logic
        /// </summary>
        private NavigationService _navsvc;

        /// <summary>
        /// Style for highlighting a column because it has a filter applied
        /// </summary>
        private Style _highlightStyle;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Create a viewer. Configure the state and bindings. No files are loaded until the page is loaded
        /// </summary>
        /// <param name="processManager"></param>
        /// <param name="savedSession">The session to resume</param>
        public Viewer(IProcessesManager processManager, ViewerSessionVM savedSession, PluginManager database)
        {
            // The model has to exist before the controller, because the controller is built around
            // it. The session passed in becomes the model's session as it is, so a resumed
            // session's files, field mapping and filters are what the page starts from.
            _model = new ViewerVM { Session = savedSession };
            _controller = new ViewerFunctionControler(processManager, _model);
            // Subscribe before OnLoaded calls Initialise, so the first column build is queued once
            // the controller has finished setting up.
            _controller.OnInitialised += ControllerOnOnInitialised;
            // Unloaded undoes what OnLoaded and initialisation register. Loaded does the
            // navigation hook-up and starts the controller, so no files load in the constructor.
            Unloaded += OnUnloaded;
            Loaded += OnLoaded;


            // DataContext is set after InitializeComponent. Every XAML binding
            // (Session.CurrentRdf.FilePath, SampleLines, FilterInput) resolves against this model.
            InitializeComponent();
            DataContext = _model;
        }

        /// <summary>
        /// Handle the UI changed request
        /// </summary>
        /// <param name="sender"></param>
        private void _controller_UIChanged(object sender)
        {
            // Coalesces bursts of UiChanged into one rebuild. The flag stays set until
            // RegenerateRdfTable finishes, so changes raised in the meantime queue nothing more.
            if (!_isUpdating)
            {
                _isUpdating = true;
                // Background priority runs the rebuild after pending layout and input, and off the
                // controller's call stack.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)RegenerateRdfTable);
            }
        }

        /// <summary>
        /// The controller has done its initialisation, make sure the data is synced with the visual elements
        /// </summary>
        private void ControllerOnOnInitialised(object sender)
        {
            // UiChanged is only listened to from here on, so changes raised before initialisation
            // never rebuild the grid.
            _controller.UiChanged += _controller_UIChanged;
            // The first rebuild is queued directly without setting _isUpdating. A UiChanged
            // arriving before it runs can queue a second rebuild.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)RegenerateRdfTable);
        }

        /// <summary>
        /// Load the page. Register for navigation event to warn on leave
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            //Get the navigation service, and register to warn on navigation
            _navsvc = NavigationService;
            _navsvc.Navigating += NavsvcOnNavigating;
            // Starting the controller here loads the session's files only once the page is shown.
            _controller.Initialise();
            //Find the highlight style for later use
            _highlightStyle = FilePreviewView.FindResource("FilteredRowStyle") as Style;
        }

        /// <summary>
        /// Unload the page.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // After unload the page's commands no longer have handlers, so the header and row menu
            // items cannot run.
            CommandBindings.Clear();
            _controller.OnInitialised -= ControllerOnOnInitialised;
            _controller.UiChanged -= _controller_UIChanged;

            // Detach from the navigation service so it no longer holds this page through the
            // handler.
            _navsvc.Navigating -= NavsvcOnNavigating;
            _navsvc = null;
        }

        /// <summary>
        /// Warn on leaving the page
        /// </summary>
        private void NavsvcOnNavigating(object sender, NavigatingCancelEventArgs e)
        {
            // Back navigation is always cancelled, so the page can't be left that way. Every other
            // navigation proceeds and disposes the controller.
            if (e.NavigationMode == NavigationMode.Back)
            {
                e.Cancel = true;
                return;
            }

            FilePreviewView.CancelEdit();
            FilePreviewView.CancelEdit();
            // After this the controller is disposed, so nothing on the page should call it again.
            _controller.Dispose();
        }

        #endregion Constructors

        #region UI methods

        /// <summary>
        /// Re-generate all custom stylings for the column headers
        /// </summary>
        public void ReStyleColumns()
        {
            // Stays null when the lookup returns something other than a Style. Unfiltered headers
            // then get no style at all.
            Style stdHeaderStyle = null;
            //Get the normal header style
            var stdStyle = FilePreviewView.FindResource(typeof(DataGridColumnHeader));
            // The implicit header style from the grid resources is what attaches the filter
            // context menu. Reassigning it keeps the menu on unfiltered columns. The highlight
            // style is based on it, so filtered columns keep the menu too.
            if (stdStyle != null && stdStyle.GetType() == typeof(Style))
            {
                stdHeaderStyle = (Style)stdStyle;
            }

            //Loop all columns
            for (var i = 0; i < FilePreviewView.Columns.Count(); i++)
            {
                //If this column has a filter on it, use the highlight style, otherwise use the default
                if (_controller.IsColumnFiltered(i))
                {
                    FilePreviewView.Columns[i].Header = FilePreviewView.Columns[i].Header; //Refresh the headers on the columns so we can see the filter icon
                    FilePreviewView.Columns[i].HeaderStyle = _highlightStyle;
                }
                else
                {
                    FilePreviewView.Columns[i].HeaderStyle = stdHeaderStyle;
                }
            }
        }

        /// <summary>
        /// Rebuild the grid columns and their headers from the controller's columns and the RDF field mapping.
        /// </summary>
        public void RegenerateRdfTable()
        {
            //Get the columns from the controller
            var columnHeaders = _controller.GetColumns();
            // No columns from the controller means nothing to lay out. Restyling still runs and
            // the update flag is still cleared.
            if (columnHeaders != null)
            {
                //If there are a different number of columns configured to what we have rendered out, then regenerate that rendering
                if (FilePreviewView.Columns.Count() != columnHeaders.Count())
                {
                    //Clear the columns
                    FilePreviewView.Columns.Clear();
                    //Loop each column, and add it
                    for (var i = 0; i < columnHeaders.Count(); i++)
                    {
                        // Columns are only rebuilt when the count changes. The binding index is
                        // zero-based while the header shows i + 1: column 0 binds Columns[0] and
                        // is headed "1".
                        FilePreviewView.Columns.Add(new DataGridTextColumn
                        {
                            Header = new ViewerMultiLineHeader((i + 1).ToString("D"), string.Empty),
                            Binding = new Binding($"Columns[{i}]")
                        });
                    }
                }
                else
                {
                    //Otherwise, just set the filed names
                    for (var i = 0; i < FilePreviewView.Columns.Count(); i++)
                    {
                        // Headers are reset to numbers on every rebuild, so names from definitions
                        // that no longer apply don't linger.
                        FilePreviewView.Columns[i].Header = new ViewerMultiLineHeader((i + 1).ToString("D"), string.Empty);
                    }
                }

                //Update the RDF header names
                foreach (var def in _model.Session.RdfFieldMapping)
                {
                    // FieldNumber is one-based: field 3 lands on column index 2. Numbers below 1
                    // or past the last column are skipped. When two definitions share a number,
                    // the later one wins.
                    var pos = def.FieldNumber - 1;
                    if (pos >= 0 && pos < FilePreviewView.Columns.Count)
                        FilePreviewView.Columns[def.FieldNumber - 1].Header = new ViewerMultiLineHeader(def.FieldName, string.Empty);
                }

                //If we're using the file header, add the file header name for each column
                if (_model.Session.UseFileHeader)
                {
                    // Both branches above leave the grid with exactly columnHeaders.Count()
                    // columns, all headed by ViewerMultiLineHeader, so the index and the cast
                    // hold. A file header "Name" in column 0 shows as "(Name)".
                    for (var i = 0; i < columnHeaders.Count(); i++)
                    {
                        ((ViewerMultiLineHeader)FilePreviewView.Columns[i].Header).AltLine = $"({columnHeaders[i]})";
                    }
                }

            }

            //Handle the color styles on the header
            ReStyleColumns();


            // Cleared last, so the next UiChanged can queue another rebuild.
            _isUpdating = false;
        }
        #endregion

        #region Event handlers

        #region File buttons

        /// <summary>
        /// Open a requested file
        /// </summary>
        private void BtnDataOpen(object sender, RoutedEventArgs e)
        {
            FileDialog fileDialog = new OpenFileDialog();
            fileDialog.Title = Strings.Viewer_OpenFile_Title;
            fileDialog.Filter = Strings.Filter_CsvAll;
            fileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            // The most recent history entry (index 0) decides the starting folder. With no
            // history, the personal folder is used.
            if (Properties.Settings.Default.Input_History != null && Properties.Settings.Default.Input_History.Count != 0)
            {
                fileDialog.InitialDirectory = Path.GetDirectoryName(Properties.Settings.Default.Input_History[0]);
            }

            // The catch also covers SetDataFile. A failure while showing the dialog or loading the
            // file reopens the dialog once, from the personal folder. Anything thrown by that
            // second attempt is not caught here.
            try
            {
                if (fileDialog.ShowDialog() == true)
                {
                    _controller.SetDataFile(fileDialog.FileName);
                }
            }
            catch (Exception)
            {
                fileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (fileDialog.ShowDialog() == true)
                {
                    _controller.SetDataFile(fileDialog.FileName);
                }
            }
        }

        /// <summary>
        /// Open a requested RDF file
        /// </summary>
        private void BtnRdfOpen_OnClick(object sender, RoutedEventArgs e)
        {
            FileDialog fileDialog = new OpenFileDialog();
            fileDialog.Title = Strings.Viewer_OpenRdf_Title;
            fileDialog.Filter = Strings.Filter_Rdf;
            fileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            // Same starting-folder rule as for data files, using the RDF history.
            if (Properties.Settings.Default.RDF_History != null && Properties.Settings.Default.RDF_History.Count != 0)
            {
                fileDialog.InitialDirectory = Path.GetDirectoryName(Properties.Settings.Default.RDF_History[0]);
            }

            // As with data files, a failure reopens the dialog once from the personal folder, and
            // the second attempt is not caught.
            try
            {
                //Show the file dialog box
                if (fileDialog.ShowDialog() == true)
                {
                    _controller.SetRdf(fileDialog.FileName);
                }
            }
            catch (Exception)
            {
                fileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (fileDialog.ShowDialog() == true)
                {
                    _controller.SetRdf(fileDialog.FileName);
                }
            }
        }

        /// <summary>
        /// Can open an input line in single spell
        /// </summary>
        private void OpenInSingleSpell_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Opening a line needs a loaded RDF with at least one field definition. Without one,
            // the row menu item is disabled.
            e.CanExecute = _model.Session.CurrentRdf != null && _model.Session.RdfFieldMapping != null && _model.Session.RdfFieldMapping.Any();
        }

        /// <summary>
        /// Open an input line in single spell
        /// </summary>
        private void OpenInSingleSpell_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            //Sanity checks
            if (!(GetTreeItemFromCommand(e.Parameter) is DataGridRow item))
                return;

            // A row whose DataContext is not an InputFileLineVM passes null to the controller.
            _controller.LaunchSingleSpell(item.DataContext as InputFileLineVM);
        }

        #endregion File buttons

        #region Grid navigation

        /// <summary>
        /// Navigate to the first set of records
        /// </summary>
        private void btn_nav_first(object sender, RoutedEventArgs e)
        {
            _controller.Navigate(PageNavigationOperation.First);
        }

        /// <summary>
        /// Navigate to the previous page
        /// </summary>
        private void btn_nav_back(object sender, RoutedEventArgs e)
        {
            _controller.Navigate(PageNavigationOperation.Previous);
        }

        /// <summary>
        /// Navigate to the next page
        /// </summary>
        private void btn_nav_next(object sender, RoutedEventArgs e)
        {
            _controller.Navigate(PageNavigationOperation.Next);
        }

        /// <summary>
        /// Navigate to the last page
        /// </summary>
        private void btn_nav_last(object sender, RoutedEventArgs e)
        {
            _controller.Navigate(PageNavigationOperation.Last);
        }

        #endregion Grid navigation

        #region Grid sort, filter & open in singlespell

        /// <summary>
        /// Open the log when clicked while a Ctrl key is held
        /// </summary>
        private void ViewerClick_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                _controller.OpenLog();
            }
        }

        /// <summary>
        /// Handle the enter being pressed on the grid navigation element
        /// </summary>
        private void UIElement_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Enter and losing focus both trigger Seek. Pressing Enter and then tabbing away
            // navigates twice.
            if (e.Key == Key.Return)
            {
                _controller.Navigate(PageNavigationOperation.Seek);
            }
        }

        /// <summary>
        /// Handle the grid navigation losing focus
        /// </summary>
        private void UIElement_OnLostFocus(object sender, RoutedEventArgs e)
        {
            _controller.Navigate(PageNavigationOperation.Seek);
        }

        /// <summary>
        /// Get a tree element from a command link
        /// </summary>
        private FrameworkElement GetTreeItemFromCommand(object commandParameter)
        {
            //Commands done from a context-menu bring us back a context-menu. The menu is often actually an item - so move to that first
            if (commandParameter is ContextMenu contextMenu && contextMenu.PlacementTarget is FrameworkElement item)
                return item;

            //This is the element that metched our command
            if (commandParameter is FrameworkElement frameworkElement)
                return frameworkElement;

            // Null makes every caller treat the command as not aimed at a header or row.
            return null;
        }

        /// <summary>
        /// Handle entering a key into the filter box
        /// </summary>
        private void FilterBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            //If the enter key is pressed, apply the edit
            if (e.Key == Key.Return)
            {
                // Enter applies through the same handler as the OK button. The null arguments are
                // never read there.
                ApplyFilter_OnExecuted(sender, null);
            }
            //if the escape key is pressed, close the requester
            if (e.Key == Key.Escape)
            {
                FilterDialog.IsOpen = false;
            }
        }

        /// <summary>
        /// The filter command was executed - show the filter active window
        /// </summary>
        private void FilterCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            //Get the column header
            var header = GetTreeItemFromCommand(e.Parameter) as DataGridColumnHeader;

            //Sanity check
            if (header == null)
                return;

            //Loop the columns and find the one to filter
            for (var i = 0; i < FilePreviewView.Columns.Count; i++)
            {
                //Match found
                if (header.Column == FilePreviewView.Columns[i])
                {
                    //Begin an edit
                    _controller.StartEditFilter(i);

                    //Position the requester depending on what has been clicked
                    FilterDialog.PlacementTarget = header; //Setting the target one first lets us place in relation to the target
                    // The target is set before the placement, so the popup opens directly under
                    // the clicked header.
                    FilterDialog.Placement = PlacementMode.Bottom;

                    //Open the requester
                    FilterDialog.IsOpen = true;
                    // Focus and select-all let typing replace the existing filter text straight
                    // away.
                    FilterTextBox.Focus();
                    FilterTextBox.SelectAll();
                    return;
                }
            }
        }

        /// <summary>
        /// Remove a filter we are currently looking for
        /// </summary>
        private void RemoveFilterCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            //Get the header for this list column
            var header = GetTreeItemFromCommand(e.Parameter) as DataGridColumnHeader;

            //Sanity check
            if (header == null)
                return;

            //Loop the columns
            for (var i = 0; i < FilePreviewView.Columns.Count; i++)
            {
                //Match found
                if (header.Column == FilePreviewView.Columns[i])
                {
                    //Start and (clear) and (save) the filter
                    _controller.StartEditFilter(i);
                    // Removing a filter reuses the edit path: start the edit on this column, null
                    // the text, then apply it as if entered.
                    _model.FilterInput = null;
                    ApplyFilter_OnExecuted(sender, e);
                    return;
                }
            }
        }

        /// <summary>
        /// Remove all current filters
        /// </summary>
        private void RemoveAllFilterCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            _controller.ClearFilters();
        }

        /// <summary>
        /// Only allow the remove-all action if we have a filter lined up
        /// </summary>
        private void RemoveAllFilterCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Availability is read from the session's RestoreFilters list, not from the
            // controller's per-column state. A null or empty list disables the item. Handled stops
            // the query from routing further.
            e.CanExecute = _model.Session.RestoreFilters != null && _model.Session.RestoreFilters.Any();
            e.Handled = true;
        }

        /// <summary>
        /// Only allow the remove action if we have a filter on this column
        /// </summary>
        private void IsFilterPresentOnColumn(object sender, CanExecuteRoutedEventArgs e)
        {
            //Get the header for this list column
            var header = GetTreeItemFromCommand(e.Parameter) as DataGridColumnHeader;

            //Loop the columns
            if (header != null)
            {
                // If no column matches, CanExecute keeps its default of false, so the menu item is
                // disabled.
                for (var i = 0; i < FilePreviewView.Columns.Count; i++)
                {
                    //Match found
                    if (header.Column == FilePreviewView.Columns[i])
                    {
                        e.CanExecute = _controller.IsColumnFiltered(i);
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Apply the filter and close
        /// </summary>
        private void ApplyFilter_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The popup is closed before applying, so it is gone whether the call came from OK,
            // Enter or the remove command.
            FilterDialog.IsOpen = false;
            _controller.EndEditFilter();
        }

        #endregion Grid sort, filter & open in singlespell

        #region Close handle

        /// <summary>
        /// Close the viewer
        /// </summary>
        private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _controller.Close();
        }

        #endregion Close handle

        #endregion

        #region Double click handlers

        /// <summary>
        /// "Double-click" on a row open it in SingleSpell
        /// </summary>
        private void Row_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            //Defer to the command, as it has logic to execute against the row
            OpenInSingleSpellCommand.Execute(sender, null);
        }

        #endregion
    }
}
