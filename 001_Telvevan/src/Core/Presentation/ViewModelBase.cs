using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Telvevan.Core.Helpers;
using Telvevan.FibroViewLite.Client;

namespace Telvevan.Core.Presentation
{
    /// <summary>
    /// Base of every view model. It takes the common services from the container, binds itself to
    /// its view in Init, finds the view's container (main window or child window) when the view
    /// loads, tracks the server connection and the busy state, and shows messages and
    /// notifications on the UI thread.
    /// </summary>
    public abstract class ViewModelBase : BindableBase, IActiveAware
    {
        protected IServiceContainer _container;
        protected IConfiguration _configuration;
        protected ILogger _log;
        protected IServiceManager _serviceManager;
        protected IMessageService _messageService;
        protected IConfigurationService _configurationService;
        protected IEnumHelper _enumHelper;
        protected ActivationInfo _activationInfo;
        protected IView _view;

        private bool _isBusy;
        private string _busyContent;
        private bool _isActive;
        private IViewContainer _viewContainer;
        private readonly HashSet<string> _dirtyProperties = new HashSet<string>();

        /// <summary>For design-time data: no services.</summary>
        protected ViewModelBase()
        {
        }

        protected ViewModelBase(IServiceContainer container)
        {
            _container = container;
            if (container == null)
                return;

            _configuration = container.Resolve<IConfiguration>();
            _log = container.Resolve<ILogger>();
            _serviceManager = container.Resolve<IServiceManager>();
            _messageService = container.Resolve<IMessageService>();
            _configurationService = container.Resolve<IConfigurationService>();
            _enumHelper = container.Resolve<IEnumHelper>();

            // Weak subscriptions: the long-lived service manager does not keep every view model alive.
            WeakEventManager<IServiceManager, EventArgs>.AddHandler(_serviceManager, nameof(IServiceManager.ServiceConnected), ServiceManager_ServiceConnected);
            WeakEventManager<IServiceManager, EventArgs>.AddHandler(_serviceManager, nameof(IServiceManager.ServiceDisconnected), ServiceManager_ServiceDisconnected);
        }

        #region View

        /// <summary>
        /// The main window or child window that hosts the view; found when the view loads.
        /// </summary>
        public IViewContainer ViewContainer
        {
            get => _viewContainer;
            protected set => SetProperty(ref _viewContainer, value);
        }

        public virtual void Init(IView view)
        {
            _view = view ?? throw new ArgumentNullException(nameof(view));
            view.DataContext = this;
            view.Loaded += View_Loaded;
        }

        /// <summary>True once the view has loaded.</summary>
        public bool ViewLoaded { get; private set; }

        private void View_Loaded(object sender, RoutedEventArgs e)
        {
            ViewLoaded = true;
            ViewContainer = FindViewContainer(_view as DependencyObject);
            OnViewContainerFound();
            OnViewLoaded();
        }

        /// <summary>
        /// Walks up from the view to the nearest element whose data context is a view container.
        /// </summary>
        protected virtual IViewContainer FindViewContainer(DependencyObject obj)
        {
            var current = GetParent(obj);
            while (current != null)
            {
                if (current is FrameworkElement fe && fe.DataContext is IViewContainer container && !ReferenceEquals(container, this))
                    return container;
                current = GetParent(current);
            }
            return null;
        }

        private static DependencyObject GetParent(DependencyObject obj)
        {
            if (obj == null)
                return null;
            DependencyObject parent = null;
            if (obj is Visual || obj is System.Windows.Media.Media3D.Visual3D)
                parent = VisualTreeHelper.GetParent(obj);
            return parent ?? LogicalTreeHelper.GetParent(obj);
        }

        /// <summary>True when running inside a XAML designer.</summary>
        public bool IsInDesignMode()
        {
            return DesignerProperties.GetIsInDesignMode(new DependencyObject());
        }

        internal virtual void OnViewContainerFound()
        {
        }

        protected virtual void OnViewLoaded()
        {
        }

        #endregion

        #region State

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        public string BusyContent
        {
            get => _busyContent;
            set => SetProperty(ref _busyContent, value);
        }

        public void SetBusy(bool isBusy, string message = null)
        {
            ExecuteOnUIThread(() =>
            {
                BusyContent = message;
                IsBusy = isBusy;
            });
        }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (SetProperty(ref _isActive, value))
                    OnActiveChanged(value);
            }
        }

        protected virtual void OnActiveChanged(bool isActive)
        {
        }

        public bool IsConnected => _serviceManager?.IsConnected ?? false;

        private void ServiceManager_ServiceConnected(object sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(IsConnected));
            OnServiceConnected(sender, e);
        }

        private void ServiceManager_ServiceDisconnected(object sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(IsConnected));
            OnServiceDisconnected(sender, e);
        }

        protected virtual void OnServiceConnected(object sender, EventArgs e)
        {
        }

        protected virtual void OnServiceDisconnected(object sender, EventArgs e)
        {
        }

        /// <summary>Marks a property as changed by the user (or, with false, as unchanged).</summary>
        protected void SetDirty(string propertyName, bool isDirty = true)
        {
            lock (_dirtyProperties)
            {
                if (isDirty)
                    _dirtyProperties.Add(propertyName);
                else
                    _dirtyProperties.Remove(propertyName);
            }
        }

        /// <summary>True when the property was marked changed since the last ClearDirtyCheck.</summary>
        protected bool IsDirty(string propertyName)
        {
            lock (_dirtyProperties)
                return _dirtyProperties.Contains(propertyName);
        }

        /// <summary>True when a property was marked changed since the last ClearDirtyCheck.</summary>
        protected bool HasChange()
        {
            lock (_dirtyProperties)
                return _dirtyProperties.Count > 0;
        }

        protected void ClearDirtyCheck()
        {
            lock (_dirtyProperties)
                _dirtyProperties.Clear();
        }

        #endregion

        #region Threads

        private Dispatcher GetDispatcher()
        {
            return (_view as DispatcherObject)?.Dispatcher ?? Application.Current?.Dispatcher;
        }

        /// <summary>
        /// Queues the action on the UI thread at the given priority; without a UI thread (no WPF
        /// application) it runs at once.
        /// </summary>
        public void ExecuteOnUIThread(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            var dispatcher = GetDispatcher();
            if (dispatcher == null)
                action();
            else
                dispatcher.BeginInvoke(action, priority);
        }

        public void ExecuteOnUIThread<T>(Action<T> action, T arg, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            ExecuteOnUIThread(() => action(arg), priority);
        }

        public void ExecuteOnUIThread<T>(T arg, DispatcherPriority priority, Action<T> action)
        {
            ExecuteOnUIThread(() => action(arg), priority);
        }

        public void ExecuteOnUIThread<T1, T2>(Action<T1, T2> action, T1 arg1, T2 arg2, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            ExecuteOnUIThread(() => action(arg1, arg2), priority);
        }

        /// <summary>
        /// Runs the action on the thread pool; an exception it throws is logged.
        /// </summary>
        public void ExecuteOnBackgroundThread(Action action)
        {
            Task.Run(action).ContinueWith(t => _log?.Error(t.Exception?.GetBaseException()?.Message, t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }

        public void ExecuteOnBackgroundThread(Func<Task> action)
        {
            Task.Run(action).ContinueWith(t => _log?.Error(t.Exception?.GetBaseException()?.Message, t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }

        #endregion

        #region Messages

        public void ShowMessage(string message, int duration = 2000, int height = 80)
        {
            ExecuteOnUIThread(() => _messageService?.ShowMessage(message, duration, height));
        }

        public void ShowErrorMessage(Exception exception)
        {
            _log?.Error(exception?.Message, exception);
            ExecuteOnUIThread(() => _messageService?.ShowExceptionMessage(exception));
        }

        /// <summary>
        /// Shows the notification over the view's container; a view outside any container shows it
        /// as a message.
        /// </summary>
        public void ShowNotification(NotificationType type, string title, string content = null)
        {
            ExecuteOnUIThread(() =>
            {
                var container = ViewContainer;
                if (container != null)
                    container.ShowNotification(type, title, content);
                else
                    _messageService?.ShowMessage(string.IsNullOrEmpty(content) ? title : title + Environment.NewLine + content);
            });
        }

        public void ShowErrorNotification(Exception exception)
        {
            _log?.Error(exception?.Message, exception);
            ShowNotification(NotificationType.Exception, exception?.Message);
        }

        public void ShowSendMessage(string fromName, string toName, string msgType, string title, string content, Action onClick)
        {
            ExecuteOnUIThread(() => _messageService?.ShowSendMessage(fromName, toName, msgType, title, content, onClick));
        }

        /// <summary>
        /// Opens the view registered under viewName as a modal child window of the given size; the payload goes
        /// to its view model and the callback gets the result when it closes.
        /// </summary>
        protected void OpenChildWindow(string viewName, string title, double width, double height, Action<ChildWindowResult> callback, object payload = null)
        {
            var command = _container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions
            {
                View = viewName,
                Title = title,
                Size = new Size(width, height),
                OpenModal = true,
                CanClose = true,
                Callback = callback,
            }));
            command.Execute(payload);
        }

        public MessageDialogResult ShowOkCancelDialog(string message, string caption, MessageBoxImage image = MessageBoxImage.None)
        {
            var result = CustomMessageBox.Show(message, caption, MessageBoxButton.OKCancel, image);
            return result == MessageBoxResult.OK ? MessageDialogResult.OK : MessageDialogResult.Cancel;
        }

        #endregion

        #region Configuration

        /// <summary>The local configuration (the one GetConfigValue reads).</summary>
        public IConfiguration Configuration => _configuration;

        public T GetConfigValue<T>(string key)
        {
            return _configuration.GetValue<T>(key);
        }

        /// <summary>
        /// Sets the local setting and saves the configuration.
        /// </summary>
        public void SetConfigValue<T>(string key, T value)
        {
            _configuration.SetValue(key, value);
            _configuration.Save();
        }

        #endregion
    }
}
