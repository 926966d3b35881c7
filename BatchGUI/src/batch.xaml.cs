using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using BatchGUI.Controllers;
using BatchGUI.Viewmodels;
using Microsoft.Win32;
using SharedGUIResources.Controllers;
using SharedGUIResources.Viewmodels;
using Obtanix.Grouper.PluginLoader;
using Obtanix.Grouper.RdfMapping;
using Obtanix.Grouper.SchemaReader;
using SharedGUIResources.Resources.Localisation;
using Settings=BatchGUI.Properties.Settings;

namespace BatchGUI
{
    /// <summary>
    /// Interaction logic for batch.xaml
    /// </summary>
    public partial class Batch : Page
    {
        private readonly BatchVM _model;
        private readonly BatchController _controller;
        /// <summary>
        /// Set when a table rebuild is queued and cleared only at the end of RegenerateRdfTable, so
        /// a burst of UI-changed events produces one rebuild.
        /// </summary>
        private bool _isUpdating;


        /// <summary>
        /// Exposing a special constructor allowing a RDF mapping and database to be fed in from the main window
        /// </summary>
        /// <param name="savedSession">Session from previous run, allow upgrades without trashing settings</param>
        /// <param name="mapping">Conversion mapping for CSV -> RDF</param>
        /// <param name="database">Currently loading database.</param>
        /// <param name="schema">Schema file name.</param>
        /// <param name="processesManager">Processes manager</param>
        public Batch(BatchSessionVM savedSession, RdfMapping mapping, PluginManager database, Dictionary<string, Obtanix.Grouper.SchemaReader.Schema> schema, IProcessesManager processesManager)
        {
            //Create the model to hold all our data.
            _model = new BatchVM(){Session = savedSession};

            //Create the controller to handle all high level decisions
            _controller = new BatchController(_model, mapping, database, schema, processesManager);

            //Watch out for the controller being initialised (which means the window should be realised correctly
            _controller.OnInitialised += ControllerOnOnInitialised;

            //Attach to loaded and disposed for cleanup.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            InitializeComponent();

            //Link the viewer and the model
            DataContext = _model;
        }

        /// <summary>
        /// Called when the page is loaded, starts the controller.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            //Start the window
            _controller.Initialise();
            
        }

        /// <summary>
        /// Called when the window is being disposed of, some clean up - note a session,
        /// gathers history, start position etc etc. Is handled from the parent window however.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // OnUiChanged is subscribed only once the controller reports it is initialised;
            // removing a handler that was never added does nothing, so this is fine if the page
            // unloads before that.
            _controller.OnUiChanged -= ControllerOnOnUiChanged;
            _controller.OnInitialised -= ControllerOnOnInitialised;
            _controller.Dispose();
            Loaded -= OnLoaded;
            Unloaded -= OnUnloaded;
            // Clearing the DataContext detaches every binding from the model, so the page no
            // longer reacts to session changes after unloading.
            DataContext = null;
        }

        /// <summary>
        /// Once the controller is initialised we can update the UI with our
        /// RDF file information.
        /// </summary>
        /// <param name="sender"></param>
        private void ControllerOnOnInitialised(object sender)
        {
            // UI-changed events are handled only from this point, so no rebuild runs before the
            // controller has initialised.
            _controller.OnUiChanged += ControllerOnOnUiChanged;

            //Let it go around and make sure the handlers are fired next idle
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(RegenerateRdfTable));
        }

        private void ControllerOnOnUiChanged(object sender)
        {
            // Only one rebuild is queued at a time. Changes arriving while it is pending are
            // dropped, because the queued rebuild reads the session as it stands when it runs.
            if(_isUpdating==false)
            {
                _isUpdating = true;
                //Let it go around and make sure the handlers are fired next idle
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(RegenerateRdfTable));
            }
        }


        /// <summary>
        /// Rebuilds the preview columns from scratch. The column count comes from the first preview
        /// line only. _isUpdating is cleared only on the last line, so every path through here has
        /// to reach it.
        /// </summary>
        public void RegenerateRdfTable()
        {
            //Create Columns
            DgFileView.Columns.Clear();

            // FindResource throws if the key is missing, and "as" yields null if the resource is
            // not a Style.
            Style columnHeaderDual = Application.Current.FindResource("DataGridHeaderDualHeader") as Style;
            Style columnHeaderFile = Application.Current.FindResource("DataGridFileHeader") as Style;

            // With no preview lines the grid is left with no columns.
            if (_model.Session.PreviewLines.Any())
            {
                //Build an array of columns based upon the first line of the preview file
                var inputLine = _model.Session.PreviewLines.First();
                // For example, a first line with 5 fields gives columns headed 1 to 5.
                for (int index = 0; index < inputLine.Columns.Count(); index++)
                {
                    string header = string.Empty;
                    var style = columnHeaderFile;
                    // The input header name is shown only when the checkbox is on and the header
                    // has a field at this index. A shorter header leaves the later columns with
                    // just their number.
                    if (_model.Session.InputHasHeader && _model.Session.InputFileHeader!=null && _model.Session.InputFileHeader.Columns.Length > index)
                    {
                        // For example, header field "Age" at index 2 shows "3" above "(Age)".
                        header = "(" + _model.Session.InputFileHeader.Columns[index] + ")";
                        style = columnHeaderDual;
                    }

                    // The binding path indexes the line's fields, e.g. "Columns[2]" for the third
                    // column.
                    DgFileView.Columns.Add(new DataGridTextColumn()
                    {
                        Header = new ViewerMultiLineHeader((index+1).ToString(System.Globalization.CultureInfo.InvariantCulture),header),
                        Binding = new Binding("Columns[" + index.ToString() + "]"),
                        HeaderStyle = style
                    });
                }

                //modify that array with the rdf mappings
                foreach (var item in _model.Session.RdfFieldMapping)
                {
                    // FieldNumber is 1-based. Mappings outside 1 to the column count are skipped,
                    // so a field past the first line's width never gets a header.
                    if (item.FieldNumber > 0 && item.FieldNumber <= DgFileView.Columns.Count)
                    {
                        string header= string.Empty;
                        //add the header, note shared gui controls
                        if (_model.Session.InputHasHeader && _model.Session.InputFileHeader != null && _model.Session.InputFileHeader.Columns.Length > item.FieldNumber-1)
                        {
                            header = "(" + _model.Session.InputFileHeader.Columns[item.FieldNumber - 1] + ")";
                            // The style is set again in both branches, so a mapped column keeps
                            // the dual style only when there is an input header name to show.
                            DgFileView.Columns[item.FieldNumber - 1].HeaderStyle = columnHeaderDual;
                        }
                        else
                        {
                            DgFileView.Columns[item.FieldNumber - 1].HeaderStyle = columnHeaderFile;
                        }

                        // Underscores are doubled so that text shown with access-key handling
                        // displays them literally, e.g. "FIELD_A" is passed as "FIELD__A".
                        DgFileView.Columns[item.FieldNumber - 1].Header = new ViewerMultiLineHeader(
                            item.FieldName.Replace("_", "__"), header);
                    }
                }
            }

            _isUpdating = false;
        }


        private void RDFInputOpen_OnClick(object sender, RoutedEventArgs e)
        {
            // Configure open file dialog box
            FileDialog dlg = new OpenFileDialog
            {
                Filter = Strings.Filter_Rdf,
                Title = Strings.Batch_OpenRdf_Title,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
            };

            // The dialog starts in the folder of the first history entry, if there is one,
            // otherwise in the Personal folder.
            if (Settings.Default.RDF_History != null && Settings.Default.RDF_History.Count != 0)
                dlg.InitialDirectory = Path.GetDirectoryName(Settings.Default.RDF_History[0]);

            // Any exception from the first attempt leads to one retry starting in the Personal
            // folder. An exception from the retry is not caught here.
            try
            {
                // Display open file dialog box 
                bool? result = dlg.ShowDialog();

                // Open document 
                if (result == true) 
                {
                    _controller.SetRdf(dlg.FileName);
                }
             }
            catch (Exception)
            {
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                // Open file dialog box 
                if (dlg.ShowDialog() == true)
                {
                    _controller.SetRdf(dlg.FileName);
                }
            }
        }

        private void FileInputOpen_OnClick(object sender, RoutedEventArgs e)
        {
            // Configure open file dialog box
            FileDialog dlg = new OpenFileDialog
            {
                Title = Strings.Batch_OpenInputFile_Title,
                Filter = Strings.Filter_CsvAll,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
            };

            // The same folder logic as for the RDF dialog, using the input history.
            if (Settings.Default.Input_Histroy != null && Settings.Default.Input_Histroy.Count != 0)
                dlg.InitialDirectory = Path.GetDirectoryName(Settings.Default.Input_Histroy[0]);

            try
            {

                // Display open file dialog box 
                bool? result = dlg.ShowDialog();

                // Open document 
                if (result == true)
                {
                    _controller.SetInputFile(dlg.FileName);
                }

            }
            catch (Exception)
            {
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                // Open file dialog box 
                if (dlg.ShowDialog()==true)
                {
                    _controller.SetInputFile(dlg.FileName);
                }
            }

        }

        private void OutputFileOpen_OnClick(object sender, RoutedEventArgs e)
        {
            // Configure save file dialog box
            FileDialog dlg = new SaveFileDialog
            {
                Title = Strings.Batch_SaveOutputFile_Title,
                Filter = Strings.Filter_Csv,
                AddExtension = true,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
            };

            if (Settings.Default.Output_Histroy != null && Settings.Default.Output_Histroy.Count != 0)
                dlg.InitialDirectory = Path.GetDirectoryName(Settings.Default.Output_Histroy[0]);

            try
            {

                // Display save file dialog box 
                bool? result = dlg.ShowDialog();

                // Open document 
                if (result == true)
                {
                    // ".csv" is appended unless the name already ends with it in any case, e.g.
                    // "out" becomes "out.csv" and "OUT.CSV" is kept.
                    _controller.SetOutputFile(dlg.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ? dlg.FileName : dlg.FileName + ".csv");
                }
            }
            catch (Exception)
            {
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                // Save file dialog box 
                if (dlg.ShowDialog() == true)
                {
                    _controller.SetOutputFile(dlg.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ? dlg.FileName : dlg.FileName + ".csv");
                }
            }
        }

        private void Process_OnClick(object sender, RoutedEventArgs e)
        {
            // The controller gets a yes/no prompt so it can ask the user before the job starts.
            _controller.StartBatchJob(DialogPromptUserAccept);
        }

        private bool DialogPromptUserAccept(string text)
        {
            // Any answer other than Yes returns false.
            return System.Windows.MessageBox.Show(text,"Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        private void Cancel_OnClick(object sender, RoutedEventArgs e)
        {
            _controller.Cancel();
        }

        /// <summary>
        /// This is a Preview handler, so it fires on every left press in the log, not only on
        /// double clicks. The log opens only while either Ctrl key is held.
        /// </summary>
        private void OutputLog_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl)  || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                _controller.OpenLog();
            }
        }

        private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _controller.Close();
        }
    }
}
