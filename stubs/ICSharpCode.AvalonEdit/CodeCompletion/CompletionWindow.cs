// Stand-in for AvalonEdit (not served by any registry): code completion. CompletionWindow lists its
// CompletionList's data under the caret of a TextArea; Enter, Tab, a double click or RequestInsertion completes
// with the selected item (ICompletionData.Complete over the text typed since the window opened), Escape closes.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion
{
    public interface ICompletionData
    {
        ImageSource Image { get; }

        string Text { get; }

        object Content { get; }

        object Description { get; }

        double Priority { get; }

        void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
    }

    /// <summary>
    /// Items are shown by Content alone, with no image or description tooltip. The list is not
    /// filtered or reselected as the user types, unlike AvalonEdit's CompletionList.
    /// </summary>
    public class CompletionList : ListBox
    {
        internal CompletionWindow Window { get; set; }

        public CompletionList()
        {
            ItemsSource = CompletionData;
            DisplayMemberPath = nameof(ICompletionData.Content);
        }

        public IList<ICompletionData> CompletionData { get; } = new ObservableCollection<ICompletionData>();

        public void RequestInsertion(EventArgs e)
        {
            Window?.Complete(e);
        }

        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            RequestInsertion(e);
        }
    }

    public class CompletionWindow : Window
    {
        private readonly TextArea _textArea;
        private readonly int _startOffset;

        public CompletionWindow(TextArea textArea)
        {
            _textArea = textArea ?? throw new ArgumentNullException(nameof(textArea));
            _startOffset = textArea.CaretIndex;
            CompletionList = new CompletionList { Window = this };
            Content = CompletionList;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            SizeToContent = SizeToContent.WidthAndHeight;
            MaxHeight = 240;
            Owner = Window.GetWindow(textArea);

            var caret = textArea.GetRectFromCharacterIndex(textArea.CaretIndex);
            var at = textArea.PointToScreen(caret.IsEmpty ? new Point(0, 0) : caret.BottomLeft);
            Left = at.X;
            Top = at.Y;

            textArea.PreviewKeyDown += TextArea_PreviewKeyDown;
            textArea.LostKeyboardFocus += TextArea_LostKeyboardFocus;
            Closed += (s, e) =>
            {
                textArea.PreviewKeyDown -= TextArea_PreviewKeyDown;
                textArea.LostKeyboardFocus -= TextArea_LostKeyboardFocus;
            };
            Loaded += (s, e) =>
            {
                if (CompletionList.Items.Count > 0)
                    CompletionList.SelectedIndex = 0;
            };
        }

        public CompletionList CompletionList { get; }

        internal void Complete(EventArgs e)
        {
            if (CompletionList.SelectedItem is ICompletionData data)
            {
                var end = Math.Max(_startOffset, _textArea.CaretIndex);
                data.Complete(_textArea, new TextSegment { StartOffset = _startOffset, EndOffset = end }, e);
            }
            Close();
        }

        /// <summary>
        /// Only Up, Down, Enter, Tab and Escape are handled here, whereas AvalonEdit's list also
        /// moves with PageUp, PageDown, Home and End.
        /// </summary>
        private void TextArea_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Down:
                    CompletionList.SelectedIndex = Math.Min(CompletionList.Items.Count - 1, CompletionList.SelectedIndex + 1);
                    e.Handled = true;
                    break;
                case Key.Up:
                    CompletionList.SelectedIndex = Math.Max(0, CompletionList.SelectedIndex - 1);
                    e.Handled = true;
                    break;
                case Key.Enter:
                case Key.Tab:
                    Complete(e);
                    e.Handled = true;
                    break;
                case Key.Escape:
                    Close();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// The window closes only on focus loss or on the keys above. AvalonEdit's window also
        /// closes when the caret leaves the completion segment.
        /// </summary>
        private void TextArea_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!IsKeyboardFocusWithin)
                Close();
        }
    }
}
