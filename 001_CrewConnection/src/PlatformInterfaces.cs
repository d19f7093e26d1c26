using System.Threading.Tasks;
using Xamarin.Forms;

namespace CrewConnection
{
    /// <summary>Finds the server's address with the beacon datagram on the given port.</summary>
    public interface IConnect
    {
        Task<string> GetConnection(int port);
    }

    public interface IGetIpAddress
    {
        string GetTheIpAddress();
    }

    /// <summary>The ongoing notification that shows the internet login and its timers.</summary>
    public interface IPushNotification
    {
        void Login();
        void Refresh();
        void CancelLoginNotification();
        void PushLogInTimerNotification(int autologout, float customAutologout, float remainingTime, double freeQuotaProgress, string freeQuotaText, bool isMBQuotaEnabled, double purchasedQuotaProgress, string purchasedQuotaText);
    }

    public interface INativeAppSettings
    {
        string GetUserAgentString();
        void SetNavigationBarColor(Color color);
    }
}
