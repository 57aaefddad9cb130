/*
 * Bindable description of one export field, read from and written to JSON through Json.NET. Every
 * property setter goes through SetField, which stores the value and raises PropertyChanged only
 * when the value actually changes. JsonProperty attributes map most properties to lowercase JSON
 * keys; IsSelected and Description have no attribute, so Json.NET uses their own property names.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;  // 重要：引用Json.NET库

namespace Telvevan.FSConnect.DataManagement.Grid.Data
{
    public class ChildItem : INotifyPropertyChanged
    {
        private int _id;
        private string _fieldName;
        private string _source;
        private string _column;
        private SourceType _type;
        private int _joinID;
        private string _joinColumn;
        private string _selfJoinColumn;
        private bool _isSelected;
        private string _description;
        /// <summary>
        /// These two fields start as empty strings rather than null, so a JSON without these keys
        /// leaves them empty.
        /// </summary>
        private string _enumcolumnstate = string.Empty;
        private string _childsource = string.Empty;

        [JsonProperty("id")]  // 映射JSON中的"id"字段
        public int Id
        {
            get => _id;
            set => SetField(ref _id, value);
        }

        [JsonProperty("field_name")]  // 映射JSON中的"field_name"字段
        public string FieldName
        {
            get => _fieldName;
            set => SetField(ref _fieldName, value);
        }

        [JsonProperty("source")]
        public string Source
        {
            get => _source;
            set => SetField(ref _source, value);
        }

        [JsonProperty("column")]
        public string Column
        {
            get => _column;
            set => SetField(ref _column, value);
        }

        [JsonProperty("type")]
        public SourceType Type
        {
            get => _type;
            set => SetField(ref _type, value);
        }

        [JsonProperty("joinid")]
        public int JoinID
        {
            get => _joinID;
            set => SetField(ref _joinID, value);
        }

        [JsonProperty("joincolumn")]
        public string JoinColumn
        {
            get => _joinColumn;
            set => SetField(ref _joinColumn, value);
        }

        [JsonProperty("selfjoincolumn")]
        public string SelfJoinColumn
        {
            get => _selfJoinColumn;
            set => SetField(ref _selfJoinColumn, value);
        }


        /// <summary>
        /// With no JsonProperty attribute, Json.NET reads and writes this as "IsSelected".
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => SetField(ref _isSelected, value);
        }
        public string Description
        {
            get => _description;
            set => SetField(ref _description, value);
        }
        [JsonProperty("enumcolumnstate")]
        public string Enumcolumnstate
        {
            get => _enumcolumnstate;
            set => SetField(ref _enumcolumnstate, value);
        }
        [JsonProperty("childsource")]
        public string Childsource
        {
            get => _childsource;
            set => SetField(ref _childsource, value);
        }
        // 格式化显示文本
        public string ToStringDesc()
        {
            // With Column "name", JoinID 3, join column "pid" and SelfJoinColumn "id", this gives
            // "列:name 关联:3 pid id".
            return $"列:{Column} 关联:{JoinID} {this._joinColumn} {this.SelfJoinColumn}";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Virtual so a subclass can intercept change notifications; the event fires only when a
        /// handler is attached.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name. Values are compared with the
        /// default equality comparer, so an equal string or number returns false and raises no
        /// event.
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
