/*
 * Loads the scheduled tasks from the task wizard service proxy and offers commands to create,
 * edit, start, stop and refresh them. The first refresh runs when the view loads. Start and stop
 * calls run on a background task, reload the list when the service reports success, and show the
 * returned message. Create and edit open the same modal edit window through a child-window command
 * that is built on first use and refreshes the list from its callback. A task with a cron trigger
 * is started only after its custom script parses as a Quartz cron expression with a future fire
 * time.
 */
using Quartz;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    using Telvevan.Core;
    using Telvevan.Core.Data;
    using Telvevan.Core.Presentation;
    using Telvevan.FibroViewLite.Client;
    using Telvevan.FibroViewLite.Connectivity;

    public class QuartzTaskViewModel : ViewModelBase
    {
        private readonly ITaskWizardServiceProxy _taskEditService;
        private ObservableCollection<TaskEditInfo> taskEditInfos;
        private TaskEditInfo selectedTaskedit;
        /// <summary>
        /// Builds the commands and starts with an empty collection, so bindings have a list before
        /// the first refresh replaces it.
        /// </summary>
        public QuartzTaskViewModel(IServiceContainer container) : base(container)
        {

            _taskEditService = container.Resolve<ITaskWizardServiceProxy>();
            TaskEditInfos = new ObservableCollection<TaskEditInfo>();
            CreateTaskCommand = new RelayCommand(CreateTask);
            RefershTaskCommand = new RelayCommand(RefreshTask);
            StarTaskCommand = new RelayCommand<TaskEditInfo>(StartTask);
            StopTaskCommand = new RelayCommand<TaskEditInfo>(StopTask);
            EditQuzrtzTaskCommand = new RelayCommand<TaskEditInfo>(EditQuartzTask);

        }
        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            RefreshTask();
        }
        private void EditQuartzTask(TaskEditInfo task)
        {
            try
            {
                if (task != null)
                {
                    // A null parameter is ignored; the task becomes the payload of the edit
                    // window, which loads it for editing.
                    OpenTaskEditView(task);
                }
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message);
                _log.Error(ex);
            }
        }
        private void StopTask(TaskEditInfo task)
        {
            try
            {
                if (task != null)
                {
                    // The service call is started on the thread pool and not awaited, so the catch
                    // below only covers errors raised before Task.Run returns.
                    Task.Run(async () =>
                    {
                        var rets = await _taskEditService.StopTask(task.ID);
                        // A null reply counts as failure; otherwise the reply's Value is shown as
                        // the message, and Key true also reloads the list.
                        if (rets != null)
                        {
                            if (rets.Key)
                            {
                                RefreshTask();
                            }
                            ShowMessage(rets.Value ?? "");
                        }
                        else
                        {
                            ShowMessage("停止失败,请检查通道是否启用或者其他错误");
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message);
                _log.Error(ex);
            }
        }
        private void RefreshTask()
        {
            try
            {
                // The reply's Key is the success flag, and its Value is a pair holding an error
                // message in Key and the task list in Value.
                Task.Run(async () =>
                {
                    var data = await _taskEditService.GetAllTaskWizar();
                    // The bound collection is swapped on the UI thread at ApplicationIdle
                    // priority, because this lambda runs on a thread-pool thread.
                    ExecuteOnUIThread(() =>
                    {
                        if (data.Key)
                        {
                            // Assigning a new collection through the property, rather than filling
                            // the old one, makes SetProperty raise the change for the bound list.
                            TaskEditInfos = new ObservableCollection<TaskEditInfo>(data.Value.Value);
                        }
                        else
                        {
                            _log.Error(data.Value.Key ?? "");
                            ShowMessage(data.Value.Key ?? "");
                        }
                    }, DispatcherPriority.ApplicationIdle);
                });
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message);
                _log.Error(ex);
            }
        }
        private void StartTask(TaskEditInfo task)
        {
            try
            {
                if (task != null)
                {
                    // The script is validated for every task, but the result only blocks the start
                    // when the trigger is CronTrigger; other trigger types start even with an
                    // empty script.
                    var (result, meg) = Validate(task.CustomScript);
                    if (!result && task.TaskTriggerEnum == TaskTriggerEnum.CronTrigger)
                    {
                        ShowMessage("启动失败,触发器内容验证失败！");
                        return;
                    }
                    Task.Run(async () =>
                    {
                        var rets = await _taskEditService.StarTask(task.ID);
                        if (rets != null)
                        {
                            if (rets.Key)
                            {
                                RefreshTask();
                            }
                            ShowMessage(rets.Value ?? "");
                        }
                        else
                        {
                            ShowMessage("启动失败,请检查通道是否启用或者其他错误");
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message);
                _log.Error(ex);
            }
        }
        /// <summary>
        /// Returns a success flag and a message. Null or whitespace input fails before parsing.
        /// Otherwise Quartz parses the text; for example "0 0 12 * * ?" parses and has a next noon
        /// after now, giving true, while an expression that parses but has no fire time after now
        /// fails. Parse errors arrive as FormatException, and any other exception is turned into a
        /// failure message.
        /// </summary>
        public (bool, string) Validate(string quartzExpression)
        {
            if (string.IsNullOrWhiteSpace(quartzExpression))
            {
                return (false, "Cron表达式不能为空");
            }

            try
            {
                var expression = new CronExpression(quartzExpression);
                var nextValidTime = expression.GetNextValidTimeAfter(DateTimeOffset.Now);
                if (!nextValidTime.HasValue)
                {
                    return (false, "Cron表达式没有有效的未来触发时间");
                }
                else
                {
                    return (true, "验证通过");
                }
            }
            catch (FormatException ex)
            {
                return (false, "Cron表达式格式错误: " + ex.Message);
            }
            catch (Exception ex)
            {
                return (false, "验证异常: " + ex.Message);
            }
        }
        private void CreateTask()
        {
            // A null payload tells the edit window to start a new task.
            OpenTaskEditView(null);
        }
        public RelayCommand CreateTaskCommand { get; set; }

        public RelayCommand RefershTaskCommand { get; set; }
        public RelayCommand<TaskEditInfo> EditQuzrtzTaskCommand { get; set; }
        public RelayCommand<TaskEditInfo> StarTaskCommand { get; set; }
        public RelayCommand<TaskEditInfo> StopTaskCommand { get; set; }
        /// <summary>
        /// Resolved by OpenTaskEditView on first use and reused for every later create or edit.
        /// </summary>
        public ChildWindowCommand _openQuartzTaskViewCommand { get; set; }
        public ObservableCollection<TaskEditInfo> TaskEditInfos
        {
            get
            {
                return this.taskEditInfos;
            }

            set
            {
                this.SetProperty(ref this.taskEditInfos, value, () => this.TaskEditInfos);
            }
        }
        public TaskEditInfo SelectedTaskedi
        {
            get
            {
                return this.selectedTaskedit;
            }

            set
            {
                this.SetProperty(ref this.selectedTaskedit, value, () => this.SelectedTaskedi);
            }
        }
        private void OpenTaskEditView(TaskEditInfo task)
        {
            if (_openQuartzTaskViewCommand == null)
            {
                // The window options fix the view name, an 800 by 500 modal size and the title;
                // the callback reloads the task list when the window reports back.
                this._openQuartzTaskViewCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions
                {
                    View = $"ConnectivityModuleTaskEditView",
                    Size = new System.Windows.Size(800, 500),
                    Title = "创建定时计划任务",
                    OpenModal = true,
                    CanClose = true,
                    CanExecute = () => true,
                    Callback = (c) =>
                    {
                        RefreshTask();
                    }
                }));
            }
            // The task, or null for a new one, is passed as the window's payload.
            _openQuartzTaskViewCommand.Execute(task);
        }

    }
}
