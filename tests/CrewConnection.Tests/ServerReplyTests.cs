/*
 * Runs the app's API client, beacon service and webmail helpers against a loopback HTTP listener
 * whose reply body each test sets before calling. The tests check how replies map to results or
 * exceptions: an HTML page, an empty body, a Status 1 error code, a sign-in token or false, and
 * the webmail access codes. Alerts runs a call on the app's main loop with a subscriber that
 * records each alert message, so a test can count what the user would see.
 */
using System;
using System.Collections.Generic;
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
using CrewConnection.Tests.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

namespace CrewConnection.Tests
{
    /// <summary>The app's API client against a tiny loopback server that answers one fixed body.</summary>
    public class ServerReplyTests : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly ConnectionSuiteAPIService api;
        readonly BeaconService beacon;
        /// <summary>
        /// Serve reads this on each request, so a test can change it between calls; it must be set
        /// before the first request.
        /// </summary>
        string body;

        public ServerReplyTests()
        {
            // Binding port 0 lets the OS pick a free port. The number is read and the socket
            // released so HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _ = Task.Run(Serve);

            var http = new HttpClientService();
            // Beacon and API share one HttpClientService, and the beacon points at the listener's
            // port.
            beacon = new BeaconService(new ConnectivityService(), http) { ServerIpAddress = "127.0.0.1", Port = port };
            api = new ConnectionSuiteAPIService(beacon, http);
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Close in Dispose makes GetContextAsync throw, which ends the loop.
                try { context = await listener.GetContextAsync(); } catch { return; }
                var bytes = Encoding.UTF8.GetBytes(body);
                // The length is set before writing, so the empty body goes out with an explicit
                // length of 0.
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so each test has
        /// its own listener and port.
        /// </summary>
        public void Dispose() => listener.Close();

        /// <summary>The alerts shown while the action runs, on a page of an app run on the main loop stand-in.</summary>
        static List<string> Alerts(Func<Task> action)
        {
            var shown = new List<string>();
            InProcess.Start();
            StandIns.MainLoop.Invoke(() =>
            {
                // The page is platform-enabled and made the main page of an Application, so its
                // alerts arrive as MessagingCenter alert signals. The subscriber records each one
                // and answers false.
                var page = new ContentPage { IsPlatformEnabled = true };
                _ = new Application { MainPage = page };
                MessagingCenter.Subscribe<Page, AlertArguments>(shown, Page.AlertSignalName, (sender, alert) =>
                {
                    shown.Add(alert.Message);
                    alert.SetResult(false);
                });
            });
            var run = new TaskCompletionSource<bool>();
            StandIns.MainLoop.Post(async () =>
            {
                try { await action(); run.SetResult(true); }
                catch (Exception e) { run.SetException(e); }
            });
            // Waits at most 20 seconds. If the action threw, Wait rethrows that exception wrapped
            // in an AggregateException.
            run.Task.Wait(TimeSpan.FromSeconds(20));
            // Unsubscribing keeps a later Alerts call from also filling this list.
            MessagingCenter.Unsubscribe<Page, AlertArguments>(shown, Page.AlertSignalName);
            return shown;
        }

        [Fact]
        public void AnHtmlReplyIsTheWrongServerAndAnEmptyOneASickServerEachToldOnce()
        {
            body = "<html><body>Captive portal</body></html>";
            ServerException wrong = null;
            // The HTML page counts as the wrong server. The call alone, with no handler, shows one
            // alert and clears the beacon address to null.
            var alerts = Alerts(async () => wrong = await Assert.ThrowsAsync<ServerException>(() => api.GetOverviewAsync()));
            Assert.Equal("CONNECTED_TO_THE_WRONG_SERVER", wrong.Message);
            Assert.Single(alerts);
            Assert.Null(beacon.ServerIpAddress);

            // The cleared address is restored before the next call.
            beacon.ServerIpAddress = "127.0.0.1";
            body = "";
            ServerException empty = null;
            alerts = Alerts(async () =>
            {
                empty = await Assert.ThrowsAsync<ServerException>(() => api.GetOverviewAsync());
                // GetOverviewAsync and the general handler together show the server error only
                // once, so the list holds one message.
                await GeneralExceptionHandler.HandleExceptionAsync(empty, api, true);
            });
            Assert.Equal("SOMETHING_WENT_WRONG_WITH_THE_SERVER", empty.Message);
            Assert.Equal(new[] { "Something went wrong with the server" }, alerts);
        }

        [Fact]
        public async Task StatusOneRaisesServerExceptionWithTheCode()
        {
            body = "{\"Status\":1,\"Exception\":\"USER_HIRE_REQUIRED\",\"Result\":null}";
            // With Status 1, the Exception code becomes the exception message.
            var e = await Assert.ThrowsAsync<ServerException>(() => api.IsEveryThingOkAsync());
            Assert.Equal("USER_HIRE_REQUIRED", e.Message);
        }

        [Fact]
        public async Task WebmailAccessCheckTakesAnUnknownHandlerAsAccessAndPassesOtherCodesOn()
        {
            var helpers = new ConnectionSuiteAPIHelpers(api);
            // Here the invalid-handler code is not an error: the check reports both access and
            // that access can be got.
            body = "{\"Status\":1,\"Exception\":\"GARRATO_API_ERROR_INVALID_HANDLER\",\"Result\":null}";
            var access = await helpers.CheckIfWebmailAccess();
            Assert.True(access.Access);
            Assert.True(access.CanGetAccess);

            body = "{\"Status\":1,\"Exception\":\"SYSTEM_INVALID_SESSION_TOKEN\",\"Result\":null}";
            var e = await Assert.ThrowsAsync<ServerException>(() => helpers.CheckIfWebmailAccess());
            Assert.Equal("SYSTEM_INVALID_SESSION_TOKEN", e.Message);

            // A Status 0 reply with Access false and VES_NO_IMAP is returned, not thrown, and
            // CanGetAccess reads false.
            body = "{\"Status\":0,\"Exception\":null,\"Result\":{\"Access\":false,\"Exception\":\"VES_NO_IMAP\"}}";
            Assert.False((await helpers.CheckIfWebmailAccess()).CanGetAccess);
        }

        [Fact]
        public async Task SignInGivesTrueForATokenFalseForWrongCredentialsAndAsksForANewPasswordTheFirstTime()
        {
            // A string result counts as a token and false means wrong credentials. The first-time
            // code throws instead of returning.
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
            // CanGetAccess is set from Exception alone here: the five listed codes deny access,
            // while NO_HIRE or no code allow it.
            Assert.Equal(allowed, new WebmailHasAccess { Exception = code }.CanGetAccess);
        }
    }
}
