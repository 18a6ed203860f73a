// Stand-in for Plugin.Settings: CrossSettings.Current is a key/value store kept as JSON in the
// app's personal folder.
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        T GetValueOrDefault<T>(string key, T defaultValue);
        bool AddOrUpdateValue<T>(string key, T value);
        void Remove(string key);
    }
}

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        static readonly Lazy<ISettings> _current = new Lazy<ISettings>(() => new JsonFileSettings());
        public static ISettings Current => _current.Value;
    }

    class JsonFileSettings : ISettings
    {
        readonly object _lock = new object();
        JObject _values;

        static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create), "settings.json");

        JObject Values
        {
            get
            {
                if (_values == null)
                {
                    try { _values = File.Exists(FilePath) ? JObject.Parse(File.ReadAllText(FilePath)) : new JObject(); }
                    catch (Exception) { _values = new JObject(); }
                }
                return _values;
            }
        }

        public T GetValueOrDefault<T>(string key, T defaultValue)
        {
            lock (_lock)
            {
                var token = Values[key];
                return token == null || token.Type == JTokenType.Null ? defaultValue : token.ToObject<T>();
            }
        }

        public bool AddOrUpdateValue<T>(string key, T value)
        {
            lock (_lock)
            {
                var token = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                if (JToken.DeepEquals(Values[key], token)) return false;
                Values[key] = token;
                Save();
                return true;
            }
        }

        public void Remove(string key)
        {
            lock (_lock)
            {
                if (Values.Remove(key)) Save();
            }
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, Values.ToString(Formatting.None));
        }
    }
}
