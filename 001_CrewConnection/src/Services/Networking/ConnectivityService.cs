/*
 * Answers the Wi-Fi question through the Connectivity plugin: true whenever WiFi is among the
 * current connection types.
 */
using System.Linq;
using CrewConnection.Services.Networking.Base;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;

namespace CrewConnection.Services.Networking
{
    public class ConnectivityService : IConnectivityService
    {
        public bool IsConnectedToWifi() => CrossConnectivity.Current.ConnectionTypes.Contains(ConnectionType.WiFi);
    }
}
