/*
 * Hosts the device management screen: the constructor builds the XAML controls first and only then
 * hands this view to the injected view model through Init.
 */
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace Telvevan.FSConnect.DeviceManagementModule
{
    /// <summary>
    /// Interaction logic for DeviceManagementView.xaml
    /// </summary>
    public partial class DeviceManagementView : UserControl, IView
    {
        public DeviceManagementView(DeviceManagementViewModel vm)
        {
            InitializeComponent();
            vm.Init(this);
        }
    }
}
