/*
 * Two combo boxes of FileVM entries that take a file path and select the entry with that path,
 * adding a new FileVM through the items' collection view when none matches. DroppableFileComboBox
 * takes the path from a file drop only; EditableFileComboBox also takes typed text when focus is
 * lost. Only the first dropped path is used. Every item is cast to FileVM, so the lists must hold
 * nothing else.
 */
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Markup;
using SharedGUIResources.Viewmodels;

namespace SharedGUIResources.Controls
{
    public class DroppableFileComboBox : ComboBox
    {
        public DroppableFileComboBox()
        {
            AllowDrop = true;

            Drop += OnDrop;
            PreviewDragOver += DroppableComboBox_PreviewDragOver;
        }

        /// <summary>
        /// Marking the tunnelling PreviewDragOver as handled stops its routing for file drags, so
        /// elements inside the box do not handle it.
        /// </summary>
        private void DroppableComboBox_PreviewDragOver(object sender, DragEventArgs e)
        {
            //if there is a file list
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Handled = true;
            }
        }

        private void OnDrop(object sender, DragEventArgs e)
        {       
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var filePaths = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (filePaths != null && filePaths.Length > 0)
                {
                    foreach (var listitem in Items)
                    {
                        // Paths are compared as exact strings, so the same file written with
                        // different case or separators counts as a new entry.
                        if (((FileVM)listitem).FilePath == filePaths[0])
                        {
                            SelectedItem = listitem;
                            return;
                        }
                    }

                    // Adds through the collection view so a bound source collection gets the new
                    // item, and commits the add so the view leaves its pending add. If the view
                    // cannot add, nothing is selected.
                    IEditableCollectionViewAddNewItem collView = Items;
                    var newSelection = new FileVM(filePaths[0]);
                    if (collView.CanAddNew)
                    {
                        collView.AddNewItem(newSelection);
                        collView.CommitNew();
                        SelectedItem = newSelection;
                    }
                }
            }
        }
    }

    public class EditableFileComboBox : ComboBox
    {
        /// <summary>
        /// Read by both drag handlers each time they run, but passed to the inner text box only at
        /// Loaded, so later changes do not reach the text box.
        /// </summary>
        public bool DisableDrop { get; set; }

        public EditableFileComboBox()
        {
            IsEditable = true;
            AllowDrop = true;

            Loaded += OnLoaded;
            LostFocus += EditableFileComboBox_LostFocus;
            Drop += OnDrop;
            PreviewDragOver += EditableFileComboBox_PreviewDragOver;
        }

        private void EditableFileComboBox_PreviewDragOver(object sender, DragEventArgs e)
        {
            //if there is a file list
            if (e.Data.GetDataPresent(DataFormats.FileDrop) && !DisableDrop)
            {
                e.Handled = true;
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // PART_EditableTextBox is the template part for the editable text; the null check
            // covers templates that lack it.
            var textBox = (TextBox)(sender as ComboBox).Template.FindName("PART_EditableTextBox", sender as ComboBox);
            if (textBox != null)
            {
                textBox.VerticalContentAlignment = VerticalAlignment.Center;
                textBox.AllowDrop= !DisableDrop;
            }
        }

        private void EditableFileComboBox_LostFocus(object sender, RoutedEventArgs routedEventArgs)
        {
            // The text is resolved only when it differs from the selected entry's path, or when
            // nothing is selected and the text is not empty. For example, with "a.txt" selected
            // and "b.txt" typed, an existing "b.txt" entry is selected, or else a new one is added
            // and selected.
            if (SelectedItem == null && !string.IsNullOrEmpty(Text) ||
                SelectedItem != null && ((FileVM)SelectedItem).FilePath != Text)
            {
                foreach (var listitem in Items)
                {
                    if (((FileVM)listitem).FilePath == Text)
                    {
                        SelectedItem = listitem;
                        return;
                    }
                }

                // If the collection view cannot add, the typed text stays but no item is selected.
                IEditableCollectionViewAddNewItem collView = Items;
                var newSelection = new FileVM(Text);
                if (collView.CanAddNew)
                {
                    collView.AddNewItem(newSelection);
                    collView.CommitNew();
                    SelectedItem = newSelection;
                }
            }
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop) && !DisableDrop)
            {
                var filePaths = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (filePaths != null && filePaths.Length > 0)
                {
                    Text = filePaths[0];
                    // The dropped path is then taken as typed text: an entry with that path is
                    // selected, or a new one is added to Items and selected.
                    EditableFileComboBox_LostFocus(this, e);
                }
            }
        }
    }
}
