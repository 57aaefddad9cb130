/*
 * Turns a multi-line `key=value` mapping text into `FieldMapping` entries, each marking its
 * right-hand side as a key to look up, a constant, or a null. Setting `FieldMappings` stores the
 * raw text and, only when it is non-empty, rebuilds the dictionary; a null or empty text keeps
 * whatever mappings were parsed before. `TryGetMapping` then finds entries by their left-hand key.
 * The update types and date-time format are plain stored values.
 */
using System;
using System.Collections.Generic;

using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;

namespace Telvevan.FibroViewLite.Connectivity
{
    public class FsWorklistWriterSetting
    {
        private string _mappingString;
        private IDictionary<string, FieldMapping> _mappings = new Dictionary<string, FieldMapping>();

        public FsWorklistWriterSetting()
        {
        }

        public UpdateType PatientUpdateType { set; get; }

        public UpdateType WorklistUpdateType { set; get; }

        public string DateTimeFormat { set; get; }

        public string FieldMappings
        {
            set
            {
                _mappingString = value;
                if (!string.IsNullOrEmpty(_mappingString))
                {
                    InitDic(_mappingString);
                }
            }
            get { return _mappingString; }
        }

        private void InitDic(string mappingString)
        {
            // Lines are split on both CR and LF with empty entries removed, so CRLF, LF-only and
            // blank lines all parse the same way. Mappings of an earlier text are dropped first.
            _mappings.Clear();
            var mappings = mappingString.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var map in mappings)
            {
                // A line is treated as a comment only when `//` is its very first characters,
                // because lines are not trimmed first.
                if (map.StartsWith("//")) continue;
                // Only lines with exactly two non-empty parts are kept: `a=b` is accepted, and so
                // is `a==b` because empty parts are removed. `a=`, `=b` and `a=b=c` are dropped.
                // Spaces around `=` stay in the key and value.
                var linemap = map.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                if (linemap.Length == 2)
                {
                    // A key given twice takes its last line.
                    _mappings[linemap[0]] = new FieldMapping(linemap[0], linemap[1]);
                }
            }
        }


        /// <summary>
        /// Uses the dictionary's default comparer, so `Name` and `name` are different keys.
        /// </summary>
        public bool TryGetMapping(string key, out FieldMapping mapping)
        {
            return _mappings.TryGetValue(key, out mapping);
        }

    }

    /// <summary>
    /// Classifies a mapping's right-hand side by its first character. `MappedKey` always returns
    /// the raw text, including any `#`.
    /// </summary>
    public class FieldMapping
    {
        private string _key;
        private string _value;

        public FieldMappingType Type { get; private set; }
        public object ConstantValue { get; private set; }

        public string MappedKey { get { return _value; } }

        internal FieldMapping(string key, string value)
        {
            _key = key;
            _value = value;
            Init();
        }

        private void Init()
        {
            // `_value` is never empty here because the parser drops empty parts, so index 0
            // exists.
            var val0 = _value[0];
            switch (val0)
            {
                case '#':
                    // All leading `#` characters are removed: `#` gives Null, `##abc` gives
                    // Constant `abc`, and `PatientName` gives Key.
                    var val = _value.TrimStart('#');
                    if (string.IsNullOrEmpty(val))
                    {
                        Type = FieldMappingType.Null;
                        ConstantValue = null;
                    }
                    else
                    {
                        Type = FieldMappingType.Constant;
                        ConstantValue = val;
                    }
                    break;
                default:
                    Type = FieldMappingType.Key;
                    break;
            }
        }
    }

}
