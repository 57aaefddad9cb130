/*
 * Code-behind for the main shell window that ties view-model events to tab selection and the login
 * panel. The constructor passes the window to the view model through Init, then subscribes to
 * login success, messenger messages, main tab changes and Loaded. Messenger strings such as
 * "LoginSuccess", "LogoutSuccess" and "SetActive" show or hide the QR-code panel or bring the
 * window forward, and the login toggle sends "QRCodeLogin" or "pwdLogin" back through the same
 * messenger. Tab switches pick per-page refreshes by comparing header text, and closing may ask to
 * stop client calling before an audit entry is written in the background.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.MessageEvent;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Desktop.View;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using Telvevan.FSConnect.DataManagement.View;
using Telvevan.FSConnect.DataManagement.ViewModel;
using Microsoft.Win32;
using Telvevan.FibroViewLite.Desktop.Model;
using System.Windows.Media;
using System.Windows.Controls;

namespace Telvevan.FibroViewLite.Desktop
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window, IMainWindow
    {
        private MainViewModel _vm;
        private IDispatcher _dis;

        public MainWindow(MainViewModel vm)
        {
            InitializeComponent();
            // Runs after InitializeComponent so that its ResizeMode change overrides whatever the
            // XAML set.
            SetTabletMode();
            // Init receives the window before _vm is assigned and before any of the subscriptions
            // below exist.
            vm.Init(this);
            _vm = vm;
           
            this.Title = "VelmeTec " + _vm.AppName;
            _vm._userManager.LoginSuccessedEvent += _userManager_LoginSuccessedEvent;
            _vm._messageEvent.Register<MessageEventModel>(MessageReceived);
            mainTabControl.SelectionChanged += MainTabControl_SelectionChanged;
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        ///     确保选中的标签存在
        /// </summary>
        private void EnsureSelectedTabVisible()
        {
            var c = MyRadTabControl;
            // Returns when nothing is selected or the selection is not a RadTabItem.
            if (!(c.SelectedItem is Telerik.Windows.Controls.RadTabItem ti)) return;
            if (ti.Visibility == Visibility.Visible) return;
            // Picks the first visible tab. If every tab is hidden, t is null and the selection
            // stays as it was.
            var t = c.Items.Cast<Telerik.Windows.Controls.RadTabItem>().FirstOrDefault(item =>
                item.Visibility == Visibility.Visible);
            if (t != null) c.SelectedItem = t;
        }

        /// <summary>
        ///     初始化界面
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // When IsChecked actually changes, setting it raises ToggleButton_Checked, which sends
            // "QRCodeLogin". The panel stays collapsed under a trial license.
            if (_vm.EnableQRCodeLogin)
            {
                LoginToggleBtn.IsChecked = true;
                LoginToggleBtn.Visibility = Visibility.Visible;
                this.codeGrid.Visibility = _vm.IsTrialLicense ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        ///     标签改变事件
        /// </summary>
        private void MainTabControl_SelectionChanged(object sender, Telerik.Windows.Controls.RadSelectionChangedEventArgs e)
        {
            if (this.mainTabControl.SelectedItem is Telerik.Windows.Controls.RadTabItem mainTi)
            {
                //工作列表输入框获取焦点
                if (mainTi.Content is ContentControl content)
                {
                    if (content.Content is WorklistView wv)
                    {
                        // Focus is deferred to ApplicationIdle so it runs after the newly selected
                        // content has been loaded and rendered.
                        Dispatcher.BeginInvoke(
                            new Action(() => { wv.tbInputHisTxt.Focus(); }), DispatcherPriority.ApplicationIdle);
                    }
                }

                //数据管理界面刷新
                var mainBtm = this.mainTabControl.SelectedItem as Telerik.Windows.Controls.RadTabItem;
                // Header is compared with object.Equals, so this only matches when Header holds
                // that exact string. For this tab, the view refreshed is the one in the selected
                // inner tab of MyRadTabControl, not mainBtm's own content.
                if (mainBtm.Header.Equals("数据管理"))
                {
                    var dataTi = this.MyRadTabControl.SelectedItem as Telerik.Windows.Controls.RadTabItem;
                    if (dataTi.Content is ContentControl dataContent)
                    {
                        if (dataContent.Content is DataManagementView dataManagementView)
                        {
                            (dataManagementView.DataContext as DataManagementViewModel).Refresh();
                        }
                    }
                }

                //检查报告界面刷新
                if (mainBtm.Header.Equals("检查报告管理"))
                {
                    // For the report-management tab, the view sits directly in the main tab's
                    // ContentControl.
                    if (mainBtm.Content is ContentControl dataContent)
                    {
                        if (dataContent.Content is ExamReportDetailView examReportDetailView)
                        {
                            (examReportDetailView.DataContext as ExamReportDetailViewModel).RefreshFilterList();
                        }
                    }
                }

                //设置列表刷新
                if (mainBtm.Header.Equals("工作看板") ||
                    mainBtm.Header.Equals("检查预约管理") ||
                    mainBtm.Header.Equals("HIS集成管理") ||
                    mainBtm.Header.Equals("数据管理") ||
                    mainBtm.Header.Equals("配置管理") ||
                    mainBtm.Header.Equals("患者管理"))
                {
                    // Only the listed headers set the refresh state; any other tab leaves it as it
                    // was.
                    _vm.UpdateRefreshState(true);
                }

            }
        }

        /// <summary>
        ///     接收信息
        /// </summary>
        private void MessageReceived(MessageEventModel model)
        {
            if (model != null)
            {
                if (model.Data == "LoginSuccess")
                {
                    // Hidden, unlike Collapsed, keeps the panel's layout space.
                    codeGrid.Visibility = Visibility.Hidden;
                    EnsureSelectedTabVisible();
                }
                else if (model.Data == "LogoutSuccess")
                {
                    if (_vm.EnableQRCodeLogin)
                    {
                        // Restores the panel and rechecks the toggle, so the login mode switches
                        // back to QR code if it had been unchecked.
                        this.codeGrid.Visibility = _vm.IsTrialLicense ? Visibility.Collapsed : Visibility.Visible;
                        this.LoginToggleBtn.IsChecked = true;
                    }
                }
                else if (model?.Data == "SetActive")
                {
                    // Invoke runs the block synchronously on the application's UI thread. Setting
                    // Topmost to true and then false brings the window to the front without
                    // leaving it pinned on top, and index 1 selects the second main tab.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        WindowState = WindowState.Maximized;
                        this.Topmost = true;
                        this.Activate();
                        this.mainTabControl.SelectedIndex = 1;
                        this.Topmost = false;
                    }));
                }
            }
        }

        /// <summary>
        ///     用户登录成功后进行的操作
        /// </summary>
        private void _userManager_LoginSuccessedEvent(UserInfo obj)
        {
            // With zero or one tab this selects index 0; otherwise it selects the second tab. For
            // example, three tabs give index 1.
            if (this.mainTabControl.Items.Count <= 1)
            {
                this.mainTabControl.SelectedIndex = 0;
            }
            else
            {
                this.mainTabControl.SelectedIndex = 1;
            }

            if (this.userManagementTc.Items.Count > 0)
            {
                this.userManagementTc.SelectedIndex = 0;
            }
        }

        /// <summary>
        ///     根据注册表中的TabletMode的值进行不同的模式设置
        /// </summary>
        private void SetTabletMode()
        {
            try
            {
                // GetValue returns the default 0 when the value name is missing, but null when the
                // key is missing, and the int cast then throws into the empty catch. Either way
                // the window keeps its normal resize mode, and a value of 1 limits it to
                // CanMinimize.
                var tabletMode = (int)Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\ImmersiveShell", "TabletMode",0);
                if (tabletMode == 1) ResizeMode = ResizeMode.CanMinimize;
            }
            catch
            {
            }
        }

        #region Implement IMainWindow

        /// <summary>
        /// The IMainWindow and IView members are explicit, so callers holding the interface reach
        /// these wrappers, while code holding the window reaches the WPF members directly.
        /// </summary>
        IDispatcher IMainWindow.Dispatcher
        {
            get
            {
                // Creates one wrapper on first access and returns that same instance afterwards.
                if (_dis == null)
                {
                    _dis = new DispatcherWrapper(Dispatcher);
                }

                return _dis;
            }
        }

        void IMainWindow.Show()
        {
            Show();
        }

        bool IMainWindow.Activate()
        {
            return Activate();
        }

        event System.ComponentModel.CancelEventHandler IMainWindow.Closing
        {
            add => Closing += value;
            remove => Closing -= value;
        }

        void IMainWindow.Close()
        {
            Close();
        }

        event EventHandler IMainWindow.Closed
        {
            add => Closed += value;
            remove => Closed -= value;
        }

        event EventHandler IMainWindow.Activated
        {
            add => Activated += value;
            remove => Activated -= value;
        }

        bool IView.IsLoaded => IsLoaded;

        object IView.DataContext
        {
            get => DataContext;
            set => DataContext = value;
        }

        event RoutedEventHandler IView.Loaded
        {
            add => Loaded += value;
            remove => Loaded -= value;
        }

        #endregion Implement IMainWindow

        /// <summary>
        /// Drag-n-drop files to upload them.
        /// </summary>
        private async void Window_Drop(object sender, DragEventArgs args)
        {
            if (args != null)
            {
                // Handles only file drops that allow Copy, and passes the whole array of dropped
                // paths to UploadFile in one call.
                if (args.Data.GetDataPresent(DataFormats.FileDrop) && args.AllowedEffects.HasFlag(DragDropEffects.Copy))
                {
                    var str = (string[])args.Data.GetData(DataFormats.FileDrop);
                    await this._vm.UploadFile(str);
                }
            }
        }
        private void Pb_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // At 50 or below, the first brush is applied. Above 80, the second brush is applied.
            // Between those, the background is left as it was, so a value of 65 keeps whichever
            // brush was set last.
            if (this.Pb.Value <= 50)
            {
                this.Pb.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#59EF7D"));
            }
            else if (this.Pb.Value > 50 && this.Pb.Value <= 80)
            {
            }
            else
            {
                this.Pb.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FC3C49"));
            }
        }
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            //如果客户端叫号启用，询问用户是否停止叫号功能并关闭客户端
            if (_vm.IsClientCallingEnabled())
            {
                // OK turns client calling off and lets the close go ahead; Cancel sets e.Cancel,
                // which stops the window from closing.
                if (CustomMessageBox.Show("客户端叫号已启用，关闭客户端并停止叫号功能？", "客户端关闭", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                {
                    _vm.DisableClientCalling();
                }
                else
                {
                    e.Cancel = true;
                }
            }
            // base.OnClosing raises the Closing event handlers, which can still cancel the close.
            base.OnClosing(e);
            // The audit entry is written on the thread pool, and OnClosing returns without waiting
            // for it.
            Task.Run(async () =>
            {
                await this._vm._userManager.CreateAuditLog(new AuditLog()
                { Place = "用户登录登出", Operate = "用户退出系统成功", Result = "成功" });
            });
        }

        /// <summary>
        ///     刷新数据定制页面
        /// </summary>
        private void RadHyperlinkButton_Click(object sender, RoutedEventArgs e)
        {
            // Falls back to a fixed local address when the EDCUrl key yields null.
            var url = _vm.Configuration.GetValue<string>("EDCUrl") ?? "http://localhost:5000/edc";
            _vm.RefreshEDC(url);
        }

        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            // Sent when the toggle is checked, either by the user or by the code that sets
            // IsChecked.
            _vm._messageEvent.Send(new MessageEventModel()
            {
                Data = "QRCodeLogin"
            });
        }

        private void ToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            _vm._messageEvent.Send(new MessageEventModel()
            {
                Data = "pwdLogin"
            });
        }
    }
}
