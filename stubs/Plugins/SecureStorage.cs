// Stand-in for the three Xamarin.Essentials SecureStorage calls the app makes; the real package
// throws off a phone. Values are kept in secure_storage.json in the device's data folder.
using System.Threading.Tasks;
using StandIns;

namespace Xamarin.Essentials
{
    public static class SecureStorage
    {
        const string File = "secure_storage.json";
        static readonly object gate = new object();

        public static Task<string> GetAsync(string key)
        {
            lock (gate)
                return Task.FromResult(Phone.Load<string>(File).TryGetValue(key, out var value) ? value : null);
        }

        public static Task SetAsync(string key, string value)
        {
            lock (gate)
            {
                var values = Phone.Load<string>(File);
                values[key] = value;
                Phone.Save(File, values);
            }
            return Task.CompletedTask;
        }

        public static void RemoveAll()
        {
            lock (gate)
                Phone.Save(File, new System.Collections.Generic.Dictionary<string, string>());
        }
    }
}
