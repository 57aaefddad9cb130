/*
 * Routes child-window requests to whichever container is currently attached. Attach stores the
 * container, sets IsReady and raises Ready. Detach clears it only when given the same container.
 * Show forwards content to the container's Add, and throws while none is attached, so callers need
 * to wait for Ready or check IsReady first.
 */
using System;
using Telvevan.Core.Presentation;

namespace Telvevan.FibroViewLite.Desktop
{
    public class ChildWindowService : IChildWindowService
    {
        private IChildWindowContainer _childWindowContainer;

        public bool IsReady { get; set; }

        public event EventHandler Ready;

        public void Attach(IChildWindowContainer childWindowContainer)
        {
            _childWindowContainer = childWindowContainer;
            IsReady = true;
            Ready?.Invoke(this, new EventArgs());
        }

        public void Detach(IChildWindowContainer childWindowContainer)
        {
            // A container that detaches after another one has been attached leaves the newer
            // container and IsReady untouched.
            if (_childWindowContainer == childWindowContainer)
            {
                _childWindowContainer = null;
                IsReady = false;
            }
        }

        public IViewContainer Show(ChildWindowContent content)
        {
            if (_childWindowContainer != null)
            {
                return _childWindowContainer.Add(content);
            }
            throw new Exception("Child Window Container is unavailable");
        }

        /// <summary>
        /// Closes the open child windows that match (e.g. the alarm windows the report screen
        /// closes after publishing); called on the UI thread.
        /// </summary>
        public void CloseWhere(Func<ChildWindowViewmodel, bool> match)
        {
            (_childWindowContainer as View.ChildWindowContainer)?.CloseWhere(match);
        }
    }
}
