/*
 * Reuses the DICOM setting editor with the interval controls collapsed, overriding the base
 * constructor's choice.
 */
using Telvevan.Core;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    public class DicomReportPublisherEditorView : DicomSettingEditorView
    {
        public DicomReportPublisherEditorView(IServiceContainer container) : base(container)
        {
            SetWorklistSettingVisible(true);
        }
    }
}
