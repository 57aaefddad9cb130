using System;
using System.Collections.Concurrent;

namespace Telvevan.Core.Presentation
{
    /// <summary>
    /// Opens the view registered under options.View as a child window; the command parameter
    /// becomes the payload the view model receives. Resolved from the container with
    /// NamedParameter("options", OpenWindowOptions).
    /// </summary>
    public class ChildWindowCommand : RelayCommand
    {
        // Views opened with ReuseWindowIfOpened that are still open, by view name.
        private static readonly ConcurrentDictionary<string, IViewContainer> _openedWindows = new ConcurrentDictionary<string, IViewContainer>();

        private readonly IServiceContainer _container;
        private readonly IChildWindowService _childWindowService;
        private readonly OpenWindowOptions _options;

        public ChildWindowCommand(IServiceContainer container, IChildWindowService childWindowService, OpenWindowOptions options)
            : base(() => { }, options?.CanExecute)
        {
            _container = container ?? throw new ArgumentNullException(nameof(container));
            _childWindowService = childWindowService ?? throw new ArgumentNullException(nameof(childWindowService));
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public override void Execute(object parameter)
        {
            var viewName = _options.View;
            if (_options.ReuseWindowIfOpened && viewName != null && _openedWindows.ContainsKey(viewName))
                return;

            if (!_container.TryResolveNamed<IView>(viewName, out var view))
                throw new InvalidOperationException($"View '{viewName}' is not registered.");

            var size = _options.Size;
            var content = new ChildWindowContent
            {
                View = view,
                Payload = parameter,
                Title = _options.Title,
                Width = size.IsEmpty || size.Width <= 0 ? (double?)null : size.Width,
                Height = size.IsEmpty || size.Height <= 0 ? (double?)null : size.Height,
                FullScreen = _options.FullScreen,
                CanClose = _options.CanClose,
                Modal = _options.OpenModal,
                HiddenHeader = _options.HiddenHeader,
                CanMaximize = _options.CanMaximize,
                Margin = _options.Margin,
                Callback = _options.Callback,
            };

            if (_options.ReuseWindowIfOpened && viewName != null)
            {
                var callback = _options.Callback;
                content.Callback = r =>
                {
                    _openedWindows.TryRemove(viewName, out _);
                    callback?.Invoke(r);
                };
                var window = _childWindowService.Show(content);
                _openedWindows[viewName] = window;
            }
            else
            {
                _childWindowService.Show(content);
            }
        }
    }
}
