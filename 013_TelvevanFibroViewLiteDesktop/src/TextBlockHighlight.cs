/*
 * Attached properties that split a TextBlock's text into plain and highlighted runs, marking each
 * case-insensitive occurrence of a search string or of its delimiter-separated tokens. Every
 * public property shares the Refresh callback, so changing any of them rebuilds the Inlines from
 * the block's current Text, while a change of Text alone does not. Highlighted runs take the
 * foreground and background brushes and, when set, bold, italic and underline styling. Other parts
 * are added as plain strings.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Telvevan.FibroViewLite.Desktop
{
    public class TextBlockHighlight
    {
        #region Dependency Properties

        public static readonly DependencyProperty BoldProperty = DependencyProperty.RegisterAttached("Bold",
            typeof(bool), typeof(TextBlockHighlight), new PropertyMetadata(false, Refresh));

        public static readonly DependencyProperty ItalicProperty = DependencyProperty.RegisterAttached("Italic",
            typeof(bool), typeof(TextBlockHighlight), new PropertyMetadata(false, Refresh));

        public static readonly DependencyProperty UnderlineProperty = DependencyProperty.RegisterAttached("Underline",
            typeof(bool), typeof(TextBlockHighlight), new PropertyMetadata(false, Refresh));

        /// <summary>
        /// Defaults to the system selection colours, so a highlight looks like selected text unless
        /// a brush is set.
        /// </summary>
        public static readonly DependencyProperty ForegroundBrushProperty =
            DependencyProperty.RegisterAttached("ForegroundBrush", typeof(Brush), typeof(TextBlockHighlight),
                new PropertyMetadata(SystemColors.HighlightTextBrush, Refresh));

        public static readonly DependencyProperty BackgroudBrushProperty =
            DependencyProperty.RegisterAttached("BackgroudBrush", typeof(Brush), typeof(TextBlockHighlight),
                new PropertyMetadata(SystemColors.HighlightBrush, Refresh));

        public static readonly DependencyProperty HighlightTextProperty =
            DependencyProperty.RegisterAttached("HighlightText", typeof(string), typeof(TextBlockHighlight),
                new PropertyMetadata(string.Empty, Refresh));

        /// <summary>
        /// Each character of this string is a separator; when it is empty the whole HighlightText
        /// is matched as one token.
        /// </summary>
        public static readonly DependencyProperty HighlightTextDelimitersProperty =
            DependencyProperty.RegisterAttached("HighlightTextDelimiters", typeof(string), typeof(TextBlockHighlight),
                new PropertyMetadata(string.Empty, Refresh));

        private static readonly DependencyProperty IsBusyProperty = DependencyProperty.RegisterAttached("IsBusy",
            typeof(bool), typeof(TextBlockHighlight), new PropertyMetadata(false));

        #endregion Dependency Properties

        #region Getters & Setters

        public static bool GetBold(DependencyObject obj)
        {
            return (bool)obj.GetValue(BoldProperty);
        }

        public static void SetBold(DependencyObject obj, bool value)
        {
            obj.SetValue(BoldProperty, value);
        }

        public static bool GetItalic(DependencyObject obj)
        {
            return (bool)obj.GetValue(ItalicProperty);
        }

        public static void SetItalic(DependencyObject obj, bool value)
        {
            obj.SetValue(ItalicProperty, value);
        }

        public static bool GetUnderline(DependencyObject obj)
        {
            return (bool)obj.GetValue(UnderlineProperty);
        }

        public static void SetUnderline(DependencyObject obj, bool value)
        {
            obj.SetValue(UnderlineProperty, value);
        }

        public static Brush GetForegroundBrush(DependencyObject obj)
        {
            return (Brush)obj.GetValue(ForegroundBrushProperty);
        }

        public static void SetForegroundBrush(DependencyObject obj, Brush value)
        {
            obj.SetValue(ForegroundBrushProperty, value);
        }

        public static Brush GetBackgroudBrush(DependencyObject obj)
        {
            return (Brush)obj.GetValue(BackgroudBrushProperty);
        }

        public static void SetBackgroudBrush(DependencyObject obj, Brush value)
        {
            obj.SetValue(BackgroudBrushProperty, value);
        }

        public static string GetHighlightText(DependencyObject obj)
        {
            return (string)obj.GetValue(HighlightTextProperty);
        }

        public static void SetHighlightText(DependencyObject obj, string value)
        {
            obj.SetValue(HighlightTextProperty, value);
        }

        public static string GetHighlightTextDelimiters(DependencyObject obj)
        {
            return (string)obj.GetValue(HighlightTextDelimitersProperty);
        }

        public static void SetHighlightTextDelimiters(DependencyObject obj, string value)
        {
            obj.SetValue(HighlightTextDelimitersProperty, value);
        }

        private static bool GetIsBusy(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsBusyProperty);
        }

        private static void SetIsBusy(DependencyObject obj, bool value)
        {
            obj.SetValue(IsBusyProperty, value);
        }

        #endregion Getters & Setters

        #region Implementation

        /// <summary>
        /// Runs for a change of any public attached property; a sender that is not a TextBlock
        /// becomes null, and Highlight then does nothing.
        /// </summary>
        private static void Refresh(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var textblock = d as TextBlock;

            Highlight(textblock);
        }

        /// <summary>
        /// Rebuilds the Inlines from the block's own Text, and because the pieces join back to the
        /// same characters, running it again works on the same text.
        /// </summary>
        private static void Highlight(TextBlock textblock)
        {
            if (textblock == null)
            {
                return;
            }

            var text = textblock.Text;

            // There is nothing to split when Text is null or empty, so the block is left as it is.
            if (!string.IsNullOrEmpty(text))
            {
                SetIsBusy(textblock, true);

                var highlightText = GetHighlightText(textblock);
                // A null delimiter string counts as empty, so the search text is not split into
                // tokens.
                var highlightTextDelimiters = GetHighlightTextDelimiters(textblock) ?? string.Empty;

                if (!string.IsNullOrEmpty(highlightText))
                {
                    // The capturing group makes Regex.Split keep every match in its output between
                    // the unmatched pieces. Escape makes characters such as a dot or parenthesis
                    // match literally.
                    var regexPattern = "(" + Regex.Escape(highlightText) + ")";
                    string[] highlightTextTokens = { highlightText };

                    if (highlightTextDelimiters.Length > 0)
                    {
                        // Example: HighlightText "an be" with delimiter " " gives the tokens "an"
                        // and "be" and the pattern "(an|be)". RemoveEmptyEntries drops the blanks
                        // left by repeated separators.
                        highlightTextTokens = highlightText.Split(highlightTextDelimiters.ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);
                        regexPattern = "(" + string.Join("|", highlightTextTokens.Select(Regex.Escape)) + ")";
                    }

                    // Example: splitting "Anna Berg" with "(an|be)" yields "", "An", "na ", "Be",
                    // "rg". The captured pieces keep the text's own casing.
                    var foundParts = Regex.Split(text, regexPattern, RegexOptions.IgnoreCase);

                    // Clearing first drops the runs from any earlier highlight before the new ones
                    // are added.
                    textblock.Inlines.Clear();

                    var backgroud = GetBackgroudBrush(textblock);
                    var foreground = GetForegroundBrush(textblock);

                    foreach (var foundPart in foundParts)
                    {
                        // A piece is highlighted when it equals a token, ignoring case. This is
                        // how the captured matches are told apart from the text between them.
                        if (highlightTextTokens.Contains(foundPart, System.StringComparer.OrdinalIgnoreCase))
                        {
                            var run = new Run(foundPart) { Background = backgroud, Foreground = foreground };

                            if (GetBold(textblock))
                            {
                                run.FontWeight = FontWeights.Bold;
                            }

                            if (GetItalic(textblock))
                            {
                                run.FontStyle = FontStyles.Italic;
                            }

                            if (GetUnderline(textblock))
                            {
                                run.TextDecorations.Add(TextDecorations.Underline);
                            }

                            textblock.Inlines.Add(run);
                        }
                        else
                        {
                            // Unmatched pieces are added as plain runs with the TextBlock's own
                            // formatting. This includes the empty strings that Split yields next
                            // to matches.
                            textblock.Inlines.Add(foundPart);
                        }
                    }
                }
                else
                {
                    // With no search text the runs are dropped and the text is written back.
                    // SetCurrentValue sets the value without replacing a binding on Text.
                    textblock.Inlines.Clear();
                    textblock.SetCurrentValue(TextBlock.TextProperty, text);
                }

                SetIsBusy(textblock, false);
            }
        }

        #endregion Implementation
    }
}
