/*
 * A DataGrid that reacts while data is dragged over it: it scrolls an enclosing ScrollViewer near
 * the left and right edges, and it highlights the header of the column under the pointer plus the
 * columns after it, one column for each dragged item. Each column's header style is stored in
 * _ownStyles the first time a drag restyles it. EndDrag puts those styles back after a Drop, or
 * after a DragLeave that no DragEnter follows. IsDragging is shared between the enter and leave
 * handlers for that check.
 */
using SharedGUIResources.Tools;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SharedGUIResources.Controls
{
    public partial class DroppableDataGrid : DataGrid
    {
        /// <summary>
        /// Column last highlighted from; the restyling loop runs only when the pointer reaches a
        /// different column.
        /// </summary>
        private DataGridColumn _currentColumn;
        /// <summary>
        /// Read once from the application resource "DataGridHeaderHighlight"; the "as" cast leaves
        /// it null if that resource is not a Style.
        /// </summary>
        private readonly Style _highlightStyle;
        /// <summary>
        /// Holds each column's header style from before the drag, so EndDrag can restore it; it is
        /// emptied at the end of every drag.
        /// </summary>
        private readonly Dictionary<DataGridColumn, Style> _ownStyles = new Dictionary<DataGridColumn, Style>();
        public bool IsDragging { get; set; }

        public DroppableDataGrid() : base()
        {
            DragEnter += DroppableDataGrid_DragEnter;
            DragLeave += DroppableDataGrid_DragLeave;
            Drop+= DroppableDataGrid_Drop;

            // FindResource throws if the key is absent, so this control needs that resource
            // defined in the application.
            _highlightStyle = Application.Current.FindResource("DataGridHeaderHighlight") as Style;
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);

            // Auto scroll near the edges
            // Scroll to right.
            ScrollViewer sv = UIHelpers.FindVisualParent<ScrollViewer>(this);

            // Each DragOver event moves the view by 2 units while the pointer is in the outer
            // tenth of the width. With a width of 500, X above 450 scrolls right and X below 50
            // scrolls left.
            if (sv != null)
            {
                if (e.GetPosition(sv).X > sv.ActualWidth * 0.9)
                {
                    sv.ScrollToHorizontalOffset(sv.HorizontalOffset + 2);
                }

                if (e.GetPosition(sv).X < sv.ActualWidth * 0.1)
                {
                    sv.ScrollToHorizontalOffset(sv.HorizontalOffset - 2);
                }
            }

            #region highliting code

            // A single column is highlighted unless the drag data says more items are being moved.
            DataGridColumn targetColumn = null;
            int count = 1;

            // The pointer may be over a cell or over a header; the cell is checked first and the
            // header only if no cell is found.
            var target = UIHelpers.TryFindFromPoint<DataGridCell>(this, e.GetPosition(this));

            if (target != null)
                targetColumn = target.Column;
            else
            {
                var targetHeader = UIHelpers.TryFindFromPoint<DataGridColumnHeader>(this, e.GetPosition(this));
                if (targetHeader != null)
                    targetColumn = targetHeader.Column;
            }

            // Check to see how many columns we're moving, so we can see what
            // column we're targeting, rather than the one that we're passing
            // over...
            IList selectedItems = e.Data.GetData("Object") as IList;

            // Items under the "Object" format set the count. With 3 items and the target at column
            // 2, columns 2, 3 and 4 are highlighted and count reaches 0 before column 5.
            if (selectedItems != null)
                count = selectedItems.Count;

            // Highlight columns accordingly..
            if (targetColumn != null && targetColumn != _currentColumn)
            {
                bool increment = false;

                Style headerStyle = null;

                // Columns that are not highlighted get the grid's default header style, not their
                // own; their own style returns only in EndDrag.
                object result = FindResource(typeof(DataGridColumnHeader));
                if (result != null && result.GetType() == typeof(Style))
                {
                    // the lookup succeeded
                    headerStyle = (Style)result;
                }

                _currentColumn = targetColumn;
                // Once the target column is found, increment stays true and count falls by one per
                // highlighted column, so the highlight spans the following columns until count
                // runs out or the columns end.
                for (int i = 0; i < Columns.Count; i++)
                {
                    // Each column's own style is kept before the drag first restyles it.
                    if (!_ownStyles.ContainsKey(Columns[i])) _ownStyles.Add(Columns[i], Columns[i].HeaderStyle);

                    // Change the style for the target column
                    if (targetColumn == Columns[i] || (increment && count > 0))
                    {
                        Columns[i].HeaderStyle = _highlightStyle;

                        increment = true;
                        count--;
                    }

                    // Remove the style for non-target columns
                    else
                        Columns[i].HeaderStyle = headerStyle;
                }
            }
            #endregion
        }


        /// <summary>
        /// After a drop the highlight is cleared straight away, without the deferred check that
        /// DragLeave makes.
        /// </summary>
        private void DroppableDataGrid_Drop(object sender, DragEventArgs e)
        {
            EndDrag();
        }

        /// <summary>
        /// Clears all highlights, giving each column back its own header style, and forgets the
        /// current column, so the next DragOver restyles even over the same column.
        /// </summary>
        private void EndDrag()
        {
            IsDragging = false;
            _currentColumn = null;
            for (int i = 0; i < Columns.Count; i++)
            {
                if (_ownStyles.TryGetValue(Columns[i], out Style own)) Columns[i].HeaderStyle = own;
            }
            _ownStyles.Clear();
        }

        private void DroppableDataGrid_DragLeave(object sender, DragEventArgs e)
        {
            IsDragging = false;

            // The check is queued on the Dispatcher so a DragEnter that arrives first, such as
            // when the pointer crosses between child elements, sets IsDragging back to true and
            // the highlight stays.
            Dispatcher.BeginInvoke((Action)(() => {
                if (!IsDragging)
                {
                   EndDrag();
                }
            }));
        }

        private void DroppableDataGrid_DragEnter(object sender, DragEventArgs e)
        {
            IsDragging = true;
        }

       

        /// <summary>
        /// If the selected row's item is an IEditableObject, any pending edit on it is cancelled
        /// rather than committed.
        /// </summary>
        private void DroppableDataGrid_Unloaded(object sender, RoutedEventArgs e)
        {
            IEditableObject editable = SelectedItem as IEditableObject;
            if (editable != null)
            {
                editable.CancelEdit();
            }
        }

       
    }
}
