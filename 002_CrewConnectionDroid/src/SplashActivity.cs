using Android.App;
using Android.Content;
using Android.OS;

namespace CrewConnection.Droid
{
    /// <summary>The launcher: shows the theme while the app starts, then hands over to MainActivity.</summary>
    [Activity(Label = "Crew Connection", Icon = "@drawable/icon", Theme = "@style/MyTheme", MainLauncher = true, NoHistory = true)]
    public class SplashActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            StartActivity(new Intent(this, typeof(MainActivity)));
            Finish();
        }
    }
}
