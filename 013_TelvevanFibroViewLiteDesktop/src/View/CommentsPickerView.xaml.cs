using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using System.Xml;
using ICSharpCode.AvalonEdit.Highlighting;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using System.Linq;
using System.Windows;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// CommentsPickerView.xaml 的交互逻辑
    /// </summary>
    public partial class CommentsPickerView : IView
    {
        private readonly CommentsPickerViewModel vm;

        public CommentsPickerView(CommentsPickerViewModel vm)
        {
            InitializeComponent();
            vm.Init(this);
            this.vm = vm;
            // The editor's text is no bindable property: the script the view model loads is shown
            // in it, and RunButton_Click hands the edited text back before Run or Save runs.
            vm.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(CommentsPickerViewModel.ScriptCode))
                    Dispatcher.Invoke(() => this.TextEditor.Text = vm.ScriptCode);
            };
            // Highlighting is set up after InitializeComponent, because TextEditor does not exist
            // before that.
            try
            {
                // Load XSHD from resource
                string resourceName = GetType().Assembly.GetManifestResourceNames()
                    .First(v => v.Contains("Lua.xshd"));
                using (var stream = GetType().Assembly.GetManifestResourceStream(resourceName))
                {
                    using (XmlReader reader = XmlReader.Create(stream))
                    {
                        XshdSyntaxDefinition xshd = HighlightingLoader.LoadXshd(reader);
                        // Passing HighlightingManager.Instance lets the definition resolve
                        // references to other registered highlightings.
                        this.TextEditor.SyntaxHighlighting = HighlightingLoader.Load(xshd, HighlightingManager.Instance);
                    }
                }
            }
            catch (System.Exception e)
            {
                // Only the message is carried over, so a failure here stops construction of the
                // view.
                throw new System.Exception(e.Message);
            }
        }

        private void RunButton_Click(object sender, RoutedEventArgs e)
        {
            vm.ScriptCode = this.TextEditor.Text;
        }

        /// <summary>
        /// The picked comments are the view model's selection, from which it writes the comments text.
        /// </summary>
        private void Comments_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            foreach (DictionaryItem item in e.RemovedItems)
                vm.SelectedComments.Remove(item);
            foreach (DictionaryItem item in e.AddedItems)
                vm.SelectedComments.Add(item);
        }

        bool IView.IsLoaded => this.IsLoaded;
        event RoutedEventHandler IView.Loaded
        {
            add { this.Loaded += value; }
            remove { this.Loaded -= value; }
        }
        object IView.DataContext
        {
            get => this.DataContext;
            set => this.DataContext = value;
        }
    }
}
