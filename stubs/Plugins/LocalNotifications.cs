// Stand-in for Xam.Plugins.Notifier: local notifications go to the device's notification shade,
// shown once their time has come; Cancel takes them away by id.
using System;
using StandIns;

namespace Plugin.LocalNotifications
{
    public interface ILocalNotifications
    {
        void Show(string title, string body, int id = 0);
        void Show(string title, string body, int id, DateTime notifyTime);
        void Cancel(int id);
    }

    public class LocalNotificationsImplementation : ILocalNotifications
    {
        public static int NotificationIconId { get; set; }

        public void Show(string title, string body, int id = 0) => Show(title, body, id, DateTime.Now);

        public void Show(string title, string body, int id, DateTime notifyTime)
        {
            lock (Phone.Shade)
                Phone.Shade[id] = new ShadeEntry { Id = id, Title = title, Text = body, When = notifyTime };
            Phone.RaiseChanged();
        }

        public void Cancel(int id)
        {
            lock (Phone.Shade)
                Phone.Shade.Remove(id);
            Phone.RaiseChanged();
        }
    }

    public static class CrossLocalNotifications
    {
        public static ILocalNotifications Current { get; } = new LocalNotificationsImplementation();
    }
}
