/*
 * Registers the connectivity module's WPF screens and editors with the registration context.
 * RegisterView gives a view a name it can be navigated to, while Register<T> adds a view or view
 * model type to the container so it can be constructed. Because RegisterViews is a partial method,
 * if no part of ConnectivityModule implements it, every call to it is dropped at compile time.
 */
using Telvevan.Core.Modularity;
using Telvevan.FibroViewLite.Connectivity.View;
using Telvevan.FibroViewLite.Connectivity.ViewModel;

namespace Telvevan.FibroViewLite.Connectivity
{
    public partial class ConnectivityModule
    {
        /// <summary>
        /// The WPF screens and their view models, moved out of OnRegister so that the server
        /// (Mono, no WPF) never compiles a method naming them.
        /// </summary>
        partial void RegisterViews(IModuleRegistrationContext context)
        {
            // These three screens get navigation names here, but their types and view models are
            // registered further down, under the second Message Template Management heading.
            context.RegisterView("ConnectivityManagementView", typeof (ConnectivityManagementView));
            context.RegisterView("MessageManagementView", typeof (MessageManagementView));
            context.RegisterView("MessageEditView", typeof (MessageEditView));

            // Message Template Management
            context.RegisterView("MessageTemplateManagementView", typeof (MessageTemplateManagementView));
            // The three channel views get navigation names only. No Register call in this method
            // names NewChannelView, UpdateChannelView or ChannelEditorView, and of their possible
            // companions only NewChannelViewModel and ChannelEditorViewModel are added below.
            context.RegisterView("NewChannelView", typeof (NewChannelView));
            context.RegisterView("UpdateChannelView", typeof (UpdateChannelView));
            context.RegisterView("ChannelEditorView", typeof (ChannelEditorView));
            context.RegisterView("MessageTemplateEditView", typeof (MessageTemplateEditView));
            context.RegisterView("MessagePickerView", typeof (MessagePickerView));
            context.RegisterView("AuditLogManagementView", typeof (AuditLogManagementView));
            // Each view is both named for navigation and registered as a type, so it can be
            // looked up by name and constructed by the container.
            context.Register<AuditLogManagementView>();
            context.Register<AuditLogManagementViewModel>();

            // From here on each screen follows the same three-step pattern: a navigation name,
            // then the view type, then its view model.
            context.RegisterView("InstitutionManagementView", typeof(InstitutionManagementView));
            context.Register<InstitutionManagementView>();
            context.Register<InstitutionManagementViewModel>();

            context.RegisterView("EditInstitutionView", typeof (EditInstitutionView));
            context.Register<EditInstitutionView>();
            context.Register<EditInstitutionViewModel>();

            context.RegisterView("ViewInstitutionView", typeof (ViewInstitutionView));
            context.Register<ViewInstitutionView>();
            context.Register<ViewInstitutionViewModel>();


            // Quartz查询界面
            context.RegisterView("QuartzTaskView", typeof (QuartzTaskView));
            context.Register<QuartzTaskView>();
            context.Register<QuartzTaskViewModel>();

            // Task编辑界面
            context.RegisterView("TaskEditView", typeof(TaskEditView));
            context.Register<TaskEditView>();
            context.Register<TaskEditViewModel>();

            // MessagePickerView was named for navigation earlier in the method; only its view and
            // view model types are added here.
            context.Register<MessagePickerView>();
            context.Register<MessagePickerViewModel>();

            // Message Template Management
            context.Register<ConnectivityManagementView>();
            context.Register<ConnectivityManagementViewModel>();
            context.Register<MessageManagementView>();
            context.Register<MessageManagementViewModel>();
            context.Register<MessageEditView>();
            context.Register<MessageEditViewModel>();
            context.Register<NewChannelViewModel>();
            // ChannelLogViewer and every editor view after it get no RegisterView name in this
            // method, so they can be resolved only by type and not by navigation name.
            context.Register<ChannelLogViewer>();
            context.Register<ChannelLogViewerViewModel>();
            context.Register<ChannelEditorViewModel>();
            context.Register<MessageTemplateManagementView>();
            context.Register<MessageTemplateManagementViewModel>();
            context.Register<MessageTemplateEditView>();
            context.Register<MessageTemplateEditViewModel>();

            // BlankEditorView is registered with no matching view model. The database editors
            // follow the view-then-view-model order, with both views listed before both view
            // models.
            context.Register<BlankEditorView>();
            context.Register<DbConnectionEditorView>();
            context.Register<DbPollingEditorView>();
            context.Register<DbConnectionEditorViewModel>();
            context.Register<DbPollingEditorViewModel>();

            // The three IBM MQ views share two view models. There is no separate view model for
            // IbmMqSubscriberEditorView.
            context.Register<IbmMqConnectionEditorView>();
            context.Register<IbmMqConnectionNewEditorView>();
            context.Register<IbmMqSubscriberEditorView>();
            context.Register<IbmMqConnectionEditorViewModel>();
            context.Register<IbmMqConnectionEditorNewViewModel>();

            context.Register<FolderPickupEditorView>();
            context.Register<FolderPickupEditorViewModel>();
            context.Register<FileWriterEditorView>();
            context.Register<FileWriterEditorViewModel>();
            context.Register<DicomReportPublisherEditorView>();
            context.Register<DicomSettingEditorView>();
            context.Register<DicomSettingEditorViewModel>();
            // The MLLP listener and publisher views share the single
            // MLLPConnectionSettingViewModel. DicomReportPublisherEditorView, registered just
            // above, has no view model of its own in this method.
            context.Register<MLLPConnectionListenerSettingView>();
            context.Register<MLLPConnectionPublisherSettingView>();
            context.Register<MLLPConnectionSettingViewModel>();
            context.Register<HttpInboundSettingEditorView>();
            context.Register<HttpInboundSettingEditorViewModel>();

            // DebugView and DebugViewModel are added to the container the same way as the setting
            // editors.
            context.Register<FsWorklistWriterSettingView>();
            context.Register<FsWorklistWriterSettingViewModel>();
            context.Register<DebugView>();
            context.Register<DebugViewModel>();

            context.Register<FsConnectCommandListenerSettingView>();
            context.Register<FsConnectCommandListenerSettingViewModel>();

            context.Register<HttpSettingEditorView>();
            context.Register<HttpSettingEditorViewModel>();

            // The two ESCloud editors follow the usual pattern, each view registered directly
            // before its view model.
            context.Register<ESCloudWorklistListenerSettingEditorView>();
            context.Register<ESCloudWorklistListenerSettingEditorViewModel>();
            context.Register<ESCloudExamPublisherSettingEditorView>();
            context.Register<ESCloudExamPublisherSettingEditorViewModel>();
            // FolderPickupEditorView and its view model are registered a second time here.
            context.Register<FolderPickupEditorView>();
            context.Register<FolderPickupEditorViewModel>();
        }
    }
}
