/*
 * Top-level export configuration: main table, condition, temporary and endsql strings, plus a
 * collection of ChildItem fields. It uses the same change notification as ChildItem and converts
 * to and from JSON through Json.NET with lowercase keys.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;  // 重要：引用Json.NET库

namespace Telvevan.FSConnect.DataManagement.Grid.Data
{
    public class ExportConfig : INotifyPropertyChanged
    {
        private string _mainTable;
        private string _condition;
        private string _temporary;
        private string _endsql;
        /// <summary>
        /// Replacing the whole collection raises PropertyChanged, but adding or removing items does
        /// not; only the collection's own change events report those.
        /// </summary>
        private ObservableCollection<ChildItem> _exportFields;

        [JsonProperty("maintable")]  // 映射JSON中的"maintable"字段
        public string MainTable
        {
            get => _mainTable;
            set => SetField(ref _mainTable, value);
        }
        [JsonProperty("condition")]  // 映射JSON中的"condition"字段
        public string Condition
        {
            get => _condition;
            set => SetField(ref _condition, value);
        }
        [JsonProperty("temporary")]
        public string Temporary
        {
            get => _temporary;
            set => SetField(ref _temporary, value);
        }
        [JsonProperty("endsql")]
        public string Endsql
        {
            get => _endsql;
            set => SetField(ref _endsql, value);
        }

        [JsonProperty("export_fields")]
        public ObservableCollection<ChildItem> ExportFields
        {
            get => _exportFields;
            set => SetField(ref _exportFields, value);
        }
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// A new configuration starts with an empty field list rather than null.
        /// </summary>
        public ExportConfig()
        {
            ExportFields = new ObservableCollection<ChildItem>();
        }

        /// <summary>
        /// 将指定对象序列化为JSON字符串
        /// </summary>
        /// <param name="config">要序列化的对象</param>
        /// <returns>JSON格式的字符串</returns>
        public string ToJson(ExportConfig config)
        {
            return JsonConvert.SerializeObject(config, Formatting.Indented);
        }

        /// <summary>
        /// 从JSON字符串解析为ExportConfig对象
        /// </summary>
        /// <param name="json">包含配置数据的JSON字符串</param>
        /// <returns>解析后的ExportConfig对象</returns>
        public ExportConfig FromJson(string json)
        {
            try
            {
                // Json.NET returns null for the JSON text "null", which the check below turns into
                // an exception.
                ExportConfig config = JsonConvert.DeserializeObject<ExportConfig>(json);

                // 处理反序列化后可能为null的情况
                if (config == null)
                {
                    // This ArgumentException is not caught by the handler below, so it reaches the
                    // caller.
                    throw new ArgumentException("JSON 反序列化失败，返回值为 null");
                }

                return config;
            }
            catch (JsonSerializationException)
            {
                // 处理JSON解析错误
                return null;
            }
        }
    }
}
