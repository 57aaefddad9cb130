using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using System;
using Telvevan.FibroViewLite.Plugin;
using ESCloudPlugin;
using System.Net.Http;
using Newtonsoft.Json;
using AutoPrintReportPlugin;
using Telerik.ReportViewer.Wpf;
using AutoExportPlugin;
using Telerik.Reporting;
using System.Windows;
using Telerik.Reporting.Processing;
using Telerik.Windows.Controls;
using System.Windows.Controls;
using System.Windows.Xps.Serialization;
using System.Windows.Xps;
using System.IO.Packaging;
using Telvevan.Common;
using Telvevan.Core.Common;
using Telvevan.FibroViewLite.Desktop.View;
using static Telvevan.FSConnect.Localization.Resources;
using real = System.Double;
using Telvevan.Core.Modularity;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public partial class ExamReportDetailViewModel : ViewModelBase
    {
    }
}
