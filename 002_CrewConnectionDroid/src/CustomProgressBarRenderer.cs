/*
 * Replaces the Android renderer for every Xamarin.Forms ProgressBar. On API 21 and later it tints
 * the bar's background green and its progress red, and stretches it to five times its height.
 */
using Android.Graphics;
using Android.Widget;
using Android.Content;
using Xamarin.Forms;
using Android.Content.Res;
using CrewConnection;
using CrewConnection.Droid;
using Android.OS;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Xamarin.Forms.ProgressBar), typeof(CustomProgressBarRenderer))]
namespace CrewConnection.Droid
{
    public class CustomProgressBarRenderer : ProgressBarRenderer
    {   
        public CustomProgressBarRenderer(Context context) : base(context)
        {
            AutoPackage = false;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.ProgressBar> e)
        {
            base.OnElementChanged(e);

            // The tint-list properties exist only from API 21, so older devices keep the default
            // look. ScaleY grows the view from its centre and does not change its layout height.
            if ((int)Build.VERSION.SdkInt >= 21)
            {
                Control.ProgressBackgroundTintMode = PorterDuff.Mode.Add;
                Control.ProgressBackgroundTintList = ColorStateList.ValueOf(Xamarin.Forms.Color.FromHex("FF008000").ToAndroid());
                Control.ProgressTintList = ColorStateList.ValueOf(Xamarin.Forms.Color.FromHex("FFFF0000").ToAndroid());
                Control.ScaleY = 5f;
            }
        }
    }
}
