/*
 * Holds configuration values as a string-keyed dictionary read from a JSON file, marks itself
 * dirty on changes, and writes the file back on Save. Load falls back to a backup copy when the
 * file is absent. Save writes the file and then refreshes both a plain and a timestamped backup
 * beside it. ApplyChanges takes over another instance's values and raises Changed with the keys
 * that were added, changed and removed. A static lock shared by all instances serialises Save and
 * SaveAs.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Telvevan.Core
{
    public class Configuration : DynamicObject, IConfiguration, IDynamicObject
    {
        const string FILENAME = "config.json";
        const string FILENAME_BAK = "config.json.bak";
        static readonly object _filelocker = new object();

        private string _file;

        public event EventHandler Saved;
        public event EventHandler<ConfigurationChangedEventArgs> Changed;

        public Configuration(string file = null)
        {
            _file = file;

            // A missing file yields an empty dictionary; a file that cannot be read or parsed
            // throws; a null file gives an instance that has no path to save to.
            Value = Load(file) ?? new Dictionary<string, object>();
            Timestamp = DateTime.Now;
        }

        /// <summary>
        /// SetValue and Set raise this flag, ApplyChanges merges it in, and Save clears it after
        /// writing.
        /// </summary>
        public bool IsDirty { get; set; }

        /// <summary>
        /// Set at construction and after each Save that writes; clones made through the private
        /// constructor keep default(DateTime).
        /// </summary>
        public DateTime Timestamp { get; private set; }

        public override void SetValue<T>(KeyPath key, T value)
        {
            IsDirty = true;

            base.SetValue(key, value);
        }
        private IDictionary<string, object> Load(string file)
        {
            try
            {
                if (string.IsNullOrEmpty(file)) return null;
                if (!File.Exists(file))
                {
                    // The backup name comes from replacing config.json in the path, so
                    // data/config.json looks for data/config.json.bak. A path without that name
                    // maps to itself, fails the existence check again and yields an empty
                    // dictionary.
                    string fileBak = file.Replace(FILENAME, FILENAME_BAK);
                    if (File.Exists(fileBak))
                    {
                        // Restoring the backup first lets the single read below serve both cases.
                        File.Copy(fileBak, file);
                    }
                    else
                    {
                        return new Dictionary<string, object>();
                    }
                }

                string json = File.ReadAllText(file);
                // ConfigJsonConverter makes nested objects come back as dictionaries rather than
                // Json.NET token objects.
                return JsonConvert.DeserializeObject<Dictionary<string, object>>(json, new ConfigJsonConverter());
            }
            catch (Exception)
            {
                // Parse or IO errors are passed on, so a corrupt file is never replaced by an
                // empty configuration on the next Save.
                throw;
            }
        }

        public void Save()
        {
            lock (_filelocker)
            {
                // A clean instance skips the write, the backup and the Saved event.
                if (IsDirty)
                {
                    string json = JsonConvert.SerializeObject(Value, Formatting.Indented, new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.None, TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple });
                    string dir = Path.GetDirectoryName(_file);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllText(_file, json, Encoding.UTF8);
                    // The backup is copied from the file just written, so the .bak copies hold the
                    // content of this save.
                    Backup(_file);
                    Timestamp = DateTime.Now;

                    // Handlers still see IsDirty as true here, because it is cleared after the
                    // event.
                    Saved?.Invoke(this, new EventArgs());
                    IsDirty = false;
                }
            }
        }

        /// <summary>
        /// Writes to the given path without changing _file, IsDirty or Timestamp, without making
        /// backups, and without creating the folder.
        /// </summary>
        public void SaveAs(string file)
        {
            lock (_filelocker)
            {
                string json = JsonConvert.SerializeObject(Value, Formatting.Indented, new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.None, TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple });
                File.WriteAllText(file, json, Encoding.UTF8);
            }
        }

        public void ApplyChanges(IConfiguration configuration)
        {
            // Dirtiness is only added here, never cleared, so unsaved changes from either side
            // survive the swap.
            IsDirty = IsDirty || configuration.IsDirty;

            var oldValue = Value;
            // An IConfiguration that is not a Configuration makes the cast null, and this line
            // throws after IsDirty has already been merged.
            Value = (configuration as Configuration).Value;

            FireChangedEvent(oldValue, Value);
        }

        /// <summary>
        /// Only top-level keys are compared, using object.Equals, so a nested dictionary counts as
        /// changed unless it is the same instance. For example, old {a:1,b:2} and new {b:3,c:4}
        /// give added c, changed b and removed a.
        /// </summary>
        private void FireChangedEvent(IDictionary<string, object> old, IDictionary<string, object> value)
        {
            var added = new List<string>();
            var changed = new List<string>();
            var removed = new List<string>();

            foreach (var pair in value)
            {
                if (old.ContainsKey(pair.Key))
                {
                    if (!Equals(old[pair.Key], pair.Value))
                        changed.Add(pair.Key);
                }
                else
                    added.Add(pair.Key);
            }
            foreach (var key in old.Keys)
            {
                if (!value.ContainsKey(key))
                    removed.Add(key);
            }

            Changed?.Invoke(this, new ConfigurationChangedEventArgs(added, changed, removed));
        }

        public void Set(IDictionary<string, object> values)
        {
            // A null argument throws in Merge before IsDirty is set.
            Merge(Value, values);
            IsDirty = true;
        }

        private void Merge(IDictionary<string, object> origin, IDictionary<string, object> values)
        {
            if (values == null) throw new ArgumentNullException(nameof(values));
            foreach (var kv in values)
            {
                origin.SetValue((KeyPath)kv.Key, kv.Value);
            }
        }

        private void Backup(string file)
        {
            if (File.Exists(file))
            {
                var fi = new FileInfo(file);
                string filename = fi.FullName + ".bak";
                // The stamp uses yyMMddHHmmss, giving names like config.json.<12 digits>.bak; two
                // saves within one second overwrite the same stamped copy.
                string timestampedFilename = fi.FullName + "." + DateTime.Now.ToString("yyMMddHHmmss") + ".bak";
                File.Copy(file, filename, true);
                File.Copy(file, timestampedFilename, true);
            }
        }

        private Configuration(IDictionary<string, object> value)
            : base(value)
        {
        }

        /// <summary>
        /// Both clone paths deep-copy the values and carry over the file path, but not IsDirty or
        /// event subscribers, so a clone starts clean.
        /// </summary>
        protected override object CloneInternal(IDictionary<string, object> value)
        {
            return new Configuration(value.DeepenClone()) { _file = _file };
        }

        IConfiguration IConfiguration.Clone()
        {
            return new Configuration(Value.DeepenClone()) { _file = _file };
        }
    }
}
