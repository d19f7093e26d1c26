/*
 * Keeps an ongoing notification up to date while the user is logged in. Custom small and big
 * layouts show an auto-logout countdown, the remaining time, an optional custom logout countdown
 * and data-quota bars. PushLogInTimerNotification copies its values into static fields and builds
 * the views. When the user is logged in and Refresh has not been called, it also starts a
 * one-second Forms timer that counts the values down and re-posts the notification. Login, Refresh
 * and CancelLoginNotification only flip the instance flags that this method and the timer check.
 * The refresh button sends a broadcast that NotificationHandler turns into an app message.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using Android.Graphics;
using Android.Views;
using CrewConnection.Droid;
using Xamarin.Forms;
using Android.Support.V4.App;
using static Android.App.Notification;

[assembly: Xamarin.Forms.Dependency(typeof(PushNotification_Android))]
namespace CrewConnection.Droid
{   
    public class PushNotification_Android : Java.Lang.Object, IPushNotification
    {
        Context context = global::Android.App.Application.Context;
        /// <summary>
        /// These flags belong to the instance, while the counters below are static. A timer reads
        /// the flags of the instance that started it.
        /// </summary>
        bool loggedIn = false;
        bool refreshed = false;
        static int autologoutStatic;
        /// <summary>
        /// Counts timers that are started but not yet stopped. If a second timer is started, the
        /// first of them to tick sees a count above one and stops, so one timer keeps running.
        /// </summary>
        static int numTimersRunning;
        static float timeRemainingStatic;
        static float customAutoLogoutStatic;
        static double progressFreeQuotaStatic;
        static double progressPurchasedQuotaStatic;

        /// <summary>
        /// Kept static so the running timer always updates and posts the most recently built
        /// notification and views, even after a later call rebuilds them.
        /// </summary>
        static Notification notification;
        static RemoteViews bigNotification;
        static RemoteViews smallNotification;
        static NotificationHandler refreshReceiver;

        NotificationManager notificationManager;

        /// <summary>
        /// Looks up the system service on first use and caches it for the instance.
        /// </summary>
        private NotificationManager NotificationManager
        {
            get
            {
                if (this.notificationManager == null)
                {
                    this.notificationManager = this.context.GetSystemService(Context.NotificationService) as NotificationManager;
                }
                return this.notificationManager;
            }
        }

        public const string PRIMARY_CHANNEL = "default";
        public const string NOTIFICATION_NAME = "Crew Connection timer notification";
        /// <summary>
        /// Every Notify uses this one ID, so each post replaces the shown notification, and Cancel
        /// removes it.
        /// </summary>
        private const int notificationId = 1;
        private const string refreshActionName = "Refresh_Quota_Notification";

        public PushNotification_Android()
        {
            // Notification channels exist only from API 26. The object initializer sets Importance
            // to Low, overriding the Default passed to the constructor.
            if ((int)Build.VERSION.SdkInt >= 26)
            {
                NotificationChannel channel = new NotificationChannel(PRIMARY_CHANNEL, NOTIFICATION_NAME, NotificationImportance.Default)
                {
                    LockscreenVisibility = NotificationVisibility.Public,
                    Importance = NotificationImportance.Low
                };
                NotificationManager.CreateNotificationChannel(channel);
            }
        }

        public void PushLogInTimerNotification(int autologout, float customautologout, float timeRemaining, double freeQuotaProgress, string freeQuotaText, bool isMBQuotaEnabled, double purchasedQuotaProgress, string purchasedQuotaText)
        {
            autologoutStatic = autologout;
            timeRemainingStatic = timeRemaining;
            progressFreeQuotaStatic = freeQuotaProgress;
            progressPurchasedQuotaStatic = purchasedQuotaProgress;
            customAutoLogoutStatic = customautologout;
            string formatAutoLogout;
            string formatRemainingTime;
            string formatCustomAutoLogout;
            Intent intent = new Intent(context, typeof(MainActivity));
            // Tapping the notification opens MainActivity. UpdateCurrent keeps a single
            // PendingIntent and refreshes its extras.
            PendingIntent pendingIntent = PendingIntent.GetActivity(context, 0, intent, PendingIntentFlags.UpdateCurrent);

            NotificationCompat.Builder notificationCompat = new NotificationCompat.Builder(context, PushNotification_Android.PRIMARY_CHANNEL)
                .SetSmallIcon(Resource.Drawable.Logo)
                .SetContentIntent(pendingIntent)
                .SetOngoing(true)
                .SetStyle(new NotificationCompat.DecoratedCustomViewStyle())
                .SetSubText(string.Format("{0} % used", (int)Math.Round(freeQuotaProgress * 100)));

            // Building here does not post the notification. The first post is the timer's Notify
            // one second later, so no notification is shown if no timer starts.
            notification = notificationCompat.Build();

            formatAutoLogout = GetFormattedTimeRemainingFromFloat(autologoutStatic);
            formatRemainingTime = GetFormattedTimeRemainingFromFloat(timeRemainingStatic);
            formatCustomAutoLogout = GetFormattedTimeRemainingFromFloat(customAutoLogoutStatic);

            smallNotification = BuildSmallNotification(formatAutoLogout, formatRemainingTime);

            // The custom small layout replaces the standard collapsed content.
            notification.ContentView = smallNotification;

            // Reset big notification
            bigNotification = null;
            // Without MB quota, no expanded view is attached and bigNotification stays null, which
            // is why the timer uses ?. on it.
            if (isMBQuotaEnabled)
            {
                bigNotification = BuildBigNotification(formatAutoLogout, freeQuotaText, purchasedQuotaText, isMBQuotaEnabled, formatRemainingTime, formatCustomAutoLogout);
                notification.BigContentView = bigNotification;
            }

            // After Refresh, calls skip starting a timer. They only replace the static values and
            // views, and a timer that is already running posts those on its next tick.
            if (!refreshed && loggedIn)
            {
                TimeSpan delay = new TimeSpan(0, 0, 0, 1);

                // The count is raised before the timer starts, so the first tick of an older timer
                // already sees the new one.
                numTimersRunning++;
                Device.StartTimer(delay, () =>
                {
                    // The counter is decremented before any check. For example, a value of 3 ticks
                    // through 2 and 1, then stops at 0 without a final Notify.
                    autologoutStatic--;

                    // Rebuilt notification sometimes do to bug on Oppo device
                    if (autologoutStatic % 120 == 0)
                    {
                        // Setting to null not needed, but why not (extra safety?)
                        smallNotification = null;
                        bigNotification = null;

                        // Fresh RemoteViews are built whenever the counter is a multiple of 120,
                        // including 0. They start from the strings formatted on the previous tick,
                        // and the texts set below overwrite them on this same tick.
                        smallNotification = BuildSmallNotification(formatAutoLogout, formatRemainingTime);
                        notification.ContentView = smallNotification;

                        if (isMBQuotaEnabled)
                        {
                            bigNotification = BuildBigNotification(formatAutoLogout, freeQuotaText, purchasedQuotaText, isMBQuotaEnabled, formatRemainingTime, formatCustomAutoLogout);
                            notification.BigContentView = bigNotification;
                        }
                    }

                    // The timer stops when the user is logged out, another timer is running, the
                    // auto-logout counter has reached zero, or either of the other counters is
                    // below -1.
                    if (!loggedIn || numTimersRunning > 1 || autologoutStatic <= 0 || timeRemainingStatic < -1 || customAutoLogoutStatic < -1)
                    {
                        // Cancel timer
                        numTimersRunning--;
                        return false;
                    }

                    formatAutoLogout = GetFormattedTimeRemainingFromFloat(autologoutStatic);
                    smallNotification.SetTextViewText(Resource.Id.notification_small_autologout, "Auto logout: " + formatAutoLogout);
                    if (isMBQuotaEnabled)
                    {
                        bigNotification?.SetTextViewText(Resource.Id.notification_small_autologout, "Auto logout: " + formatAutoLogout);
                    }

                    // Remaining time only counts down while it is positive, so once the counter is
                    // at or below zero its text is left unchanged.
                    if (timeRemainingStatic > 0)
                    {
                        timeRemainingStatic--;
                        formatRemainingTime = GetFormattedTimeRemainingFromFloat(timeRemainingStatic);
                        smallNotification.SetTextViewText(Resource.Id.notification_small_remainingTime, "Time left: " + formatRemainingTime);

                        if (isMBQuotaEnabled)
                        {
                            bigNotification?.SetTextViewText(Resource.Id.notification_small_remainingTime, "Time left: " + formatRemainingTime);
                        }
                    }

                    // This tests the captured parameter, not the static value. Any nonzero start
                    // therefore keeps counting down each tick until the stop check above ends the
                    // timer.
                    if (customautologout != 0)
                    {
                        customAutoLogoutStatic--;
                        formatCustomAutoLogout = GetFormattedTimeRemainingFromFloat(customAutoLogoutStatic);
                        bigNotification?.SetTextViewText(Resource.Id.notification_big_customLogout, "Custom auto logout: " + formatCustomAutoLogout);
                    }

                    // Each successful tick re-posts under the same ID, so the shown notification
                    // is replaced with the latest text.
                    NotificationManager.Notify(notificationId, notification);

                    return true;
                });
            }
        }

        private string GetFormattedTimeRemainingFromFloat(float time)
        {
            // The format shows the hours component only and drops days. For example, 3725 seconds
            // gives "01:03:45", and 90000 seconds gives "01:00:00".
            return TimeSpan.FromSeconds(time).ToString("hh\\:mm\\:ss", System.Globalization.CultureInfo.InvariantCulture);
        }

        private RemoteViews BuildSmallNotification(string formatAutoLogout, string formatRemainingTime)
        {
            RemoteViews smallView = new RemoteViews(context.PackageName, Resource.Layout.notification_small);
            smallView.SetTextViewText(Resource.Id.notification_small_InternetActivated, "Internet activated");
            smallView.SetTextViewText(Resource.Id.notification_small_autologout, "Auto logout: " + formatAutoLogout);
            // When no time remains, the layout keeps its own text for this field.
            if (timeRemainingStatic > 0)
            {
                smallView.SetTextViewText(Resource.Id.notification_small_remainingTime, "Time left: " + formatRemainingTime);
            }
            return smallView;
        }

        private RemoteViews BuildBigNotification(string formatAutoLogout, string freeQuotaText, string purchasedQuotaText, bool isMBQuotaEnabled, string formatRemainingTime, string formatCustomAutoLogout)
        {
            RemoteViews bigView = new RemoteViews(context.PackageName, Resource.Layout.notification_big);
            bigView.SetTextViewText(Resource.Id.notification_small_InternetActivated, "Internet activated");
            bigView.SetTextViewText(Resource.Id.notification_small_autologout, "Auto logout: " + formatAutoLogout);
            bigView.SetTextViewText(Resource.Id.notification_freeDataUsageTextView, freeQuotaText);
            bigView.SetTextViewText(Resource.Id.notification_purchaseDataUsageTextView, purchasedQuotaText);
            // The bar's maximum is 100 and the value is rounded up. For example, a fraction of
            // 0.421 shows 43.
            bigView.SetProgressBar(Resource.Id.notification_freeDataUsageBar, 100, (int)Math.Ceiling(100 * progressFreeQuotaStatic), false);

            // The purchased-quota bar, text and title are made visible only when purchased text is
            // given. Otherwise the layout's default visibility applies.
            if (!string.IsNullOrEmpty(purchasedQuotaText))
            {
                bigView.SetViewVisibility(Resource.Id.notification_purchasedDataUsageBar, ViewStates.Visible);
                bigView.SetViewVisibility(Resource.Id.notification_purchaseDataUsageTextView, ViewStates.Visible);
                bigView.SetViewVisibility(Resource.Id.notification_purchaseDataUsageTitle, ViewStates.Visible);
                bigView.SetProgressBar(Resource.Id.notification_purchasedDataUsageBar, 100, (int)Math.Ceiling(100 * progressPurchasedQuotaStatic), false);
            }

            if (isMBQuotaEnabled && timeRemainingStatic > 0)
            {
                bigView.SetTextViewText(Resource.Id.notification_small_remainingTime, "Time left: " + formatRemainingTime);
            }

            // The custom-logout row is hidden when its static counter is exactly zero.
            if (customAutoLogoutStatic != 0)
            {
                bigView.SetTextViewText(Resource.Id.notification_big_customLogout, "Custom auto logout: " + formatCustomAutoLogout);
            }
            else
            {
                bigView.SetViewVisibility(Resource.Id.notification_big_customLogout, ViewStates.Gone);
            }

            // Begin: Refresh_Quota_Notification Button Handler
            Intent broadcastIntent = new Intent();
            broadcastIntent.SetAction(refreshActionName);
            // CancelCurrent drops the pending intent from the previous build, so only the newest
            // one fires. The intent carries just the action, which the filter below matches.
            PendingIntent broadcastPendingIntent = PendingIntent.GetBroadcast(context, 0, broadcastIntent, PendingIntentFlags.CancelCurrent);
            IntentFilter filter = new IntentFilter();

            filter.AddAction(refreshActionName);
            // One receiver serves every rebuilt notification, so a tap refreshes once.
            if (refreshReceiver == null)
                context.RegisterReceiver(refreshReceiver = new NotificationHandler(), filter);
            // Tapping refresh sends the broadcast to the registered NotificationHandler.
            bigView.SetOnClickPendingIntent(Resource.Id.notification_big_refreshButton, broadcastPendingIntent);

            // End: Refresh_Quota_Notification Button Handler

            return bigView;
        }

        /// <summary>
        /// Refresh has an effect only while logged in. From then on, PushLogInTimerNotification
        /// calls no longer start timers.
        /// </summary>
        public void Refresh()
        {
            if (loggedIn)
            {
                refreshed = true;
            }
        }

        /// <summary>
        /// This must be called before PushLogInTimerNotification, or no timer starts and nothing is
        /// posted.
        /// </summary>
        public void Login()
        {
            loggedIn = true;
        }

        public void CancelLoginNotification()
        {
            // Clearing both flags stops this instance's timer on its next tick, before its Notify.
            // It also lets a later login start a fresh timer.
            loggedIn = false;
            refreshed = false;

            var notificationManager = global::Android.App.Application.Context.GetSystemService(Context.NotificationService) as NotificationManager;
            // Cancel removes the notification posted under the shared ID.
            notificationManager.Cancel(notificationId);
        }
    }
}
