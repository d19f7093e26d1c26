/*
 * Hosts the Xamarin.Forms app on Android. OnCreate sets up Forms and its plugins and loads App.
 * OnStart binds a background service that keeps a connection to the server, and OnDestroy stops
 * that connection and unbinds it. File-chooser results go to a waiting WebView callback, and
 * permission results go to the permissions plugin.
 */
using System.Diagnostics;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Webkit;
using CrewConnection;
using CrewConnection.Droid;
using Acr.UserDialogs;
using Refractored.XamForms.PullToRefresh.Droid;
using Plugin.LocalNotifications;
using Plugin.Permissions;
using Plugin.CurrentActivity;
using CrewConnection.Droid.Services;
using Android.Net;
using Xamarin.Forms.Platform.Android;

[assembly: MetaData("com.google.android.gms.version", Value = "@integer/google_play_services_version")]
[assembly: UsesLibrary("org.apache.http.legacy", Required = false)]
namespace CrewConnection.Droid
{
    /// <summary>
    /// Orientation and screen-size changes are listed in ConfigurationChanges, so they do not
    /// recreate the activity or repeat OnStart's binding.
    /// </summary>
    [Activity(LaunchMode = LaunchMode.SingleInstance, Label = "Crew Connection", Icon = "@drawable/icon", Theme = "@style/MyTheme", MainLauncher = false, ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        /// <summary>
        /// Set once in OnStart and never cleared. OnDestroy uses it to stop and unbind the service,
        /// but only when its Binder is set.
        /// </summary>
        public KeepConnectionToServerServiceConnection ServerConnectionService { get; set;}

        /// <summary>
        /// Receives one result in OnActivityResult and is then cleared, so each callback is
        /// answered at most once.
        /// </summary>
        public IValueCallback FileUploadCallback { get; set; }

        /// <summary>
        /// This request code is the only one whose result is parsed and passed to the callback.
        /// </summary>
        public static int FILECHOOSER_RESULTCODE = 1;

        protected override void OnCreate(Bundle bundle)
        {
            CrossCurrentActivity.Current.Activity = this;

            // These resources must be assigned before base.OnCreate, which is where the Forms
            // activity inflates its tab and toolbar layouts.
            FormsAppCompatActivity.TabLayoutResource = Resource.Layout.Tabs;
            FormsAppCompatActivity.ToolbarResource = Resource.Layout.Toolbar;

            base.OnCreate(bundle);

            Xamarin.Forms.Forms.Init(this, bundle);
            UserDialogs.Init(this);
            PullToRefreshLayoutRenderer.Init();
            LocalNotificationsImplementation.NotificationIconId = Resource.Drawable.Logo;
            var app = new App();
            // SavePropertiesAsync is not awaited, so LoadApplication runs without waiting for the
            // save to finish.
            app.SavePropertiesAsync();

            LoadApplication(app);
        }

        protected override void OnStart()
        {
            base.OnStart();

            // Start KeepConnectionToServerService, bound once until OnDestroy unbinds it
            if (ServerConnectionService != null)
                return;
            Intent intent = new Intent(this, typeof(KeepConnectionToServerService));
            ServerConnectionService = new KeepConnectionToServerServiceConnection(this);
            // AutoCreate starts the service if it is not already running, and keeps it alive while
            // this binding exists.
            BindService(intent, ServerConnectionService, Bind.AutoCreate);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Stop KeepConnectionToServerService
            if (ServerConnectionService.Binder != null)
            {
                // The server connection is stopped first, while the binder is still usable.
                // Unbinding afterwards lets the service be destroyed.
                ServerConnectionService.Binder.Service.StopConnectionToServer();
                UnbindService(ServerConnectionService);
            }
        }

        protected override void OnActivityResult(int requestCode, [Android.Runtime.GeneratedEnum] Result resultCode, Intent data)
        {
            if (FileUploadCallback == null) return;

            // A WebView file chooser must always get an answer. Passing null when nothing was
            // picked or the code differs lets a later chooser open again.
            if (data != null && requestCode == FILECHOOSER_RESULTCODE)
            {
                FileUploadCallback.OnReceiveValue(WebChromeClient.FileChooserParams.ParseResult((int)resultCode, data));
            }
            else
            {
                FileUploadCallback.OnReceiveValue(null);
            }

            // Clearing the callback makes later results return early at the top until a new
            // callback is set.
            FileUploadCallback = null;
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            // Permission request Plugin (Extended Permissions)
            PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
