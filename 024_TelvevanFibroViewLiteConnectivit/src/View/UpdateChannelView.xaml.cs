using Telvevan.FibroViewLite.Connectivity.ViewModel;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// Reuses the new-channel form for editing.
    /// </summary>
    public class UpdateChannelView : NewChannelView
    {
        public UpdateChannelView(NewChannelViewModel vm)
            : base(vm)
        {
            // Passes false to SetVisible to alter the inherited form for editing.
            SetVisible(false);
        }
    }
}
