/*
 * Contract for locating the server: its address, port and verified state, an event that passes a
 * bool, and a URL builder that takes an optional path.
 */
using System;
using System.Threading.Tasks;

namespace CrewConnection.Services.Beacon.Base
{
    public interface IBeaconService
    {
        event EventHandler<bool> VerifiedChanged;
        string ServerIpAddress { get; set; }
        int Port { get; set; }
        bool IsVerified { get; set; }

        Task GetBeaconAsync();
        Task<bool> EnterServerIpManually();
        Task<bool> VerifySpecificServerAsync();
        Task<bool> VerifyAndFindPortFromServerAsync();
        string GetServerUrl(string path = null);
    }
}
