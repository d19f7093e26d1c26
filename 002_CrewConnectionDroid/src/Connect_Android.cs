/*
 * Sends a fixed ASCII discovery message over UDP to the configured beacon address and the given
 * port, then returns the IP address of whoever replies first. If no reply arrives within five
 * seconds, it closes the client and throws TimeoutException.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CrewConnection.Droid;

[assembly: Xamarin.Forms.Dependency(typeof(Connect_Android))]
namespace CrewConnection.Droid
{
    public class Connect_Android : IConnect
    {
        public async Task<string> GetConnection(int port)
        {
            byte[] discoveryRequestData = Encoding.ASCII.GetBytes("HelpINeedDatabaseConfigPlease!");

            using UdpClient client = new UdpClient();

            var ep = new IPEndPoint(IPAddress.Parse(Helpers.Settings.BeaconAddressSetting), port);

            client.Send(discoveryRequestData, discoveryRequestData.Length, ep);

            var waitTime = 5000;

            // The receive starts after the send and uses the same client, so it listens on the
            // local port the send bound. Closing the client on timeout ends the pending receive.
            var receiveTask = ReceiveFromClientAsync(client);

            UdpReceiveResult serverResponseData;

            if (await Task.WhenAny(receiveTask, Task.Delay(waitTime)) == receiveTask)
            {
                serverResponseData = await receiveTask;
            }else
            {
                client.Close();
                throw new TimeoutException();
            }

            client.Close();

            var serverResponse = serverResponseData.RemoteEndPoint.ToString();

            var serverResponseIp = serverResponse.Split(':')[0];

            return serverResponseIp;
        }

        private async Task<UdpReceiveResult> ReceiveFromClientAsync(UdpClient client)
        {
            return await client.ReceiveAsync();
        }
    }
}
