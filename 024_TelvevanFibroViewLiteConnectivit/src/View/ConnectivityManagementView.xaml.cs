/*
 * Hosts the channel management screen and keeps its grid in step with
 * ConnectivityManagementViewModel. The constructor hands itself to the view model, then subscribes
 * to two view model events: one redraws the channel list and one refreshes each ChannelCounter
 * inside the grid. The statistics button and a click on a channel's text only forward to view
 * model commands.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.ViewModel;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// Interaction logic for ConnectivityManagementView.xaml
    /// </summary>
    public partial class ConnectivityManagementView : UserControl, IView
    {
        private ConnectivityManagementViewModel _vm;
        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectivityManagementView"/> class.
        /// </summary>
        /// <param name="vm">The VM.</param>
        public ConnectivityManagementView(ConnectivityManagementViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            vm.Init(this);
            // The handlers are attached after Init, so the view model can raise these events only
            // once its Init call has returned.
            _vm.OnChannelListRefresh += RefreshChannelList;
            _vm.OnChannelStatisticsRefresh += RefreshChannelStatistics;
        }

        private void RefreshChannelList()
        {
            channelGrid.Items?.Refresh();
        }

        private void RefreshChannelStatistics()
        {
            // An empty or missing item list skips the visual tree search altogether.
            if (channelGrid.Items?.Count > 0)
            {
                // ChildrenOfType searches the grid's visual tree, so only ChannelCounter controls
                // found in it are refreshed.
                foreach (var item in channelGrid.ChildrenOfType<ChannelCounter>())
                {
                    item.Refresh();
                }
            }
        }

        private void BtnRefreshStatistics_Click(object sender, RoutedEventArgs e)
        {
            _vm?.RefreshStatisticsCommand?.Execute(null);
        }

        private void TextBlock_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The clicked TextBlock's Tag is read as the ChannelInstance it displays.
            var channel = (e.Source as System.Windows.Controls.TextBlock).Tag as ChannelInstance;
            // The selection is set first, and then the same channel is passed to EditCommand.
            _vm.SelectedChannel = channel;
            _vm.EditCommand.Execute(channel);
        }
    }
}
