/*
 * Code-behind for the expression editing screen. The constructor builds the XAML, keeps the view
 * model and hands it this view through Init. It then subscribes SetGridViewBinding to MessageModel
 * messages under the key "Experssion1" and attaches a drag-and-drop manager to LBoxSort for its
 * ListViewSelectedItem entries. Changes to the field list selection go to the view model as a
 * list, and a touched check box is toggled and clicked as a mouse would do it. SelectedFieldItems
 * is a dependency property, so XAML can bind a string collection to it.
 */
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using Telvevan.Core.Presentation;
using Telvevan.Core.Presentation.Listener.Observer;
using Telvevan.FSConnect.DataManagement.Utils;
using Telvevan.FSConnect.DataManagement.ViewModel;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telvevan.FSConnect.DataManagement.View
{
    public partial class ExpressionView : IView
    {
        #region SelectedFieldItems
        /// <summary>
        /// Typed wrapper over SelectedFieldItemsProperty; reads and writes go through GetValue and
        /// SetValue, so bindings and change notification apply.
        /// </summary>
        public ObservableCollection<string> SelectedFieldItems
        {
            get { return (ObservableCollection<string>)this.GetValue(SelectedFieldItemsProperty); }
            set { this.SetValue(SelectedFieldItemsProperty, value); }
        }

        /// <summary>
        /// Registered on ExpressionView with a null default, so the property stays null until
        /// something sets or binds it.
        /// </summary>
        public static readonly DependencyProperty SelectedFieldItemsProperty =
            DependencyProperty.Register("SelectedFieldItems", typeof(ObservableCollection<string>), typeof(ExpressionView), new PropertyMetadata(null));
        #endregion
        private ExpressionViewModel _vm;

        public ExpressionView(ExpressionViewModel expressionViewModel)
        {
            InitializeComponent();
            _vm = expressionViewModel;  
            expressionViewModel.Init(this);
            //消息监听

            SubscriberManager<MessageModel>.Register("Experssion1",SetGridViewBinding);
            // The manager is held only in this local variable; the lines below make it show a drag
            // adorner at 0.8 opacity while an item is dragged.
            ListViewDragDropManager<Module.ListViewSelectedItem> dragMgr = new ListViewDragDropManager<Module.ListViewSelectedItem>(LBoxSort);
            dragMgr.ShowDragAdorner = true;
            dragMgr.DragAdornerOpacity = 0.8;
        }
        private void CheckBox_TouchDown(object sender, TouchEventArgs e)
        {
            // Marking the touch handled keeps it from being promoted to mouse input. IsChecked
            // then flips (true to false, false or null to true), and a Click is raised so the
            // handlers bound to the box run.
            e.Handled = true;
            (sender as CheckBox).IsChecked = (sender as CheckBox).IsChecked != true;
            (sender as CheckBox).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        /// <summary>
        /// The view model takes the whole set of ticked fields and adds or removes the difference.
        /// </summary>
        private void FieldListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Cast and ToList copy the current SelectedItems into a new List<object>, so the view
            // model gets a snapshot rather than the live collection. With no view model or
            // command, nothing is sent.
            _vm?.SelectedFieldChangedCommand?.Execute(FieldListBox.SelectedItems.Cast<object>().ToList());
        }
        /// <summary>
        /// Static callback that the constructor registers for "Experssion1" messages; because it is
        /// static, it is not tied to any particular ExpressionView instance.
        /// </summary>
        public static void SetGridViewBinding(MessageModel messageModel)
        {

        }

    }
}
