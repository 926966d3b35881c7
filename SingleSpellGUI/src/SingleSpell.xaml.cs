/*
 * Code-behind for a WPF page that edits the input fields of a session's episodes in a DataGrid
 * (InputFieldView) and forwards most actions to a SingleSpellControler. The constructor builds a
 * SingleSpellVM around the saved session, makes it the DataContext and gives the same model to the
 * controller. Most handlers simply call the controller. Clipboard copy and paste, drag-and-drop
 * reordering and keyboard navigation instead work directly on
 * _model.Session.CurrentEpisode.InputFields and the grid. On the first Loaded the page hooks
 * navigation and calls Initialised. Navigating anywhere except Back disposes the controller,
 * detaches the handlers and sets the session to null, so nothing that reads the session should run
 * after that.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using Obtanix.Grouper.AutoComplete;
using Obtanix.Grouper.Descriptions;
using Obtanix.Grouper.PluginLoader;
using Obtanix.Grouper.RdfMapping;
using Obtanix.Grouper.SchemaReader;
using Schema = Obtanix.Grouper.SchemaReader.Schema;

using SingleSpellGUI.Controllers;
using SingleSpellGUI.Viewmodels;
using SharedGUIResources.Controllers;
using SharedGUIResources.Tools;

namespace SingleSpellGUI
{
    /// <summary>
    /// Interaction logic for SingleSpell.xaml
    /// </summary>
    public partial class SingleSpell : Page
    {
        /// <summary>
        /// Shared with the controller and bound as DataContext, so a value the handlers write to a
        /// field shows up in the grid and is seen by the controller.
        /// </summary>
        private readonly SingleSpellVM _model;
        private readonly SingleSpellControler _controller;
        /// <summary>
        /// Stays null until the first Loaded, and serves as a flag so that later Loaded events do
        /// not subscribe Navigating or call Initialised a second time.
        /// </summary>
        private NavigationService _navService;

        /// <summary>
        /// One dialog instance is kept for the page's lifetime, so the folder stored after each
        /// export is where the next export starts.
        /// </summary>
        private readonly FileDialog _exportFd = new SaveFileDialog();


        /// <summary>
        /// The model is created before the controller that receives it. DataContext is set before
        /// InitializeComponent so bindings resolve against it. The application-wide Deactivated
        /// subscription is removed only in NavsvcOnNavigating.
        /// </summary>
        public SingleSpell(SingleSessionVM savedSession, PluginManager database, RdfMapping rdfMapping, DescriptionManager descriptionLookup, AutoCompleteManager autoCompleteLookup, Dictionary<string, Schema> schema, IProcessesManager processManager)
        {
            this._model = new SingleSpellVM { Session = savedSession };

            this.Loaded += SingleSpell_Loaded;
            this.Unloaded += SingleSpell_Unloaded;
            Application.Current.Deactivated += Current_Deactivated;
            
            this._controller = new SingleSpellControler(this._model, database, rdfMapping, descriptionLookup, autoCompleteLookup, schema, processManager);
            this.DataContext = this._model;

            // File Dialog initialises
            this._exportFd.Filter = "*.html|*.html|*.csv|*.csv";
            this._exportFd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            this.InitializeComponent();
        }

        /* LOADING AND CLOSING */
        private void Current_Deactivated(object sender, EventArgs e)
        {
            // When the application loses focus, pending cell and row edits are discarded, not
            // committed, so half-typed text never reaches a field.
            this.InputFieldView.CancelEdit(DataGridEditingUnit.Cell);
            this.InputFieldView.CancelEdit(DataGridEditingUnit.Row);
        }

        private void SingleSpell_Loaded(object sender, RoutedEventArgs e)
        {

            // NavigationService is only available once the page is hosted, which is why this
            // wiring happens in Loaded and not in the constructor.
            if (this._navService == null)
            {
                this._navService = NavigationService;
                this._navService.Navigating += NavsvcOnNavigating;

                this._controller.Initialised();
            }
        }

        private void NavsvcOnNavigating(object sender, NavigatingCancelEventArgs e)
        {
            // Back navigation is cancelled outright, so none of the teardown below runs and the
            // page stays usable.
            if (e.NavigationMode == NavigationMode.Back)
            {
                e.Cancel = true;
                return;
            }

            // Teardown for any other navigation: discard edits, dispose the controller, unhook
            // both events, then drop the session.
            this.InputFieldView.CancelEdit(DataGridEditingUnit.Cell);
            this.InputFieldView.CancelEdit(DataGridEditingUnit.Row);

            this._controller.Dispose();

            this._navService.Navigating -= NavsvcOnNavigating;

            this._model.Session = null;

            Application.Current.Deactivated -= Current_Deactivated;
        }

        /// <summary>
        /// Only discards edits and keeps every subscription, because _navService stays set and
        /// Loaded will not hook anything again if the page reappears.
        /// </summary>
        private void SingleSpell_Unloaded(object sender, RoutedEventArgs e)
        {
            this.InputFieldView.CancelEdit(DataGridEditingUnit.Cell);
            this.InputFieldView.CancelEdit(DataGridEditingUnit.Row);
        }

        /* SETTINGS MENU */
        private void FieldCustomisation_OnClick(object sender, RoutedEventArgs e)
        {
            this.FieldCustomisationPopup.IsOpen = true;
        }

        private void FieldCustomisationExit_OnClick(object sender, RoutedEventArgs e)
        {
            this.FieldCustomisationPopup.IsOpen = false;
        }

        /* FUNCTIONALITY BUTTONS */
        private void RDFInputOpen_OnClick(object sender, RoutedEventArgs e)
        {
            // Starts in the Documents folder unless the RDF history gives a folder.
            FileDialog openFd = new OpenFileDialog
            {
                Title = SharedGUIResources.Resources.Localisation.Strings.Single_OpenRdf_Title,
                Filter = SharedGUIResources.Resources.Localisation.Strings.MainWindow_Rdf_Filetypes,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
            };

            // The history's first entry is used as the most recent file, and its folder becomes
            // the start location.
            if ((Properties.Settings.Default.RDF_History != null) && (Properties.Settings.Default.RDF_History.Count != 0))
                openFd.InitialDirectory = System.IO.Path.GetDirectoryName(Properties.Settings.Default.RDF_History[0]);

            // Any exception, whether from showing the dialog with the history folder or from
            // SetRdf, leads to exactly one more attempt that starts in Documents; an exception in
            // that retry is not caught here.
            try
            {
                if (openFd.ShowDialog() == true)
                    this._controller.SetRdf(openFd.FileName);
            }
            catch
            {
                openFd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (openFd.ShowDialog() == true)
                    this._controller.SetRdf(openFd.FileName);
            }
        }

        private void EpisodeNew_OnClick(object sender, RoutedEventArgs e)
        {
            this._controller.AddEpisode();
            // Sets the current episode index to the SubProcesses count as it stands after
            // AddEpisode has returned.
            this._model.Session.CurrentEpisodeIndex = this._model.Session.SubProcesses.Count;
        }

        private void EpisodeDelete_OnClick(object sender, RoutedEventArgs e)
        {

            this._controller.DeleteEpisode(null);
        }

        private void EpisodeClear_OnClick(object sender, RoutedEventArgs e)
        {
            this._controller.ClearEpisode();
        }

        private void Process_OnClick(object sender, RoutedEventArgs e)
        {
            this._controller.UpdateGroup();
        }

        private void Export_OnClick(object sender, RoutedEventArgs e)
        {
            if (_exportFd.ShowDialog() == true)
            {
                // The format is chosen by a case-sensitive suffix test: names ending in ".html" go
                // to ExportHtml, and everything else, including ".csv" or ".HTML", goes to Export.
                if (_exportFd.FileName.EndsWith(".html"))
                {
                    this._controller.ExportHtml(_exportFd.FileName);
                }
                else
                {
                    this._controller.Export(_exportFd.FileName);
                }
                
                // Remembers the folder used so the next export opens there.
                _exportFd.InitialDirectory = System.IO.Path.GetDirectoryName(_exportFd.FileName);
            }
        }

        /* EPISODE STUFF */
        private void IncreaseEpisode_OnClick(object sender, RoutedEventArgs e)
        {
            // WPF coerces Slider.Value into Minimum..Maximum, so clicking past either end leaves
            // the value at that end.
            this.EpisodeSlider.Value = (this.EpisodeSlider.Value + 1);
        }

        private void DecreaseEpisode_OnClick(object sender, RoutedEventArgs e)
        {
            this.EpisodeSlider.Value = (this.EpisodeSlider.Value - 1);
        }

        /* ERROR LOG STUFF */

        private void OutputLog_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The log opens only when either Ctrl key is held during the double-click; a plain
            // double-click does nothing.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                this._controller.OpenLog();
            }
        }

        /* INPUT TABLE */

        public static readonly RoutedCommand AltCopyCommand = new RoutedCommand("AltCopy", typeof(SingleSpell), new InputGestureCollection() { new KeyGesture(Key.C, ModifierKeys.Alt | ModifierKeys.Control) });
        public static readonly RoutedCommand ShiftCopyCommand = new RoutedCommand("ShiftCopy", typeof(SingleSpell), new InputGestureCollection() { new KeyGesture(Key.C, ModifierKeys.Control | ModifierKeys.Shift) });
        public static readonly RoutedCommand AddRowCommand = new RoutedCommand("AddRow", typeof(SingleSpell), new InputGestureCollection() { new KeyGesture(Key.I, ModifierKeys.Control) });

        /// <summary>
        /// Runs as a preview event, before the grid's own key handling. Ctrl+A commits the edit
        /// first so typed text is kept. Ctrl+V cancels the edit and pastes through PasteCommand.
        /// Marking both Handled stops the grid or cell from acting on them too. The mask test also
        /// matches when Shift or Alt is held.
        /// </summary>
        private void InputFieldView_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            var dg = sender as DataGrid;
            if (e.Key == Key.A && ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control))
            {
                dg.CommitEdit();
                dg.SelectAll();
                e.Handled = true;
            }

            if (e.Key == Key.V && ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control))
            {
                dg.CancelEdit();

                this.PasteCommand();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Output follows SortKey then Index, not the order of selection. AltCopy writes one
        /// tab-separated "name, value, description" line per field. Other commands write a two-row
        /// table, with escaped names on the first row and escaped values on the second.
        /// </summary>
        private void SelectionToClipboard(IList<SingleSpellFieldVM> fields, ICommand mode)
        {
            var fieldsSorted = fields.OrderBy(t => t.SortKey).ThenBy(t => t.Index);
            StringBuilder builder = new StringBuilder();

            if (mode == AltCopyCommand)
            {
                foreach (var field in fieldsSorted)
                {
                    // Name, value and description lines are paired by position, and the output
                    // stops at the shortest list. For example, a 3-line name with a 2-line value
                    // gives 2 lines.
                    if (field.FriendlyName.Contains(Environment.NewLine))
                    {
                        string[] friendlyNameLines   = field.FriendlyName.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                        string[] valueLines          = field.Value        .Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                        // Description and ErrorMessage are joined with nothing between them before
                        // splitting, so both feed the third column.
                        string[] descriptionLines    = (field.Description + field.ErrorMessage).Split(new[] { Environment.NewLine }, StringSplitOptions.None);

                        for (int i = 0; i < friendlyNameLines.Length && i < valueLines.Length && i < descriptionLines.Length; i++)
                        {
                            builder.Append(friendlyNameLines[i]);
                            builder.Append('\t');
                            builder.Append(valueLines[i]);
                            builder.Append('\t');
                            builder.Append(descriptionLines[i]);
                            builder.Append(Environment.NewLine);
                        }
                    }

                    else if (field.Value.Contains(Environment.NewLine))
                    {
                        // Only the value spans several lines here, so the single-line name is
                        // repeated on every output line.
                        string[] value = field.Value.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                        string[] descriptionLines = (field.Description + field.ErrorMessage).Split(new[] { Environment.NewLine }, StringSplitOptions.None);

                        for (int i = 0; i < value.Length && i < descriptionLines.Length; i++)
                        {
                            builder.Append(field.FriendlyName);
                            builder.Append('\t');
                            builder.Append(value[i]);
                            builder.Append('\t');
                            builder.Append(descriptionLines[i]);
                            builder.Append(Environment.NewLine);
                        }
                    }
                    else
                    {
                        builder.Append(field.FriendlyName);
                        builder.Append('\t');
                        builder.Append(field.Value);
                        builder.Append('\t');
                        // For the field named "Errors" the third column shows its error message
                        // instead of its description.
                        if (field.FieldName == "Errors")
                            builder.Append(field.ErrorMessage);
                        else
                            builder.Append(field.Description);
                        builder.Append(Environment.NewLine);
                    }


                }
            }
            else
            {
                // ShiftCopy separates with tabs; any other command, such as the standard Copy,
                // separates with commas.
                char sep = mode == ShiftCopyCommand ? '\t' : ',';

                // Building header
                bool first = false;
                // Despite its name, "first" is true once an item has been written, so a separator
                // goes before every item except the first. Fields A, B and C give "A,B,C", a line
                // break, then their values, with no line break after the values.
                foreach (var field in fieldsSorted)
                {
                    if (first)
                        builder.Append(sep);
                    else
                        first = true;
                    builder.Append(this._controller.EscapeField(field.FriendlyName));
                    
                }
                builder.Append(Environment.NewLine);

                // Adding value
                first = false;
                foreach (var field in fieldsSorted)
                {
                    if (first)
                        builder.Append(sep);
                    else
                        first = true;
                    builder.Append(this._controller.EscapeField(field.Value));
                }
            }


            // Clipboard.SetText can throw when the clipboard cannot be opened; the failure is
            // added to the session log instead of being raised.
            try { Clipboard.SetText(builder.ToString()); }
            catch (Exception e) { this._model.Session.Log.Add(SharedGUIResources.Tools.Log.GenerateLogString("Failed to set clipboard " + e.Message)); }
        }


        /// <summary>
        /// The selected item is the anchor where pasting starts; with nothing selected, the paste
        /// is ignored.
        /// </summary>
        private void PasteCommand()
        {
            if (!(this.InputFieldView.SelectedItem is SingleSpellFieldVM initial))
                return;

            string clipboard = Clipboard.GetText();
            // Later checks override earlier ones, so tab wins over comma and comma wins over line
            // breaks. For example, "a,b\tc" splits only on the tab into "a,b" and "c".
            string[] sep = null;

            if (clipboard.Contains(Environment.NewLine))
                sep = new[] { Environment.NewLine };

            if (clipboard.Contains(","))
                sep = new[] { "," };

            if (clipboard.Contains("\t"))
                sep = new[] { "\t" };

            if (sep != null)
            {
                // The first line is used for the field names if at least two lines are copied from the clipboard
                if (clipboard.Contains(Environment.NewLine) && sep.FirstOrDefault() != Environment.NewLine)
                {
                    // Reached only when the text has line breaks but tab or comma is the
                    // separator. With two or more non-empty lines, the first two go to MagicPaste
                    // as names and values, and any further lines are ignored. With only one
                    // non-empty line, for example text with a trailing line break, that line is
                    // pasted as a list.
                    var clipboardLines = clipboard.Split(new[] {Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries);
                    if (clipboardLines.Count() >= 2)
                    {
                        var fieldNames = clipboardLines[0].Split(sep, StringSplitOptions.None);
                        var fieldValues = clipboardLines[1].Split(sep, StringSplitOptions.None);

                        this._controller.MagicPaste(fieldNames, fieldValues);
                        return;
                    }
                    clipboard = clipboardLines.FirstOrDefault();    // Fallback on treating it like a list.
                }

                //read in character seperated lines & add to input table
                var values = clipboard.Split(sep, StringSplitOptions.None);

                //WA for if there is a trailing separator
                if (string.IsNullOrEmpty(values.Last()))
                {
                    // remove the last entry
                    values = values.Take(values.Length - 1).ToArray();
                }

                // Finds the anchor by reference. If it is missing from the current episode, the
                // index ends at Count and the loop below writes nothing.
                int indexOfInitial = 0;
                for (; indexOfInitial < this._model.Session.CurrentEpisode.InputFields.Count; indexOfInitial++)
                {
                    if (this._model.Session.CurrentEpisode.InputFields[indexOfInitial] == initial)
                    {
                        break;
                    }
                }
                // Writes values into consecutive fields from the anchor and stops when either runs
                // out. For example, with the anchor 5th of 7 fields and "x,y,z", the 5th and 6th
                // fields get x and y, and z is dropped. Because the trailing empty entry was
                // removed, "x,y," writes only two values.
                for (int i = 0; (indexOfInitial + i) < this._model.Session.CurrentEpisode.InputFields.Count; i++)
                {
                    if (i >= values.Length)
                        break;
                    this._model.Session.CurrentEpisode.InputFields[indexOfInitial + i].Value = values[i];
                }
            }
            else
            {
                // With no separator found, the whole clipboard text goes into every selected row.
                this.InputFieldView.SelectedItems.Cast<SingleSpellFieldVM>().ToList().ForEach(t => { t.Value = clipboard; });
            }

            // Cancels the edit so an open cell does not write its old text back over the pasted
            // value.
            this.InputFieldView.CancelEdit();
        }
        private void Paste_OnClick(object sender, RoutedEventArgs e)
        {
            this.PasteCommand();
        }

        /* INPUT EVENTS */
        private void CopyCommand_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // With exactly one row selected and any command except AltCopy, the clipboard gets the
            // raw value with no header or escaping. AltCopy and multi-row selections go through
            // SelectionToClipboard.
            var dg = sender as DataGrid;
            if (dg != null)
            {
                // Plain copy with a single value should just contain the value
                if ((dg.SelectedItems.Count == 1) && (e.Command != AltCopyCommand))
                {
                    if (dg.SelectedItem != null)
                        try { Clipboard.SetText((dg.SelectedItem as SingleSpellFieldVM).Value); }
                        catch (Exception f) { this._model.Session.Log.Add(SharedGUIResources.Tools.Log.GenerateLogString("Failed to set clipboard " + f.Message)); }

                        

                }
                else
                {
                    this.SelectionToClipboard(dg.SelectedItems.Cast<SingleSpellFieldVM>().ToList(), e.Command);
                }
            }


        }

        /// <summary>
        /// Delete empties the values of the selected rows; the rows themselves are kept. The
        /// selection is copied to a list before any value changes.
        /// </summary>
        private void Delete_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var dg = sender as DataGrid;

            if (dg != null)
            {
                foreach (var t in dg.SelectedItems.Cast<SingleSpellFieldVM>().ToList())
                {
                    t.Value = string.Empty;
                }
            }
        }

        /// <summary>
        /// Needs a selected field; the controller decides how AddToField adds to it.
        /// </summary>
        private void AddRow_Command(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(this.InputFieldView.SelectedItem is SingleSpellFieldVM singleSpellFieldVm))
                return;

            this.InputFieldView.CancelEdit();
            this.InputFieldView.CancelEdit();

            this._controller.AddToField(singleSpellFieldVm);
        }


        /// <summary>
        /// Disabled when nothing is selected or the session has unsaved changes. Otherwise it is
        /// enabled only for fields with Index of 0 or more; the drag handlers also reject Index -1.
        /// </summary>
        private void IsArrayInputFieldSelected_Command(object sender, CanExecuteRoutedEventArgs e)
        {
            var t = this.InputFieldView.SelectedItem as SingleSpellFieldVM;

            if (t == null || this._model.Session.UnsavedChanges)
            {
                e.CanExecute = false;
                return;
            }

            e.CanExecute = t.Index >= 0;
        }

        /* INPUT DATABASE RESOURCES */
        private void ClearDatabase_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clears both the current database and the current RDF together.
            this._model.Session.CurrentDatabase = null;
            this._model.Session.CurrentRdf = null;
        }



        /* INPUT AUTOCOMPLETE */
        private void AutoCompleteBox_OnPopulating(object sender, PopulatingEventArgs e)
        {
            // Populating is always cancelled so the box does no filtering of its own; suggestions
            // come only from the controller. If the lookup fails, ItemsSource is left as it was
            // and PopulateComplete is not called.
            if (sender is AutoCompleteBox autoText)
            {
                if (autoText.DataContext is SingleSpellFieldVM t &&
                    this._controller.LookupAutocompleteWithDescription(t, e.Parameter, out IEnumerable<AutoCompleteWithDescriptionVM> items))
                {
                    autoText.ItemsSource = items.ToList();
                    autoText.PopulateComplete();
                }
            }

            e.Cancel = true;
        }


        private void EventSetter_OnHandler(object sender, RoutedEventArgs e)
        {
            // Moves focus to the first AutoCompleteBox found inside the cell.
            var t = GetChildOfType<AutoCompleteBox>(sender as DataGridCell);

            t?.Focus();
        }

        // A quick function that finds a generic element of a certain type from an provided dependency object
        // As the AutoCompleteBox does not expose the textbox after composition
        public static T GetChildOfType<T>(DependencyObject depObj)
            where T : DependencyObject
        {
            // Searches depth-first: each child is tested, then its subtree, before the next
            // sibling. It returns the first match in that order, or null if there is none or
            // depObj is null.
            if (depObj == null) return null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);

                var result = (child as T) ?? GetChildOfType<T>(child);

                if (result != null)
                    return result;
            }
            return null;
        }

        private void FrameworkElement_OnLoaded(object sender, RoutedEventArgs e)
        {
            var t = sender as AutoCompleteBox;
            // Focuses the template part named "Text" as soon as the box loads, so typing goes
            // straight into it.
            var textBox = t?.Template.FindName("Text", t) as TextBox;

            textBox?.Focus();
        }


        /// <summary>
        /// Marking the command Handled stops it from being routed to other bindings.
        /// </summary>
        private void Undo_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            this._controller.Undo();
            e.Handled = true;
        }

        private void Redo_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (this._controller == null)
                return;

            this._controller.Redo();
            e.Handled = true;
        }



        /// <summary>
        /// If the controller is absent, CanExecute keeps its default of false.
        /// </summary>
        private void Undo_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (this._controller == null)
                return;

            e.CanExecute = this._controller.CanUndo();
            e.Handled = true;
        }

        private void Redo_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (this._controller == null)
                return;
            e.CanExecute = this._controller.CanRedo();
            e.Handled = true;
        }

        private void AutoCompleteTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // When the drop-down is closed, Up and Down are raised again on the grid as new
            // KeyDown events so the arrows move between rows. When it is open, the box keeps them
            // to step through suggestions.
            if (e.Key == Key.Up && !((AutoCompleteBox)sender).IsDropDownOpen)
            {
                InputFieldView.RaiseEvent(new KeyEventArgs(
                    Keyboard.PrimaryDevice,
                    Keyboard.PrimaryDevice.ActiveSource,
                    0,
                    Key.Up)
                { RoutedEvent = Keyboard.KeyDownEvent });

                e.Handled = true;
            }

            if (e.Key == Key.Down && !((AutoCompleteBox)sender).IsDropDownOpen)
            {
                InputFieldView.RaiseEvent(new KeyEventArgs(
                    Keyboard.PrimaryDevice,
                    Keyboard.PrimaryDevice.ActiveSource,
                    0,
                    Key.Down)
                { RoutedEvent = Keyboard.KeyDownEvent });

                e.Handled = true;

            }
        }

        /// <summary>
        /// One static highlight brush shared by all targets; Drop and DragLeave reset the target's
        /// background to null.
        /// </summary>
        private static SolidColorBrush dragBrush = new SolidColorBrush(Colors.LightBlue);
        /// <summary>
        /// Moves the dragged text to the target and shifts the values between the selected source
        /// and the target by one place, within one RdfName array. For example, with Index 0 to 3
        /// holding A, B, C, D, dragging B from 1 to 3 gives A, C, D, B. Dragging C from 2 to 0
        /// gives C, A, B, D.
        /// </summary>
        private void InputFieldView_Drop(object sender, DragEventArgs e)
        {
            if (!(e.Data.GetData(DataFormats.Text) is string dataString))
                return;

            var targetBox = sender as TextBlock;

            if (targetBox == null)
                return;

            var sourceModel   = this.InputFieldView.SelectedItem as SingleSpellFieldVM;
            var targetModel   = targetBox.DataContext as SingleSpellFieldVM;

            // Same checks as DragOver: both fields must exist, the target must have an Index other
            // than -1, and both must share an RdfName.
            if (sourceModel == null || targetModel == null || targetModel.Index == -1 || sourceModel.RdfName != targetModel.RdfName)
                return;

            targetBox.Background = null;

            string temp = dataString;

            if (targetModel.Index > sourceModel.Index)
            {
                // Descending order moves each field's old value down to the next lower index. The
                // value held last is not written anywhere.
                foreach (var field in this._model.Session.CurrentEpisode.InputFields.Where(t => t.Index >= sourceModel.Index && t.Index <= targetModel.Index && t.RdfName == targetModel.RdfName).OrderByDescending(t => t.Index))
                {
                    string tempValue = field.Value;
                    field.Value = temp;
                    temp = tempValue;
                }
            }
            else
            {
                foreach (var field in this._model.Session.CurrentEpisode.InputFields.Where(t => t.Index >= targetModel.Index && t.Index <= sourceModel.Index && t.RdfName == targetModel.RdfName).OrderBy(t => t.Index))
                {
                    string tempValue = field.Value;
                    field.Value = temp;
                    temp = tempValue;
                }
            }

            // Cancels edits, then puts the current cell in the grid's second column of the target
            // row and selects that row.
            this.InputFieldView.CancelEdit(DataGridEditingUnit.Cell);
            this.InputFieldView.CancelEdit(DataGridEditingUnit.Row);

            this.InputFieldView.CurrentCell = new DataGridCellInfo(targetModel, this.InputFieldView.Columns[1]);
            this.InputFieldView.SelectedItem = targetModel;
        }

        /// <summary>
        /// Scrolls by one unit per event when the pointer is in the top or bottom tenth of the
        /// enclosing ScrollViewer. For a height of 400, that means below 40 or above 360. A target
        /// is highlighted and accepts Copy only if it passes the same checks as Drop; everything
        /// else gets None.
        /// </summary>
        private void InputFieldView_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.Text))
            {
                var list = UIHelpers.FindVisualParent<ScrollViewer>(sender as FrameworkElement);

                if (e.GetPosition(list).Y > list.ActualHeight * 0.9 && list != null)
                {
                    list.ScrollToVerticalOffset(list.VerticalOffset + 1);
                }

                if (e.GetPosition(list).Y < list.ActualHeight * 0.1 && list != null)
                {
                    list.ScrollToVerticalOffset(list.VerticalOffset - 1);
                }

                if (sender is TextBlock targetBox)
                {
                    var dataString    = e.Data.GetData(DataFormats.Text) as string;
                    var sourceModel   = this.InputFieldView.SelectedItem as SingleSpellFieldVM;
                    var targetModel   = targetBox.DataContext as SingleSpellFieldVM;

                    if (sourceModel != null && targetModel != null && targetModel.Index != -1 && sourceModel.RdfName == targetModel.RdfName)
                    {
                        e.Effects = DragDropEffects.Copy;
                        targetBox.Background = dragBrush;
                        e.Handled = true;
                        return;
                    }
                }
            }

            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Clears the highlight when the pointer leaves a target.
        /// </summary>
        private void InputFieldView_DragLeave(object sender, DragEventArgs e)
        {
            ((TextBlock)sender).Background = null;
        }

        private void AutoCompleteBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var t = sender as AutoCompleteBox;
            // Forces the Text binding to write to its source when focus leaves, so text typed
            // without choosing a suggestion still reaches the field.
            t.GetBindingExpression(AutoCompleteBox.TextProperty).UpdateSource();
        }

        private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Closing is handled entirely by the controller.
            _controller.Close();
        }
    }
}
