/*
 * Declares an empty settings class that has only a parameterless constructor.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Messaging;
using Telvevan.Core.Presentation;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class ReportViewerSetting
    {
        public ReportViewerSetting()
        {

        }
    }
}
