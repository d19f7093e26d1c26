// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init sets the platform services (main loop,
// timers, named sizes, links printed by the device), registers the system resources, the
// properties store, the phone idiom and every [assembly: Dependency] and ExportRenderer of the
// loaded assemblies, as the real Forms.Init does. Renderers wrap the stand-in Android views.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using StandIns;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
    }

    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        public static void Init(Android.Content.Context activity, Android.OS.Bundle bundle)
        {
            Device.PlatformServices = new PlatformServices();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<SystemResources>();
            DependencyService.Register<PropertiesStore>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            IsInitialized = true;
        }

        class SystemResources : ISystemResourcesProvider
        {
            /// <summary>
            /// Returns an empty dictionary, whereas the Android platform fills it with system
            /// resources such as the standard text styles.
            /// </summary>
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        /// <summary>Application.Properties, kept in the device's data folder.</summary>
        class PropertiesStore : IDeserializer
        {
            /// <summary>
            /// Kept as JSON in a file here, so values read back may come back as other types, such
            /// as long or JObject, whereas Xamarin.Forms stores properties in isolated storage with
            /// a data contract serializer.
            /// </summary>
            static string PathOf => System.IO.Path.Combine(Phone.DataFolder, "properties.json");

            public Task<IDictionary<string, object>> DeserializePropertiesAsync() =>
                Task.FromResult<IDictionary<string, object>>(File.Exists(PathOf)
                    ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(PathOf))
                    : new Dictionary<string, object>());

            public Task SerializePropertiesAsync(IDictionary<string, object> properties)
            {
                File.WriteAllText(PathOf, JsonConvert.SerializeObject(properties));
                return Task.CompletedTask;
            }
        }

        class LoopTicker : Ticker
        {
            Timer timer;
            protected override void EnableTimer() => timer = new Timer(_ => MainLoop.Post(() => SendSignals(), false), null, 0, 16);
            protected override void DisableTimer() => timer?.Dispose();
        }

        class PlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired => !MainLoop.IsMainThread;
            /// <summary>
            /// Always Light in this stub, whereas Android reports the system's dark or light
            /// setting.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;
            public string RuntimePlatform => Device.Android;

            public void BeginInvokeOnMainThread(Action action) => MainLoop.Post(action);
            public Ticker CreateTicker() => new LoopTicker();
            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
            public string GetHash(string input) => GetMD5Hash(input);

            public string GetMD5Hash(string input)
            {
                using (var md5 = System.Security.Cryptography.MD5.Create())
                    return string.Concat(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
            }

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Small: return 14;
                    case NamedSize.Large: return 22;
                    default: return 18;
                }
            }

            public Color GetNamedColor(string name) => Color.Default;
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new System.Net.Http.HttpClient().GetStreamAsync(uri);
            /// <summary>
            /// Throws in this stub, whereas Xamarin.Forms on Android returns an isolated storage
            /// store for the app.
            /// </summary>
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("No isolated storage on the device stand-in");
            /// <summary>
            /// Prints the link and does not open it, whereas Android starts a view intent for it.
            /// </summary>
            public void OpenUriAction(Uri uri) => Phone.Print("[browser opens] " + uri);
            public void StartTimer(TimeSpan interval, Func<bool> callback) => MainLoop.StartTimer(interval, callback);
            public void QuitApplication() => Environment.Exit(0);
            /// <summary>
            /// A fixed 100 by 20 for every view, whereas Android measures the native view.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    using global::Android.Content;
    using global::Android.OS;

    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        /// <summary>The application this activity shows, which the device draws.</summary>
        public static Application Loaded { get; private set; }

        public static event Action<Application> ApplicationLoaded;

        protected override void OnCreate(Bundle savedInstanceState) { }

        /// <summary>
        /// Only stores the application and raises the event, whereas on Android it also wires the
        /// app to the activity and renders its main page.
        /// </summary>
        protected void LoadApplication(Application application)
        {
            Loaded = application;
            ApplicationLoaded?.Invoke(application);
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    /// <summary>What the device needs of any renderer: an element to show, and disposal.</summary>
    public interface IRendererStandIn : IDisposable
    {
        void SetElement(VisualElement element);
    }

    public abstract class ViewRenderer<TElement, TNativeView> : Java.Lang.Object, IRendererStandIn where TElement : View
    {
        protected ViewRenderer(Context context) { Context = context; }

        public Context Context { get; }
        public bool AutoPackage { get; set; } = true;
        public TElement Element { get; private set; }
        public TNativeView Control { get; private set; }

        protected abstract TNativeView CreateNativeControl();

        public void SetElement(VisualElement element)
        {
            var old = Element;
            if (old != null)
                old.PropertyChanged -= OnElementPropertyChanged;
            Element = (TElement)element;
            if (Control == null)
                Control = CreateNativeControl();
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, Element));
            Element.PropertyChanged += OnElementPropertyChanged;
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) { }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e) { }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Element != null)
                Element.PropertyChanged -= OnElementPropertyChanged;
            base.Dispose(disposing);
        }
    }

    public class ProgressBarRenderer : ViewRenderer<ProgressBar, global::Android.Widget.ProgressBar>
    {
        public ProgressBarRenderer(Context context) : base(context) { }

        protected override global::Android.Widget.ProgressBar CreateNativeControl() => new global::Android.Widget.ProgressBar();
    }

    /// <summary>Shows the element's source in the stand-in web view and asks the element before following links.</summary>
    public class WebViewRenderer : ViewRenderer<WebView, global::Android.Webkit.WebView>, IWebViewDelegate
    {
        public WebViewRenderer(Context context) : base(context) { }

        protected override global::Android.Webkit.WebView CreateNativeControl()
        {
            var view = new global::Android.Webkit.WebView();
            view.ShouldLoad = url => !Navigating(url);
            view.Loaded += () =>
            {
                ((IWebViewController)Element).CanGoBack = view.CanGoBack;
                Element.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = view.Url }, view.Url, WebNavigationResult.Success));
            };
            return view;
        }

        bool Navigating(string url)
        {
            var args = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url);
            Element.SendNavigating(args);
            return args.Cancel;
        }

        /// <summary>The person follows a link in the page, resolved against the page's URL.</summary>
        public void FollowLink(string url)
        {
            if (Uri.TryCreate(Control.Url, UriKind.Absolute, out var page) && Uri.TryCreate(page, url, out var link))
                url = link.ToString();
            if (!Navigating(url))
                Control.LoadUrl(url);
        }

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged(e);
            e.NewElement?.Source?.Load(this);
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == WebView.SourceProperty.PropertyName)
                Element.Source?.Load(this);
        }

        public void LoadHtml(string html, string baseUrl)
        {
            if (html != null)
                Control.LoadDataWithBaseURL(baseUrl, html);
        }

        public void LoadUrl(string url) => Control.LoadUrl(url);
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color color) =>
            new global::Android.Graphics.Color(((int)(color.A * 255) << 24) | ((int)(color.R * 255) << 16) | ((int)(color.G * 255) << 8) | (int)(color.B * 255));
    }

    public static class ContextExtensions
    {
        /// <summary>
        /// Falls back to the top running activity, whereas Xamarin.Forms walks the wrapped base
        /// contexts and gives null when none is an activity.
        /// </summary>
        public static global::Android.App.Activity GetActivity(this Context context) =>
            context as global::Android.App.Activity ?? global::Android.App.Activity.Current;
    }
}
