/*
 * Code-behind for a dialog where indications for an exam are ticked in a multi-select box. The
 * view model's SelectedExamIndication is mirrored both ways: a property change repopulates the
 * box, and a user change writes a new collection back. The _syncingIndications flag wraps each
 * update so the opposite handler ignores the events it triggers, which avoids a feedback loop. The
 * box also caps how many indications can be ticked.
 */
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telerik.Windows.Controls;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Autofac;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// SupplementExamDateView.xaml的交互逻辑
    /// </summary>
    public partial class SupplementExamDateView : UserControl, IView
    {
        public SupplementExamDateView(SupplementExamDateViewModel vm)
        {
            InitializeComponent();
            Vm = vm;
            Vm.Init(this);
            // The indication box has no bindable selection: the indications the view model loads
            // for the exam are ticked here, and multbox_SelectionChanged hands the ticks back.
            Vm.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName != nameof(SupplementExamDateViewModel.SelectedExamIndication))
                    return;
                // Clearing and re-adding raise SelectionChanged, which would otherwise write a
                // partial collection back; finally resets the flag even if adding throws.
                _syncingIndications = true;
                try
                {
                    multbox.SelectedItems.Clear();
                    // A null collection leaves the box empty.
                    foreach (var item in Vm.SelectedExamIndication ?? Enumerable.Empty<DictionaryItem>())
                        multbox.SelectedItems.Add(item);
                }
                finally
                {
                    _syncingIndications = false;
                }
            };
        }

        private bool _syncingIndications;
        public SupplementExamDateViewModel Vm { get; }
        /// <summary>
        /// checkbox touchdown
        /// </summary>
        private void CheckBox_TouchDown(object sender, TouchEventArgs e)
        {
            // Marking the event handled suppresses the default touch handling. The check state is
            // then toggled by hand and a Click raised, so touch acts like a mouse click. An
            // unchecked or indeterminate box becomes checked.
            e.Handled = true;
            (sender as CheckBox).IsChecked = (sender as CheckBox).IsChecked != true;
            (sender as CheckBox).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }
        private void multbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingIndications)
                return;
            // When both new indication values and indication reports are enabled, two ticks are
            // allowed; otherwise only one. Going over the limit untucks the newly added item, so
            // for example a third tick is undone at once.
            if(Vm.IsEnableNewIndicationValue == true && Vm.IsEnableIndicationReport == true)
            {
                if (multbox != null && multbox.SelectedItems.Count > 2)
                {
                    //还原选择的项
                    var dicItem = e.AddedItems[0] as DictionaryItem;
                    // This removal raises SelectionChanged again, and that nested call, now within
                    // the limit, writes the trimmed selection back before this call returns.
                    multbox.SelectedItems.Remove(dicItem);
                    return;
                }
            }
            else
            {
                if (multbox != null && multbox.SelectedItems.Count > 1)
                {
                    //还原选择的项
                    var dicItem = e.AddedItems[0] as DictionaryItem;
                    multbox.SelectedItems.Remove(dicItem);
                }
            }
            // OK stores the view model's SelectedExamIndication, so it follows the ticked items
            // (after an undone pick, the nested call for the removal has already handed them back).
            _syncingIndications = true;
            try
            {
                Vm.SelectedExamIndication = new ObservableCollection<DictionaryItem>(multbox.SelectedItems.OfType<DictionaryItem>());
            }
            finally
            {
                _syncingIndications = false;
            }
        }
    }
}
