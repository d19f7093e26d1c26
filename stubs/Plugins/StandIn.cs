// Stand-in support shared by the plug-in stand-ins below: the phone's data folder, its log,
// and what is waiting for the person at the device (prompts, loading text, notifications).
// The device program (stubs/Device) reads this state to draw its screen and answers it.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace StandIns
{
    public class ShadeEntry
    {
        public int Id;
        public string Title;
        public string Text;
        public DateTime When;
        public List<string> Lines = new List<string>();
        public Dictionary<string, Action> Buttons = new Dictionary<string, Action>();
    }

    public static class Phone
    {
        static string dataFolder;

        /// <summary>The phone's private storage: preferences, secure storage, downloads, log.</summary>
        public static string DataFolder
        {
            get
            {
                if (dataFolder == null)
                    DataFolder = Path.Combine(Path.GetTempPath(), "CrewConnectionDevice");
                return dataFolder;
            }
            set
            {
                dataFolder = value;
                Directory.CreateDirectory(value);
            }
        }

        /// <summary>Raised when something the person should see has changed.</summary>
        public static event Action Changed;

        public static void RaiseChanged() => Changed?.Invoke();

        public static void Log(string line)
        {
            lock (typeof(Phone))
                File.AppendAllText(Path.Combine(DataFolder, "device.log"), DateTime.Now.ToString("HH:mm:ss ") + line + Environment.NewLine);
        }

        /// <summary>Names of the app's view ids (Resource.Id), filled in by the device.</summary>
        public static readonly Dictionary<int, string> ViewNames = new Dictionary<int, string>();

        public static string ViewName(int id) => ViewNames.TryGetValue(id, out var name) ? name : id.ToString();

        /// <summary>Where the device prints what the phone shows outside the app (browser links).</summary>
        public static Action<string> Print = Console.WriteLine;

        /// <summary>The notification shade, by notification id.</summary>
        public static readonly Dictionary<int, ShadeEntry> Shade = new Dictionary<int, ShadeEntry>();

        public static Dictionary<string, T> Load<T>(string file)
        {
            var path = Path.Combine(DataFolder, file);
            return File.Exists(path)
                ? JsonConvert.DeserializeObject<Dictionary<string, T>>(File.ReadAllText(path))
                : new Dictionary<string, T>();
        }

        public static void Save<T>(string file, Dictionary<string, T> values) =>
            File.WriteAllText(Path.Combine(DataFolder, file), JsonConvert.SerializeObject(values, Formatting.Indented));
    }
}
