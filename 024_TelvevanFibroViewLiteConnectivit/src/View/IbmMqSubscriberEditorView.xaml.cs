namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// ibm mq subscriber view
    /// </summary>
    public class IbmMqSubscriberEditorView : IbmMqConnectionEditorView
    {
        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="container"></param>
        public IbmMqSubscriberEditorView(Core.IServiceContainer container) : base(container)
        {
            // The base constructor has already collapsed the interval controls, so this call runs
            // after it and shows them for the subscriber.
            SetIntervalVisible(true);
        }
    }
}
