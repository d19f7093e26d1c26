using System;
using System.Net;
using System.Net.Sockets;
using CrewConnection.Droid;

[assembly: Xamarin.Forms.Dependency(typeof(GetIpAddress_Android))]
namespace CrewConnection.Droid
{
    public class GetIpAddress_Android : IGetIpAddress
    {
		public string GetTheIpAddress()
        {
            // The device's address on the network is the one its traffic to the server leaves
            // from, which is what the server sees: a UDP socket connected to the server picks that
            // route and sends nothing. The host name's first address, often loopback or IPv6, is
            // used only when no server address is known.
            try
            {
                using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Connecting a UDP socket sends nothing. It only picks the route and binds a local
                // address. A bad IPSetting or no route throws and falls through to the host-name
                // lookup.
                socket.Connect(IPAddress.Parse(Helpers.Settings.IPSetting), Helpers.Settings.PortSetting);
                return ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
            }
            catch (Exception)
            {
            }
            return Dns.GetHostEntry(Dns.GetHostName()).AddressList[0].ToString();
		}
    }
}
