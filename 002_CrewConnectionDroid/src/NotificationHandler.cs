/*
 * Receives the big notification's refresh-button broadcast and posts a "REFRESH" message through
 * MessagingCenter for the shared app to handle.
 */
using Android.App;
using Android.Content;
using Android.Util;
using Xamarin.Forms;

namespace CrewConnection.Droid
{
    public class NotificationHandler : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            MessagingCenter.Send<object>(this, "REFRESH");
        }
    }
}
