/*
 * Reports whether the device has a Wi-Fi connection.
 */
namespace CrewConnection.Services.Networking.Base
{
    public interface IConnectivityService
    {
        bool IsConnectedToWifi();
    }
}
