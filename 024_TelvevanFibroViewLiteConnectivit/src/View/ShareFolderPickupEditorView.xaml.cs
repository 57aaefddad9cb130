/*
 * Editor view for share-folder pickup settings that passes itself to its view model at
 * construction and exposes its data context and Loaded event through IView; both content-string
 * hooks throw NotSupportedException.
 */
using System;
using System.Windows;
using Telvevan.FibroViewLite.Connectivity.ViewModel;
using Telvevan.Core.Presentation;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// Interaction logic for ShareFolderPickupEditorView.xaml
    /// </summary>
    public partial class ShareFolderPickupEditorView : EditorView, IView
    {
        private readonly ShareFolderPickupEditorViewModel _vm;

        bool IView.IsLoaded => IsLoaded;

        public ShareFolderPickupEditorView(ShareFolderPickupEditorViewModel vm)
        {
            InitializeComponent();
            _vm = vm;

            // Init runs after InitializeComponent, so the view model receives the view with its
            // XAML elements already built.
            _vm.Init(this);

        }

        #region IView Members

        object IView.DataContext
        {
            get { return DataContext; }
            set { DataContext = value; }
        }

        event RoutedEventHandler IView.Loaded
        {
            add { Loaded += value; }
            remove { Loaded -= value; }
        }
        #endregion


        /// <summary>
        /// This editor has no string form of its content, so any caller of either hook gets an
        /// exception.
        /// </summary>
        internal override object OnSetContentString(string obj)
        {
            throw new NotSupportedException();
        }

        internal override string OnGetContentString()
        {
            throw new NotSupportedException();
        }
    }
}
