/*
 * Has two registration paths for data management screens. RegisterViews names the main screen and
 * makes its view and view model singletons. RegisterClientSideViews names that same screen again,
 * but with plain Register. It then adds statistics, report, pie chart zoom, expression and
 * template screens, each as a named view plus a view and view model pair. Every key is a string
 * literal equal to its view's type name.
 */
using Telvevan.Core.Modularity;
using Telvevan.FSConnect.DataManagement.View;
using Telvevan.FSConnect.DataManagement.ViewModel;

namespace Telvevan.FSConnect.DataManagement
{
    public partial class DataManagementModule
    {
        partial void RegisterViews(IModuleRegistrationContext context)
        {
            context.RegisterView("DataManagementView", typeof(DataManagementView));             
            // Singletons here, while RegisterClientSideViews registers these same two types with
            // plain Register.
            context.RegisterSingleton(typeof(DataManagementView));
            context.RegisterSingleton(typeof(DataManagementViewModel));  
        }

        partial void RegisterClientSideViews(IModuleRegistrationContext context)
        {
            // The key is the same as in RegisterViews, so navigation by "DataManagementView" works
            // whichever path ran.
            context.RegisterView("DataManagementView", typeof(DataManagementView));
            context.Register(typeof(DataManagementView));
            context.Register(typeof(DataManagementViewModel));
            //数据统计
            context.RegisterView("DataStatisticsView", typeof(DataStatisticsView));
            context.Register(typeof(DataStatisticsView));
            context.Register(typeof(DataStatisticsViewModel));
            //统计报表
            context.RegisterView("DataStatisticsReportView", typeof(DataStatisticsReportView));
            context.Register(typeof(DataStatisticsReportView));
            context.Register(typeof(DataStatisticsReportViewModel));
            //PieChartZoomView
            context.RegisterView("PieChartZoomView", typeof(PieChartZoomView));
            context.Register(typeof(PieChartZoomView));
            context.Register(typeof(PieChartZoomViewModel));
            //高级查询
            context.RegisterView("ExpressionView", typeof(ExpressionView));
            context.Register(typeof(ExpressionView));
            context.Register(typeof(ExpressionViewModel));
            // The key keeps the type's own spelling, "Templete", so the two must be changed
            // together.
            context.RegisterView("ExpressionTempleteView", typeof(ExpressionTempleteView));
            context.Register(typeof(ExpressionTempleteView));
            context.Register(typeof(ExpressionTempleteViewModel));

            //检查统计
            context.RegisterView("ReportStatisticsView", typeof(ReportStatisticsView));
            // Like every screen on this path, the view and view model are registered with plain
            // Register rather than as singletons.
            context.Register(typeof(ReportStatisticsView));
            context.Register(typeof(ReportStatisticsViewModel));

            //通过个数统计
            context.RegisterView("ReportPassStatisticsView", typeof(ReportPassStatisticsView));
            context.Register(typeof(ReportPassStatisticsView));
            context.Register(typeof(ReportPassStatisticsViewModel));
        }
    }
}
