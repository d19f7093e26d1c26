using Plugin.Settings;
using Plugin.Settings.Abstractions;

namespace CrewConnection.Helpers
{
    /// <summary>
    /// The app's preferences, kept through Plugin.Settings like a phone's preferences.
    /// </summary>
    public static class Settings
    {
        static ISettings AppSettings => CrossSettings.Current;

        public static bool TestServerSetting
        {
            get => AppSettings.GetValueOrDefault(nameof(TestServerSetting), false);
            set => AppSettings.AddOrUpdateValue(nameof(TestServerSetting), value);
        }

        public static string IPSetting
        {
            get => AppSettings.GetValueOrDefault(nameof(IPSetting), string.Empty);
            set => AppSettings.AddOrUpdateValue(nameof(IPSetting), value);
        }

        public static int PortSetting
        {
            get => AppSettings.GetValueOrDefault(nameof(PortSetting), 80);
            set => AppSettings.AddOrUpdateValue(nameof(PortSetting), value);
        }

        /// <summary>Where the beacon datagram is sent: the broadcast address unless set.</summary>
        public static string BeaconAddressSetting
        {
            get => AppSettings.GetValueOrDefault(nameof(BeaconAddressSetting), "255.255.255.255");
            set => AppSettings.AddOrUpdateValue(nameof(BeaconAddressSetting), value);
        }

        public static bool IsNetworkControlEnabled
        {
            get => AppSettings.GetValueOrDefault(nameof(IsNetworkControlEnabled), false);
            set => AppSettings.AddOrUpdateValue(nameof(IsNetworkControlEnabled), value);
        }

        public static bool IsLoggedInSetting
        {
            get => AppSettings.GetValueOrDefault(nameof(IsLoggedInSetting), false);
            set => AppSettings.AddOrUpdateValue(nameof(IsLoggedInSetting), value);
        }

        public static string Username
        {
            get => AppSettings.GetValueOrDefault<string>(nameof(Username), null);
            set => AppSettings.AddOrUpdateValue(nameof(Username), value);
        }

        /// <summary>
        /// Marks this run's sign-in, so it is kept in memory only: after a restart sign-in runs
        /// again.
        /// </summary>
        public static bool LoggedInAndPressed { get; set; }
    }
}
