// Stand-in for Telerik.ReportViewer.Wpf (not served by any registry): the arguments of the viewer's export-end
// notification (the name of the document written).
using System;

namespace Telerik.ReportViewer.Common
{
    public class ExportEndEventArgs : EventArgs
    {
        public ExportEndEventArgs(string documentName)
        {
            DocumentName = documentName;
        }

        public string DocumentName { get; set; }
    }
}
