/*
 * Adds code completion to three AvalonEdit script editors: pre inbound, main and post outbound.
 * The constructor loads a keyword table from configuration into a static dictionary and wires each
 * editor's TextEntering and TextEntered events. Each TextEntered handler takes the last token
 * before the caret and passes it to ProcessTextEntered, which may open a CompletionWindow. While
 * the window is open, TextArea_TextEntering commits the selected entry when a non-alphanumeric
 * character is typed. MyCompletionData.Complete then inserts only the part of the entry the user
 * has not yet typed.
 */
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using Telvevan.Core.Presentation;
using System.Windows.Media;
using Telvevan.FibroViewLite.Connectivity.ViewModel;
using Telvevan.Core;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// Interaction logic for DebugView.xaml
    /// </summary>
    public partial class DebugView : UserControl, IView
    {
        private ILogger _log;
        private IConfiguration _configuration;

        public DebugView(DebugViewModel vm, IConfiguration configuration, ILogger log)
        {
            _log = log;
            InitializeComponent();
            vm.Init(this);
            _configuration = configuration;
            // This must run after _configuration is assigned on the line above, because the method
            // reads from it.
            LoadCompletionData();

            textEditorPreInBoundScript.TextArea.TextEntering += TextArea_TextEntering;
            textEditorPreInBoundScript.TextArea.TextEntered += PreInBoundScriptTextArea_TextEntered;
            textEditor.TextArea.TextEntering += TextArea_TextEntering;
            textEditor.TextArea.TextEntered += TextArea_TextEntered;
            textEditorPostOutBoundScript.TextArea.TextEntering += TextArea_TextEntering;
            textEditorPostOutBoundScript.TextArea.TextEntered += PostOutBoundScriptScriptTextArea_TextEntered;
        }

        /// <summary>
        /// The same separators split tokens both when the window is opened and when an entry is
        /// completed, so both steps find the same word.
        /// </summary>
        private static string[] _charToSplit = new string[] { Environment.NewLine, " ", ";", "{", "}", ".", "(", ")", "=" };

        private void TextArea_TextEntered(object sender, TextCompositionEventArgs e)
        {
            // Only the text before the caret is split, so the last entry is the token the caret is
            // in or just after.
            string line = textEditor.Text.Substring(0, textEditor.CaretOffset);
            string text = line.Split(_charToSplit, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();

            ProcessTextEntered(e, text, textEditor.TextArea);
        }

        private void PostOutBoundScriptScriptTextArea_TextEntered(object sender, TextCompositionEventArgs e)
        {
            string line = textEditorPostOutBoundScript.Text.Substring(0, textEditorPostOutBoundScript.CaretOffset);
            string text = line.Split(_charToSplit, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();

            ProcessTextEntered(e, text, textEditorPostOutBoundScript.TextArea);
        }

        private void PreInBoundScriptTextArea_TextEntered(object sender, TextCompositionEventArgs e)
        {
            string line = textEditorPreInBoundScript.Text.Substring(0, textEditorPreInBoundScript.CaretOffset);
            string text = line.Split(_charToSplit, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();

            ProcessTextEntered(e, text, textEditorPreInBoundScript.TextArea);
        }

        private void ProcessTextEntered(TextCompositionEventArgs e, string text, ICSharpCode.AvalonEdit.Editing.TextArea ta)
        {
            // Because '.' is a separator, text is the word before the dot. For example, typing '.'
            // after "foo.Index" gives "Index", so the entries stored under the key "Index" are
            // listed.
            if (e.Text == "." && !string.IsNullOrEmpty(text) && _completionData.ContainsKey(text))
            {
                MyCompletionData[] data = _completionData[text];

                completionWindow = new CompletionWindow(ta);

                IList<ICompletionData> list = completionWindow.CompletionList.CompletionData;
                foreach (MyCompletionData d in data)
                {
                    list.Add(d);
                }

                completionWindow.Show();
                completionWindow.Closed += delegate
                {
                    completionWindow = null;
                };
                return;
            }

            // For a letter, text is the partial word that includes it. Typing "In" lists the
            // entries under the "Index" key that start with "In", and the window opens only if one
            // matches and none is already open.
            if (!string.IsNullOrEmpty(text) && char.IsLetter(e.Text[0]))
            {
                if (_completionData.ContainsKey("Index"))
                {
                    var data = _completionData["Index"];
                    if (completionWindow == null && data.Any(i => i.Text.StartsWith(text)))
                    {
                        completionWindow = new CompletionWindow(ta);

                        IList<ICompletionData> list = completionWindow.CompletionList.CompletionData;
                        foreach (MyCompletionData d in data.Where(i => i.Text.StartsWith(text)))
                        {
                            list.Add(d);
                        }

                        completionWindow.Show();
                        // Clearing the field on close lets the next keystroke open a new window.
                        completionWindow.Closed += delegate
                        {
                            completionWindow = null;
                        };
                    }
                }
            }
        }

        /// <summary>
        /// The dictionary is static, so every DebugView and every MyCompletionData share the table
        /// loaded by the most recent constructor.
        /// </summary>
        private static Dictionary<string, MyCompletionData[]> _completionData;

        private void LoadCompletionData()
        {
            // The configuration value maps a key to a list of entries, each read dynamically for
            // its Text and Desc members.
            var value = _configuration.GetValue<IDictionary<string, object>>((KeyPath)"CodeComplition");
            _completionData = new Dictionary<string, MyCompletionData[]>();
            try
            {
                foreach (var item in value)
                {
                    // Values that are not sequences are skipped silently.
                    if (item.Value is IEnumerable<dynamic> entries)
                    {
                        _completionData.Add(item.Key, entries.Select(l => new MyCompletionData($"{l.Text}", $"{l.Desc}")).ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged rather than rethrown, so the view still opens, keeping
                // whatever keys were added before the failure.
                _log.Error(ex);
            }
        }

        private CompletionWindow completionWindow;

        private void TextArea_TextEntering(object sender, TextCompositionEventArgs e)
        {
            if (e.Text.Length > 0 && completionWindow != null)
                if (!char.IsLetterOrDigit(e.Text[0]))
                    // Whenever a non-letter is typed while the completion window is open,
                    // insert the currently selected element.
                    completionWindow.CompletionList.RequestInsertion(e);
        }

        /// <summary>
        /// Implements AvalonEdit ICompletionData interface to provide the entries in the
        /// completion drop down.
        /// </summary>
        public class MyCompletionData : ICompletionData
        {
            public MyCompletionData(string text, string desc)
            {
                Text = text;
                Description = desc;
            }

            public ImageSource Image => null;

            public string Text { get; set; }

            // Use this property if you want to show a fancy UIElement in the list.
            public object Content => Text;

            public object Description { get; set; }

            public double Priority { get; set; }

            /// <summary>
            /// The completion segment starts where the window opened. If "In" was typed, the text
            /// before the segment splits to "In", and the entry "Index" starts with it, so the
            /// segment is replaced with "dex". After a '.', the word before it is the parent key,
            /// which usually does not prefix Text, so the whole Text is inserted.
            /// </summary>
            public void Complete(ICSharpCode.AvalonEdit.Editing.TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
            {
                string line = textArea.Document.Text.Substring(0, completionSegment.Offset);
                string lastWord = line.Split(_charToSplit, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
                lastWord = Text.StartsWith(lastWord) ? Text.Substring(lastWord.Length) : Text;
                textArea.Document.Replace(completionSegment, lastWord);
            }
        }
    }
}
