/*
 * View model for the share-folder pickup editor, built from a service container passed to the base
 * class.
 */
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.Core;
using Telvevan.Core.ApiService;
using System.Security.AccessControl;
using Telerik.Windows.Controls.GridView;
using System.Windows;
namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    public class ShareFolderPickupEditorViewModel : ViewModelBase
    {

        /// <summary>
        /// Read-only and set at initialization, so every instance reports FilePickup.
        /// </summary>
        public InBoundMethod Method { get; } = InBoundMethod.FilePickup;

        public ShareFolderPickupEditorViewModel(IServiceContainer container): base(container)
        {
        }
    }    

}
