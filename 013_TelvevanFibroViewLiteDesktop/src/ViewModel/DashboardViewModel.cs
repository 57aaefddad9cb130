/*
 * Builds the home dashboard by resolving the exam-list and statistics view models from the same
 * service scope and exposing them as properties for the view to bind to. It does no loading of its
 * own, because each child reloads itself on its own view-loaded and service events.
 */
using log4net;
using Telvevan.Core;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Desktop.View;
using Telvevan.FSConnect.Localization;
using Telvevan.Core.Presentation;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    /// <summary>
    /// 首页 ViewModel
    /// </summary>
    public class DashboardViewModel : ViewModelBase
    {
        private IChildWindowService _childWindowService;

        public DashboardViewModel(IServiceContainer scope) : base(scope)
        {
            _childWindowService = scope.Resolve<IChildWindowService>();
            DashboardExamInfoViewModel = scope.Resolve<DashboardExamInfoViewModel>();
            DashboardStatisticViewModel = scope.Resolve<DashboardStatisticViewModel>();
        }

        public DashboardExamInfoViewModel DashboardExamInfoViewModel { get; set; }

        public DashboardStatisticViewModel DashboardStatisticViewModel { get; set; }

        /// <summary>
        /// Only defers to the base class; all loading happens in the two child view models.
        /// </summary>
        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
        }
    }
}
