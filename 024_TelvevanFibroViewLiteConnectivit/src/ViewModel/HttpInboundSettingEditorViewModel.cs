/*
 * Holds the content-type choice for an HTTP inbound setting: a fixed list of Json and Xml to pick
 * from, and the selected value, which raises a change notification only when it actually changes.
 */
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Presentation;

namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    public class HttpInboundSettingEditorViewModel : ViewModelBase
    {
        private Model.ContentTypes _type;

        public HttpInboundSettingEditorViewModel(IServiceContainer container) : base(container)
        {
        }

        /// <summary>
        /// Shared by all instances and returned directly by AvaliableContentTypes.
        /// </summary>
        private static Model.ContentTypes[] _types = new[]
        {
               Model.ContentTypes.Json ,
               Model.ContentTypes.Xml
            };

        public Model.ContentTypes[] AvaliableContentTypes
        {
            get
            {
                return _types;
            }
        }

        public Model.ContentTypes ContentType
        {
            get
            {
                return _type;
            }
            set
            {
                if (_type != value)
                {
                    _type = value;
                    RaisePropertyChanged("ContentType");
                }
            }
        }
    }
}
