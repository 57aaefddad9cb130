/*
 * Code-behind for the day tip view. Its constructor only builds the content declared in the XAML,
 * through InitializeComponent.
 */
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Desktop.ViewModel;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// DayTipView.xaml 的交互逻辑
    /// </summary>
    public partial class DayTipView : IView
    {
        public DayTipView(DayTipViewModel vm)
        {
            this.InitializeComponent();
        }
    }
}
