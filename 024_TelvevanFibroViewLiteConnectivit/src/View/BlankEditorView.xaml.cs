/*
 * An editor with no content: reading it gives an empty string, writing it ignores the text and
 * returns a new plain object, and the save button only raises the saved event.
 */
using Telvevan.Core.Presentation;
using System.Windows;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// Interaction logic for BlankEditorView.xaml
    /// </summary>
    public partial class BlankEditorView : EditorView
    {
        public BlankEditorView()
        {
            InitializeComponent();
        }

        internal override string OnGetContentString()
        {
            return string.Empty;
        }

        internal override object OnSetContentString(string content)
        {
            return new object();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            RaiseOnSaved();
        }
    }
}
