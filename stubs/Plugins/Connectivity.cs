// Stand-in for Xam.Plugin.Connectivity: the phone's connection types, which the person at the
// device switches with `wifi on|off`; each switch raises ConnectivityTypeChanged.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.Connectivity.Abstractions
{
    public enum ConnectionType { Cellular, WiFi, Desktop, Wimax, Other, Bluetooth }

    public class ConnectivityTypeChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }
        public IEnumerable<ConnectionType> ConnectionTypes { get; set; }
    }
}

namespace Plugin.Connectivity
{
    using Plugin.Connectivity.Abstractions;

    public class Connectivity
    {
        List<ConnectionType> types = new List<ConnectionType> { ConnectionType.WiFi };

        public IEnumerable<ConnectionType> ConnectionTypes => types.ToArray();

        public event EventHandler<ConnectivityTypeChangedEventArgs> ConnectivityTypeChanged;

        /// <summary>Turns Wi-Fi on or off, as the person at the device does.</summary>
        public void SetWifi(bool on)
        {
            types = on ? new List<ConnectionType> { ConnectionType.WiFi } : new List<ConnectionType>();
            ConnectivityTypeChanged?.Invoke(this, new ConnectivityTypeChangedEventArgs { IsConnected = types.Any(), ConnectionTypes = ConnectionTypes });
        }
    }

    public static class CrossConnectivity
    {
        public static Connectivity Current { get; } = new Connectivity();
    }
}
