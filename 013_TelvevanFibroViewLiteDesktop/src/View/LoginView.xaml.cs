/*
 * Runs a login screen with two modes: a QR-code device flow and a password form. On load, or when
 * the view model sends a "QRCodeLogin" message, it shows the QR panel, puts a focus adorner on the
 * QR image and starts the device flow. It then focuses tb1, the first of the code boxes. A
 * "pwdLogin" message removes the adorners and brings back the password panel. The code boxes
 * accept only digits, move focus forward as each one is filled, and ask the view model to process
 * the code on every change.
 */
using Telvevan.Core;
using Telvevan.Core.MessageEvent;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Desktop.Adorners;
using Telvevan.FibroViewLite.Desktop.Properties;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    ///登录界面布局视图
    /// </summary>
    public partial class LoginView : IView
    {
        #region Parameters

        private readonly LoginViewModel vm;

        /// <summary>
        /// Counts left clicks on the image that Image_MouseLeftButtonDown handles; it goes back to
        /// zero each time the setting is toggled.
        /// </summary>
        private int _clickCount = 0;

        #endregion

        #region Constructors

        public LoginView(LoginViewModel vm)
        {
            this.InitializeComponent();

            vm.Init(this);
            this.vm = vm;
            // Messages from the view model's event hub switch between QR and password modes, and
            // add or remove the QR image's adorner (see OnMessageReceived).
            vm._messgeEvent.Register<MessageEventModel>(OnMessageReceived);

            this.Loaded += LoginView_Loaded;
         
        }

        private void LoginView_Loaded(object sender, RoutedEventArgs e)
        {

            // Only QR mode needs any setup on load; when it is off, nothing is changed here.
            if (vm.EnableQRCodeLogin)
            {
                pwdGrid.Visibility = Visibility.Collapsed;
                qrCodeGrid.Visibility = Visibility.Visible;
                tbError.Visibility = Visibility.Collapsed;
                vm.ResetInpout();
                // Waits 3 seconds before the device flow starts; if the view model is showing the
                // import-license command by then, no flow is started.
                Task.Delay(3000).ContinueWith(async t =>
                {
                    if (vm.IsShowImportLicenseCommand)
                    {
                        return;
                    }

                    var count = 0;
                    // Makes at most four attempts (count 0 to 3), 800 ms apart, and stops as soon
                    // as IsDeviceFlowing is true. For example, three failures and then a success
                    // stop at count 3; four failures end the loop without any further action.
                    while (!vm.IsDeviceFlowing && count <= 3)
                    {
                        await vm.StartDeviceFlow();
                        if (vm.IsDeviceFlowing)
                        {
                            await Task.Delay(1000);
                            // The continuation runs off the UI thread, so moving focus to tb1 has
                            // to go through the Dispatcher.
                            Dispatcher.Invoke(() =>
                            {
                                FocusManager.SetFocusedElement(this, tb1);
                                Keyboard.Focus(tb1);
                            });
                            break;
                        }
                        count++;
                        await Task.Delay(800);
                    }
                });

                var findPasswordAdornerLayer = AdornerLayer.GetAdornerLayer(qrcodeImage);
                // GetAdornerLayer can return null when no adorner layer is above the image, which
                // is why Add is null-conditional.
                findPasswordAdornerLayer?.Add(new FocusAdorner(qrcodeImage));
                vm.AuthCodeVisibility = Visibility.Collapsed;
            }
        }

        private void OnMessageReceived(MessageEventModel model)
        {
            // model?.Data tolerates a null message; any string not listed here is ignored.
            if (model?.Data == "QRCodeLogin")
            {
                ToggleButton_Checked();
            }
            else if (model?.Data == "pwdLogin")
            {
                ToggleButton_Unchecked();
            }
            else if (model?.Data == "HideLoginAdorner")
            {
                var layer = AdornerLayer.GetAdornerLayer(qrcodeImage);
                // Removes only the first adorner on the QR image, while ToggleButton_Unchecked
                // removes all of them.
                var adorner = layer?.GetAdorners(qrcodeImage)?.FirstOrDefault();
                if (adorner != null)
                {
                    layer.Remove(adorner);
                }
            } else if (model?.Data == "OpenLoginAdorner")
            {
                var findPasswordAdornerLayer = AdornerLayer.GetAdornerLayer(qrcodeImage);
                FocusAdorner focusAdorner = new FocusAdorner(qrcodeImage);
                // Each such message adds one more FocusAdorner to the QR image.
                findPasswordAdornerLayer?.Add(focusAdorner);
            }
            
        }

        // qrCode login
        private void ToggleButton_Checked()
        {
            // Does the same setup as the QR branch of LoginView_Loaded, but starts the device flow
            // at once, with a single attempt and no license check.
            pwdGrid.Visibility = Visibility.Collapsed;
            qrCodeGrid.Visibility = Visibility.Visible;
            tbError.Visibility = Visibility.Collapsed;
            vm.ResetInpout();
            var findPasswordAdornerLayer = AdornerLayer.GetAdornerLayer(qrcodeImage);
            FocusAdorner focusAdorner = new FocusAdorner(qrcodeImage);
            findPasswordAdornerLayer?.Add(focusAdorner);
            vm.AuthCodeVisibility = Visibility.Collapsed;
            // The device flow is awaited on a thread-pool task so the UI thread stays free; focus
            // is moved back on the UI thread after one second.
            Task.Run(async () =>
            {
                await vm.StartDeviceFlow();
                await Task.Delay(1000);
                Dispatcher.Invoke(() =>
                {
                    FocusManager.SetFocusedElement(this, tb1);
                    Keyboard.Focus(tb1);
                });
            });
        }

        private void ToggleButton_Unchecked()
        {

            // Every adorner on the QR image is removed, including any duplicates left by repeated
            // switches into QR mode.
            var adones = AdornerLayer.GetAdornerLayer(qrcodeImage);
            var findPasswordAdorners = adones?.GetAdorners(qrcodeImage);
            if (findPasswordAdorners != null)
            {
                foreach (var adorner in findPasswordAdorners)
                {
                    adones.Remove(adorner);
                }
            }

            tbError.Visibility = Visibility.Visible;
            pwdGrid.Visibility = Visibility.Visible;
            qrCodeGrid.Visibility = Visibility.Collapsed;
        }

        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Cancels any input that contains a non-digit by marking the event handled: "5" gets
            // through, but "a" or "5a" is blocked.
            var regex = new Regex(@"[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void MoveToNextField(int digitNumber)
        {
            // digitNumber counts from 1: case n checks that box n holds exactly one character and
            // then focuses box n+1. A value of 4 or more falls to default, so the last box keeps
            // focus.
            switch (digitNumber)
            {
                case 1:
                    if (!String.IsNullOrEmpty(tb1.Text) && tb1.Text.Length == 1)
                    {
                        tb2.Focus();
                    }
                    break;
                case 2:

                    if (!String.IsNullOrEmpty(tb2.Text) && tb2.Text.Length == 1)
                    {
                        tb3.Focus();
                    }
                    break;
                case 3:

                    if (!String.IsNullOrEmpty(tb3.Text) && tb3.Text.Length == 1)
                    {
                        tb4.Focus();
                    }
                    break;
                default:
                    break;
            }

        }

        #endregion

        #region Event Handlers

        private void tb4_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox currentTextBox = (TextBox)sender;
            // The sender's Tag plus one picks the case: a box tagged 0 selects case 1, so once tb1
            // holds a digit, focus moves to tb2.
            int currentTextBoxTag = ConvertExtensions.ToInt(currentTextBox.Tag) + 1;
            MoveToNextField(currentTextBoxTag);

            // Runs on every text change, after the focus move, including when a digit is deleted.
            vm.ProcessAuthCode();
        }

        #endregion


        protected void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ++_clickCount;
            // On the eleventh click the count exceeds 10, so SettingShowBottomInfo flips, the
            // count restarts and the user settings are saved. The clicks need not come one right
            // after another.
            if (_clickCount > 10)
            {
                Settings.Default.SettingShowBottomInfo = !Settings.Default.SettingShowBottomInfo;
                _clickCount = 0;
                Settings.Default.Save();
            }
        }

        bool IView.IsLoaded => this.IsLoaded;
        event RoutedEventHandler IView.Loaded
        {
            add { this.Loaded += value; }
            remove { this.Loaded -= value; }
        }
        object IView.DataContext
        {
            get => this.DataContext;
            set => this.DataContext = value;
        }
    }
}
