// Stand-in for AvalonEdit (not served by any registry): TextEditor shows its TextArea and gives access to the
// document, the text, the caret offset and the highlighting definition (kept, not drawn by the stand-in).
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit
{
    /// <summary>
    /// No ScrollViewer template and no line-number, read-only or word-wrap properties here;
    /// AvalonEdit's TextEditor has all of these.
    /// </summary>
    public class TextEditor : Control
    {
        public static readonly DependencyProperty DocumentProperty =
            DependencyProperty.Register(nameof(Document), typeof(TextDocument), typeof(TextEditor),
                new PropertyMetadata(null, (d, e) => ((TextEditor)d).OnDocumentChanged((TextDocument)e.OldValue, (TextDocument)e.NewValue)));

        public static readonly DependencyProperty SyntaxHighlightingProperty =
            DependencyProperty.Register(nameof(SyntaxHighlighting), typeof(IHighlightingDefinition), typeof(TextEditor), new PropertyMetadata(null));

        public TextEditor()
        {
            TextArea = new TextArea();
            AddVisualChild(TextArea);
            AddLogicalChild(TextArea);
            Document = new TextDocument();
        }

        public TextArea TextArea { get; }

        public TextDocument Document
        {
            get => (TextDocument)GetValue(DocumentProperty);
            set => SetValue(DocumentProperty, value);
        }

        public IHighlightingDefinition SyntaxHighlighting
        {
            get => (IHighlightingDefinition)GetValue(SyntaxHighlightingProperty);
            set => SetValue(SyntaxHighlightingProperty, value);
        }

        public string Text
        {
            get => Document?.Text ?? string.Empty;
            // Unlike AvalonEdit, which also clears the document's undo stack after setting the
            // text, this setter leaves undo history alone.
            set
            {
                if (Document == null)
                    Document = new TextDocument();
                Document.Text = value;
                CaretOffset = 0;
            }
        }

        public int CaretOffset
        {
            get => TextArea.CaretIndex;
            set => TextArea.CaretIndex = value;
        }

        public event EventHandler TextChanged;

        private void OnDocumentChanged(TextDocument oldDocument, TextDocument newDocument)
        {
            if (oldDocument != null)
                oldDocument.TextChanged -= Document_TextChanged;
            TextArea.Document = newDocument;
            if (newDocument != null)
                newDocument.TextChanged += Document_TextChanged;
            TextChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Document_TextChanged(object sender, EventArgs e)
        {
            TextChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => TextArea;

        protected override Size MeasureOverride(Size constraint)
        {
            TextArea.Measure(constraint);
            return TextArea.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            TextArea.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }
    }
}
