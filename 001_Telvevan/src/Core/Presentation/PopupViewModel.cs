namespace Telvevan.Core.Presentation
{
    /// <summary>
    /// View model of a view opened as a child window: it receives the opener's payload when the
    /// view loads and closes its window with a result and a payload for the opener's callback.
    /// </summary>
    public abstract class PopupViewModel : ViewModelBase
    {
        protected PopupViewModel(IServiceContainer container) : base(container)
        {
        }

        internal override void OnViewContainerFound()
        {
            OnSetpayload(ViewContainer?.Payload);
        }

        protected virtual void OnSetpayload(object payload)
        {
        }

        protected void Close(bool? result, object payload = null)
        {
            var container = ViewContainer;
            if (container == null)
                return;
            container.Payload = payload;
            container.Close(result);
        }
    }
}
