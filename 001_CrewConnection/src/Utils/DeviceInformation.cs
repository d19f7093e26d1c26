/*
 * Exposes the app's version string as the DeviceInfo plugin reports it.
 */
using Plugin.DeviceInfo;

namespace CrewConnection.Utils
{
    public static class DeviceInformation
    {
        public static string AppVersion => CrossDeviceInfo.Current.AppVersion;
    }
}
