// Stand-in for Xam.Plugins.Settings: the phone's preferences, kept in preferences.json in the
// device's data folder so that they survive a restart.
using System.Collections.Generic;
using StandIns;

namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        T GetValueOrDefault<T>(string key, T defaultValue);
        bool AddOrUpdateValue<T>(string key, T value);
    }
}

namespace Plugin.Settings
{
    using Newtonsoft.Json.Linq;
    using Plugin.Settings.Abstractions;

    public class PreferenceSettings : ISettings
    {
        const string File = "preferences.json";

        public T GetValueOrDefault<T>(string key, T defaultValue)
        {
            lock (this)
            {
                var values = Phone.Load<JToken>(File);
                return values.TryGetValue(key, out var token) && token.Type != JTokenType.Null ? token.ToObject<T>() : defaultValue;
            }
        }

        public bool AddOrUpdateValue<T>(string key, T value)
        {
            lock (this)
            {
                var values = Phone.Load<JToken>(File);
                // Any type JSON.NET converts is stored here; the plug-in itself accepts only a
                // fixed set of simple types.
                values[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                Phone.Save(File, values);
                return true;
            }
        }
    }

    public static class CrossSettings
    {
        public static ISettings Current { get; } = new PreferenceSettings();
    }
}
