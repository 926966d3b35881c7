/*
 * A data grid that starts a drag-and-drop of its rows from a mouse press. Mouse down copies the
 * current selection into cachedDragged and sets IsDragging. A later move with the left button held
 * over a row drags that copy if the row is in it, or, when IntelligenceDrag is set and the pointer
 * is above startPos, drags the single row under the pointer. Editing blocks dragging, and a copy
 * of two or more entries blocks editing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SharedGUIResources.Tools;

namespace SharedGUIResources.Controls
{
    public class DragableDataGrid : DataGrid
    {
        public static readonly DependencyProperty DraggedItemProperty =
            DependencyProperty.Register("DraggedItem", typeof(object), typeof(DragableDataGrid));

        public Point startPos;
        /// <summary>
        /// Holds items in FullRow mode and boxed DataGridCellInfo values in any other selection
        /// unit; the casts below rely on that.
        /// </summary>
        public List<object> cachedDragged = new List<object>();
        public DragableDataGrid()
        {
            PreviewMouseDown += OnPreviewMouseDown;
            MouseUp += DragableDataGrid_MouseUp;
            BeginningEdit += DragableDataGrid_BeginningEdit;
            RowEditEnding += DragableDataGrid_RowEditEnding;
            MouseMove += DragableDataGrid_MouseMove;
            Unloaded += DragableDataGrid_Unloaded;
            PreviewDragLeave += DragableDataGrid_PreviewDragLeave;
        }

        public bool IsEditing { get; set; }
        public bool IntelligenceDrag { get; set; }
        public bool IsDragging { get; set; }

        public object DraggedItem
        {
            get => GetValue(DraggedItemProperty);
            set => SetValue(DraggedItemProperty, value);
        }

        private void DragableDataGrid_PreviewDragLeave(object sender, DragEventArgs e)
        {
            if (IsDragging)
                IsDragging = false;
        }

        private void DragableDataGrid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            //Only clear if dragging stopped
            cachedDragged.Clear();
            IsDragging = false;
        }

        private void OnPreviewMouseDown(object sender, MouseButtonEventArgs mouseButtonEventArgs)
        {
            //clear it, to generate a new one if needed
            cachedDragged.Clear();

            startPos = mouseButtonEventArgs.GetPosition(this);
            IsDragging = true;
            // As a preview handler this runs before the grid reacts to the click, so the copy
            // holds the selection from before it; for example, pressing on one of three selected
            // rows still caches all three.
            if (SelectionUnit == DataGridSelectionUnit.FullRow)
                foreach (var selectedItem in SelectedItems)
                    cachedDragged.Add(selectedItem);
            else
                foreach (var selectedCell in SelectedCells)
                    cachedDragged.Add(selectedCell);
        }

        private void DragableDataGrid_Unloaded(object sender, RoutedEventArgs e)
        {
            //Since this should only occur when unloading the page, a cancel's the best solution
            CancelEdit();
            // The first call cancels a cell edit and the second the row edit.
            CancelEdit();
        }

        private void DragableDataGrid_MouseMove(object sender, MouseEventArgs e)
        {
            // IsEditing is set when an edit begins and cleared when the row edit ends or by
            // CancelEditOverride.
            if (IsEditing) return;
            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            if (!IsDragging)
                return;

            var row = UIHelpers.TryFindFromPoint<DataGridRow>((UIElement)sender, e.GetPosition(this));

            if (row == null)
                return;

            var dataObj = new DataObject();
            //We've hit a row, check if it's an existing row, or a new row, or
            if (SelectionUnit != DataGridSelectionUnit.FullRow && cachedDragged.Cast<DataGridCellInfo>().Any(t => t.Item == row.Item)
                || SelectionUnit == DataGridSelectionUnit.FullRow && cachedDragged.Contains(row.Item))
            {
                // Full-row drags carry the cached list itself; cell drags carry each row item
                // once, so three cells on two rows give two items.
                DraggedItem = SelectionUnit == DataGridSelectionUnit.FullRow
                    ? (object)cachedDragged
                    : cachedDragged.Cast<DataGridCellInfo>().Select(t => t.Item).Distinct().ToList();

                // The click may have narrowed the selection, so the cached selection is put back
                // to show what is being dragged.
                SelectedItems.Clear();
                foreach (var item in cachedDragged)
                {
                    if (SelectionUnit == DataGridSelectionUnit.FullRow)
                        SelectedItems.Add(item);
                    else
                    {
                        if (!SelectedCells.Contains((DataGridCellInfo)item))
                            SelectedCells.Add((DataGridCellInfo)item);
                    }
                }
            }
            //if we're dragging up, grab the top item and use that as hovered
            else if (e.GetPosition(this).Y < startPos.Y && IntelligenceDrag)
            {
                var firstRow = UIHelpers.TryFindFromPoint<DataGridRow>((UIElement)sender, e.GetPosition(this));
                if (firstRow != null)
                {
                    row = firstRow;
                    SelectedItems.Clear();
                    SelectedItems.Add(row.Item);
                }

                DraggedItem = row.Item;
            }
            else
            {
                // Pressing outside the cached selection without moving upward drops the copy and
                // starts no drag on this move.
                cachedDragged.Clear();
                return;
            }

            dataObj.SetData("Object", DraggedItem);
            // DoDragDrop blocks until the drop ends, so the cache and IsDragging are reset only
            // after the target has had the data.
            DragDrop.DoDragDrop(this, dataObj, DragDropEffects.Copy | DragDropEffects.Move);
            cachedDragged.Clear();

            IsDragging = false;
        }

        public void CancelEditOverride()
        {
            IsEditing = false;
        }

        private void DragableDataGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // Two or more cached entries mean a multi-selection was active at mouse down, so the
            // edit is refused and the drag stays possible.
            if (cachedDragged.Count >= 2)
            {
                e.Cancel = true;
                return;
            }

            cachedDragged.Clear();
            IsEditing = true;
        }

        private void DragableDataGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            IsEditing = false;
        }
    }
}
