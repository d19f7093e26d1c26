// Stand-in for Android.Webkit: a web view that really fetches pages over HTTP with the cookie
// manager's cookies and keeps the page's URL, HTML and history; downloads go to its download
// listener; a file chooser is answered by the person at the device.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using StandIns;

namespace Android.Webkit
{
    public interface IValueCallback
    {
        void OnReceiveValue(object value);
    }

    public interface IDownloadListener
    {
        void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength);
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public virtual bool OnShowFileChooser(WebView webView, IValueCallback filePathCallback, FileChooserParams fileChooserParams) => false;

        public class FileChooserParams
        {
            public static Android.Net.Uri[] ParseResult(int resultCode, Android.Content.Intent data) =>
                resultCode == (int)Android.App.Result.Ok && data?.Data != null ? new[] { data.Data } : null;
        }
    }

    public static class WebSettings
    {
        public static string GetDefaultUserAgent(Android.Content.Context context) => new WebView().UserAgentString;
    }

    public static class URLUtil
    {
        /// <summary>
        /// Only the last path segment of the URL is used here and contentDisposition and mimeType
        /// are ignored, whereas Android's URLUtil takes the name from a Content-Disposition
        /// filename first.
        /// </summary>
        public static string GuessFileName(string url, string contentDisposition, string mimeType)
        {
            var name = new Uri(url).Segments.LastOrDefault()?.Trim('/');
            return string.IsNullOrEmpty(name) ? "downloadfile.bin" : name;
        }
    }

    /// <summary>Cookies by host, as name=value pairs.</summary>
    public class CookieManager
    {
        readonly Dictionary<string, Dictionary<string, string>> cookies = new Dictionary<string, Dictionary<string, string>>();

        public static CookieManager Instance { get; } = new CookieManager();

        public bool AcceptCookie { get; private set; }

        public void SetAcceptCookie(bool accept) => AcceptCookie = accept;

        public void SetAcceptThirdPartyCookies(WebView webView, bool accept) { }

        /// <summary>
        /// The callback is never called in this stub; on Android it receives whether any cookies
        /// were removed.
        /// </summary>
        public void RemoveAllCookies(IValueCallback callback) { lock (cookies) cookies.Clear(); }

        public void RemoveAllCookie() => RemoveAllCookies(null);

        static string Host(string urlOrDomain) =>
            Uri.TryCreate(urlOrDomain, UriKind.Absolute, out var uri) ? uri.Host : urlOrDomain.Split('/', ':')[0];

        /// <summary>
        /// Only the name=value before the first ';' is kept, under the URL's host; attributes such
        /// as Domain, Path and Expires are dropped here, unlike Android's CookieManager, which
        /// honours them.
        /// </summary>
        public void SetCookie(string url, string value)
        {
            var parts = value.Split(';')[0].Split(new[] { '=' }, 2);
            lock (cookies)
            {
                if (!cookies.TryGetValue(Host(url), out var jar))
                    cookies[Host(url)] = jar = new Dictionary<string, string>();
                jar[parts[0].Trim()] = parts.Length > 1 ? parts[1] : "";
            }
        }

        public string GetCookie(string url)
        {
            lock (cookies)
                return cookies.TryGetValue(Host(url), out var jar) && jar.Count > 0 ? string.Join("; ", jar.Select(c => c.Key + "=" + c.Value)) : null;
        }
    }

    public class WebView
    {
        readonly List<string> history = new List<string>();
        int loads;

        public string Url { get; private set; }
        public string Html { get; private set; }
        public string UserAgentString { get; } = "Mozilla/5.0 (Linux; Android 10; CrewConnection device stand-in) AppleWebKit/537.36 (KHTML, like Gecko) Mobile Safari/537.36";
        public WebChromeClient ChromeClient { get; private set; }
        public IDownloadListener DownloadListener { get; private set; }

        /// <summary>Asked before the view follows a link or a redirect; false stops it.</summary>
        public Func<string, bool> ShouldLoad { get; set; } = url => true;

        /// <summary>Raised when a page has loaded.</summary>
        public event Action Loaded;

        public bool CanGoBack => history.Count > 1;

        public void SetWebChromeClient(WebChromeClient client) => ChromeClient = client;

        public void SetDownloadListener(IDownloadListener listener) => DownloadListener = listener;

        public void LoadDataWithBaseURL(string baseUrl, string html)
        {
            loads++;
            Show(baseUrl, html);
        }

        public void GoBack()
        {
            if (!CanGoBack)
                return;
            history.RemoveAt(history.Count - 1);
            var previous = history[history.Count - 1];
            history.RemoveAt(history.Count - 1);
            LoadUrl(previous);
        }

        public void LoadUrl(string url)
        {
            var load = ++loads;
            var scheduler = System.Threading.SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default;
            Task.Run(() => FetchAsync(url)).ContinueWith(t =>
            {
                if (load != loads)
                    return;
                if (t.IsFaulted)
                {
                    Show(url, "Web page not available: " + t.Exception.InnerException.Message);
                    return;
                }
                var (response, body) = t.Result;
                var disposition = response.Content.Headers.ContentDisposition;
                if (disposition != null && disposition.DispositionType == "attachment")
                {
                    // The length passed here is that of the body read as a string, not the
                    // Content-Length header Android passes (or -1 when it is unknown).
                    DownloadListener?.OnDownloadStart(url, UserAgentString, "attachment; filename=\"" + disposition.FileName?.Trim('"') + "\"", response.Content.Headers.ContentType?.MediaType, body.Length);
                    return;
                }
                if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400 && response.Headers.Location != null)
                {
                    var next = new Uri(new Uri(url), response.Headers.Location).ToString();
                    if (ShouldLoad(next))
                        LoadUrl(next);
                    return;
                }
                Show(url, body);
            }, scheduler);
        }

        async Task<(HttpResponseMessage, string)> FetchAsync(string url)
        {
            using (var client = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false }))
            {
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.TryAddWithoutValidation("User-Agent", UserAgentString);
                var cookie = CookieManager.Instance.GetCookie(url);
                if (cookie != null)
                    request.Headers.TryAddWithoutValidation("Cookie", cookie);
                var response = await client.SendAsync(request);
                if (response.Headers.TryGetValues("Set-Cookie", out var set))
                    foreach (var value in set)
                        CookieManager.Instance.SetCookie(url, value);
                return (response, await response.Content.ReadAsStringAsync());
            }
        }

        void Show(string url, string html)
        {
            Url = url;
            Html = html;
            if (history.LastOrDefault() != url)
                history.Add(url);
            Loaded?.Invoke();
            Phone.RaiseChanged();
        }
    }
}

namespace Android.Support.V4.App
{
    using Android.App;
    using Android.Content;

    public static class NotificationCompat
    {
        public class Style { }

        public class DecoratedCustomViewStyle : Style { }

        public class Builder
        {
            readonly Notification notification = new Notification();

            /// <summary>
            /// Context and channelId are ignored here, and SetSmallIcon and SetStyle below only
            /// return the builder, so the built notification carries no icon, channel or style.
            /// </summary>
            public Builder(Context context, string channelId) { }

            public Builder SetSmallIcon(int icon) => this;
            public Builder SetContentIntent(PendingIntent intent) { notification.ContentIntent = intent; return this; }
            public Builder SetOngoing(bool ongoing) { notification.Ongoing = ongoing; return this; }
            public Builder SetStyle(Style style) => this;
            public Builder SetSubText(string text) { notification.SubText = text; return this; }
            public Notification Build() => notification;
        }
    }
}
