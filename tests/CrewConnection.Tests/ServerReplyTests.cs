using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CrewConnection.Exceptions;
using CrewConnection.Models;
using CrewConnection.Services.Beacon;
using CrewConnection.Services.ConnectionSuiteAPI;
using CrewConnection.Services.ConnectionSuiteAPIHelpers;
using CrewConnection.Services.Networking;
using CrewConnection.Services.SingleInstanceHttpClient;
using Xunit;

namespace CrewConnection.Tests
{
    /// <summary>The app's API client against a tiny loopback server that answers one fixed body.</summary>
    public class ServerReplyTests : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly ConnectionSuiteAPIService api;
        string body;

        public ServerReplyTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _ = Task.Run(Serve);

            var http = new HttpClientService();
            var beacon = new BeaconService(new ConnectivityService(), http) { ServerIpAddress = "127.0.0.1", Port = port };
            api = new ConnectionSuiteAPIService(beacon, http);
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();

        [Fact]
        public async Task StatusOneRaisesServerExceptionWithTheCode()
        {
            body = "{\"Status\":1,\"Exception\":\"USER_HIRE_REQUIRED\",\"Result\":null}";
            var e = await Assert.ThrowsAsync<ServerException>(() => api.IsEveryThingOkAsync());
            Assert.Equal("USER_HIRE_REQUIRED", e.Message);
        }

        [Fact]
        public async Task WebmailAccessCheckTakesAnUnknownHandlerAsAccessAndPassesOtherCodesOn()
        {
            var helpers = new ConnectionSuiteAPIHelpers(api);
            body = "{\"Status\":1,\"Exception\":\"GARRATO_API_ERROR_INVALID_HANDLER\",\"Result\":null}";
            var access = await helpers.CheckIfWebmailAccess();
            Assert.True(access.Access);
            Assert.True(access.CanGetAccess);

            body = "{\"Status\":1,\"Exception\":\"SYSTEM_INVALID_SESSION_TOKEN\",\"Result\":null}";
            var e = await Assert.ThrowsAsync<ServerException>(() => helpers.CheckIfWebmailAccess());
            Assert.Equal("SYSTEM_INVALID_SESSION_TOKEN", e.Message);

            body = "{\"Status\":0,\"Exception\":null,\"Result\":{\"Access\":false,\"Exception\":\"VES_NO_IMAP\"}}";
            Assert.False((await helpers.CheckIfWebmailAccess()).CanGetAccess);
        }

        [Fact]
        public async Task SignInGivesTrueForATokenFalseForWrongCredentialsAndAsksForANewPasswordTheFirstTime()
        {
            body = "{\"Status\":0,\"Exception\":null,\"Result\":\"3f2a\"}";
            Assert.True(await api.LoginAsync("anna@ship.example", "anna123"));

            body = "{\"Status\":0,\"Exception\":null,\"Result\":false}";
            Assert.False(await api.LoginAsync("anna@ship.example", "wrong"));

            body = "{\"Status\":1,\"Exception\":\"SYSTEM_SESSION_FIRST_TIME\",\"Result\":null}";
            await Assert.ThrowsAsync<UserMustCreateNewPasswordException>(() => api.LoginAsync("bo@ship.example", "welcome"));
        }

        [Theory]
        [InlineData("SYSTEM_INVALID_USER", false)]
        [InlineData("NO_USERACCESS", false)]
        [InlineData("VES_NO_IMAP", false)]
        [InlineData("VUG_NO_IMAP", false)]
        [InlineData("WRONG_SHIP", false)]
        [InlineData("NO_HIRE", true)]
        [InlineData(null, true)]
        public void WebmailAccessIsDeniedOnlyForItsCodes(string code, bool allowed)
        {
            Assert.Equal(allowed, new WebmailHasAccess { Exception = code }.CanGetAccess);
        }
    }
}
