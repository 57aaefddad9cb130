/*
 * KeyPath splits a property path such as "a.b[0].c" into the ordered keys "a", "b", "[0]" and "c".
 * Callers can walk a structure by reading First and dropping it with RemoveFirst. ToString and the
 * string conversion return the original text even after keys are removed.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Telvevan.Core
{
    public class KeyPath
    {
        private LinkedList<string> _keys;
        private string _value;

        public KeyPath(string value)
        {
            _value = value;
            // Null or empty text throws, and this also applies to the implicit conversion from
            // string.
            if (string.IsNullOrEmpty(_value))
                throw new ArgumentNullException(nameof(value));

            Process();
        }
        /// <summary>
        ///  返回key值个数
        /// </summary>
        public int KeyCount { get { return _keys.Count; } }

        /// <summary>
        /// 移除第一个节点值
        /// </summary>
        public void RemoveFirst()
        {
            // Throws InvalidOperationException once no keys remain; First returns null in that
            // state instead.
            _keys.RemoveFirst();
        }

        /// <summary>
        /// 第一个节点值
        /// </summary>
        public string First
        {
            get
            {
                return _keys.First?.Value;
            }
        }

        private void Process()
        {
            _keys = new LinkedList<string>();
            foreach (string key in GetKeys(_value))
                _keys.AddLast(key);
        }

        public static KeyPath Parse(string value)
        {
            return new KeyPath(value);
        }

        public static implicit operator KeyPath(string value)
        {
            return new KeyPath(value);
        }

        public static implicit operator string(KeyPath value)
        {
            return value.ToString();
        }

        public override string ToString()
        {
            return _value;
        }

        public object Clone()
        {
            // Re-parses the original text, so the copy has every key even if this instance had
            // some removed.
            return new KeyPath(_value);
        }

        private static string[] GetKeys(string value)
        {
            // Putting a dot before each bracketed index turns "items[2][3]" into "items.[2].[3]",
            // which splits into "items", "[2]" and "[3]". Doubled or edge dots leave no empty
            // keys.
            return Regex.Replace(value, @"(\[\d+\])", ".$1").Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
