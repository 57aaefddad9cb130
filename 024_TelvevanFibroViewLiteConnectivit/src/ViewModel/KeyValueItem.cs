/*
 * A string key-value pair used as a row in editable lists, telling bindings when the key or the
 * value changes. Setters raise PropertyChanged through the private helper only when the new value
 * differs from the old one.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    /// <summary>
    /// 键值结构
    /// </summary>
    public class KeyValueItem : INotifyPropertyChanged
    {
        /// <summary>
        /// 默认构造函数
        /// </summary>
        public KeyValueItem()
        {
            // Empty strings rather than null, so a new row starts with blank but non-null text.
            Key = string.Empty;
            Value = string.Empty;
        }

        /// <summary>
        /// 初始化键值结构
        /// </summary>
        /// <param name="kvp">给定的键值结构</param>
        public KeyValueItem(KeyValuePair<string, string> kvp)
        {
            // Copies both strings from the pair; a null key or value stays null, because the
            // setter sees no difference from the unset field.
            Key = kvp.Key;
            Value = kvp.Value;
        }

        #region Attributes

        private string _key;
        private string _value;

        #endregion Attributes

        /// <summary>
        /// 键
        /// </summary>
        public string Key
        {
            get
            {
                return _key;
            }

            set
            {
                if (_key != value)
                {
                    _key = value;
                    OnPropertyChanged("Key");
                }
            }
        }

        /// <summary>
        /// 值
        /// </summary>
        public string Value
        {
            get
            {
                return _value;
            }

            set
            {
                if (_value != value)
                {
                    _value = value;
                    OnPropertyChanged("Value");
                }
            }
        }

        /// <summary>
        /// 属性更改通知
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propName)
        {
            // The ?. skips raising when no handler is attached, as during construction.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }
}
