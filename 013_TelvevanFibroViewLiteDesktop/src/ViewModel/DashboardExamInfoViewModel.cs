/*
 * Exposes the dashboard's exam list and two exam counts as bindable properties, each raising
 * change notifications only when its value actually changes. The constructor resolves its services
 * and subscribes to service connect, service disconnect and exam-change events. Those three
 * handlers and OnViewLoaded all call the same private refresh method, so every trigger goes
 * through one entry point. HasExams has no storage of its own and is derived from Exams on every
 * read.
 */
using log4net;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Desktop.View;
using Telvevan.FibroViewLite.SendMessage;
using Telvevan.FSConnect.Localization;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    /// <summary>
    /// 首页 - 便携体检列表
    /// </summary>
    public class DashboardExamInfoViewModel : ViewModelBase
    {
        private IExamService _examService;
        private IUserManager _userManager;
        private INotificationService _examNotificationService;
        private IChildWindowService _childWindowService;
        private IServiceManager _serviceManager;

        /// <summary>
        /// Replaced as a whole by the Exams setter. Adding or removing items in the current
        /// collection raises no HasExams notification, because only the setter announces it.
        /// </summary>
        private ObservableCollection<ExamViewModel> _exams;

        private int count;

        private int totalcount;
        /// <summary>
        /// 便携体检检查列表数据源
        /// </summary>
        public ObservableCollection<ExamViewModel> Exams
        {
            get
            {
                return _exams;
            }

            set
            {
                if (_exams != value)
                {
                    _exams = value;

                    this.RaisePropertyChanged(nameof(Exams));
                    // HasExams is derived from Exams, so it is re-announced here; otherwise a
                    // binding to it would keep its old value after a new collection is assigned.
                    this.RaisePropertyChanged(nameof(HasExams));
                }
            }
        }

        public bool HasExams
        {
            get
            {
                // Null and an empty collection both give false.
                return Exams != null && Exams.Count > 0;
            }
        }
        /// <summary>
        /// IServiceManager is resolved from _container, while the other services come from the
        /// scope argument.
        /// </summary>
        public DashboardExamInfoViewModel(IServiceContainer scope) : base(scope)
        {
            _childWindowService = scope.Resolve<IChildWindowService>();
            _examService = scope.Resolve<IExamService>();
            _userManager = scope.Resolve<IUserManager>();
            _examNotificationService = scope.Resolve<INotificationService>();
            _serviceManager = _container.Resolve<IServiceManager>();
            _serviceManager.ServiceConnected += ServiceConnected;
            _serviceManager.ServiceDisconnected += ServiceDisconnected;
            // The ExamEventArgs payload is not read; any exam change triggers the same refresh as
            // a connection change.
            _examNotificationService.OnExamChanged += OnExamArrived;
        }

       
        private void OnExamArrived(object sender, ExamEventArgs e)
        {
            LoadInternal();
        }

        private  void ServiceDisconnected(object sender, EventArgs e)
        {
            LoadInternal();
        }

        private  void ServiceConnected(object sender, EventArgs e)
        {
            LoadInternal();
        }
        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();

            LoadInternal();
        }

        private void LoadInternal()
        {
            var isconn = _serviceManager.IsConnected;
        }

        private async Task LoadExamInfo()
        {
            try
            {
                //加载所有便携体检
                var exams = await _examService.Query(exam => exam.PatientId == null);
                Count = exams.Count();
                var portableExams = exams.Select(e => new ExamViewModel(_container, e));
                Exams = new ObservableCollection<ExamViewModel>(portableExams.OrderByDescending(e => e.ExamTime));

                var allportableExams = await _examService.Query(exam => exam.PatientId != null);
                TotalCount = allportableExams.Count();
            }


            catch (Exception ex)
            {
                ShowErrorMessage(ex);
            }
        }
        /// <summary>
        /// 便携体检人数
        /// </summary>
        public int Count
        {
            get { return count; }
            set
            {
                // Assigning the current value, e.g. 5 when Count is already 5, raises nothing.
                if (count != value)
                {
                    count = value;
                    RaisePropertyChanged(nameof(Count));
                }
            }
        }

        /// <summary>
        /// 体检总人数
        /// </summary>
        public int TotalCount
        {
            get { return totalcount; }
            set
            {
                // Same equality guard as Count, so repeated assignments of one total do not notify
                // bindings.
                if (totalcount != value)
                {
                    totalcount = value;
                    RaisePropertyChanged(nameof(TotalCount));
                }
            }
        }
    }
}
