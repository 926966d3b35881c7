/*
 * A TextBox that shows scroll bars only when needed and, after every text change, moves the caret
 * and the view to the end, so new text appended to the end stays visible.
 */
using System;
using System.Windows.Controls;

namespace SharedGUIResources.Controls
{
    public class ScrollingTextBox : TextBox
    {
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            CaretIndex = Text.Length;
            ScrollToEnd();
        }
    }
}
