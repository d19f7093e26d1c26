using System;
using Android.App;
using Android.Content;
using Android.OS;
using CrewConnection.Helpers;
using Xamarin.Forms;

namespace CrewConnection.Droid.Services
{
    /// <summary>
    /// While bound, asks the app now and then to tell the server this device is still here
    /// (KEEP_CONNECTION_TO_THE_SERVER, answered with IsSomeoneLoggedIn).
    /// </summary>
    [Service]
    public class KeepConnectionToServerService : Service, IKeepConnectionToServer
    {
        // Every 30 s: well inside the server's auto-logout period, so the server keeps seeing
        // this device while the app is open, yet rare enough to add little to a ship's link.
        static readonly TimeSpan Period = TimeSpan.FromSeconds(30);

        bool keeping;

        public override IBinder OnBind(Intent intent)
        {
            KeepConnectionToServer();
            return new KeepConnectionToServerServiceBinder(this);
        }

        public void KeepConnectionToServer()
        {
            if (keeping)
                return;
            keeping = true;
            Device.StartTimer(Period, () =>
            {
                // Only while someone is signed in: on a server not yet verified the call would
                // start a beacon search.
                if (keeping && Settings.LoggedInAndPressed)
                    MessagingCenter.Send<object>(this, Constants.KEEP_CONNECTION_TO_THE_SERVER);
                return keeping;
            });
        }

        public void StopConnectionToServer()
        {
            keeping = false;
        }

        public override void OnDestroy()
        {
            StopConnectionToServer();
            base.OnDestroy();
        }
    }

    public class KeepConnectionToServerServiceBinder : Binder
    {
        public KeepConnectionToServerServiceBinder(KeepConnectionToServerService service)
        {
            Service = service;
        }

        public KeepConnectionToServerService Service { get; }
    }

    public class KeepConnectionToServerServiceConnection : Java.Lang.Object, IServiceConnection
    {
        readonly MainActivity activity;

        public KeepConnectionToServerServiceConnection(MainActivity activity)
        {
            this.activity = activity;
        }

        public KeepConnectionToServerServiceBinder Binder { get; private set; }

        public void OnServiceConnected(ComponentName name, IBinder service)
        {
            Binder = service as KeepConnectionToServerServiceBinder;
        }

        public void OnServiceDisconnected(ComponentName name)
        {
            Binder = null;
        }
    }
}
