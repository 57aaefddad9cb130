/*
 * Code-behind for a score dictionary editor: it hands itself to the view model's Init and routes
 * the items grid's edit, delete and add events to that view model. A committed row edit goes to
 * InsertDictionary and a delete goes to DeleteDictionary. Each handler trusts the boolean the view
 * model returns, and new rows are created as empty ScoreMedicalValueModel objects.
 */
using System.Windows;
using System.Windows.Input;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using Telvevan.Core.Presentation;
using Telerik.Windows.Data;
using System.Linq;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telvevan.FibroViewLite.Desktop.Model;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// Add Score View
    /// </summary>
    public partial class AddScoreView : IView
    {
        private readonly AddScoreViewModel _vm;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="vm"></param>
        public AddScoreView(AddScoreViewModel vm)
        {
            this.InitializeComponent();
            this._vm = vm;
            // The view model is stored before Init, so the handlers below can reach it; Init
            // receives this view after InitializeComponent has built the named grids.
            _vm.Init(this);  
        }

        #region dict  grid
        private void DictGridView_AddingNewDataItem(object sender, GridViewAddingNewEventArgs e)
        {
        }

        private void RadButton_TouchDown(object sender, TouchEventArgs e)
        {

        }
        #endregion

        #region  dict  items grid
        private void DictItemsGridView_RowEditEnded(object sender, GridViewRowEditEndedEventArgs e)
        {
            // Only a committed edit of an existing row is sent on; inserted rows and cancelled
            // edits are ignored here.
            if (e.EditOperationType == GridViewEditOperationType.Edit && e.EditAction == GridViewEditAction.Commit)
            {
                bool result = false;
                 var obj = e.EditedItem;
                if (obj is ScoreMedicalValueModel)
                {
                    var item = (obj as ScoreMedicalValueModel);
                    result = this._vm.InsertDictionary(item);
                }
                // Handled mirrors the view model's result, so it stays false when the edited item
                // is not a ScoreMedicalValueModel or InsertDictionary reports failure.
                e.Handled = result;

            }
        }

        private void DictItemsGridView_Deleting(object sender, GridViewDeletingEventArgs e)
        {
            bool result = false;
            // Only the first selected item is checked; with nothing selected obj is null, the type
            // test fails, and the delete is cancelled.
            var obj = e.Items.FirstOrDefault();
            if (obj is ScoreMedicalValueModel)
            {
                var item = (ScoreMedicalValueModel)obj;
                result = this._vm.DeleteDictionary(item);
            }
            // Cancel is the inverse of the view model's result, so the grid removes the row only
            // when DeleteDictionary returns true.
            e.Cancel = !result;
        }

        private void DictItemsGridView_AddingNewDataItem(object sender, GridViewAddingNewEventArgs e)
        {
            // Supplying the object gives the grid a row of the type that RowEditEnded and Deleting
            // test for.
            e.NewObject = new ScoreMedicalValueModel();
        }

        #endregion

        private void DictGridView_Deleting(object sender, GridViewDeletingEventArgs e)
        {
        }

        private void DictGridView_RowEditEnded(object sender, GridViewRowEditEndedEventArgs e)
        {
        }
    }
}
