using Android.Webkit;
using CrewConnection.Droid;
using Plugin.CurrentActivity;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: Dependency(typeof(NativeAppSettings_Android))]
namespace CrewConnection.Droid
{
    public class NativeAppSettings_Android : INativeAppSettings
    {
        /// <summary>The web view's own user agent, so the webmail login matches its later requests.</summary>
        public string GetUserAgentString() => WebSettings.GetDefaultUserAgent(Android.App.Application.Context);

        public void SetNavigationBarColor(Color color) => CrossCurrentActivity.Current.Activity?.Window.SetNavigationBarColor(color.ToAndroid());
    }
}
