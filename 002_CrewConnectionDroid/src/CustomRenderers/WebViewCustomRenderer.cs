/*
 * Replaces the Android rendering of Xamarin.Forms WebView so that pages carry the app's session
 * cookies, can upload files and can pass downloads to the system download manager. The renderer
 * copies cookies from Network.UserCookieContainer into the WebView cookie store when its element
 * is set, on each element property change, and before reloading the webmail address on a REFRESH
 * message. A LOG_OUT message or disposal ends both subscriptions. The chrome client stores the
 * file pick callback on the main activity, and the download listener asks for storage permission
 * before queueing the file with the WebView's cookies attached.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Android.Content;
using Android.Webkit;
using CrewConnection.Exceptions;
using CrewConnection.Helpers;
using CrewConnection.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Xamarin.Forms.WebView), typeof(CrewConnection.Droid.CustomRenderers.WebViewCustomRenderer))]
namespace CrewConnection.Droid.CustomRenderers
{
    /// <summary>
    /// Custom renderer for the WebView
    /// </summary>
    public class WebViewCustomRenderer : WebViewRenderer
    {

        /// <summary>
        /// Store the context
        /// </summary>
        private Context _context;

        /// <summary>
        /// Differentiate between the normal constructor and the one given by the renderer
        /// </summary>
        public WebViewCustomRenderer(Context context) : base(context)
        {
            AutoPackage = false;

            _context = context;

            // Only messages sent by a MailPageViewModel with a string argument reach this handler;
            // the argument is ignored.
            MessagingCenter.Subscribe<MailPageViewModel, string>(this, "REFRESH", async (sender, arg) =>
            {
                await RefreshWebView();
            });

            // After logout this renderer stops reacting to REFRESH, and it removes its own LOG_OUT
            // subscription so the handler runs once.
            MessagingCenter.Subscribe<object>(this, "LOG_OUT", (sender) =>
            {
                MessagingCenter.Unsubscribe<MailPageViewModel, string>(this, "REFRESH");
                MessagingCenter.Unsubscribe<object>(this, "LOG_OUT");
            });
        }

        /// <summary>
        /// Unsubscribe and dispose when the object is destroyed
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Dropping both subscriptions here keeps a disposed renderer from receiving later
                // messages.
                MessagingCenter.Unsubscribe<MailPageViewModel, string>(this, "REFRESH");
                MessagingCenter.Unsubscribe<object>(this, "LOG_OUT");

            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Ensure cookies get loaded when element is changed
        /// </summary>
        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // Any property change resets the cookie store, because LoadCookies clears everything
            // before copying the container's cookies back in.
            var cookieManager = Android.Webkit.CookieManager.Instance;

            LoadCookies(cookieManager);
        }

        /// <summary>
        /// Set up chromeclient for new webview for filechooser and download listener
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.WebView> e)
        {
            base.OnElementChanged(e);

            if (e.NewElement != null)
            {
                // The chrome client receives the hosting activity, which must be MainActivity for
                // file uploads to work.
                Control.SetWebChromeClient(new CustomWebChromeClient(_context.GetActivity()));
            }

            Control.SetDownloadListener(new DownloadListener(Context, CookieManager.Instance));


            CookieManager cookieManager = CookieManager.Instance;
            // SetAcceptThirdPartyCookies exists only from API level 21.
            if ((int)Android.OS.Build.VERSION.SdkInt >= 21)
            {
                cookieManager.SetAcceptThirdPartyCookies(Control, true);
            }
            cookieManager.SetAcceptCookie(true);

            LoadCookies(cookieManager);
        }

        /// <summary>
        /// Loads cookies in to the cookie manager from the current cookie container
        /// </summary>
        /// <param name="cookieManager">Cookie manager</param>
        private void LoadCookies(CookieManager cookieManager)
        {
            if ((int)Android.OS.Build.VERSION.SdkInt >= 21)
            {
                // Clearing first makes the WebView store hold exactly the container's cookies, so
                // cookies from an earlier session do not remain.
                cookieManager.RemoveAllCookies(null);
            }
            else
            {
                cookieManager.RemoveAllCookie();
            }

            System.Net.CookieCollection cookies;
            try
            {
                cookies = Network.UserCookieContainer.CookieContainer.GetCookies(new Uri(string.Format("http://{0}:{1}", Settings.IPSetting, Settings.PortSetting)));
            }
            catch (ServerUrlNullException)
            {
                // The store has already been emptied at this point, so the WebView is left with no
                // cookies.
                return;
            }

            for (int i = 0; i < cookies.Count; i++)
            {
                string value = cookies[i].Value;
                string domain = cookies[i].Domain;
                string name = cookies[i].Name;
                // Only the name and value are copied, keyed by the cookie's domain; path, expiry
                // and other attributes are not carried over.
                cookieManager.SetCookie(domain, name + "=" + value);
            }
        }

        /// <summary>
        /// Refreshes the WebView to ensure cookies update correctly.
        /// </summary>
        private async Task RefreshWebView()
        {
            var cookieManager = Android.Webkit.CookieManager.Instance;

            // Cookies are reloaded before navigating so that the webmail request sends the current
            // session.
            LoadCookies(cookieManager);

            if (Control != null)
            {
                try
                {
                    Control.LoadUrl(string.Format("http://{0}:{1}{2}", Settings.IPSetting, Settings.PortSetting, "/Ship/Services/Webmail/"));
                }
                catch (ServerUrlNullException)
                {
                    await Application.Current.MainPage.DisplayAlert("Error", "Failed to refresh email view - if this error persists, please try turning the app off and on again.", "Ok");
                }
            }
        }
    }

    /// <summary>
    /// Custom chrome client for the new webview
    /// </summary>
    public class CustomWebChromeClient : WebChromeClient
    {
        /// <summary>
        /// Store a mainactivity
        /// </summary>
        private readonly MainActivity _activity;

        /// <summary>
        /// Default constructor
        /// </summary>
        public CustomWebChromeClient(Android.App.Activity context)
        {
            // The cast gives null when the activity is not a MainActivity.
            _activity = context as MainActivity;
        }

        /// <summary>
        /// Function to open a file select to allow file upload
        /// </summary>
        public override bool OnShowFileChooser(Android.Webkit.WebView webView, IValueCallback filePathCallback, WebChromeClient.FileChooserParams fileChooserParams)
        {
            //Store the callback
            _activity.FileUploadCallback = filePathCallback;

            //Open a chooser
            var intent = new Intent(Android.Content.Intent.ActionGetContent);
            intent.AddCategory(Intent.CategoryOpenable);
            intent.SetType("*/*");

            // The request code lets MainActivity recognise this result and pass the picked file to
            // the stored callback.
            _activity.StartActivityForResult(Intent.CreateChooser(intent, "File Chooser"), MainActivity.FILECHOOSER_RESULTCODE);

            // Returning true tells the WebView that the app shows the chooser itself.
            return true;
        }
    }

    /// <summary>
    /// Custom Download listener to handle webview click on downloads
    /// </summary>
    public class DownloadListener : Java.Lang.Object, IDownloadListener
    {
        /// <summary>
        /// Store context and cookie manager
        /// </summary>
        private Context context;
        private CookieManager cookieManager;

        /// <summary>
        /// Default constructor to store both the context and cookiemanager
        /// </summary>
        public DownloadListener(Context context, CookieManager cookieManager)
        {
            this.context = context;
            this.cookieManager = cookieManager;

        }

        /// <summary>
        /// Handle download starts
        /// </summary>
        public async void OnDownloadStart(String url, String userAgent, String contentDisposition, String mimetype, long contentLength)
        {
            // Downloads start only after storage permission is granted; otherwise the user is told
            // to try again.
            if (await RequestStoragePermission())
            {
                DownloadFile(url, contentDisposition);
            }
            else
            {
                await Application.Current.MainPage.DisplayAlert("Denied download", "Cannot continue, try to download the file again.", "OK");
            }
        }

        /// <summary>
        /// Request write access to gallery
        /// </summary>
        private async Task<bool> RequestStoragePermission()
        {
            // Unknown is the starting value, so any path that never sets Granted returns false.
            Plugin.Permissions.Abstractions.PermissionStatus status = Plugin.Permissions.Abstractions.PermissionStatus.Unknown;

            try
            {
                status = await Plugin.Permissions.CrossPermissions.Current.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.Storage);

                if (status != Plugin.Permissions.Abstractions.PermissionStatus.Granted)
                {
                    // The explanation is shown only when the permission plugin reports that a
                    // rationale is due, and the request follows either way.
                    if (await Plugin.Permissions.CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Plugin.Permissions.Abstractions.Permission.Storage))
                    {
                        await Application.Current.MainPage.DisplayAlert("Need storage permission", "To perform the download the app needs permission to access the storage", "OK");
                    }
                    var results = await Plugin.Permissions.CrossPermissions.Current.RequestPermissionsAsync(new[] { Plugin.Permissions.Abstractions.Permission.Storage });

                    // If the request result has no storage entry, the earlier non-granted status
                    // stands.
                    if (results.ContainsKey(Plugin.Permissions.Abstractions.Permission.Storage))
                    {
                        status = results[Plugin.Permissions.Abstractions.Permission.Storage];
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while checking or requesting counts as a refusal.
                status = Plugin.Permissions.Abstractions.PermissionStatus.Denied;
            }
            return status == Plugin.Permissions.Abstractions.PermissionStatus.Granted;
        }

        /// <summary>
        /// Take a url and existing cookies to allow the download manager to handle download
        /// </summary>
        private void DownloadFile(string url, string contentDisposition)
        {
            Android.App.DownloadManager.Request request = new Android.App.DownloadManager.Request(Android.Net.Uri.Parse(url));
            request.AllowScanningByMediaScanner();
            request.SetNotificationVisibility(Android.App.DownloadVisibility.VisibleNotifyCompleted);
            // For 'attachment; filename="report.pdf"' the split gives "attachment; filename=",
            // "report.pdf" and "", so the name is "report.pdf".
            string[] dispositionParts = (contentDisposition ?? string.Empty).Split('"');
            // GetFileName drops any directory part, so "../docs/a.txt" becomes "a.txt".
            string fileName = dispositionParts.Length > 1 ? System.IO.Path.GetFileName(dispositionParts[1]) : null;
            // An empty name, ".", or "..", or a header with no quotes falls back to a name guessed
            // from the URL and header.
            if (string.IsNullOrEmpty(fileName) || fileName == "." || fileName == "..")
            {
                fileName = URLUtil.GuessFileName(url, contentDisposition, null);
            }
            request.SetDestinationInExternalPublicDir(Android.OS.Environment.DirectoryDownloads, fileName);

            // The download manager makes its own request, so the WebView's cookies for this URL
            // are added so that the server accepts it.
            string cookie = cookieManager.GetCookie(url);
            request.AddRequestHeader("cookie", cookie);

            Android.App.DownloadManager dm = (Android.App.DownloadManager)context.GetSystemService(Context.DownloadService);
            dm.Enqueue(request);

            // Refresh after download so state is correct for mail view. (Inbox)
            MessagingCenter.Send<object>(this, "REFRESH");
        }
    }
}
