using System.Windows;
using System.Windows.Controls;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.ViewModel;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// Interaction logic for ChannelLogViewer.xaml
    /// </summary>
    public partial class ChannelLogViewer : UserControl, IView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ChannelLogViewer"/> class.
        /// </summary>
        /// <param name="vm">The VM.</param>
        public ChannelLogViewer(ChannelLogViewerViewModel vm)
        {
            InitializeComponent();
            // Init runs after InitializeComponent, so the elements declared in XAML already exist
            // when the view model is attached.
            vm.Init(this);
        }

        /// <summary>
        /// Builds the view without a view model; Init is never called on this path.
        /// </summary>
        public ChannelLogViewer()
        {
            InitializeComponent();
        }
    }
}
