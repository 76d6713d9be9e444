using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace PRIVIVAN.AlbeRix.Security
{
    /// <summary>
    /// Named fields that keep the state of locked features between runs. A derived class adds each
    /// field with its default; a value stored by an earlier run replaces the default, and every
    /// SetField writes all fields back to the store file of the derived type.
    /// </summary>
    public class FeatureLock
    {
        private readonly Dictionary<string, object> _fields = new Dictionary<string, object>();
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();
        private readonly object _syncLock = new object();
        private readonly string _storePath;

        public FeatureLock()
        {
            _storePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                     "PRIVIVAN", GetType().Name + ".lock");
            if (File.Exists(_storePath))
            {
                foreach (var line in File.ReadAllLines(_storePath))
                {
                    var index = line.IndexOf('=');
                    if (index > 0)
                    {
                        _stored[line.Substring(0, index)] = line.Substring(index + 1);
                    }
                }
            }
        }

        protected void AddField(string name, object defaultValue)
        {
            lock (_syncLock)
            {
                object value = defaultValue;
                if (_stored.ContainsKey(name))
                {
                    try
                    {
                        value = ConvertFieldFromString(name, _stored[name]);
                    }
                    catch (FormatException)
                    {
                        value = defaultValue;
                    }
                }
                _fields[name] = value;
            }
        }

        protected T GetField<T>(string name)
        {
            lock (_syncLock)
            {
                return (T)_fields[name];
            }
        }

        protected void SetField<T>(string name, T value)
        {
            lock (_syncLock)
            {
                _fields[name] = value;
                Save();
            }
        }

        /// <summary>
        /// Turns a stored text back into the field's value; the base keeps the text.
        /// </summary>
        protected virtual object ConvertFieldFromString(string name, string value)
        {
            return value;
        }

        private void Save()
        {
            var lines = new List<string>();
            foreach (var field in _fields)
            {
                var text = field.Value is DateTime time ? time.ToString("o", CultureInfo.InvariantCulture)
                                                        : Convert.ToString(field.Value, CultureInfo.InvariantCulture);
                lines.Add(field.Key + "=" + text);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_storePath));
            File.WriteAllLines(_storePath, lines);
        }
    }
}
