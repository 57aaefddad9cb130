using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Telvevan.Core.Presentation
{
    /// <summary>
    /// One open child window: the item the child-window container lists and binds its window
    /// template to. It is the view container of the view it shows: the view model reads Payload
    /// from it, shows notifications over it and closes it; closing removes it from the container
    /// and runs the opener's callback with the result and the payload.
    /// </summary>
    public class ChildWindowViewmodel : BindableBase, IViewContainer
    {
        private readonly ChildWindowContent _content;
        private readonly IChildWindowContainer _container;
        private string _title;
        private bool _isMaximized;
        private bool _closed;

        public ChildWindowViewmodel(int id, ChildWindowContent content, IChildWindowContainer container)
        {
            ID = id;
            _content = content ?? throw new ArgumentNullException(nameof(content));
            _container = container;
            _title = content.Title;
            Payload = content.Payload;
            CloseCommand = new RelayCommand(() => Close(false), () => CanClose);
            MaximizeCommand = new RelayCommand(() => IsMaximized = !IsMaximized, () => CanMaximize);
        }

        public int ID { get; }

        /// <summary>The view shown in the window.</summary>
        public IView View => _content.View;

        public object Payload { get; set; }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public double? Width => _content.Width;

        public double? Height => _content.Height;

        public bool FullScreen => _content.FullScreen;

        public bool CanClose => _content.CanClose;

        public bool Modal => _content.Modal;

        public bool HiddenHeader => _content.HiddenHeader;

        public bool CanMaximize => _content.CanMaximize;

        public Thickness Margin => _content.Margin;

        public bool IsMaximized
        {
            get => _isMaximized;
            set => SetProperty(ref _isMaximized, value);
        }

        public ICommand CloseCommand { get; }

        public ICommand MaximizeCommand { get; }

        public ObservableCollection<Notification> Notifications { get; } = new ObservableCollection<Notification>();

        public IDispatcher Dispatcher => _container?.Dispatcher;

        public void Close(bool? result)
        {
            if (_closed)
                return;
            _closed = true;

            _container?.Remove(this);
            _content.Callback?.Invoke(new ChildWindowResult { Result = result, Payload = Payload });
        }

        /// <summary>
        /// Shows the notification over this window; exceptions stay 5 s, the others 2 s.
        /// </summary>
        public int ShowNotification(NotificationType type, string title, string content)
        {
            var notification = new Notification(this, type, title, content);
            Notifications.Add(notification);
            AutoRemove(notification);
            return notification.ID;
        }

        public void RemoveNotification(int id)
        {
            var n = Notifications.FirstOrDefault(x => x.ID == id);
            if (n != null)
                Notifications.Remove(n);
        }

        private async void AutoRemove(Notification notification)
        {
            await Task.Delay(notification.Type == NotificationType.Exception ? 5000 : 2000);
            var dispatcher = Dispatcher;
            if (dispatcher != null)
                await dispatcher.BeginInvoke(DispatcherPriority.Background, new Action<int>(RemoveNotification), notification.ID);
            else
                RemoveNotification(notification.ID);
        }
    }
}
