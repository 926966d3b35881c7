/*
 * Code-behind for a WPF page that maps definitions from an RDF onto the columns of an input data
 * file. DgFileView shows sample lines of the file, and DgRdfView lists the field definitions. The
 * constructor builds the RdfVM view model and an RdfEditorController that share one session.
 * OnLoaded hooks navigation and starts the controller; once it reports OnInitialised, each
 * UIChanged event queues one RegenerateRdfTable pass on the dispatcher. Drag-drop, keyboard, menu
 * and button handlers turn grid positions into column indexes and hand them to the controller,
 * which is disposed when the page is navigated away from, except on Back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Win32;
using RdfGUI.Controller;
using RdfGUI.Properties;
using RdfGUI.Viewmodels;
using SharedGUIResources.Controllers;
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Tools;
using SharedGUIResources.Viewmodels;
using Obtanix.Grouper.PluginLoader;
using Obtanix.Grouper.RdfMapping;
using Obtanix.Grouper.SchemaReader;
using Schema = Obtanix.Grouper.SchemaReader.Schema;

namespace RdfGUI
{
    /// <summary>
    /// Interaction logic for Rdf.xaml
    /// </summary>
    public partial class Rdf
    {
        public static readonly RoutedCommand AddRowCommand = new RoutedCommand("AddRow", typeof(Rdf),
            new InputGestureCollection {new KeyGesture(Key.I, ModifierKeys.Control)});

        /// <summary>
        /// Ctrl+Delete is the gesture; DgRdfView_OnPreviewKeyDown skips Ctrl+Delete so that it can
        /// reach this command.
        /// </summary>
        public static readonly RoutedCommand RemoveRowCommand = new RoutedCommand("RemoveRow", typeof(Rdf),
            new InputGestureCollection { new KeyGesture(Key.Delete, ModifierKeys.Control) });

        /// <summary>
        /// Serves as the page's DataContext and is passed to the controller, so the controller's
        /// changes appear through bindings.
        /// </summary>
        private readonly RdfVM _model;
        private readonly RdfEditorController _controller;
        /// <summary>
        /// Set while a RegenerateRdfTable call is queued, so that a burst of UIChanged events
        /// produces a single rebuild; RegenerateRdfTable clears it again.
        /// </summary>
        private bool _isUpdating;
        /// <summary>
        /// Kept from OnLoaded so that OnUnloaded can detach the Navigating handler from the same
        /// service instance.
        /// </summary>
        private NavigationService _navsvc;

        public Rdf(RdfSessionVM savedSession, PluginManager database, RdfMapping mapping, Dictionary<string, Schema> schema, IProcessesManager processesManager)
        {
            // The page starts from the saved session passed in, rather than from an empty one.
            _model = new RdfVM()
            {
                Session = savedSession
            };
            Unloaded += OnUnloaded;
            Loaded += OnLoaded;
            // Must run before the grids are touched or the DataContext is set, because it creates
            // the named XAML elements.
            InitializeComponent();
            DataContext = _model;
            // Built after the model so both work on the same RdfVM instance.
            _controller = new RdfEditorController( _model , database, mapping, schema, processesManager);
            // Only subscribes here; the controller's Initialise call waits until OnLoaded.
            _controller.OnInitialised += ControllerOnInitialised;
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // NavigationService is read in Loaded rather than in the constructor, because the page
            // is only hosted once it has loaded.
            _navsvc = NavigationService;
            
            _navsvc.Navigating += NavsvcOnNavigating;

            // Initialisation raises OnInitialised, which is what starts the table rebuilds.
            _controller.Initialise();
            // While a drag runs, Drag_Handler toggles the userPrompt element on each
            // query-continue step.
            DragDrop.AddQueryContinueDragHandler(this, Drag_Handler);
        }

        private void Drag_Handler(object sender, QueryContinueDragEventArgs queryContinueDragEventArgs)
        {
            // The prompt shows only when the key state is exactly the left mouse button; releasing
            // it, or holding a modifier or another button, collapses the prompt.
            userPrompt.Visibility = queryContinueDragEventArgs.KeyStates != DragDropKeyStates.LeftMouseButton ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OnUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // Detached so that later navigations, after this page has gone, no longer cancel edits
            // or dispose this controller.
            _navsvc.Navigating -= NavsvcOnNavigating;
            _navsvc = null;
            DragDrop.RemoveQueryContinueDragHandler(this, Drag_Handler);
        }

        private void NavsvcOnNavigating(object sender, NavigatingCancelEventArgs e)
        {
            // Back navigation is refused outright, so the page and its controller stay alive.
            if (e.NavigationMode == NavigationMode.Back)
            {
                e.Cancel = true;
            }
            else
            {
                // Open cell edits are dropped first so that the grids do not commit into a
                // controller that is about to be disposed.
                DgFileView.CancelEdit();
                DgRdfView.CancelEdit();

                _controller.Dispose();
            }
        }

        private void ControllerOnInitialised(object sender)
        {
            // UIChanged is only wired once the controller has initialised, so no rebuild is
            // requested before then.
            _controller.UIChanged += Controller_UIChanged;
            // Background priority defers the first rebuild until pending binding and layout work
            // has run.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(RegenerateRdfTable));
        }

        private void Controller_UIChanged(object sender)
        {
            // For example, three UIChanged events raised before the dispatcher gets to the queued
            // call set the flag once and queue one rebuild.
            if (!_isUpdating)
            {
                _isUpdating = true;
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(RegenerateRdfTable));
            }
        }

        public void RegenerateRdfTable()
        {
            // Cleared first, so a change raised during this rebuild queues another pass instead of
            // being lost.
            _isUpdating = false;

            // When sample lines exist, the first line's column count decides how many grid columns
            // there are.
            if (_model.SampleLines.Any())
            {
                InputFileLineVM first = _model.SampleLines.First();
                if (DgFileView.Columns.Count() != first.Columns.Length)
                {
                    // With fewer data columns than grid columns, all columns are cleared and
                    // rebuilt; with more, only the missing ones are appended. For example, 3 grid
                    // columns and a 5-column line add columns "4" and "5" bound to Columns[3] and
                    // Columns[4].
                    if (first.Columns.Length < DgFileView.Columns.Count())
                    {
                        DgFileView.Columns.Clear();
                    }
                    for (int i = DgFileView.Columns.Count; i < first.Columns.Length; i++)
                    {
                        // Headers count from 1 while the binding index counts from 0.
                        DgFileView.Columns.Add(new DataGridTextColumn
                        {
                            Header = (i + 1).ToString("D"),
                            Binding = new Binding("Columns[" + i + "]")
                        });
                    }
                }
                else
                {
                    // Same count: headers and styles are reset to plain numbers, so names from a
                    // previous mapping are removed before the loop at the end applies the current
                    // ones.
                    Style s = DgFileView.FindResource(typeof(DataGridColumnHeader)) as Style;
                    for (int i = 0; i < DgFileView.Columns.Count(); i++)
                    {
                        DataGridColumn column = DgFileView.Columns[i];
                        column.Header = (i + 1).ToString("D");
                        DgFileView.Columns[i].HeaderStyle = s;
                    }
                }
            }
            else
            {
                //We have an old session were we dont have the data line to be able to generate the table correctly! 
                DgFileView.Columns.Clear();

                // The column count becomes the largest FieldNumber in the mapping; numbers 2, 7
                // and 4 give 7 columns, and an empty mapping gives none.
                int numCols = 0;

                foreach (RdfFieldDefinition definition in _model.Session.RdfFieldMapping)
                {
                    if (numCols < definition.FieldNumber)
                    {
                        numCols = definition.FieldNumber;
                    }
                }

                for (int i = DgFileView.Columns.Count; i < numCols; i++)
                {
                    DgFileView.Columns.Add(new DataGridTextColumn
                    {
                        Header = (i + 1).ToString("D"),
                        Binding = new Binding("Columns[" + i + "]")
                    });
                }
            }

            // FieldNumber is 1-based. Definitions whose number falls outside the grid, or that
            // have no name, leave the numbered header unchanged; when two definitions share a
            // number, the later one's name wins.
            foreach (RdfFieldDefinition definition in _model.Session.RdfFieldMapping)
            {
                int i = definition.FieldNumber - 1;
                if (i >= 0 && i < DgFileView.Columns.Count && !string.IsNullOrEmpty(definition.FieldName))
                {
                    DgFileView.Columns[definition.FieldNumber - 1].Header = definition.FieldName;
                    DgFileView.Columns[definition.FieldNumber - 1].HeaderStyle = DgFileView.FindResource("BoundRdfHeader") as Style;
                }
            }

        }

        private void DgFileView_OnDrop(object sender, DragEventArgs e)
        {
            List<RdfFieldDefinition> fieldToDrop = new List<RdfFieldDefinition>();
            // The dropped "Object" data is either a single definition or a list of selected items.
            RdfFieldDefinition field = e.Data.GetData("Object") as RdfFieldDefinition;
            if (field != null)
            {
                fieldToDrop.Add(field);
            }
            else
            {
                IList<object> fields = e.Data.GetData("Object") as IList<object>;

                if (fields != null)
                {
                    IEnumerable<RdfFieldDefinition> rdfFields = fields.OfType<RdfFieldDefinition>();
                    // Walking the session mapping keeps the drop in mapping order and keeps only
                    // items that are definitions in this session.
                    foreach (RdfFieldDefinition definition in _model.Session.RdfFieldMapping)
                    {
                        if (rdfFields.Contains(definition))
                        {
                            fieldToDrop.Add(definition);
                        }
                    }
                }
            }

            DataGridColumn column = null;

            // The drop point is first tested for a cell and then for a column header, so dropping
            // on either one targets that column.
            DataGridCell cell = ((UIElement) sender).TryFindFromPoint<DataGridCell>(e.GetPosition((IInputElement) sender));

            if (cell != null)
            {
                column = cell.Column;
            }
            else
            {
                DataGridColumnHeader header = ((UIElement) sender).TryFindFromPoint<DataGridColumnHeader>(e.GetPosition((IInputElement) sender));
                
                if (header != null)
                {
                    column = header.Column;
                }
            }

            if (column != null)
            {
                // The column's position in Columns is what the controller takes as the target
                // index.
                for (int index = 0; index < DgFileView.Columns.Count; index++)
                {
                    if (column == DgFileView.Columns[index])
                    {
                        _controller.SetRdfFieldsToColumns(fieldToDrop, index);
                        // Returns on the first match; if the column is not in DgFileView, nothing
                        // is assigned.
                        return;
                    }
                }
            }
            else
            {
                // A drop that hits no cell or header passes Columns.Count, the index one past the
                // last column.
                int index = DgFileView.Columns.Count;
                _controller.SetRdfFieldsToColumns(fieldToDrop, index);
            }
        }

        private void DgRdfView_OnBeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            RdfFieldDefinition rdfFieldDefinition = e.Row.Item as RdfFieldDefinition;
            // The "Field" column of a required definition cannot be edited; the column is picked
            // by its header text.
            if (rdfFieldDefinition != null && rdfFieldDefinition.RequiredField && string.Equals((string)e.Column.Header, "Field"))
            {
                e.Cancel = true;
                DgRdfView.CancelEditOverride();
            }
        }

        private void BtnInputOpen_OnClick(object sender, RoutedEventArgs e)
        {
            FileDialog openFile = new OpenFileDialog
            {
                Title = Strings.Rdf_OpenInputFile_Title,
                Filter = Strings.Filter_CsvAll,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
            };

            // The dialog opens in the folder of the first history entry when there is one,
            // otherwise in the personal folder.
            if (Settings.Default.Input_History != null &&
                Settings.Default.Input_History.Count != 0)
            {
                openFile.InitialDirectory = Path.GetDirectoryName(Settings.Default.Input_History[0]);
            }

            // If showing the dialog or loading the chosen file throws, the catch shows the dialog
            // once more from the personal folder.
            try
            {
                if (openFile.ShowDialog() == true)
                {
                    _controller.SetDataFile(openFile.FileName);
                }
            }
            catch
            {
                openFile.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (openFile.ShowDialog() == true)
                {
                    _controller.SetDataFile(openFile.FileName);
                }
            }
        }

        private void BtnRdfOpen_OnClick(object sender, RoutedEventArgs e)
        {
            FileDialog openRdf = new OpenFileDialog
            {
                Title = Strings.Rdf_OpenRdf_Title,
                Filter = Strings.Filter_Rdf,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
            };

            if (Settings.Default.RDF_History != null &&
                Settings.Default.RDF_History.Count != 0)
            {
                openRdf.InitialDirectory = Path.GetDirectoryName(Settings.Default.RDF_History[0]);
            }

            // Same retry pattern as the input file: a failure shows the dialog again from the
            // personal folder.
            try
            {
                if (openRdf.ShowDialog() == true)
                {
                    _controller.SetRdf(openRdf.FileName);
                }
            }
            catch (Exception)
            {
                openRdf.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (openRdf.ShowDialog() == true)
                {
                    _controller.SetRdf(openRdf.FileName);
                }
            }
        }

        private void BtnSave_OnClick(object sender, RoutedEventArgs e)
        {
            // If the controller rejects the save, only a warning is shown and no dialog opens.
            if (!_controller.CheckSave())
            {
                MessageBox.Show(Strings.Rdf_Save_Error, "Warning");
            }
            else
            {
                FileDialog saveFile = new SaveFileDialog();
                
                // For a new RDF, whose path is the friendly placeholder name, the dialog starts in
                // the personal folder; the file name box still gets that name from the next step.
                if (_model.Session.CurrentRdf?.FilePath == Strings.Rdf_NewRdf_FriendlyName)
                {
                    saveFile.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                }
                if (_model.Session.CurrentRdf != null)
                {
                    saveFile.FileName = _model.Session.CurrentRdf.FilePath;
                }

                saveFile.Filter = "*.rdf|*.rdf";

                // A thrown exception reopens the dialog from the personal folder for a second try.
                try
                {
                    if (saveFile.ShowDialog() == true)
                    {
                        _controller.SaveRdf(saveFile.FileName);
                    }
                }
                catch (Exception)
                {
                    saveFile.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    if (saveFile.ShowDialog() == true)
                    {
                        _controller.SaveRdf(saveFile.FileName);
                    }
                }
            }
        }

        private void BtnClearAll_OnClick(object sender, RoutedEventArgs e)
        {
            // Only an explicit Yes clears; closing the box or choosing No leaves everything.
            if (MessageBox.Show(Strings.Rdf_Clear_Warning,
                    "Warning", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
            {
                _controller.ClearAll();
            }
        }

        private void Unassign_Click(object sender, RoutedEventArgs e)
        {
            // The menu item carries its ContextMenu as CommandParameter, and that menu's
            // PlacementTarget is the header that was right-clicked.
            DataGridColumnHeader dataGridColumnHeader = GetTreeItemFromContextButton(sender) as DataGridColumnHeader;
            if (dataGridColumnHeader != null)
            {
                // The header's column is matched by reference to get its index in
                // DgFileView.Columns.
                for (int index = 0; index < DgFileView.Columns.Count; index++)
                {
                    if (dataGridColumnHeader.Column == DgFileView.Columns[index])
                    {
                        _controller.ClearRdfFieldColumn(index);
                    }
                }
            }
        }

        private FrameworkElement GetTreeItemFromContextButton(object sender)
        {
            // Null is returned unless sender is a MenuItem whose CommandParameter is a ContextMenu
            // placed on a FrameworkElement.
            MenuItem menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                ContextMenu contextMenu = menuItem.CommandParameter as ContextMenu;
                if (contextMenu != null)
                {
                    FrameworkElement element = contextMenu.PlacementTarget as FrameworkElement;
                    if (element != null)
                    {
                        return element;
                    }
                }
            }
            return null;
        }

        private void OutputLog_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A plain double-click does nothing; the log opens only with either Ctrl key held.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) ||
                Keyboard.IsKeyDown(Key.RightCtrl))
            {
                _controller.OpenLog();
            }
        }

        private void AddRow_Command(object sender, ExecutedRoutedEventArgs e)
        {
            // Edits are cancelled first so that an uncommitted value does not conflict with the
            // added entry.
            DgFileView.CancelEdit();
            DgRdfView.CancelEdit();
            // Cells are grouped by row item, so this takes the item of the first selected row,
            // whichever column was selected.
            RdfFieldDefinition cFieldToAddTo = DgRdfView.SelectedCells.GroupBy(t => t.Item).Select(t => t.Key).FirstOrDefault() as RdfFieldDefinition;
            if (cFieldToAddTo != null)
            {
                _controller.AddToField(cFieldToAddTo);
            }
        }

        private void IsArrayInputFieldSelected_Command(object sender, CanExecuteRoutedEventArgs e)
        {
            // Starts true, so an empty selection can execute; any selected row that is null or
            // required turns it false.
            e.CanExecute = true;
            try
            {
                IEnumerable<RdfFieldDefinition> f = DgRdfView.SelectedCells.GroupBy(t => t.Item).Select(t => t.Key).Cast<RdfFieldDefinition>();
                foreach (RdfFieldDefinition definition in f)
                {
                    if (definition == null || definition.RequiredField)
                    {
                        e.CanExecute = false;
                    }
                }
            }
            catch (Exception)
            {
                e.CanExecute = false;
            }
        }

        private void DgRdfView_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // A plain Delete clears the selected cells column by column, passing the column's
            // index in Columns, which a drag of its header leaves as is. Ctrl+Delete is left alone
            // so that it reaches RemoveRowCommand.
            if (e.Key == Key.Delete && ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control))
            {
                // Each column's selected definitions are cleared in one controller call; items of
                // other types are filtered out.
                foreach (IGrouping<DataGridColumn, DataGridCellInfo> selectedCell in DgRdfView.SelectedCells.GroupBy(t => t.Column))
                {
                    _controller.Clear(selectedCell.Select(t => t.Item).Where(t => t.GetType() == typeof(RdfFieldDefinition)).Cast<RdfFieldDefinition>(), DgRdfView.Columns.IndexOf(selectedCell.Key));
                }
                // Marked handled so DataGrid's own Delete handling does not also run.
                e.Handled = true;
            }
        }

        private void RemoveRow_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Selected cells are reduced to their distinct rows before removal.
            List<RdfFieldDefinition> cFields = DgRdfView.SelectedCells.GroupBy(t => t.Item).Select(t => t.Key).Cast<RdfFieldDefinition>().ToList();
            _controller.RemoveDefinitions(cFields);
        }
        
        private void Undo_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            _controller.Undo();
            // Handled stops Undo from routing further up the tree.
            e.Handled = true;
        }

        private void Redo_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            _controller.Redo();
            // Handled stops Redo from routing further up the tree.
            e.Handled = true;
        }

        private void EventSetter_OnHandler(object sender, RoutedEventArgs e)
        {
            // Like Unassign_Click, but here the sender is the header itself, so no context-menu
            // lookup is needed.
            DataGridColumnHeader dataGridColumnHeader = sender as DataGridColumnHeader;
            if (dataGridColumnHeader != null)
            {
                for (int index = 0; index < DgFileView.Columns.Count; index++)
                {
                    if (dataGridColumnHeader.Column == DgFileView.Columns[index])
                    {
                        _controller.ClearRdfFieldColumn(index);
                    }
                }
            }
        }

        private void Undo_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // CanExecute can be queried while InitializeComponent runs, before _controller is
            // assigned; the event is then left unhandled.
            if (_controller != null)
            {
                e.CanExecute = _controller.CanUndo();
                e.Handled = true;
            }
        }

        private void Redo_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Same guard as Undo_CanExecute against a controller that is not yet assigned.
            if (_controller != null)
            {
                e.CanExecute = _controller.CanRedo();
                e.Handled = true;
            }
        }

        private void FieldCustomisation_OnClick(object sender, RoutedEventArgs e)
        {
            // Opening and closing the customisation popup is purely a view change; the controller
            // is not involved.
            FieldCustomisationPopup.IsOpen = true;
        }

        private void FieldCustomisationExit_OnClick(object sender, RoutedEventArgs e)
        {
            FieldCustomisationPopup.IsOpen = false;
        }

        private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The page leaves closing to the controller.
            _controller.Close();
        }
    }
}
