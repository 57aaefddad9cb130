/*
 * Code-behind that hands itself to its view model through Init, then fills itself from the view
 * model's payload on Loaded. Which path runs depends on the view-model flags. With CanShowEView
 * set, nothing happens. With CanShowQCThird set, earlier exam result strings are copied into
 * view-model properties. Otherwise seven check boxes are set from an int array, and only the
 * failed checks stay visible.
 */
using Telvevan.Core;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// EValueAlarmView.xaml 的交互逻辑
    /// </summary>
    public partial class EValueAlarmView : IView
    {
        private readonly EValueAlarmViewModel _viewModel;
        public EValueAlarmView(EValueAlarmViewModel vm)
        {
            this.InitializeComponent();
            _viewModel = vm;
            _viewModel.Init(this);

            this.Loaded += ResetAllChecks;
        }

        /// <summary>
        /// 重置所有验证项
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ResetAllChecks(object sender, RoutedEventArgs e)
        {
            if (_viewModel.CanShowEView) return;

            if (_viewModel.CanShowQCThird)
            {
                // A payload that is not a List<object> throws InvalidCastException here. Element 1
                // must be a string array of at least four entries: time, CAP median, stiffness
                // median and position.
                var dicItem = (List<object>)_viewModel.GetPayload();
                if (dicItem == null || dicItem.Count < 2) return;
                var examResultArr = (string[])dicItem[1];
                _viewModel.LastExamTime = examResultArr[0];
                _viewModel.LastCAPMedian = examResultArr[1];
                _viewModel.LastStiffnessMedian = examResultArr[2];
                _viewModel.LastPos = examResultArr[3];
                // An empty position hides the grid space.
                if(string.IsNullOrEmpty(examResultArr[3]))
                {
                    _viewModel.CanShowGirdSpace = false;
                }
                return;
            }

            // Element 2 must be an int array of at least six entries, and index 3 feeds two
            // checks. For example, [120, 8, 25, 350, 800, 1] checks Cap100, Iqr, CapLess400,
            // ENotZero and CAPNotZero. It leaves ValidCount unchecked because 8 < 10, and EGt75
            // unchecked because 800 ≥ 750.
            var dicPara = (List<object>)_viewModel.GetPayload();
            if (dicPara == null || dicPara.Count < 3) return;
            var checkArr = (int[])dicPara[2];
            Cap100CheckBox.IsChecked = checkArr[0] >= 100;
            ValidCountCheckBox.IsChecked = checkArr[1] >= 10;
            IqrCheckBox.IsChecked = checkArr[2] <= 30;
            CapLess400CheckBox.IsChecked = checkArr[3] < 400;
            EGt75CheckBox.IsChecked = checkArr[4] < 750;
            ENotZeroCheckBox.IsChecked = checkArr[5] == 1;
            CAPNotZeroCheckBox.IsChecked = checkArr[3] > 0;

            // Passed checks are collapsed, so in the example above only ValidCount and EGt75
            // remain visible.
            Cap100CheckBox.Visibility = Cap100CheckBox.IsChecked == false ? Visibility.Visible : Visibility.Collapsed;
            ValidCountCheckBox.Visibility = ValidCountCheckBox.IsChecked == false ? Visibility.Visible : Visibility.Collapsed;
            IqrCheckBox.Visibility = IqrCheckBox.IsChecked == false ? Visibility.Visible : Visibility.Collapsed;
            CapLess400CheckBox.Visibility = CapLess400CheckBox.IsChecked == false ? Visibility.Visible : Visibility.Collapsed;
            EGt75CheckBox.Visibility = EGt75CheckBox.IsChecked == false ? Visibility.Visible : Visibility.Collapsed;
            ENotZeroCheckBox.Visibility = ENotZeroCheckBox.IsChecked == false ? Visibility.Visible : Visibility.Collapsed;
            CAPNotZeroCheckBox.Visibility = CAPNotZeroCheckBox.IsChecked == false ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
