// A plain stand-in for the input toolkit's AutoCompleteBox, which no package source here
// serves. It is not that control: it holds only what the Single Spell page uses. A text box
// whose typing raises Populating, and a drop-down that lists ItemsSource; choosing an item
// writes its value (the member named by ValueMemberPath, or the item itself) into Text.
using System.Collections;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace System.Windows.Controls
{
    /// <summary>
    /// How the box filters ItemsSource itself. The stand-in never filters: the Populating
    /// handler supplies the items.
    /// </summary>
    public enum AutoCompleteFilterMode
    {
        None
    }

    public class PopulatingEventArgs : EventArgs
    {
        public PopulatingEventArgs(string parameter)
        {
            Parameter = parameter;
        }

        /// <summary>
        /// The text typed so far.
        /// </summary>
        public string Parameter { get; }

        /// <summary>
        /// Set by a handler that fills ItemsSource itself and then calls PopulateComplete.
        /// </summary>
        public bool Cancel { get; set; }
    }

    public delegate void PopulatingEventHandler(object sender, PopulatingEventArgs e);

    public class AutoCompleteBox : Control
    {
        private const string TextPartName = "Text";
        private const string SelectorPartName = "Selector";

        private static readonly ControlTemplate DefaultTemplate = CreateTemplate();

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(AutoCompleteBox),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(AutoCompleteBox));

        public static readonly DependencyProperty ItemTemplateProperty =
            DependencyProperty.Register("ItemTemplate", typeof(DataTemplate), typeof(AutoCompleteBox));

        public static readonly DependencyProperty IsDropDownOpenProperty =
            DependencyProperty.Register("IsDropDownOpen", typeof(bool), typeof(AutoCompleteBox));

        private TextBox _textBox;
        private ListBox _selector;
        private bool _choosing;

        public AutoCompleteBox()
        {
            Template = DefaultTemplate;
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        /// <summary>
        /// How each item is shown in the drop-down.
        /// </summary>
        public DataTemplate ItemTemplate
        {
            get => (DataTemplate)GetValue(ItemTemplateProperty);
            set => SetValue(ItemTemplateProperty, value);
        }

        public bool IsDropDownOpen
        {
            get => (bool)GetValue(IsDropDownOpenProperty);
            set => SetValue(IsDropDownOpenProperty, value);
        }

        public AutoCompleteFilterMode FilterMode { get; set; }

        /// <summary>
        /// Populating is raised only once at least this many characters are typed.
        /// </summary>
        public int MinimumPrefixLength { get; set; }

        /// <summary>
        /// The name of the item's property whose value a chosen item writes into Text. Without
        /// it the item's own text is written.
        /// </summary>
        public string ValueMemberPath { get; set; }

        public event PopulatingEventHandler Populating;

        /// <summary>
        /// Ends a population that a Populating handler cancelled: opens the drop-down on the
        /// current ItemsSource, or closes it when there is nothing to list.
        /// </summary>
        public void PopulateComplete()
        {
            IsDropDownOpen = ItemsSource != null && ItemsSource.Cast<object>().Any();
        }

        public override void OnApplyTemplate()
        {
            if (_textBox != null)
            {
                _textBox.TextChanged -= TextBox_TextChanged;
            }
            if (_selector != null)
            {
                _selector.PreviewMouseLeftButtonDown -= Selector_PreviewMouseLeftButtonDown;
            }

            base.OnApplyTemplate();

            _textBox = GetTemplateChild(TextPartName) as TextBox;
            _selector = GetTemplateChild(SelectorPartName) as ListBox;

            if (_textBox != null)
            {
                _textBox.TextChanged += TextBox_TextChanged;
            }
            if (_selector != null)
            {
                _selector.PreviewMouseLeftButtonDown += Selector_PreviewMouseLeftButtonDown;
            }
        }

        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);
            // Focus given to the box itself goes on to its text.
            if (e.OriginalSource == this)
            {
                _textBox?.Focus();
            }
        }

        /// <summary>
        /// With the drop-down open, Up and Down move through the items and the text follows the
        /// highlighted one. With it closed, keys are left to others.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (!IsDropDownOpen || _selector == null)
            {
                return;
            }

            switch (e.Key)
            {
                case Key.Down:
                    _selector.SelectedIndex = Math.Min(_selector.SelectedIndex + 1, _selector.Items.Count - 1);
                    Choose(_selector.SelectedItem);
                    e.Handled = true;
                    break;
                case Key.Up:
                    _selector.SelectedIndex = Math.Max(_selector.SelectedIndex - 1, 0);
                    Choose(_selector.SelectedItem);
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Typing (the text changing while the text part has the keyboard) raises Populating.
        /// A handler that does not cancel gets the current ItemsSource listed at once.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_choosing || !_textBox.IsKeyboardFocused)
            {
                return;
            }

            // Items listed for the earlier text no longer apply.
            IsDropDownOpen = false;

            var text = _textBox.Text ?? string.Empty;
            if (text.Length < MinimumPrefixLength)
            {
                return;
            }

            var args = new PopulatingEventArgs(text);
            Populating?.Invoke(this, args);
            if (!args.Cancel)
            {
                PopulateComplete();
            }
        }

        /// <summary>
        /// A click on an item chooses it and closes the drop-down; the keyboard stays in the text.
        /// </summary>
        private void Selector_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (ItemsControl.ContainerFromElement(_selector, e.OriginalSource as DependencyObject) is ListBoxItem container)
            {
                Choose(_selector.ItemContainerGenerator.ItemFromContainer(container));
                IsDropDownOpen = false;
                _textBox?.Focus();
                e.Handled = true;
            }
        }

        private void Choose(object item)
        {
            if (item == null)
            {
                return;
            }

            _choosing = true;
            Text = ValueOf(item);
            _choosing = false;

            if (_textBox != null)
            {
                _textBox.CaretIndex = _textBox.Text.Length;
            }
        }

        private string ValueOf(object item)
        {
            if (string.IsNullOrEmpty(ValueMemberPath))
            {
                return item.ToString();
            }

            return item.GetType().GetProperty(ValueMemberPath)?.GetValue(item)?.ToString();
        }

        /// <summary>
        /// A text box named "Text" bound both ways to Text, and under it a drop-down holding a
        /// list of ItemsSource shown with ItemTemplate.
        /// </summary>
        private static ControlTemplate CreateTemplate()
        {
            var text = new FrameworkElementFactory(typeof(TextBox), TextPartName);
            text.SetBinding(TextBox.TextProperty, new Binding(nameof(Text))
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });

            var list = new FrameworkElementFactory(typeof(ListBox), SelectorPartName);
            list.SetValue(ItemsControl.ItemsSourceProperty, new TemplateBindingExtension(ItemsSourceProperty));
            list.SetValue(ItemsControl.ItemTemplateProperty, new TemplateBindingExtension(ItemTemplateProperty));
            list.SetValue(FocusableProperty, false);

            var dropDown = new FrameworkElementFactory(typeof(Popup));
            dropDown.SetBinding(Popup.IsOpenProperty, new Binding(nameof(IsDropDownOpen))
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Mode = BindingMode.TwoWay
            });
            dropDown.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
            dropDown.SetValue(Popup.StaysOpenProperty, false);
            dropDown.AppendChild(list);

            var root = new FrameworkElementFactory(typeof(Grid));
            root.AppendChild(text);
            root.AppendChild(dropDown);

            var template = new ControlTemplate(typeof(AutoCompleteBox)) { VisualTree = root };
            template.Seal();
            return template;
        }
    }
}
