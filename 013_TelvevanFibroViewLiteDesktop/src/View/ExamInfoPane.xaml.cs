/*
 * Shows an exam's details. The Exam property becomes the data context of the inner grid, and
 * ExamValueVisibility shows or hides the border that holds the exam values. Both dependency
 * properties push their values into named XAML elements from static change callbacks.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// ExamInfoPane.xaml 的交互逻辑
    /// </summary>
    public partial class ExamInfoPane : UserControl
    {
        public static readonly DependencyProperty ExamProperty =
            DependencyProperty.Register("Exam", typeof(ViewModel.ExamViewModel), typeof(ExamInfoPane), new PropertyMetadata(null, ExamChanged));

        public ViewModel.ExamViewModel Exam
        {
            get { return (ViewModel.ExamViewModel)GetValue(ExamProperty); }
            set { SetValue(ExamProperty, value); }
        }

        /// <summary>
        /// 是否显示检测结果
        /// </summary>
        public static readonly DependencyProperty ExamValueVisibilityProperty =
            DependencyProperty.Register("ExamValueVisibility", typeof(Visibility), typeof(ExamInfoPane), new PropertyMetadata(Visibility.Visible, VisibilityChanged));
        public Visibility ExamValueVisibility
        {
            get { return (Visibility)GetValue(ExamValueVisibilityProperty); }
            set { SetValue(ExamValueVisibilityProperty, value); }
        }

        #region 属性修改时调用的方法
        /// <summary>
        /// 设置的是否显示检测结果
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void VisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Because the default is Visible, the value border stays shown until this property is
            // set otherwise.
            Visibility visibility = (Visibility)e.NewValue;
            if (d as ExamInfoPane != null)
            {
                (d as ExamInfoPane).examValueBorder.Visibility = visibility;
            }
        }

        private static void ExamChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A null Exam clears the grid's data context, so details of an earlier exam are not
            // left on screen.
            if (d as ExamInfoPane != null && (d as ExamInfoPane).Exam != null)
            {
                (d as ExamInfoPane).grid.DataContext = (d as ExamInfoPane).Exam;
            }
            else
            {
                (d as ExamInfoPane).grid.DataContext = null;
            }
        }
        #endregion
        public ExamInfoPane()
        {
            InitializeComponent();
        }
    }
}
