/*
 * Keeps application settings as key=value lines in a settings.ini file stored beside the database,
 * cached in a dictionary whose keys ignore case. Each read or write loads the file on first use.
 * Each change rewrites the whole file at once. Reload drops the cache so that the next access
 * reads the file again. A file that exists but cannot be read blocks every save until a later load
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AltaVo.Services
{
    /// <summary>
    /// 应用设置：保存在数据库文件同级的 settings.ini（key=value，UTF-8）。
    /// </summary>
    public static class SettingsService
    {
        private static readonly string FilePath =
            Path.Combine(DatabaseService.DatabaseDirectory, "settings.ini");

        /// <summary>
        /// Null means not yet loaded. EnsureLoaded fills the dictionary, and Reload sets it back to
        /// null.
        /// </summary>
        private static Dictionary<string, string> _values;

        /// <summary>True when the file exists but could not be read; Save then leaves it alone.</summary>
        private static bool _unreadable;

        public static string Get(string key, string defaultValue)
        {
            EnsureLoaded();
            string value;
            return _values.TryGetValue(key, out value) ? value : defaultValue;
        }

        public static void Set(string key, string value)
        {
            EnsureLoaded();
            // Null values are stored as empty strings, so Get returns "" rather than the default
            // for such keys. The file holds one "key=value" per line, so line breaks become spaces.
            _values[key] = (value ?? string.Empty).Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
            Save();
        }

        public static void Remove(string key)
        {
            EnsureLoaded();
            // The file is rewritten only when a key was actually removed. A null key or an absent
            // key leaves the file untouched.
            if (key != null && _values.Remove(key))
                Save();
        }

        /// <summary>返回具有指定前缀的全部已保存键。</summary>
        public static List<string> KeysWithPrefix(string prefix)
        {
            EnsureLoaded();
            var result = new List<string>();
            if (string.IsNullOrEmpty(prefix))
                return result;
            // The dictionary matches keys without regard to case, but this prefix test is ordinal
            // and case-sensitive. Keys are returned in the casing they were stored with.
            foreach (string key in _values.Keys)
                if (key.StartsWith(prefix, StringComparison.Ordinal))
                    result.Add(key);
            return result;
        }

        /// <summary>下次访问时重新从磁盘读取配置。</summary>
        public static void Reload()
        {
            _values = null;
        }

        public static bool GetBool(string key, bool defaultValue)
        {
            // Only the exact string "1" reads as true. A stored value such as "true" or "yes"
            // reads as false and does not fall back to the default.
            return Get(key, defaultValue ? "1" : "0") == "1";
        }

        public static void SetBool(string key, bool value)
        {
            Set(key, value ? "1" : "0");
        }

        public static int GetInt(string key, int defaultValue)
        {
            int n;
            // An empty string is passed as the default, so an absent key, or a value that is not
            // an int such as "12a", returns defaultValue.
            return int.TryParse(Get(key, string.Empty), out n) ? n : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            Set(key, value.ToString());
        }

        private static void EnsureLoaded()
        {
            if (_values != null)
                return;
            // Clearing the unreadable flag here means a successful load after a Reload allows
            // saving again.
            _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _unreadable = false;
            try
            {
                if (!File.Exists(FilePath))
                    return;
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    int sep = line.IndexOf('=');
                    // Lines without "=", or that begin with "=", are skipped. Only the first "="
                    // splits a line, so a value may itself contain "=".
                    if (sep <= 0)
                        continue;
                    string key = line.Substring(0, sep).Trim();
                    string value = line.Substring(sep + 1).Trim();
                    if (key.Length > 0)
                        _values[key] = value;
                }
            }
            catch (Exception)
            {
                // An unreadable file leaves an empty set, so every Get returns its default, and it
                // is not overwritten until a Reload reads it.
                _values.Clear();
                _unreadable = true;
            }
        }

        private static void Save()
        {
            if (_unreadable) return;   // 读不出来的设置文件不覆盖，免得冲掉原有设置
            try
            {
                if (!Directory.Exists(DatabaseService.DatabaseDirectory))
                    Directory.CreateDirectory(DatabaseService.DatabaseDirectory);
                var sb = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in _values)
                    sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
                File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception)
            {
                // 静默忽略，避免保存失败时影响主流程
            }
        }
    }
}
