/*
 * Handles the settings control's UI events: the constructor hands the control to its view model
 * and keeps its EulaUrl, and handlers open that address in a web dialog, toggle check boxes on
 * touch, drag controls, set a focused text box's font size and filter numeric input. Dragging
 * needs the preview mouse handlers to run in down, move, up order, sharing _isMouseDown and the
 * two recorded points.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telvevan.Core;
using Telvevan.Core.Presentation;
using System.Windows.Controls.Primitives;
using Telerik.Windows.Controls;
using Telvevan.FibroViewLite.Desktop.ViewModel;

namespace  Telvevan.FibroViewLite.Desktop.View
{

    public partial class SettingView : UserControl, IView
    {
        #region subClass
        public string userAgeURL;
        private bool _isMouseDown;
        //鼠标点击时的偏移量
        private Point _mouseDownPosition;
        //鼠标点击时控件的位置
        private Point _mouseDownControlPosition;
        #endregion

        public SettingView(SettingViewModel viewmodel)
        {


            InitializeComponent();
            viewmodel.Init(this);
            // Copied once here, so later changes to EulaUrl on the view model do not reach
            // OpenWebView.
            this.userAgeURL = viewmodel.EulaUrl;
            this.viewmodel = viewmodel;

        }

        private void OpenWebView_Click(object sender, RoutedEventArgs e)
        {
            Button but = sender as Button;
            if (but == null)
            {
                return;
            }
            // The button's CommandParameter must be a non-empty string, yet only userAgeURL is
            // opened, never the parameter itself.
            if (string.IsNullOrEmpty(but.CommandParameter as string))
            {
                return;
            }
            WebView web = new WebView(this.userAgeURL);
            web.ShowDialog();
        }

        /// <summary>
        /// Flips IsChecked (true to false, false or null to true) and raises Click so click
        /// handlers still run.
        /// </summary>
        private void CheckBox_TouchDown(object sender, TouchEventArgs e)
        {
            e.Handled = true;
            (sender as CheckBox).IsChecked = (sender as CheckBox).IsChecked != true;
            (sender as CheckBox).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        private void Control_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Control source = sender as Control;
            if (source == null)
            {
                return;
            }
            _isMouseDown = true;
            // Taken relative to this SettingView, not the dragged control, so the reference frame
            // stays put while the control moves.
            _mouseDownPosition = e.GetPosition(this);
            TranslateTransform targetTransform = source.RenderTransform as TranslateTransform;
            if (targetTransform == null)
            {
                targetTransform = new TranslateTransform();
                source.RenderTransform = targetTransform;
            }
            _mouseDownControlPosition = new Point(targetTransform.X, targetTransform.Y);
            // Capture keeps move and up events coming to this control even when the pointer leaves
            // its bounds.
            source.CaptureMouse();
        }

        private void Control_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_isMouseDown)
            {
                Control source = sender as Control;
                if (source == null)
                {
                    return;
                }
                // Example: pressed at (100,50) with the control translated to (10,0); the pointer
                // now at (130,40) gives offset (30,-10), so the control moves to (40,-10).
                Vector offset = e.GetPosition(this) - _mouseDownPosition;

                //获取拖动控件的Transform
                TranslateTransform targetTransform = source.RenderTransform as TranslateTransform;

                //通过鼠标的偏移量设置目标元素的位置   
                targetTransform.X = _mouseDownControlPosition.X + offset.X;
                targetTransform.Y = _mouseDownControlPosition.Y + offset.Y;
            }
        }

        private void Control_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            Control source = sender as Control;
            if (source == null)
            {
                return;
            }
            _isMouseDown = false;
            source.ReleaseMouseCapture();
        }

        private void fontSizeCombobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Targets the first TextBox found in editGrid and acts only while it has focus.
            var tb = GetTextBox(editGrid);
            if (tb == null || !tb.IsFocused)
                return;
            var cb = sender as ComboBox;
            if (cb == null) return;
            var item = cb.SelectedItem as ComboBoxItem;
            if (item == null) return;
            tb.FontSize = item.Content.ToDouble();
        }

        /// <summary>
        /// Depth-first search that returns the control if it is a TextBox, otherwise recurses
        /// through a Panel's Children in order; TextBoxes inside non-Panel containers are not
        /// reached.
        /// </summary>
        private TextBox GetTextBox(object control)
        {
            var tb = control as TextBox;
            if (tb != null)
                return tb;
            var panel = control as Panel;
            if (panel == null)
                return null;
            foreach (var child in panel.Children)
            {
                var inner = GetTextBox(child);
                if (inner != null)
                    return inner;
            }
            return null;
        }

        private void RadWatermarkTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var tb = (TextBox)sender;
            var testText = tb.Text + e.Text;
            var selectAll = false;
            if (tb.SelectionLength == tb.Text.Length)
            {
                selectAll = true;
            }
            // With all text selected, typing 0 is rejected; an empty box counts as fully selected.
            if (!string.IsNullOrEmpty(e.Text) && e.Text == "0" && selectAll)
            {
                e.Handled = true;
            }
            Regex regex = new Regex("^[0-9]+$"); //正则表达式
            // Accepts only digits whose value lies from 1 to 1080: text 108 plus typed 0 gives
            // 1080 and passes, while 108 plus 1 gives 1081 and is rejected.
            if (!regex.IsMatch(testText) || testText.ToDouble() < 1 || testText.ToDouble() > 1080)
            {
                e.Handled = true;
            }
        }

        private readonly SettingViewModel viewmodel ; 

        /// <summary>
        /// Checking and unchecking both call ChangeLiverReportTemplate without passing the new
        /// state.
        /// </summary>
        private void enableAutoIndicationTogBtn_Checked(object sender, RoutedEventArgs e)
        {
            this.viewmodel.ChangeLiverReportTemplate();
        }

        private void enableAutoIndicationTogBtn_Unchecked(object sender, RoutedEventArgs e)
        {
            this.viewmodel.ChangeLiverReportTemplate();
        }
    }
}
