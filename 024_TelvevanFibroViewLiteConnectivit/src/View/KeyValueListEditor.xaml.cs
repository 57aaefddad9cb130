/*
 * User control that edits a bound ObservableCollection of KeyValueItem through Add and Remove
 * commands. Both commands change DataSource directly and do nothing while DataSource is unset.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.ViewModel;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// KeyValueListEditor.xaml 的交互逻辑
    /// </summary>
    public partial class KeyValueListEditor : UserControl
    {
        /// <summary>
        /// data source
        /// </summary>
        public static readonly DependencyProperty DataSourceProperty = DependencyProperty.Register("DataSource", typeof(ObservableCollection<KeyValueItem>), typeof(KeyValueListEditor));
        /// <summary>
        /// data source
        /// </summary>
        public ObservableCollection<KeyValueItem> DataSource
        {
            get { return (ObservableCollection<KeyValueItem>)GetValue(DataSourceProperty); }
            // Setting through SetValue keeps the property usable as a binding target from XAML.
            set { SetValue(DataSourceProperty, value); }
        }
        public KeyValueListEditor()
        {
            InitializeComponent();
        }

        private ICommand _addCommand;
        public ICommand AddCommand
        {
            // The command is created on first access and cached, so every binding receives the
            // same instance.
            get { return _addCommand ?? (_addCommand = new RelayCommand(AddItem)); }
        }
        private void AddItem()
        {
            if (DataSource != null)
            {
                // Adds an empty item; because the collection is observable, a bound list shows the
                // new row at once.
                DataSource.Add(new KeyValueItem());
            }
        }

        private ICommand _removeCommand;
        public ICommand RemoveCommand
        {
            get { return _removeCommand ?? (_removeCommand = new RelayCommand<KeyValueItem>(RemoveItem)); }
        }
        /// <param name="item"></param>
        private void RemoveItem(KeyValueItem item)
        {
            // Null items, a missing DataSource, or items not in the collection are ignored, so a
            // stale or duplicate remove request changes nothing.
            if ((item != null) && (DataSource != null) && (DataSource.Contains(item)))
            {
                DataSource.Remove(item);
            }
        }
    }
}
