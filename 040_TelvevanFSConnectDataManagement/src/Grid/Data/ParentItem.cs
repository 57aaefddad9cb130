/*
 * Holds one top-level group for a tree view: name, main table, condition, expand and select flags,
 * and a collection of ChildItem entries. Each setter passes through SetField, which raises
 * PropertyChanged only when the stored value differs, so bound controls refresh only on real
 * changes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Telvevan.FSConnect.DataManagement.Grid.Data
{
    // 主菜单类
    public class ParentItem : INotifyPropertyChanged
    {
        private string _name;
        private bool _isExpanded;
        private bool _isSelected;
        private string _mainTable;
        private string _condition;
        /// <summary>
        /// Starts as null and nothing here creates it, so callers must assign a collection before
        /// adding children.
        /// </summary>
        private ObservableCollection<ChildItem> _children;
        public string MainTable
        {
            get => _mainTable;
            set => SetField(ref _mainTable, value);
        }
        public string Condition
        {
            get => _condition;
            set => SetField(ref _condition, value);
        }
        public string Name
        {
            get => _name;
            set => SetField(ref _name, value);
        }

        /// <summary>
        /// Both flags start false until a binding or caller sets them.
        /// </summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            set => SetField(ref _isExpanded, value);
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetField(ref _isSelected, value);
        }

        public ObservableCollection<ChildItem> Children
        {
            get => _children;
            set => SetField(ref _children, value);
        }
        /// <summary>
        /// Gives 0 when Children is null. No change notice is raised for it, so a binding will not
        /// refresh when items are added or the collection is replaced.
        /// </summary>
        public int ItemCount => Children?.Count ?? 0; // 动态计算数量


        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Uses EqualityComparer&lt;T&gt;.Default, so for Children a different collection holding
        /// the same items still counts as a change, since ObservableCollection compares by
        /// reference.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
