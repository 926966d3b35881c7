/*
 * A data grid that keeps editing going from the keyboard: selecting a single row starts an edit,
 * optionally in one fixed column, and Return or Tab are both passed on to the grid as Return. On
 * the last row the first Return or Tab is still redirected and sets _primed; a second one in a row
 * is left to the grid's default handling, and any other key clears _primed. Unloading cancels any
 * pending edit.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SharedGUIResources.Controls
{
    public partial class DatagridWithKeyboardShortcuts
    {
        /// <summary>
        /// Registered without metadata, so it defaults to 0; a negative value turns the lock off,
        /// and any other value must be a valid index into Columns.
        /// </summary>
        public static readonly DependencyProperty LockedToColumnProperty =
            DependencyProperty.Register("LockedToColumn", typeof(int), typeof(DatagridWithKeyboardShortcuts));

        private bool _primed;

        public DatagridWithKeyboardShortcuts()
        {
            PreviewKeyDown += OnKeyDown;
            SelectionChanged += OnSelectionChanged;
            Unloaded += DatagridWithKeyboardShortcuts_Unloaded;
            InitializeComponent();
        }

        public int LockedToColumn
        {
            get => (int)GetValue(LockedToColumnProperty);
            set => SetValue(LockedToColumnProperty, value);
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs selectionChangedEventArgs)
        {
            if (SelectedItems.Count != 1)
                return;
            if (LockedToColumn >= 0)
            {
                if (CurrentCell.Column != Columns[LockedToColumn])
                {
                    var newCellInfo = new DataGridCellInfo(CurrentCell.Item, Columns[LockedToColumn]);
                    CurrentCell = newCellInfo;
                    BeginEdit();
                    selectionChangedEventArgs.Handled = true;
                    return;
                }
            }

            if (selectionChangedEventArgs.AddedItems.Count == 1)
                BeginEdit();
        }

        private void DatagridWithKeyboardShortcuts_Unloaded(object sender, RoutedEventArgs e)
        {
            // The first call cancels a cell edit and the second the row edit around it.
            CancelEdit();
            CancelEdit();
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Return) || (e.Key == Key.Tab))
            {
                if (!Items.IsEmpty && SelectedItem != null && ((SelectedItem != Items[Items.Count - 1]) || !_primed))
                {
                    _primed = SelectedItem == Items[Items.Count - 1];
                    // Raised as KeyDown, not PreviewKeyDown, so this handler does not see it
                    // again.
                    RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0,
                        Key.Return)
                        { RoutedEvent = Keyboard.KeyDownEvent });
                    e.Handled = true;
                }
            }
            else
            {
                _primed = false;
            }
        }
    }
}
