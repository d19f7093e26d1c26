using System.Net;
using CrewConnection.Droid;

[assembly: Xamarin.Forms.Dependency(typeof(GetIpAddress_Android))]
namespace CrewConnection.Droid
{
    public class GetIpAddress_Android : IGetIpAddress
    {
		public string GetTheIpAddress()
        {
            return Dns.GetHostEntry(Dns.GetHostName()).AddressList.GetValue(0).ToString();
		}
    }
}
