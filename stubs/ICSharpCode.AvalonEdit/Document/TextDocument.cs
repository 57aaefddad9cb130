// Stand-in for AvalonEdit (not served by any registry): the edited text (TextDocument) and text segments.
using System;

namespace ICSharpCode.AvalonEdit.Document
{
    public interface ISegment
    {
        int Offset { get; }

        int Length { get; }

        int EndOffset { get; }
    }

    public class TextSegment : ISegment
    {
        public int StartOffset { get; set; }

        public int EndOffset { get; set; }

        public int Offset => StartOffset;

        public int Length => EndOffset - StartOffset;
    }

    public class TextDocument
    {
        private string _text;

        public TextDocument()
            : this(string.Empty)
        {
        }

        public TextDocument(string text)
        {
            _text = text ?? string.Empty;
        }

        public string Text
        {
            get => _text;
            set
            {
                // Null becomes empty text here, whereas AvalonEdit's TextDocument throws
                // ArgumentNullException.
                value = value ?? string.Empty;
                if (_text == value)
                    return;
                _text = value;
                TextChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public int TextLength => _text.Length;

        public event EventHandler TextChanged;

        public void Replace(ISegment segment, string text)
        {
            Replace(segment.Offset, segment.Length, text);
        }

        public void Replace(int offset, int length, string text)
        {
            Text = _text.Substring(0, offset) + (text ?? string.Empty) + _text.Substring(offset + length);
        }

        public void Insert(int offset, string text)
        {
            Replace(offset, 0, text);
        }
    }
}
