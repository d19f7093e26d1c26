// Stand-in for the phone itself: the only Main. It launches the activity marked
// MainLauncher = true in the app assembly, runs the main loop, draws the top page as text after
// each command and takes the person's commands from standard input (see README).
using System.Reflection;
using Android.App;
using Newtonsoft.Json.Linq;
using StandIns;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace PhoneDevice;

public static class Program
{
    public static int Main(string[] args)
    {
        string data = Path.Combine(Path.GetTempPath(), "CrewConnectionDevice");
        var prefs = new List<(string, string)>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--data" && i + 1 < args.Length)
                data = args[++i];
            else if (args[i] == "--pref" && i + 1 < args.Length && args[i + 1].Contains('='))
            {
                var pair = args[++i].Split('=', 2);
                prefs.Add((pair[0], pair[1]));
            }
            else
            {
                Console.Error.WriteLine("usage: Device [--data FOLDER] [--pref KEY=VALUE]...");
                return 2;
            }
        }

        Phone.DataFolder = data;
        var settings = Plugin.Settings.CrossSettings.Current;
        foreach (var (key, value) in prefs)
            settings.AddOrUpdateValue(key, bool.TryParse(value, out var b) ? JToken.FromObject(b) : int.TryParse(value, out var n) ? JToken.FromObject(n) : new JValue(value));

        var app = typeof(CrewConnection.Droid.MainActivity).Assembly;
        Plugin.DeviceInfo.DeviceInfoImplementation.AppAssembly = app;
        foreach (var field in app.GetType("CrewConnection.Droid.Resource+Id")?.GetFields() ?? new FieldInfo[0])
            Phone.ViewNames[(int)field.GetRawConstantValue()] = field.Name;
        var launcher = app.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
        if (launcher == null)
        {
            Console.Error.WriteLine("The app has no activity with MainLauncher = true.");
            return 1;
        }

        var device = new Screen();
        MainLoop.Start();
        MainLoop.Post(() => Activity.Launch(launcher));
        device.Run();
        return 0;
    }
}
