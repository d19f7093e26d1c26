// Stand-in for Xam.Plugin.DeviceInfo: the app's version is the version of the app assembly that
// the device launched.
using System.Reflection;

namespace Plugin.DeviceInfo
{
    public class DeviceInfoImplementation
    {
        /// <summary>Set by the device to the assembly it launched.</summary>
        public static Assembly AppAssembly { get; set; }

        public string AppVersion => (AppAssembly ?? Assembly.GetEntryAssembly())?.GetName().Version?.ToString();
    }

    public static class CrossDeviceInfo
    {
        public static DeviceInfoImplementation Current { get; } = new DeviceInfoImplementation();
    }
}
