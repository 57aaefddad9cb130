/*
 * Exposes a folder pickup listener's settings for editing. ContentType, Path and FileFilter read
 * and write straight through to the FileSystemListenerSetting held in Setting, raising a change
 * notification only when the value actually differs. Setting must be assigned before any of these
 * properties is read or written.
 */
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.Listeners;

namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    /// <summary>
    /// 文件夹 Pickup 编辑器的 viewmodel
    /// </summary>
    public class FolderPickupEditorViewModel : ViewModelBase
    {
        public FolderPickupEditorViewModel(IServiceContainer container) : base(container)
        {
        }

        /// <summary>
        /// One array shared by every instance and returned as is by AvaliableContentTypes; the
        /// choices are Auto, Text and Binary.
        /// </summary>
        private static ContentTypes[] _types = new ContentTypes[] { ContentTypes.Auto, ContentTypes.Text, ContentTypes.Binary };

        public ContentTypes[] AvaliableContentTypes => _types;
        private ContentTypes _type = ContentTypes.Auto;


        /// <summary>
        /// Fixed to FolderPickup, with no setter.
        /// </summary>
        public InBoundMethod Method { get; } = InBoundMethod.FolderPickup;
        public FileSystemListenerSetting Setting { get; set; }

        public ContentTypes ContentType
        {
            get => Setting.ContentType;
            set
            {
                // Comparing first means a binding that writes back the same value raises no change
                // notification.
                if (Setting.ContentType != value)
                {
                    Setting.ContentType = value;
                    RaisePropertyChanged(nameof(ContentType));
                }
            }
        }
        public string Path
        {
            get
            {
                return Setting.Path;
            }
            set
            {
                if (Setting.Path != value)
                {
                    Setting.Path = value;
                    RaisePropertyChanged(nameof(Path));
                }
            }
        }
        public string FileFilter
        {
            get => Setting.FileFilter;
            set
            {
                if (Setting.FileFilter != value)
                {
                    Setting.FileFilter = value;
                    RaisePropertyChanged(nameof(FileFilter));
                }
            }
        }
    }
}
