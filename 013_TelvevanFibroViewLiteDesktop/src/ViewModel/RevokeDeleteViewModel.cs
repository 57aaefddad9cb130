/*
 * Lists exams marked as deleted and lets the user restore one. When the view loads,
 * LoadDeletedData asks the exam service for deleted exams, wraps each in an ExamViewModel and
 * replaces DeletedData. RevokeDeletedCommand passes an exam to RevokeDeleted, which asks the
 * service to clear its deleted state and, on success, removes it from DeletedData.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;

using System.Collections.ObjectModel;
using System.Linq;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class RevokeDeleteViewModel : ViewModelBase
    {
        /// <summary>
        /// Replaced as a whole by LoadDeletedData rather than refilled, so bindings learn of new
        /// data through the DeletedData setter's notification.
        /// </summary>
        private ObservableCollection<ExamViewModel> deletedData;
        private IExamService _examService;

        public RelayCommand<ExamViewModel> RevokeDeletedCommand { get; set; }

        public ObservableCollection<ExamViewModel> DeletedData
        {
            get { return deletedData; }
            set { SetProperty(ref deletedData, value); }
        }
        private ExamViewModel selectedDeletedData;
        public ExamViewModel SelectedDeletedData { get => selectedDeletedData; set => SetProperty(ref selectedDeletedData, value); }

        public RevokeDeleteViewModel(IServiceContainer container) : base(container)
        {
            _examService = container.Resolve<IExamService>();
            DeletedData = new ObservableCollection<ExamViewModel>();
            RevokeDeletedCommand = new RelayCommand<ExamViewModel>((e) =>
            {
                RevokeDeleted(e);
            }, false);
        }

        /// <summary>
        /// A null exam or an empty UID stops here with a message, before any service call. If the
        /// service reports failure, nothing is shown or removed. On success, the first list entry
        /// with the same UID is removed, and the confirmation message appears only when such an
        /// entry was found.
        /// </summary>
        private async void RevokeDeleted(ExamViewModel e)
        {
            string eUID = e?.UID;
            if (string.IsNullOrEmpty(eUID))
            {
                base.ShowMessage("请选择一条数据，或选择数据的ExamUID为空");
                return;
            }
            var ret = await _examService.RevokeDeleteState(eUID);
            if(ret)
            {
                var deletedExams = DeletedData.Where((d) => { return d.UID == e.UID; });
                var deleteExam = deletedExams.FirstOrDefault();
                if(deleteExam!=null)
                {
                    DeletedData?.Remove(deleteExam);
                    base.ShowMessage("已撤回删除，请刷新检查报告列表");
                   
                }
            }
           
        }

        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            LoadDeletedData();
        }

        async void LoadDeletedData()
        {
            // A null result keeps the current collection, while an empty result gives an empty
            // list.
            var exams = await _examService.LoadDeletedData();
            if (exams != null)
            {
                var list = exams.Select((exam) => 
                {
                    return new ExamViewModel(_container, exam, exam.Patient, false);
                });

                DeletedData = new ObservableCollection<ExamViewModel>(list);
            }
        }
    }
}
