using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Telvevan.FSConnect.DictionaryManagement
{
    /// <summary>
    /// Interaction logic for DictionaryManagementView.xaml
    /// </summary>
    public partial class DictionaryManagementView : UserControl, IView
    {
        #region Fields
        private readonly DictionaryManagementViewModel _vm;
        #endregion

        #region Constructor
        /// <summary>
        /// Init receives this view, so the view model can reach its controls after
        /// InitializeComponent has built them.
        /// </summary>
        public DictionaryManagementView(DictionaryManagementViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            vm.Init(this);
        }
        #endregion

        #region Events
        /// <summary>
        /// This event is used to handle insert dictionary and update dictionary
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void DictGridView_RowEditEnded(object sender, GridViewRowEditEndedEventArgs e)
        {
            // Only committed edits reach the view model. Cancelled edits and rows of any other
            // type leave Handled false.
            if (e.EditOperationType == GridViewEditOperationType.Edit && e.EditAction == GridViewEditAction.Commit)
            {
                var result = false;
                switch (e.EditedItem)
                {
                    case Dictionary dictionary:
                        result = await _vm.UpdateDictionary(dictionary);
                        break;
                }
                e.Handled = result;
            }
            else if (e.EditOperationType == GridViewEditOperationType.Insert && e.EditAction == GridViewEditAction.Commit)
            {
                var result = false;
                switch (e.EditedItem)
                {
                    case Dictionary dictionary:
                        result = await _vm.InsertDictionary(dictionary);
                        break;
                }
                e.Handled = result;
            }

        }
        
        /// <summary>
        /// This event is used to handle new Dictionary to be inserted
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DictGridView_AddingNewDataItem(object sender, GridViewAddingNewEventArgs e)
        {
            // The grid's insert row needs a concrete instance, and this one is filled in by the
            // user before commit.
            e.NewObject = new Dictionary();
        }

        /// <summary>
        /// This event is used to handle Dictionary deleting
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void DictGridView_Deleting(object sender, GridViewDeletingEventArgs e)
        {
            var result = false;
            // Only the first selected item is sent for deletion. If it is not a Dictionary, result
            // stays false and the delete is cancelled.
            // Cancelled before the await, while the grid still reads it; the row is removed
            // below once the view model reports success.
            e.Cancel = true;
            switch (e.Items.FirstOrDefault())
            {
                case Dictionary dictionary:
                    result = await _vm.DeleteDictionary(dictionary);
                    if (result)
                    {
                        ((sender as RadGridView)?.Items as System.ComponentModel.IEditableCollectionView)?.Remove(dictionary);
                    }
                    break;
            }
            // The row is kept when the view model reports failure.
        }

        /// <summary>
        /// This event is used to handle insert dictionary Item and update dictionary Item
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void DictItemsGridView_RowEditEnded(object sender, GridViewRowEditEndedEventArgs e)
        {

            if (e.EditOperationType == GridViewEditOperationType.Edit && e.EditAction == GridViewEditAction.Commit)
            {
                var result = false;
                switch (e.EditedItem)
                {
                    case DictionaryItem dictionaryItem:
                        result = await _vm.UpdateDictionaryItem(dictionaryItem);
                        break;
                }
                e.Handled = result;
            }
            else if (e.EditOperationType == GridViewEditOperationType.Insert && e.EditAction == GridViewEditAction.Commit)
            {
                var result = false;
                switch (e.EditedItem)
                {
                    case DictionaryItem dictionaryItem:
                        result = await _vm.InsertDictionaryItem(dictionaryItem);
                        break;
                }
                e.Handled = result;
            }
        }

        /// <summary>
        /// This event is used to handle new Dictionary Item to be inserted
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DictItemsGridView_AddingNewDataItem(object sender, GridViewAddingNewEventArgs e)
        {
            // Items are only added under a selected dictionary with a positive ID, which excludes
            // a dictionary row that has not been assigned an ID yet. Otherwise the insert row is
            // cancelled, so no item is created without a parent.
            if(_vm?.SelectedDictionary?.ID > 0) {
                // Copied into the new item so it is linked to the dictionary selected when the row
                // was started.
                var dicId = _vm.SelectedDictionary.ID;
                e.NewObject = new DictionaryItem() { DictionaryID = dicId };
            }
            else
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// This event is used to handle deleting Dictionary Item
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void DictItemsGridView_Deleting(object sender, GridViewDeletingEventArgs e)
        {
            var result = false;
            // Same rule as for dictionaries: only the first selected item is deleted, and the
            // delete is cancelled unless the view model reports success.
            e.Cancel = true;
            switch (e.Items.FirstOrDefault())
            {
                case DictionaryItem dictionaryItem:
                    result = await _vm.DeleteDictionaryItem(dictionaryItem);
                    if (result)
                    {
                        ((sender as RadGridView)?.Items as System.ComponentModel.IEditableCollectionView)?.Remove(dictionaryItem);
                    }
                    break;
            }
        }

        private void BtnSwitchView_Click(object sender, RoutedEventArgs e)
        {
            // The toggle's IsChecked is bound two-way to IsHorizontalView and has already flipped
            // when Click fires, so the flag shows the layout to switch to.
            if(_vm?.IsHorizontalView == true)
            {
                // The states are defined on rootGrid in the XAML, so they are entered through
                // GoToElementState on that element.
                VisualStateManager.GoToElementState(rootGrid, "HorizontalView", true);
            }
            else
            {
                VisualStateManager.GoToElementState(rootGrid, "VerticalView", true);
            }
        }

        private void RadButton_TouchDown(object sender, System.Windows.Input.TouchEventArgs e)
        {
            // On touch, the event is marked handled and Click is raised directly on the button, so
            // its grid command runs at once.
            e.Handled = true;
            var btn = sender as Button;
            btn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
        #endregion
    }
}
