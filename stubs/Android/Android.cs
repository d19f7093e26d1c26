// Stand-in for Mono.Android: the Android classes the app's Android head calls, with only the
// members it calls. Activities and services run their lifecycle on the device's main loop,
// notifications go to the device's shade, broadcasts reach the registered receivers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using StandIns;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class GeneratedEnumAttribute : Attribute { }
}

namespace Android.OS
{
    public class Bundle { }

    public enum BuildVersionCodes { Lollipop = 21, O = 26, Q = 29 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Always API level 29 (Q) in this stub, whereas Android reports the running device's
            /// own level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Q;
        }
    }

    public interface IBinder { }

    public class Binder : Java.Lang.Object, IBinder { }

    public static class Environment
    {
        public static string DirectoryDownloads => "Download";
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode { Multiple, SingleTop, SingleTask, SingleInstance }
    public enum ScreenOrientation { Unspecified, Landscape, Portrait }
    [Flags] public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400 }
    public enum Permission { Denied = -1, Granted = 0 }
}

namespace Android.Content.Res
{
    public class ColorStateList
    {
        public Android.Graphics.Color Color { get; private set; }

        public static ColorStateList ValueOf(Android.Graphics.Color color) => new ColorStateList { Color = color };
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public int Argb;
        public Color(int argb) { Argb = argb; }
    }

    public static class PorterDuff
    {
        public enum Mode { Add, Multiply, SrcIn }
    }
}

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    public class Window
    {
        public Android.Graphics.Color NavigationBarColor { get; private set; }

        public void SetNavigationBarColor(Android.Graphics.Color color) => NavigationBarColor = color;
    }
}

namespace Android.Util
{
    public static class Log
    {
        public static int Info(string tag, string message) { StandIns.Phone.Log(tag + ": " + message); return 0; }
    }
}

namespace Android.Net
{
    public class Uri
    {
        readonly string text;
        Uri(string text) { this.text = text; }
        public static Uri Parse(string text) => new Uri(text);
        public override string ToString() => text;
    }
}

namespace Android.Content
{
    using Android.App;
    using Android.OS;

    public enum Bind { AutoCreate = 1 }

    public class ComponentName
    {
        public ComponentName(Type type) { ClassName = type.FullName; }
        public string ClassName { get; }
    }

    public interface IServiceConnection
    {
        void OnServiceConnected(ComponentName name, IBinder service);
        void OnServiceDisconnected(ComponentName name);
    }

    public class Intent
    {
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(Context context, Type type) { Component = type; }

        public Type Component { get; }
        public string Action { get; private set; }
        public string Type { get; private set; }
        public List<string> Categories { get; } = new List<string>();
        public Android.Net.Uri Data { get; set; }
        public Intent Target { get; private set; }

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent AddCategory(string category) { Categories.Add(category); return this; }
        public Intent SetType(string type) { Type = type; return this; }

        public static Intent CreateChooser(Intent target, string title) => new Intent("android.intent.action.CHOOSER") { Target = target };
    }

    public class IntentFilter
    {
        public List<string> Actions { get; } = new List<string>();
        public void AddAction(string action) => Actions.Add(action);
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    /// <summary>
    /// The app's context. Services it hands out: the notification manager and the download
    /// manager. Activities and services it starts run their lifecycle on the main loop.
    /// </summary>
    public class Context : Java.Lang.Object
    {
        public const string NotificationService = "notification";
        public const string DownloadService = "download";

        static readonly List<(BroadcastReceiver receiver, IntentFilter filter)> receivers = new List<(BroadcastReceiver, IntentFilter)>();
        static readonly Dictionary<IServiceConnection, Service> bound = new Dictionary<IServiceConnection, Service>();

        /// <summary>
        /// A fixed string in this stub, whereas Android gives the package name from the installed
        /// app's manifest.
        /// </summary>
        public string PackageName => "com.crewconnection.app";

        public object GetSystemService(string name) =>
            name == NotificationService ? (object)NotificationManager.Instance
            : name == DownloadService ? DownloadManager.Instance
            : null;

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (receivers)
                receivers.Add((receiver, filter));
            // Always returns null in this stub, whereas Android returns the first sticky broadcast
            // that matches the filter, if there is one.
            return null;
        }

        /// <summary>Delivers the intent to each receiver registered for its action.</summary>
        public static void SendBroadcast(Intent intent)
        {
            List<BroadcastReceiver> targets;
            lock (receivers)
                targets = receivers.Where(r => r.filter.Actions.Contains(intent.Action)).Select(r => r.receiver).ToList();
            foreach (var receiver in targets)
                MainLoop.Post(() => receiver.OnReceive(Application.Context, intent));
        }

        public virtual void StartActivity(Intent intent) => MainLoop.Post(() => Activity.Launch(intent.Component));

        /// <summary>
        /// Creates a new service instance on every call and runs OnCreate and OnBind at once on the
        /// caller's thread, ignoring the flags, whereas Android keeps one instance per service and
        /// creates it and calls onBind on the main thread after BindService has returned.
        /// </summary>
        public bool BindService(Intent intent, IServiceConnection connection, Bind flags)
        {
            var service = (Service)System.Activator.CreateInstance(intent.Component);
            bound[connection] = service;
            service.OnCreate();
            var binder = service.OnBind(intent);
            MainLoop.Post(() => connection.OnServiceConnected(new ComponentName(intent.Component), binder));
            return true;
        }

        /// <summary>
        /// Destroys the service at once for this connection, whereas Android calls onUnbind and
        /// destroys a bound service only when its last client has unbound.
        /// </summary>
        public void UnbindService(IServiceConnection connection)
        {
            if (bound.TryGetValue(connection, out var service))
            {
                bound.Remove(connection);
                service.OnDestroy();
            }
        }
    }
}

namespace Android.App
{
    using Android.Content;
    using Android.OS;

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public bool MainLauncher { get; set; }
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool NoHistory { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class, AllowMultiple = true)]
    public class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string name) { Name = name; }
        public string Name { get; }
        public string Value { get; set; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class UsesLibraryAttribute : Attribute
    {
        public UsesLibraryAttribute(string name, bool required) { Name = name; Required = required; }
        public UsesLibraryAttribute(string name) { Name = name; }
        public string Name { get; }
        public bool Required { get; set; }
    }

    public enum Result { Canceled = 0, Ok = -1 }

    public static class Application
    {
        /// <summary>The app's context, set by the device before launch.</summary>
        public static Context Context { get; set; } = new Context();
    }

    public class Activity : Context
    {
        static readonly List<Activity> running = new List<Activity>();

        /// <summary>The activity the person sees.</summary>
        public static Activity Current => running.LastOrDefault();

        public Android.Views.Window Window { get; } = new Android.Views.Window();

        /// <summary>A chooser this activity opened and waits for: (request code, chooser intent).</summary>
        public (int requestCode, Intent intent)? OpenChooser { get; private set; }

        /// <summary>Creates the activity and runs OnCreate, OnStart and OnResume, as Android does.</summary>
        public static Activity Launch(Type type)
        {
            // Reuses a running activity of the same type whatever its launch mode, whereas Android
            // starts a new instance under the default launch mode.
            var single = running.FirstOrDefault(a => a.GetType() == type);
            if (single != null)
                return single;
            var activity = (Activity)System.Activator.CreateInstance(type);
            running.Add(activity);
            activity.OnCreate(null);
            activity.OnStart();
            activity.OnResume();
            return activity;
        }

        /// <summary>Ends every running activity, as closing the app does.</summary>
        public static void DestroyAll()
        {
            foreach (var activity in running.AsEnumerable().Reverse().ToList())
                activity.Finish();
        }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnActivityResult(int requestCode, [Android.Runtime.GeneratedEnum] Result resultCode, Intent data) { }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Android.Content.PM.Permission[] grantResults) { }

        public void Finish()
        {
            // Runs OnDestroy at once with no pause or stop step, whereas Android finishes the
            // activity later, on its main loop.
            if (running.Remove(this))
                OnDestroy();
        }

        public void StartActivityForResult(Intent intent, int requestCode)
        {
            OpenChooser = (requestCode, intent);
            Phone.RaiseChanged();
        }

        /// <summary>The person's answer to the chooser: a file, or nothing (cancelled).</summary>
        public void AnswerChooser(string path)
        {
            var (code, _) = OpenChooser.Value;
            OpenChooser = null;
            OnActivityResult(code, path == null ? Result.Canceled : Result.Ok, path == null ? null : new Intent { Data = Android.Net.Uri.Parse("file://" + path) });
        }
    }

    public abstract class Service : Context
    {
        public virtual void OnCreate() { }
        public abstract IBinder OnBind(Intent intent);
        public virtual void OnDestroy() { }
    }

    public enum NotificationImportance { None = 0, Min = 1, Low = 2, Default = 3, High = 4 }
    public enum NotificationVisibility { Private = 0, Public = 1, Secret = -1 }

    public class NotificationChannel
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; Importance = importance; }
        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; set; }
        public NotificationVisibility LockscreenVisibility { get; set; }
    }

    public class Notification
    {
        public string SubText;
        public bool Ongoing;
        public PendingIntent ContentIntent;
        public Android.Widget.RemoteViews ContentView { get; set; }
        public Android.Widget.RemoteViews BigContentView { get; set; }
    }

    [Flags] public enum PendingIntentFlags { CancelCurrent = 0x10000000, UpdateCurrent = 0x8000000 }

    public class PendingIntent
    {
        Intent intent;
        bool broadcast;

        /// <summary>
        /// The request code and flags are ignored, so each call makes a separate pending intent,
        /// whereas Android uses them to match, replace or update an existing one.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent { intent = intent };

        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent { intent = intent, broadcast = true };

        public void Send()
        {
            if (broadcast)
                Context.SendBroadcast(intent);
            else
                Application.Context.StartActivity(intent);
        }
    }

    /// <summary>Puts notifications on the device's shade.</summary>
    public class NotificationManager
    {
        public static NotificationManager Instance { get; } = new NotificationManager();

        /// <summary>
        /// Does nothing in this stub, whereas Android registers the channel that notifications are
        /// posted to.
        /// </summary>
        public void CreateNotificationChannel(NotificationChannel channel) { }

        public void Notify(int id, Notification notification)
        {
            var entry = new ShadeEntry { Id = id, When = DateTime.Now, Text = notification.SubText };
            foreach (var view in new[] { notification.ContentView, notification.BigContentView }.Where(v => v != null))
                view.AddTo(entry);
            lock (Phone.Shade)
                Phone.Shade[id] = entry;
            Phone.RaiseChanged();
        }

        public void Cancel(int id)
        {
            lock (Phone.Shade)
                Phone.Shade.Remove(id);
            Phone.RaiseChanged();
        }
    }

    public enum DownloadVisibility { Visible = 0, VisibleNotifyCompleted = 1 }

    /// <summary>Fetches the file with the request's headers into the device's Downloads folder.</summary>
    public class DownloadManager
    {
        public static DownloadManager Instance { get; } = new DownloadManager();

        public class Request
        {
            public Request(Android.Net.Uri uri) { Uri = uri; }
            public Android.Net.Uri Uri { get; }
            public string Folder, FileName;
            public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();
            public void AllowScanningByMediaScanner() { }
            public Request SetNotificationVisibility(DownloadVisibility visibility) => this;
            public Request SetDestinationInExternalPublicDir(string folder, string fileName) { Folder = folder; FileName = fileName; return this; }
            public Request AddRequestHeader(string name, string value) { Headers[name] = value; return this; }
        }

        /// <summary>
        /// Always returns 1 and writes the response body whatever the status code, whereas
        /// Android's DownloadManager returns a distinct id per download and marks a failed HTTP
        /// response as failed.
        /// </summary>
        public long Enqueue(Request request)
        {
            _ = Task.Run(async () =>
            {
                var folder = System.IO.Path.Combine(Phone.DataFolder, request.Folder);
                System.IO.Directory.CreateDirectory(folder);
                using (var client = new System.Net.Http.HttpClient())
                {
                    var message = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, request.Uri.ToString());
                    foreach (var header in request.Headers.Where(h => !string.IsNullOrEmpty(h.Value)))
                        message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    var response = await client.SendAsync(message);
                    var path = System.IO.Path.Combine(folder, request.FileName);
                    System.IO.File.WriteAllBytes(path, await response.Content.ReadAsByteArrayAsync());
                    Phone.Log($"Download {request.Uri} -> {path} ({(int)response.StatusCode})");
                    lock (Phone.Shade)
                        Phone.Shade[path.GetHashCode()] = new ShadeEntry { Id = path.GetHashCode(), Title = "Download complete", Text = request.FileName, When = DateTime.Now };
                    Phone.RaiseChanged();
                }
            });
            return 1;
        }
    }
}

namespace Android.Widget
{
    using Android.App;
    using Android.Views;

    /// <summary>A notification's layout: the texts, bars and buttons set on its views by id.</summary>
    public class RemoteViews
    {
        readonly Dictionary<int, string> texts = new Dictionary<int, string>();
        readonly Dictionary<int, int> progress = new Dictionary<int, int>();
        readonly Dictionary<int, PendingIntent> clicks = new Dictionary<int, PendingIntent>();
        readonly HashSet<int> gone = new HashSet<int>();

        public RemoteViews(string packageName, int layoutId) { LayoutId = layoutId; }

        public int LayoutId { get; }

        public void SetTextViewText(int viewId, string text) => texts[viewId] = text;
        /// <summary>
        /// Ignores the indeterminate flag and keeps only a percentage, whereas Android shows an
        /// indeterminate bar as a moving bar with no value.
        /// </summary>
        public void SetProgressBar(int viewId, int max, int value, bool indeterminate) => progress[viewId] = max == 0 ? 0 : value * 100 / max;
        public void SetViewVisibility(int viewId, ViewStates state) { if (state == ViewStates.Visible) gone.Remove(viewId); else gone.Add(viewId); }
        public void SetOnClickPendingIntent(int viewId, PendingIntent intent) => clicks[viewId] = intent;

        internal void AddTo(ShadeEntry entry)
        {
            foreach (var text in texts.Where(t => !gone.Contains(t.Key) && !string.IsNullOrEmpty(t.Value)))
                if (!entry.Lines.Contains(text.Value))
                    entry.Lines.Add(text.Value);
            foreach (var bar in progress.Where(p => !gone.Contains(p.Key)))
                entry.Lines.Add(bar.Value + " %");
            foreach (var click in clicks)
                entry.Buttons[Phone.ViewName(click.Key)] = click.Value.Send;
        }
    }

    public class ProgressBar
    {
        public Android.Graphics.PorterDuff.Mode ProgressBackgroundTintMode { get; set; }
        public Android.Content.Res.ColorStateList ProgressBackgroundTintList { get; set; }
        public Android.Content.Res.ColorStateList ProgressTintList { get; set; }
        public float ScaleY { get; set; } = 1;
    }
}
