// Stand-in for AvalonEdit (not served by any registry): TextArea is the editing surface, a multi-line WPF TextBox
// kept in step with its TextDocument. TextEntering is raised before typed text is inserted, TextEntered after.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Editing
{
    /// <summary>
    /// This is a plain TextBox, so caret and selection are its CaretIndex and Select, not
    /// AvalonEdit's Caret and Selection objects. Undo is the TextBox's own, not the document's
    /// UndoStack.
    /// </summary>
    public class TextArea : TextBox
    {
        private TextDocument _document;
        private bool _syncing;

        public TextArea()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            TextWrapping = TextWrapping.NoWrap;
            FontFamily = new FontFamily("Consolas, Courier New");
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            AddHandler(TextInputEvent, new TextCompositionEventHandler((s, e) => TextEntered?.Invoke(this, e)), true);
            Document = new TextDocument();
        }

        public TextDocument Document
        {
            get => _document;
            set
            {
                if (_document != null)
                    _document.TextChanged -= Document_TextChanged;
                _document = value ?? new TextDocument();
                _document.TextChanged += Document_TextChanged;
                Document_TextChanged(_document, null);
            }
        }

        public event TextCompositionEventHandler TextEntering;

        public event TextCompositionEventHandler TextEntered;

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            TextEntering?.Invoke(this, e);
            base.OnPreviewTextInput(e);
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (_syncing)
                return;
            _syncing = true;
            try
            {
                _document.Text = Text;
            }
            finally
            {
                _syncing = false;
            }
        }

        private void Document_TextChanged(object sender, System.EventArgs e)
        {
            if (_syncing)
                return;
            _syncing = true;
            try
            {
                var caret = CaretIndex;
                Text = _document.Text;
                CaretIndex = System.Math.Min(caret, Text.Length);
            }
            finally
            {
                _syncing = false;
            }
        }
    }
}
