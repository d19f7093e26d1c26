/*
 * Tests how the beacon service finds the server's port, and that it keeps its previous address and
 * port when a check fails. Answer starts a loopback listener on a given port that returns the same
 * version JSON to every request, so any port with a listener counts as a server. The second test
 * registers a beacon reply pointing at an address with no listener and checks that neither the
 * service nor the saved setting moves to it.
 */
using System.Net;
using System.Text;
using System.Threading.Tasks;
using CrewConnection.Helpers;
using CrewConnection.Services.Beacon;
using CrewConnection.Services.Networking;
using CrewConnection.Services.SingleInstanceHttpClient;
using CrewConnection.Tests.Helpers;
using Xamarin.Forms;
using Xunit;

namespace CrewConnection.Tests
{
    public class PortProbeTests
    {
        static HttpListener Answer(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // Closing the listener makes GetContextAsync throw, which ends the loop.
                    try { context = await listener.GetContextAsync(); } catch { return; }
                    var bytes = Encoding.UTF8.GetBytes("{\"Status\":0,\"Exception\":null,\"Result\":\"3.2.1\"}");
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
            });
            return listener;
        }

        [Fact]
        public async Task KeepsTheFirstPortThatAnswersAndPutsTheOldOneBackWhenNoneDoes()
        {
            var beacon = new BeaconService(new ConnectivityService(), new HttpClientService()) { ServerIpAddress = "127.0.0.1", Port = 1234 };
            using (Answer(8081))
            using (Answer(8080))
            {
                // Both 8080 and 8081 answer and 8080 is kept, so 8080 is tried before 8081.
                Assert.True(await beacon.VerifyAndFindPortFromServerAsync());
                Assert.Equal(8080, beacon.Port);
            }

            // With both listeners closed no port answers, so the call returns false and 1234 and
            // the address are restored.
            beacon.Port = 1234;
            Assert.False(await beacon.VerifyAndFindPortFromServerAsync());
            Assert.Equal(1234, beacon.Port);
            Assert.Equal("127.0.0.1", beacon.ServerIpAddress);
        }

        /// <summary>A beacon reply from an address where no port answers.</summary>
        class SilentBeacon : IConnect
        {
            /// <summary>
            /// Gives the same address whatever port is asked.
            /// </summary>
            public Task<string> GetConnection(int port) => Task.FromResult("127.0.0.2");
        }

        [Fact]
        public async Task ABeaconAddressThatFailsTheVersionCheckLeavesThePreviousServerInPlace()
        {
            InProcess.Start();
            StandIns.Phone.DataFolder = Paths.NewFolder();
            Settings.IPSetting = "127.0.0.1";
            DependencyService.RegisterSingleton<IConnect>(new SilentBeacon());
            var beacon = new BeaconService(new ConnectivityService(), new HttpClientService()) { ServerIpAddress = "127.0.0.1", Port = 8080 };

            await beacon.GetBeaconAsync();

            // That address fails the check, so the service and the saved IPSetting both keep
            // 127.0.0.1.
            Assert.False(beacon.IsVerified);
            Assert.Equal("127.0.0.1", beacon.ServerIpAddress);
            Assert.Equal("127.0.0.1", Settings.IPSetting);
        }
    }
}
